/*
 * Presents a sparse, block-mapped disk image file as a linear run of 512-byte sectors. The
 * constructor checks two headers of byte-swapped fields, derives the block count and block size,
 * and loads the block table; each table entry gives the sector where a block's sector bitmap and
 * data are stored. The base reader calls ReadSectors, which loads one whole block into blockBuffer
 * and keeps its index in currentBlock. Sectors of that block are then served from memory until
 * another block is read or the buffer is reset.
 */
using App.Errors;
using FileFormats;
using Imaging;

namespace App.Views;

public class ClusterMappedStream : BufferedFileReader
{
    long blockCount, sectorsPerBlock;
    int sectorSize;
    private long currentBlock = -1;
    private byte[] headerBuffer;
    uint[] blockTable;
    int bitmapSize;
    byte[] blockBuffer;

    public ClusterMappedStream(string fileName, int bufferSize)
        : base(fileName, bufferSize)
    {
        currentBlock = -1;
        sectorSize = 512;
        headerBuffer = new byte[0x10000];
        Reader.Read(headerBuffer, 0, sectorSize * 3);
        int offset = 0;
        string footerSignature = System.Text.Encoding.ASCII.GetString(headerBuffer, offset, 8);
        offset += 8;
        if (!footerSignature.Equals(Framework.Messages.FooterSignature()))
        {
            throw new System.ApplicationException(Framework.Messages.InvalidImageHeader());
        }
        EndianConverter.Swap(System.BitConverter.ToUInt32(headerBuffer, offset));
        offset += 4;
        EndianConverter.Swap(System.BitConverter.ToUInt32(headerBuffer, offset));
        offset += 4;
        EndianConverter.Swap(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        // The second header starts at the next 512-byte sector, so the offset jumps there whatever
        // was parsed before.
        offset = 512;
        string sparseSignature = System.Text.Encoding.ASCII.GetString(headerBuffer, offset, 8);
        offset += 8;
        if (!sparseSignature.Equals(Framework.Messages.SparseHeaderSignature()))
        {
            throw new System.ApplicationException(Framework.Messages.InvalidImageHeader());
        }
        EndianConverter.Swap(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        long tableOffset = (long)EndianConverter.Swap(System.BitConverter.ToUInt64(headerBuffer, offset));
        offset += 8;
        EndianConverter.Swap(System.BitConverter.ToUInt32(headerBuffer, offset));
        offset += 4;
        blockCount = EndianConverter.Swap(System.BitConverter.ToUInt32(headerBuffer, offset));
        offset += 4;
        // The stored block size is in bytes, and dividing by 512 gives sectors per block:
        // 2,097,152 bytes gives 4096.
        sectorsPerBlock = (long)(ulong)EndianConverter.Swap(System.BitConverter.ToUInt32(headerBuffer, offset)) / sectorSize;
        offset += 4;
        // Rejects blocks whose bitmap plus data would not fit in one array, because blockBuffer
        // holds both.
        if (sectorsPerBlock <= 0 || sectorsPerBlock * sectorSize > System.Array.MaxLength - (sectorsPerBlock / 8 + sectorSize))
        {
            throw new System.ApplicationException(Framework.Messages.InvalidImageHeader());
        }
        SetLength(blockCount * sectorsPerBlock * sectorSize);
        SetSectorCount(GetLength() / SectorSize());
        // Counts only the 4-byte entries that lie inside the file. A table offset past the end, or
        // a short table, yields fewer entries instead of a read beyond the file.
        long availableEntries = tableOffset >= 0 && tableOffset < DataStream.Length ? (DataStream.Length - tableOffset) / 4 : 0;
        blockTable = new uint[System.Math.Min(System.Math.Min(blockCount, availableEntries), System.Array.MaxLength / 4)];
        byte[] tableBytes = new byte[blockTable.Length * 4];
        int bytesRead = tableBytes.Length > 0 ? ReadAtPadded(tableOffset, tableBytes, 0, tableBytes.Length, Framework.Messages.ReadingBlockTable()) : 0;
        for (int index = 0; index < blockTable.Length; index++)
            blockTable[index] = (uint)(index * 4 < bytesRead ? (int)EndianConverter.Swap(System.BitConverter.ToUInt32(tableBytes, index * 4)) : -1);
        // There is one bitmap bit per sector, padded up to whole sectors. 4096 sectors need 512
        // bytes, exactly one sector; 100 sectors need 12 bytes, padded to 512.
        bitmapSize = (int)(sectorsPerBlock / 8);
        if (bitmapSize % sectorSize > 0) bitmapSize += sectorSize - bitmapSize % sectorSize;
        blockBuffer = new byte[bitmapSize + sectorsPerBlock * sectorSize];
        ((DiskReader)this).SetFormatName(Framework.Messages.ClusterImageFormat());
        SetDescription(Framework.Messages.ClusterImageDescription());
    }

    protected override void ReadBlock(int blockIndex) => FillBuffer(blockIndex, sectorSize, ReadSectors);

    protected override void OnBufferReset() { currentBlock = -1; }

    void ReadSectors(long sector, byte[] buffer, int offset, int count)
    {
        long block = sector / sectorsPerBlock;
        if (block >= blockCount) throw new System.ApplicationException(Framework.Messages.SectorOutOfRange());
        if (currentBlock != block)
        {
            // The cached index is cleared first, so a failed LoadBlock leaves no half-filled block
            // marked as loaded.
            currentBlock = -1;
            LoadBlock(block);
            currentBlock = block;
        }
        int sectorInBlock = (int)(sector % sectorsPerBlock);
        // Bitmap bits run from the high bit down, so sector 10 tests byte 1 with mask 0x20. A
        // clear bit makes the sector read as zeros.
        if ((blockBuffer[sectorInBlock / 8] & 1 << 7 - sectorInBlock % 8) == 0)
        {
            System.Array.Clear(buffer, offset, count);
            return;
        }
        int dataOffset = bitmapSize + sectorInBlock * sectorSize;
        System.Array.Copy(blockBuffer, dataOffset, buffer, offset, count);
    }

    void LoadBlock(long block)
    {
        // Blocks past the loaded table are treated like the uint.MaxValue marker and read as
        // zeros.
        uint tableEntry = block < blockTable.Length ? blockTable[block] : uint.MaxValue;
        if (tableEntry == uint.MaxValue)
        {
            System.Array.Clear(blockBuffer, 0, blockBuffer.Length);
            return;
        }
        // The table entry is a sector number, so the file offset is entry × 512. One read fills
        // the bitmap and the data together.
        ReadAtPadded(tableEntry * (long)sectorSize, blockBuffer, 0, blockBuffer.Length, Framework.Messages.ReadingBlock() + block);
    }
}
