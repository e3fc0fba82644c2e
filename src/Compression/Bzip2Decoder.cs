/*
 * Decodes bzip2 data from a caller's byte array into a caller's output buffer. Decompress sets up
 * an MSB-first bit reader over the input, then loops over blocks and concatenated streams. It
 * hands each block to DecompressBlock until the output is full, fewer than six input bytes remain,
 * or an unrecognised marker appears. Huffman tables, up to six with 258 symbols each and codes of
 * at most 20 bits, are built by BuildHuffmanTable and read by DecodeSymbol. NextSymbol switches
 * tables every 50 symbols from the selectors array. Corrupt input ends decoding quietly, and the
 * count of bytes already produced is returned.
 */
using System.Runtime.InteropServices;

namespace Compression;

public sealed partial class Bzip2Decoder
{
    readonly byte[] symbolsInUse = new byte[256], mtfList = new byte[256];
    int inputPosition, level, bitCount;
    readonly int[] symbolCounts = new int[256], cumulativeCounts = new int[257];
    readonly byte[] selectorMtf = new byte[18002], selectors = new byte[18002];
    readonly byte[][] codeLengths = new byte[6][];
    readonly int[][] limits = new int[6][], bases = new int[6][], permutes = new int[6][];
    readonly int[] minLengths = new int[6];
    uint[] blockData = new uint[65536];
    byte[] input = System.Array.Empty<byte>();

    sealed class CorruptDataException : System.Exception { }

    int inputEnd;
    ulong bitBuffer;

    public int Level { get => level; private set => level = value; }

    public Bzip2Decoder()
    {
        for (int table = 0; table < 6; table++)
        {
            codeLengths[table] = new byte[258];
            limits[table] = new int[22];
            bases[table] = new int[22];
            permutes[table] = new int[258];
        }
    }

    public static bool IsBzip2Header(byte[] data, int offset, int count)
    {
        // A stream header is four bytes whose last byte is 49 to 57; a fixed six-byte sequence is
        // accepted as well.
        if (count >= 4 && data[offset] == 66 && data[offset + 1] == 90 && data[offset + 2] == 104 && data[offset + 3] >= 49 && data[offset + 3] <= 57)
            return true;
        return count >= 6 && data[offset] == 49 && data[offset + 1] == 65 && data[offset + 2] == 89 && data[offset + 3] == 38 && data[offset + 4] == 83 && data[offset + 5] == 89;
    }

    public int Decompress(byte[] source, int sourceOffset, int sourceCount, byte[] output, int outputOffset, int outputCount)
    {
        input = source;
        inputPosition = sourceOffset;
        inputEnd = sourceOffset + sourceCount;
        bitBuffer = 0;
        bitCount = 0;
        int produced = 0;
        try
        {
            int streamLevel = ReadStreamHeader();
            // Without a stream header the level defaults to 9.
            if (streamLevel == 0) streamLevel = 9;
            while (produced < outputCount)
            {
                if (RemainingBytes() < 6) break;
                // The 48-bit marker is read as two 24-bit halves because ReadBits returns at most
                // 32 bits.
                ulong magic = (ulong)ReadBits(24) << 24 | ReadBits(24);
                if (magic == 54156738319193)
                {
                    produced += DecompressBlock(streamLevel, output, outputOffset + produced, outputCount - produced);
                }
                else if (magic == 25779555029136)
                {
                    // After the second marker, 32 bits are skipped and the bit position is aligned
                    // down to a whole byte, because a following stream header is matched on bytes.
                    // If no header follows, decoding stops.
                    ReadBits(32);
                    bitCount -= bitCount % 8;
                    if ((streamLevel = ReadStreamHeader()) == 0) break;
                }
                else break;
            }
        }
        catch (CorruptDataException) { }
        catch (System.IndexOutOfRangeException) { }
        return produced;
    }

    int ReadStreamHeader()
    {
        // Whole bytes already pulled into bitBuffer but not consumed are subtracted, giving the
        // next unread byte. The level is the fourth byte minus 48, so it is 1 to 9.
        int position = inputPosition - bitCount / 8;
        if (inputEnd - position >= 4 && input[position] == 66 && input[position + 1] == 90 && input[position + 2] == 104 && input[position + 3] >= 49 && input[position + 3] <= 57)
        {
            ReadBits(32);
            return input[position + 3] - 48;
        }
        return 0;
    }

    int RemainingBytes() => inputEnd - inputPosition + bitCount / 8;

    uint ReadBits(int count)
    {
        while (bitCount < count)
        {
            if (inputPosition >= inputEnd) throw new CorruptDataException();
            // Bits enter at the bottom of bitBuffer and are taken from the top of the valid bits.
            // With 3 bits held and 5 needed, one byte is loaded (11 bits), bitCount becomes 6, and
            // bits 10 to 6 are returned. count must not exceed 32.
            bitBuffer = (bitBuffer << 8) + input[inputPosition++];
            bitCount += 8;
        }
        bitCount -= count;
        return (uint)(bitBuffer >> bitCount) & (uint)((1L << count) - 1);
    }

    void BuildHuffmanTable(int table, int alphaSize)
    {
        byte[] lengths = codeLengths[table];
        int minLength = 20, maxLength = 0;
        for (int symbol = 0; symbol < alphaSize; symbol++)
        {
            minLength = System.Math.Min(minLength, lengths[symbol]);
            maxLength = System.Math.Max(maxLength, lengths[symbol]);
        }
        minLengths[table] = minLength;
        int[] permute = permutes[table], tableBases = bases[table], tableLimits = limits[table];
        int index = 0;
        // permute lists symbols by code length, then by symbol value.
        for (int length = minLength; length <= maxLength; length++)
        {
            for (int symbol = 0; symbol < alphaSize; symbol++)
            {
                if (lengths[symbol] == length) permute[index++] = symbol;
            }
        }
        System.Array.Clear(tableBases);
        // tableBases first counts symbols per length, shifted by one, then becomes a running sum,
        // so tableBases[n] is the number of symbols shorter than n.
        for (int symbol = 0; symbol < alphaSize; symbol++) tableBases[lengths[symbol] + 1]++;
        for (int length = 1; length < tableBases.Length; length++) tableBases[length] += tableBases[length - 1];
        // Limits outside minLength to maxLength stay -1, so any code read at such a length keeps
        // taking bits.
        System.Array.Fill(tableLimits, -1);
        int code = 0;
        // tableLimits[n] becomes the largest code of length n. With lengths A=1, B=2 and C=2, the
        // limits are 0 and 3, and tableBases[2] becomes 2 − 1 = 1. Codes 0, 10 and 11 then map to
        // permute indexes 0, 1 and 2.
        for (int length = minLength; length <= maxLength; length++)
        {
            code += tableBases[length + 1] - tableBases[length];
            tableLimits[length] = code - 1;
            code <<= 1;
        }
        for (int length = minLength + 1; length <= maxLength; length++)
        {
            // tableBases is rewritten so that code minus tableBases[n] is the index into permute.
            // At minLength the base stays 0 because no symbol is shorter.
            tableBases[length] = (tableLimits[length - 1] + 1 << 1) - tableBases[length];
        }
    }

    int DecodeSymbol(int table, int alphaSize)
    {
        int[] tableLimits = limits[table];
        int length = minLengths[table], code = (int)ReadBits(length);
        // Decoding starts with minLength bits and adds one bit while the code exceeds that
        // length's limit. Passing 20 bits, or an index outside the alphabet, means the data is
        // corrupt.
        for (; code > tableLimits[length]; code = (code << 1) + (int)ReadBits(1))
        {
            if (++length > 20) throw new CorruptDataException();
        }
        int index = code - bases[table][length];
        if (index < 0 || index >= alphaSize) throw new CorruptDataException();
        return permutes[table][index];
    }

    void EnsureBlockCapacity(int size)
    {
        // Growth at least doubles the array, so repeated small increases stay cheap; Array.Resize
        // keeps the old contents.
        if (size > blockData.Length) System.Array.Resize(ref blockData, System.Math.Max(size, blockData.Length * 2));
    }

    static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint value = 0; value < 256; value++)
        {
            uint crc = value << 24;
            // This is an MSB-first CRC table: each byte value is shifted to the top and run
            // through eight steps with the constant as divisor.
            for (int bit = 0; bit < 8; bit++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 79764919 : crc << 1;
            table[value] = crc;
        }
        return table;
    }

    static readonly uint[] CrcTable = BuildCrcTable();

    [StructLayout(LayoutKind.Auto)]
    struct DecodeState
    {
        public int groupCountdown;
        public int selectorIndex;
        public int selectorCount;
        public int currentTable;
        public Bzip2Decoder owner;
        public int currentGroup;
    }

    int NextSymbol(ref DecodeState state)
    {
        if (state.groupCountdown == 0)
        {
            // selectorIndex is incremented before use, so it must start one below the first
            // selector. Running past selectorCount means corrupt data.
            int next = ++state.selectorIndex;
            if (next >= state.selectorCount) throw new CorruptDataException();
            state.groupCountdown = 50;
            state.currentTable = selectors[state.selectorIndex];
        }
        state.groupCountdown--;
        // currentGroup is passed as the alphabet size for the current table.
        return DecodeSymbol(state.currentTable, state.currentGroup);
    }
}
