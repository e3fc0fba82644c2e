/*
 * Presents a disk image whose file is divided into GUID-tagged regions as linear sectors. The
 * constructor checks the file signature and reads the creator text. It then finds the block
 * allocation table and metadata regions through the region table, reads block size, disk size and
 * logical sector size from metadata items, and loads the allocation table. ReadSectors maps a
 * sector to its block and keeps one block in blockBuffer, indexed by currentBlock, until another
 * block is needed or the base buffer is reset. LoadBlock turns a block number into a table entry,
 * a file offset and a block kind.
 */
using App.Errors;
using FileFormats;
using Imaging;

namespace App.Views;

public class GuidImageStream : BufferedFileReader
{
    long blockCount, sectorsPerBlock;
    int sectorSize, chunkRatio;
    byte[] smallBuffer;
    ulong[] allocationTable;
    private long currentBlock = -1;
    byte[] blockBuffer, blockTableRegionGuid, metadataRegionGuid, blockSizeItemGuid, diskSizeItemGuid, logicalSectorSizeItemGuid,
        physicalSectorSizeItemGuid;

    public GuidImageStream(string fileName, int bufferSize, bool keepSectorSize = false) : base(fileName, bufferSize)
    {
        currentBlock = -1;
        System.Guid guid;
        // The GUID byte arrays are compared directly with the 16 bytes stored in region and
        // metadata entries, so they use Guid.ToByteArray's byte order.
        guid = new(Framework.Messages.BlockTableRegionGuid());
        blockTableRegionGuid = guid.ToByteArray();
        guid = new(Framework.Messages.MetadataRegionGuid());
        metadataRegionGuid = guid.ToByteArray();
        guid = new(Framework.Messages.BlockSizeItemGuid());
        blockSizeItemGuid = guid.ToByteArray();
        guid = new(Framework.Messages.DiskSizeItemGuid());
        diskSizeItemGuid = guid.ToByteArray();
        guid = new(Framework.Messages.LogicalSectorSizeItemGuid());
        logicalSectorSizeItemGuid = guid.ToByteArray();
        guid = new(Framework.Messages.PhysicalSectorSizeItemGuid());
        physicalSectorSizeItemGuid = guid.ToByteArray();
        smallBuffer = new byte[0x10000];
        sectorSize = 512;
        byte[] buffer = new byte[0x10000];
        Reader.Read(buffer, 0, 0x10000);
        int offset = 0;
        string fileSignature = System.Text.Encoding.ASCII.GetString(buffer, offset, 8);
        offset += 8;
        if (!fileSignature.Equals(Framework.Messages.GuidImageSignature()))
        {
            throw new System.ApplicationException(Framework.Messages.InvalidImageHeader());
        }
        // The creator field is 256 UTF-16 characters after the 8-byte signature. If it is
        // non-empty after EndianConverter.CleanText, it is added to the description.
        string creator = EndianConverter.CleanText(
            System.Text.Encoding.Unicode.GetString(buffer, offset, 512));
        offset += 512;
        // The next two 64 KiB reads are passed over, so the region table is taken from the fourth
        // 64 KiB read.
        Reader.Read(buffer, 0, 0x10000);
        Reader.Read(buffer, 0, 0x10000);
        long metadataOffset = 0, tableOffset = 0;
        int tableLength = 0;
        Reader.Read(buffer, 0, 0x10000);
        offset = 0;
        string regionSignature = System.Text.Encoding.ASCII.GetString(buffer, offset, 4);
        offset += 4;
        if (!regionSignature.Equals(Framework.Messages.RegionTableSignature()))
        {
            throw new System.ApplicationException(Framework.Messages.InvalidRegionTable());
        }
        // The region table has a 4-byte signature, 4 skipped bytes, a 32-bit entry count and 4
        // more skipped bytes. Then come 32-byte entries, each with a 16-byte GUID, a 64-bit file
        // offset at +0x10 and a 32-bit length at +0x18.
        offset += 4;
        uint entryCount = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(buffer, offset));
        offset += 4;
        offset += 4;
        long diskSize, blockSize;
        byte[] tableBytes;
        for (int entry = 0; entry < (long)(ulong)entryCount; entry++)
        {
            long regionOffset = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(buffer, offset + 0x10));
            int regionLength = (int)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(buffer, offset + 0x18));
            if (EndianConverter.BytesEqual(buffer, offset, blockTableRegionGuid, 0, 0x10))
            {
                tableOffset = regionOffset;
                tableLength = regionLength;
            }
            else if (EndianConverter.BytesEqual(buffer, offset, metadataRegionGuid, 0, 0x10))
            {
                metadataOffset = regionOffset;
            }
            offset += 32;
        }
        Reader.Read(buffer, 0, 0x10000);
        // Both regions must be found; an offset still 0 means that GUID was not in the table.
        if (tableOffset == 0 || metadataOffset == 0)
        {
            throw new System.ApplicationException(Framework.Messages.MissingRegions());
        }
        diskSize = 0;
        blockSize = 0;
        DataStream.Position = metadataOffset;
        Reader.Read(buffer, 0, 0x10000);
        offset = 0;
        string metadataSignature = System.Text.Encoding.ASCII.GetString(buffer, offset, 8);
        offset += 8;
        if (!metadataSignature.Equals(Framework.Messages.MetadataSignature()))
        {
            throw new System.ApplicationException(Framework.Messages.InvalidMetadata());
        }
        // The metadata table has an 8-byte signature, 2 skipped bytes, a 16-bit entry count and 20
        // skipped bytes. Then come 32-byte entries whose 32-bit value at +0x10 is the item's
        // offset from the start of the metadata region.
        offset += 2;
        entryCount = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(buffer, offset));
        offset += 2;
        offset += 20;
        for (int item = 0; item < (long)(ulong)entryCount; item++)
        {
            int itemOffset = (int)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(buffer, offset + 0x10));
            EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(buffer, offset + 0x14));
            if (EndianConverter.BytesEqual(buffer, offset, blockSizeItemGuid, 0, 0x10))
            {
                // Item data is read from the file at the metadata region start plus the item
                // offset; the block size item holds a 32-bit value.
                DataStream.Position = metadataOffset + itemOffset;
                Reader.Read(smallBuffer, 0, 8);
                blockSize = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(smallBuffer, 0));
            }
            else if (EndianConverter.BytesEqual(buffer, offset, diskSizeItemGuid, 0, 0x10))
            {
                DataStream.Position = metadataOffset + itemOffset;
                Reader.Read(smallBuffer, 0, 8);
                diskSize = (long)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(smallBuffer, 0));
            }
            else if (EndianConverter.BytesEqual(buffer, offset, logicalSectorSizeItemGuid, 0, 0x10))
            {
                DataStream.Position = metadataOffset + itemOffset;
                Reader.Read(smallBuffer, 0, 4);
                sectorSize = (int)EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(smallBuffer, 0));
                // Only 512- and 4096-byte logical sectors are accepted; without this item
                // sectorSize stays 512.
                if (sectorSize != 512 && sectorSize != 4096) throw new System.ApplicationException(Framework.Messages.UnsupportedSectorSize());
            }
            offset += 32;
        }
        if (blockSize == 0 || diskSize == 0) throw new System.ApplicationException(Framework.Messages.MissingMetadataItems());
        SetLength(diskSize);
        // With keepSectorSize the base reader keeps its own sector size, but block mapping below
        // still uses the image's sectorSize.
        if (!keepSectorSize) SetSectorSize(sectorSize);
        SetSectorCount(GetLength() / SectorSize());
        // The block count rounds up. sectorsPerBlock comes from the block size in bytes:
        // 33,554,432 / 512 = 65,536.
        blockCount = (diskSize + blockSize - 1) / blockSize;
        sectorsPerBlock = blockSize / sectorSize;
        if (sectorsPerBlock <= 0 || sectorsPerBlock * sectorSize > System.Array.MaxLength)
        {
            throw new System.ApplicationException(Framework.Messages.InvalidMetadata());
        }
        blockBuffer = new byte[sectorsPerBlock * sectorSize];
        // chunkRatio is how many block entries come before each extra table entry: 8,388,608 × 512
        // / 33,554,432 = 128.
        chunkRatio = (int)(8388608L * sectorSize / blockSize);
        tableBytes = new byte[tableLength];
        allocationTable = new ulong[tableLength / 8];
        ReadAtPadded(tableOffset, tableBytes, 0, tableLength, Framework.Messages.ReadingBlockAllocationTable());
        for (int index = 0; index < tableLength / 8; index++)
        {
            allocationTable[index] = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt64(tableBytes, index * 8));
        }
        ((DiskReader)this).SetFormatName(Framework.Messages.GuidImageFormat());
        SetDescription(Framework.Messages.GuidImageDescription());
        if (creator.Length > 0) SetDescription(GetDescription() + Framework.Messages.CreatorPrefix() + creator + Framework.Messages.ClosingBracket());
    }

    protected override void ReadBlock(int blockIndex) => FillBuffer(blockIndex, sectorSize, ReadSectors);

    protected override void OnBufferReset() => currentBlock = -1;

    void ReadSectors(long sector, byte[] buffer, int offset, int count)
    {
        long block = sector / sectorsPerBlock;
        if (block >= blockCount) throw new System.ApplicationException(Framework.Messages.SectorOutOfRange());
        if (currentBlock != block)
        {
            currentBlock = -1;
            LoadBlock(block);
            currentBlock = block;
        }
        int dataOffset = (int)(sector % sectorsPerBlock) * sectorSize;
        System.Array.Copy(blockBuffer, dataOffset, buffer, offset, count);
    }

    enum BlockKind { Zero, Stored, Marker, Padding, Compressed = 6, CompressedRle = 7 }

    void LoadBlock(long block)
    {
        long entryIndex = block;
        // One extra entry is skipped after every chunkRatio block entries. With chunkRatio 128,
        // block 130 uses entry 131 and block 127 uses entry 127.
        entryIndex += entryIndex / chunkRatio;
        // Entries past the table read as 0, whose kind is Zero.
        ulong entry = entryIndex < allocationTable.Length ? allocationTable[entryIndex] : 0;
        // The file offset is in bits 20 to 63, in 1 MiB units. Entry 0x300006 gives 3 × 1,048,576
        // = 3,145,728 bytes, with kind 6 from the low three bits.
        long fileOffset = (long)((entry & 0xFFFFFFFFFFF00000) >> 20);
        BlockKind kind = (BlockKind)(entry & 7);
        fileOffset *= 1048576;
        // Only kinds 6 and 7 are read from the file into the whole block buffer; every other kind
        // yields a zero-filled block.
        if (kind == BlockKind.Compressed || kind == BlockKind.CompressedRle)
            ReadAtPadded(fileOffset, blockBuffer, 0, blockBuffer.Length, Framework.Messages.ReadingBlock() + block);
        else
            System.Array.Clear(blockBuffer, 0, blockBuffer.Length);
    }
}
