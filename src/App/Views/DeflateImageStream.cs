/*
 * Presents a grain-based disk image, optionally deflate-compressed, as linear 512-byte sectors.
 * The constructor reads a little-endian header for capacity, grain size, entries per grain table
 * and the grain directory location, possibly taken from a footer near the file end. It then loads
 * the grain directory. ReadSectors maps a sector to its grain. LoadGrain finds the grain through
 * two levels: the directory gives the sector of a grain table, and the table gives the sector of
 * the grain. The last table and the last grain are cached in currentTable and currentGrain, both
 * set to -1 when the base buffer is reset.
 */
using App.Errors;
using FileFormats;
using Imaging;

namespace App.Views;

public class DeflateImageStream : BufferedFileReader
{
    long grainCount, sectorsPerGrain;
    int sectorSize;
    private long currentTable = -1, currentGrain = -1;
    byte[] compressedBuffer = System.Array.Empty<byte>();
    bool compressed, hasZeroGrains;
    byte[] headerBuffer;
    uint[] grainDirectory;
    int tableEntries;
    uint[] grainTable;
    byte[] grainBuffer;

    public DeflateImageStream(string fileName, int bufferSize)
        : base(fileName, bufferSize)
    {
        currentTable = -1;
        currentGrain = -1;
        compressedBuffer = System.Array.Empty<byte>();
        sectorSize = 512;
        headerBuffer = new byte[0x10000];
        Reader.Read(headerBuffer, 0, sectorSize);
        int offset = 0;
        string signature = System.Text.Encoding.ASCII.GetString(headerBuffer, offset, 4);
        offset += 4;
        uint version = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(headerBuffer, offset));
        offset += 4;
        // Only versions 1 to 3 are accepted.
        if (!signature.Equals(Framework.Messages.DeflateImageSignature()) || version == 0 || version > 3)
        {
            throw new System.ApplicationException(Framework.Messages.InvalidImageHeader());
        }
        uint flags = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(headerBuffer, offset));
        offset += 4;
        // Capacity is counted in 512-byte sectors.
        long capacity = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        SetLength(capacity * sectorSize);
        SetSectorCount(GetLength() / SectorSize());
        sectorsPerGrain = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        long grainBytes = sectorsPerGrain * sectorSize;
        grainBuffer = new byte[grainBytes];
        // The grain count rounds up. 1,000,000 sectors (512,000,000 bytes) with 128-sector grains
        // of 65,536 bytes gives 7,813 grains, the last one partial.
        grainCount = (GetLength() + grainBytes - 1) / grainBytes;
        EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        tableEntries = (int)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(headerBuffer, offset));
        offset += 4;
        grainTable = new uint[tableEntries];
        long redundantDirectoryOffset = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        long directoryOffset = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        // A one-byte field is skipped, then four more bytes, reaching the 16-bit compression
        // method; any non-zero value means deflate.
        _ = headerBuffer[offset++];
        offset += 4;
        int compression = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(headerBuffer, offset));
        offset += 2;
        compressed = compression != 0;
        // A directory offset of -1 sends the constructor to a footer in the second-to-last sector.
        // The footer's flags and both directory offsets sit at the same positions as in the header
        // (8, 48 and 56), and they override the header's values.
        if (directoryOffset == -1)
        {
            ReadAtPadded(DataStream.Length - 2 * sectorSize, headerBuffer, 0, sectorSize, Framework.Messages.ReadingFooter());
            if (System.Text.Encoding.ASCII.GetString(headerBuffer, 0, 4) != Framework.Messages.DeflateImageSignature())
                throw new System.ApplicationException(Framework.Messages.InvalidFooter());
            flags = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(headerBuffer, 8));
            redundantDirectoryOffset = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, 48));
            directoryOffset = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(headerBuffer, 56));
        }
        // Flag 4 lets grain-table value 1 mean an all-zero grain. Flag 2 selects the redundant
        // directory instead of the primary one.
        hasZeroGrains = (flags & 4) != 0;
        long directorySector = (flags & 2) != 0 ? redundantDirectoryOffset : directoryOffset;
        // There is one directory entry per grain table, rounded up. With 512 entries per table and
        // 65,536-byte grains, each table covers 33,554,432 bytes, so 512,000,000 bytes need 16
        // entries.
        long directoryEntries = GetLength() / (tableEntries * grainBytes);
        if (GetLength() % (tableEntries * grainBytes) > 0) directoryEntries++;
        grainDirectory = new uint[directoryEntries];
        byte[] directoryBytes = new byte[grainDirectory.Length * 4];
        ReadAtPadded(directorySector * sectorSize, directoryBytes, 0, directoryBytes.Length, Framework.Messages.ReadingGrainDirectory());
        System.Buffer.BlockCopy(directoryBytes, 0, grainDirectory, 0, directoryBytes.Length);
        ((DiskReader)this).SetFormatName(Framework.Messages.DeflateImageFormat());
        SetDescription(Framework.Messages.DeflateImageDescription() + (compressed ? Framework.Messages.CompressedLabel() : Framework.Messages.UncompressedLabel()) + Framework.Messages.DescriptionSuffix());
    }

    protected override void ReadBlock(int blockIndex) => FillBuffer(blockIndex, sectorSize, ReadSectors);

    protected override void OnBufferReset() { currentTable = -1; currentGrain = -1; }

    void ReadSectors(long sector, byte[] buffer, int offset, int count)
    {
        long grain = sector / sectorsPerGrain;
        if (grain >= grainCount) throw new System.ApplicationException(Framework.Messages.GrainOutOfRange());
        if (currentGrain != grain)
        {
            currentGrain = -1;
            LoadGrain(grain);
            currentGrain = grain;
        }
        int dataOffset = (int)(sector % sectorsPerGrain) * sectorSize;
        System.Array.Copy(grainBuffer, dataOffset, buffer, offset, count);
    }

    void LoadGrain(long grain)
    {
        // The grain table covering this grain is loaded once and reused for later grains with the
        // same table index; currentTable is -1 while a load is in progress.
        long tableIndex = grain / tableEntries;
        if (tableIndex != currentTable)
        {
            currentTable = -1;
            byte[] tableBytes = new byte[grainTable.Length * 4];
            // A directory entry of 0, or an index past the directory, means no table is stored,
            // and every grain it would cover reads as zeros.
            long tableSector = tableIndex < grainDirectory.Length ? grainDirectory[tableIndex] : 0;
            if (tableSector == 0) System.Array.Clear(grainTable, 0, grainTable.Length);
            else
            {
                ReadAtPadded(tableSector * sectorSize, tableBytes, 0, tableBytes.Length, Framework.Messages.ReadingGrainTable() + tableIndex);
                System.Buffer.BlockCopy(tableBytes, 0, grainTable, 0, tableBytes.Length);
            }
            currentTable = tableIndex;
        }
        uint grainSector = grainTable[grain % tableEntries];
        if (grainSector == 0 || hasZeroGrains && grainSector == 1)
        {
            System.Array.Clear(grainBuffer, 0, grainBuffer.Length);
            return;
        }
        if (compressed)
        {
            ReadAtPadded(grainSector * sectorSize, headerBuffer, 0, 12, Framework.Messages.ReadingGrain() + grain);
            // Each compressed grain starts with a 12-byte header whose 32-bit value at offset 8 is
            // the compressed length. That length is capped at one and a half grains plus 4096
            // bytes, which bounds the allocation. compressedBuffer only grows and is reused across
            // grains.
            int compressedLength = (int)System.Math.Min(EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(headerBuffer, 8)), (long)(grainBuffer.Length + (grainBuffer.Length >> 1) + 4096));
            if (compressedBuffer.Length < compressedLength) compressedBuffer = new byte[compressedLength];
            // The value ReadAtPadded returns becomes the length handed to the decoder.
            compressedLength = ReadAtPadded(grainSector * sectorSize + 12, compressedBuffer, 0, compressedLength, Framework.Messages.ReadingGrain() + grain);
            int decodedLength = 0;
            try
            {
                using System.IO.MemoryStream compressedStream = new(compressedBuffer, 0, compressedLength);
                // Two leading bytes are skipped before DeflateStream, which reads raw deflate
                // data. Min keeps the seek inside a stream shorter than two bytes.
                compressedStream.Seek(System.Math.Min(2, compressedLength), System.IO.SeekOrigin.Begin);
                using System.IO.Compression.DeflateStream deflateStream = new(compressedStream, System.IO.Compression.CompressionMode.Decompress);
                decodedLength = deflateStream.ReadAtLeast(grainBuffer, grainBuffer.Length, false);
            }
            catch (System.IO.InvalidDataException) { }
            // Only the part of the grain inside the disk must be decoded. For the 7,813th grain
            // above, 512,000,000 − 7,812 × 65,536 = 32,768 bytes, so a short last grain logs no
            // warning.
            if (decodedLength < System.Math.Min(grainBuffer.Length, GetLength() - grain * grainBuffer.Length))
                LogWarning(Framework.Messages.ReadingGrain() + grain + Framework.Messages.AtOffset() + grainSector + Framework.Messages.ReadIncomplete());
            // Any part the decoder did not produce is zeroed, so no bytes from a previous grain
            // remain.
            System.Array.Clear(grainBuffer, decodedLength, grainBuffer.Length - decodedLength);
            return;
        }
        // Uncompressed grains are read whole from grainSector × 512.
        ReadAtPadded(grainSector * sectorSize, grainBuffer, 0, grainBuffer.Length, Framework.Messages.ReadingGrain() + grain);
    }
}
