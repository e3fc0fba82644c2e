/*
 * Parses a Minix superblock from a block buffer and, while doing so, sets the owning volume's
 * version, byte order, inode size and directory entry size. A 16-bit value at offset 16 selects
 * one of eight V1/V2 variants. Otherwise a value at offset 24 must match one of two V3 values, or
 * parsing throws. Fields are then read in the chosen version's layout, and the geometry is checked
 * for consistency, throwing on any mismatch.
 */
using System;
using App.Errors;
using ViewModels;
using Messages = Framework.Messages;

namespace Imaging
{
    public class MinixSuperblock
    {
        public int InodeCount;
        public int InodeMapBlocks;
        public int ZoneMapBlocks;
        public int FirstDataZone;
        public int LogZoneSize;
        public long MaxFileSize;
        public long ZoneCount;
        public int Magic;
        public int BlockSize;
        public int State;
        public long InodeTableStart;
        public MinixSuperblock(byte[] e, MinixVolume f)
        {
            int g = 0;
            // These defaults suit V3. Every V1/V2 case overrides the version and entry size, and
            // only four of them lower the inode size to 32.
            f.Version = MinixVersion.V3; f.InodeSize = 64; f.DirEntrySize = 64;
            Magic = EndianConverter.ReadUInt16(e, 16, EndianConverter.Endianness.LittleEndian);
            switch (Magic)
            {
                case 4991: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.LittleEndian; f.DirEntrySize = 16; f.InodeSize = 32; break;
                case 32531: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.BigEndian; f.DirEntrySize = 16; f.InodeSize = 32; break;
                case 5007: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.LittleEndian; f.DirEntrySize = 32; f.InodeSize = 32; break;
                case 36627: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.BigEndian; f.DirEntrySize = 32; f.InodeSize = 32; break;
                case 9320: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.LittleEndian; f.DirEntrySize = 16; break;
                case 26660: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.BigEndian; f.DirEntrySize = 16; break;
                case 9336: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.LittleEndian; f.DirEntrySize = 32; break;
                case 30756: f.Version = MinixVersion.V1V2; f.ByteOrder = EndianConverter.Endianness.BigEndian; f.DirEntrySize = 32; break;
                default:
                    Magic = EndianConverter.ReadUInt16(e, 24, f.ByteOrder);
                    switch (Magic)
                    {
                        case 19802:
                            f.ByteOrder = EndianConverter.Endianness.LittleEndian; break;
                        case 23117:
                            f.ByteOrder = EndianConverter.Endianness.BigEndian; break;
                        default: throw new ApplicationException(Messages.UnknownMagic());
                    }
                    break;
            }
            if (f.Version == MinixVersion.V3)
            {
                InodeCount = (int)EndianConverter.ReadUInt32(e, g, f.ByteOrder); g += 4;
                // In the V3 layout two bytes follow the 32-bit inode count. The magic sits at
                // offset 24 and the block size at 28.
                g += 2;
                InodeMapBlocks = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                ZoneMapBlocks = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                FirstDataZone = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                LogZoneSize = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                g += 2;
                MaxFileSize = (int)EndianConverter.ReadUInt32(e, g, f.ByteOrder); g += 4;
                ZoneCount = (int)EndianConverter.ReadUInt32(e, g, f.ByteOrder); g += 4;
                Magic = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                g += 2;
                BlockSize = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
            }
            else
            {
                // The V1/V2 layout is 16-bit except for the 32-bit max size, which puts the magic
                // at offset 16 and the state at 18.
                InodeCount = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                ZoneCount = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                InodeMapBlocks = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                ZoneMapBlocks = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                FirstDataZone = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                LogZoneSize = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                MaxFileSize = (int)EndianConverter.ReadUInt32(e, g, f.ByteOrder); g += 4;
                Magic = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
                State = EndianConverter.ReadUInt16(e, g, f.ByteOrder); g += 2;
            }
            // V1/V2 variants that left the inode size at 64 take a 32-bit zone count from offset
            // 20, replacing the 16-bit one.
            if (f.Version == MinixVersion.V1V2 && f.InodeSize == 64)
            {
                ZoneCount = EndianConverter.ReadUInt32(e, 20, f.ByteOrder);
            }
            // A block size that is not a multiple of 512 is only logged. V1/V2 never read the
            // block size, so it stays 0 and passes this check.
            if (BlockSize % 512 != 0)
            {
                EndianConverter.Log(Messages.OddBlockSize());
            }
            // The inode table follows two leading blocks and both bitmaps. With one inode-map
            // block and one zone-map block it starts at block 4.
            InodeTableStart = InodeMapBlocks + ZoneMapBlocks + 2;
            int num = ((f.Version == MinixVersion.V3) ? BlockSize : 1024);
            // Bits in one bitmap block, for example 8192 for 1024-byte blocks.
            long num2 = (long)num * 8L;
            // Requires blocks of at least 1024 bytes, at least one inode, an inode-map bit per
            // inode, data starting after the inode table, zones beyond the first data zone, and a
            // zone map covering the data zones. For example, 1000 inodes of 32 bytes fill
            // ceil(32000/1024) = 32 table blocks, so with the table at block 4 the first data zone
            // must be at least 36.
            if (num < 1024 || InodeCount <= 0 || (long)InodeMapBlocks * num2 < InodeCount || FirstDataZone < (long)InodeTableStart + ((long)InodeCount * (long)f.InodeSize + (long)num - 1) / (long)num || FirstDataZone >= ZoneCount || (long)((long)ZoneMapBlocks * num2) < ZoneCount - (long)FirstDataZone + 1)
                throw new ApplicationException(Messages.InvalidSuperblock());
        }

        /// <summary>
        /// Passes every parsed field to the writer, including State, which V3 leaves at 0.
        /// </summary>
        public void WriteProperties(PropertyWriter writer)
        {
            writer.Add(Messages.InodeCountLabel(), InodeCount, true);
            writer.Add(Messages.InodeMapBlocksLabel(), InodeMapBlocks, true);
            writer.Add(Messages.ZoneMapBlocksLabel(), ZoneMapBlocks, true);
            writer.Add(Messages.FirstDataZoneLabel(), FirstDataZone, true);
            writer.Add(Messages.LogZoneSizeLabel(), LogZoneSize, true);
            writer.Add(Messages.MaxFileSizeLabel(), MaxFileSize, true);
            writer.Add(Messages.ZoneCountLabel(), ZoneCount, true);
            writer.Add(Messages.MagicLabel(), Magic, true);
            writer.Add(Messages.BlockSizeLabel(), BlockSize, true);
            writer.Add(Messages.StateLabel(), State, true);
        }
    }
}
