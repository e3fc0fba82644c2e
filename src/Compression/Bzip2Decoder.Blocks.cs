namespace Compression;

/// <summary>
/// The block half of the decoder: one block after its 48-bit magic, through the symbol map, the
/// Huffman tables and selectors, the move-to-front and run-length stage, the inverse
/// Burrows-Wheeler transform and the final run-length stage. A block that fails its CRC or its
/// structure raises Level, so a caller can tell a damaged decode from a clean one.
/// </summary>
public sealed partial class Bzip2Decoder
{
    /// <summary>
    /// Decodes one block into output and returns the bytes written, at most count; the rest of a
    /// longer block is decoded for its CRC and dropped.
    /// </summary>
    int DecompressBlock(int streamLevel, byte[] output, int offset, int count)
    {
        try
        {
            return DecodeBlock(streamLevel, output, offset, count);
        }
        catch (CorruptDataException)
        {
            Level++;
            throw;
        }
        catch (System.IndexOutOfRangeException)
        {
            Level++;
            throw;
        }
    }

    int DecodeBlock(int streamLevel, byte[] output, int offset, int count)
    {
        uint storedCrc = ReadBits(32);
        // Randomised blocks come only from versions before 0.9.5; they are not decoded.
        if (ReadBits(1) != 0) throw new CorruptDataException();
        int origin = (int)ReadBits(24);

        // The symbol map: 16 bits say which ranges of 16 byte values are used, then 16 bits for
        // each used range.
        int inUse = 0;
        uint ranges = ReadBits(16);
        for (int range = 0; range < 16; range++)
        {
            if ((ranges & (0x8000u >> range)) == 0) continue;
            uint bits = ReadBits(16);
            for (int value = 0; value < 16; value++)
            {
                if ((bits & (0x8000u >> value)) != 0) symbolsInUse[inUse++] = (byte)(range * 16 + value);
            }
        }
        if (inUse == 0) throw new CorruptDataException();
        int alphaSize = inUse + 2;

        int groups = (int)ReadBits(3);
        int selectorCount = (int)ReadBits(15);
        if (groups < 2 || groups > 6 || selectorCount < 1) throw new CorruptDataException();

        // Selectors are unary codes, move-to-front coded over the table numbers. Past the
        // array's size they are read and dropped.
        int keptSelectors = System.Math.Min(selectorCount, selectors.Length);
        for (int index = 0; index < selectorCount; index++)
        {
            int table = 0;
            while (ReadBits(1) != 0)
            {
                if (++table >= groups) throw new CorruptDataException();
            }
            if (index < keptSelectors) selectorMtf[index] = (byte)table;
        }
        System.Span<byte> tableOrder = stackalloc byte[6];
        for (int table = 0; table < groups; table++) tableOrder[table] = (byte)table;
        for (int index = 0; index < keptSelectors; index++)
        {
            int position = selectorMtf[index];
            byte table = tableOrder[position];
            for (; position > 0; position--) tableOrder[position] = tableOrder[position - 1];
            tableOrder[0] = table;
            selectors[index] = table;
        }

        // Code lengths: a 5-bit start, then for each symbol a delta of +1 (10) or -1 (11) until
        // a 0 bit.
        for (int table = 0; table < groups; table++)
        {
            byte[] lengths = codeLengths[table];
            int length = (int)ReadBits(5);
            for (int symbol = 0; symbol < alphaSize; symbol++)
            {
                while (true)
                {
                    if (length < 1 || length > 20) throw new CorruptDataException();
                    if (ReadBits(1) == 0) break;
                    length += ReadBits(1) == 0 ? 1 : -1;
                }
                lengths[symbol] = (byte)length;
            }
            BuildHuffmanTable(table, alphaSize);
        }

        // The move-to-front and zero-run stage fills blockData with the BWT's last column.
        int blockLimit = streamLevel * 100000;
        EnsureBlockCapacity(blockLimit);
        for (int index = 0; index < 256; index++) mtfList[index] = (byte)index;
        System.Array.Clear(symbolCounts);
        var state = new DecodeState { groupCountdown = 0, selectorIndex = -1, selectorCount = keptSelectors, currentTable = 0, owner = this, currentGroup = alphaSize };
        int endOfBlock = inUse + 1;
        int blockLength = 0;
        int runLength = 0, runWeight = 1;
        while (true)
        {
            int symbol = NextSymbol(ref state);
            if (symbol <= 1)
            {
                // RUNA adds the weight, RUNB twice the weight; the weight doubles each time.
                if (runWeight > blockLimit) throw new CorruptDataException();
                runLength += runWeight << symbol;
                runWeight <<= 1;
                continue;
            }
            if (runLength > 0)
            {
                if (blockLength + runLength > blockLimit) throw new CorruptDataException();
                byte value = symbolsInUse[mtfList[0]];
                symbolCounts[value] += runLength;
                for (; runLength > 0; runLength--) blockData[blockLength++] = value;
                runWeight = 1;
            }
            if (symbol == endOfBlock) break;
            if (blockLength >= blockLimit) throw new CorruptDataException();
            int position = symbol - 1;
            byte front = mtfList[position];
            System.Array.Copy(mtfList, 0, mtfList, 1, position);
            mtfList[0] = front;
            byte decoded = symbolsInUse[front];
            symbolCounts[decoded]++;
            blockData[blockLength++] = decoded;
        }
        if (origin >= blockLength) throw new CorruptDataException();

        // The inverse transform: each entry keeps its byte in the low 8 bits and gains the index
        // of the entry that follows it in the upper 24.
        cumulativeCounts[0] = 0;
        for (int value = 0; value < 256; value++) cumulativeCounts[value + 1] = cumulativeCounts[value] + symbolCounts[value];
        for (int index = 0; index < blockLength; index++)
        {
            int value = (int)(blockData[index] & 0xFF);
            blockData[cumulativeCounts[value]++] |= (uint)index << 8;
        }

        // The last stage undoes runs: four equal bytes are followed by a count of further copies.
        uint crc = 0xFFFFFFFF;
        int written = 0;
        uint next = blockData[origin] >> 8;
        int previous = -1, repeats = 0;
        for (int remaining = blockLength; remaining > 0; remaining--)
        {
            uint entry = blockData[next];
            int value = (int)(entry & 0xFF);
            next = entry >> 8;
            int copies = 1;
            if (repeats == 4)
            {
                copies = value;
                value = previous;
                repeats = 0;
            }
            else
            {
                repeats = value == previous ? repeats + 1 : 1;
                previous = value;
            }
            for (; copies > 0; copies--)
            {
                crc = (crc << 8) ^ CrcTable[(crc >> 24) ^ (uint)value];
                if (written < count) output[offset + written++] = (byte)value;
            }
        }
        if (~crc != storedCrc) Level++;
        return written;
    }
}
