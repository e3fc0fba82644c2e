/*
 * Decodes one on-disk ext4 inode from a raw buffer into the entry's ownership, size, timestamp and
 * checksum fields, then locates its content. The constructor reads the fixed 128-byte part by
 * advancing a running offset and reads the optional extended area through ReadExtraField. It then
 * picks at most one content source: inline bytes, a fast symlink target, an extent tree, or a
 * classic block map. The tree and block-map walkers fetch child blocks through
 * Ext4FileSystem2.ReadBlock and collect runs into a list that is sorted by logical start at the
 * end. ComputeExtentLimit later turns those runs into a byte length.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FormatReaders;
using Imaging;
using ApfsFormat;
using ApfsRecovery;
using Extent2 = ApfsFormat.Extent2;
using Framework;

namespace ViewModels {

    /// <summary>
    /// Represents an ext4 inode record.
    /// </summary>
    public class Inode : FileEntry2 {

        /// <summary>
        /// Returns the low 32 bits; the high half comes from the extended field at 0x98.
        /// </summary>
        public uint Generation() => (uint) generation;

        public DateTime CreatedAt;
        public DateTime ModifiedAt;
        private long blocksCount;
        private uint inodeFlags;
        private long generation;
        private uint projectId;
        private long fileAcl;
        private uint checksum;
        /// <summary>
        /// Byte count of the extended area after offset 128. It stays 0 when the inode has no room
        /// past 128 bytes or the stored value is invalid, and then ReadExtraField yields 0 for
        /// every extended field.
        /// </summary>
        private int extraSize;
        /// <summary>
        /// Stays null for inline data, fast symlinks, and entry types other than regular file,
        /// directory or symlink.
        /// </summary>
        public List<Extent2>? Extents;
        public byte[]? InlineData;

        /// <summary>
        /// The first 128 bytes are read without a bounds check; len only limits the extended area
        /// and the inline-data attribute scan.
        /// </summary>
        public Inode(long entryStart, byte[] block, int blockOffset, Ext4FileSystem2 bootSector) {
            Id = entryStart;
            Superblock volume = bootSector.MainSuperblock;
            int len = Math.Min(volume.InodeSize, block.Length - blockOffset);
            int offset = blockOffset;
            Mode = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)); offset += 2;
            OwnerId = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)); offset += 2;
            Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            uint accessTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            uint changeTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            uint modifyTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            uint deleteTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            GroupId = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)); offset += 2;
            Flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)); offset += 2;
            blocksCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            inodeFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            // Skips offsets 36 to 99; the 60 bytes from offset 40 are the content area, read later
            // through dataOffset.
            offset += 4;    // unknown
            offset += 32;
            offset += 28;

            // The offset is now 100.
            generation = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            fileAcl = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            uint sizeHigh = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, offset)); offset += 4;
            offset += 4;    // 00 00 00 00
            // Joins the 16-bit high halves at offsets 116 to 122 onto the 32-bit values read
            // earlier.
            blocksCount |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)) << 32; offset += 2;
            fileAcl |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)) << 32; offset += 2;
            OwnerId |= (uint) (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)) << 16); offset += 2;
            GroupId |= (uint) (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)) << 16); offset += 2;
            checksum = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset)); offset += 2;
            offset += 2;    // alignment

            // File type bits from the mode: 0x8000 regular file, 0x4000 directory, 0xa000 symlink.
            int entrytype = (Mode & 0xf000);
            if (entrytype == 0x8000 || volume.HasLargeDirectories()) {
                Size |= ((long) sizeHigh) << 32;
            }

            // Without the huge-files feature only the low 32 bits count. With it and inode flag
            // 0x40000, the count is scaled from blocks to 512-byte units, e.g. ×8 for 4096-byte
            // blocks.
            if (!volume.HasHugeFiles()) {
                blocksCount &= 0xffffffff;
            } else if ((inodeFlags & 0x40000) > 0) {
                blocksCount *= volume.BlockSize / 512L;
            }

            if (len > 0x80) {
                extraSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, offset));
                // The extended size must fit inside the inode and be a multiple of 4; otherwise
                // the extended area is ignored.
                if (extraSize > len - 0x80 || (extraSize % 4) != 0) {
                    extraSize = 0;
                }
            }
            if (extraSize >= 4) {
                // The upper checksum half sits at bytes 130–131, which exist only when the
                // extended area covers at least 4 bytes.
                checksum |= ((uint) (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, blockOffset + 130))) << 16);
            }

            // Each 32-bit seconds value is paired with the extended field at 0x84, 0x88 or 0x8c.
            // When that field is absent it reads as 0.
            ModifiedAt = ToDateTime(changeTime, ReadExtraField(0x84, block, blockOffset));
            ChangeTime = ToDateTime(modifyTime, ReadExtraField(0x88, block, blockOffset));
            AccessTime = ToDateTime(accessTime, ReadExtraField(0x8c, block, blockOffset));
            // With extraSize exactly 20, the field at 0x90 is read but 0x94 still returns 0, so no
            // sub-second part is added.
            ModifyTime = extraSize >= 20 ? ToDateTime(ReadExtraField(0x90, block, blockOffset), ReadExtraField(0x94, block, blockOffset)) : ChangeTime;
            CreatedAt = FileContentReader.FromUnixSeconds(deleteTime);
            generation |= ((long) ReadExtraField(0x98, block, blockOffset)) << 32;
            projectId = ReadExtraField(0x9c, block, blockOffset);

            int dataOffset = blockOffset + 40;
            // The order matters: the inline-data flag wins over everything, and a symlink is
            // treated as fast only before the extent flag is checked.
            if ((inodeFlags & 0x10000000L) > 0) {
                InlineData = ReadInlineData(block, blockOffset, len);
            } else if (entrytype == 0xa000 && IsFastSymlink(volume)) {
                InlineData = new byte[Math.Min(Size, 60)];
                Array.Copy(block, dataOffset, InlineData, 0, InlineData.Length);
            } else if ((inodeFlags & 0x80000L) > 0) {
                List<Extent2> list = new();
                // Level -1 lets the root node have any depth.
                ParseExtentTree(list, block, dataOffset, 60, -1, bootSector);
                Extents = list;
            } else if (entrytype == 0x8000 || entrytype == 0x4000 || entrytype == 0xa000) { // parse block map
                // Rounds up to whole blocks, e.g. Size 5000 with 4096-byte blocks gives 2.
                long fileClusters = (Size + volume.BlockSize - 1) / volume.BlockSize;
                List<Extent2> list = new();
                ParseBlockMap(list, block, dataOffset, fileClusters, bootSector);
                Extents = list;
            }

            // Tree and indirect-block walks can add runs out of logical order, so they are sorted
            // ascending.
            Extents?.Sort((e, f) => e.LogicalStart.CompareTo(f.LogicalStart));
        }

        private static DateTime ToDateTime(uint t1, uint t2) {
            // The low 2 bits of t2 extend the seconds past 32 bits. The remaining 30 bits are
            // nanoseconds, divided by 100 before being passed on, e.g. t2 = 4000 gives 1000 ns,
            // passed as 10.
            return Ext4FileSystem2.ToDateTime((int) t1 + ((long) (t2 & 3) << 32), (t2 >> 2) / 100);
        }

        private bool IsFastSymlink(Superblock volume) {
            // Blocks held by an attribute block are subtracted; the count is in 512-byte units,
            // hence the shift by 9.
            long used = fileAcl != 0 ? volume.GetClusterSize() >> 9 : 0;
            return blocksCount - used == 0 && Size < 60;
        }

        private byte[] ReadInlineData(byte[] arr, int offset, int max) {
            List<byte> list = new List<byte>(60);
            for (int i = 0; i < 60; i++) {
                // Always starts with the 60-byte content area at inode offset 40.
                list.Add(arr[offset + 40 + i]);
            }
            // The in-inode attribute header sits right after the extended area, e.g. at inode byte
            // 160 when extraSize is 32; its entries follow 4 bytes later.
            int x1 = offset + 128 + extraSize;
            int x2 = offset + max;
            if (extraSize > 0 && x1 + 4 <= x2 && EndianConverter.FromLittleEndian(BitConverter.ToUInt32(arr, x1)) == 0xEA020000) {
                int off = x1 + 4;
                // Each entry is a 16-byte header plus its name, padded to a multiple of 4, e.g.
                // name length 5 advances 24 bytes. The walk stops on a zero word or when a header
                // would pass the inode end.
                for (int y = off; y + 16 <= x2 && EndianConverter.FromLittleEndian(BitConverter.ToUInt32(arr, y)) != 0; y += (16 + arr[y] + 3) & ~3) {
                    int blocklen = arr[y + 0];
                    int blockidx = arr[y + 1];
                    int offmft = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(arr, y + 2));
                    uint valueInode = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(arr, y + 4));
                    int len = (int) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(arr, y + 8));
                    if (y + 16 + blocklen > x2) {
                        break;
                    }
                    // The value offset is relative to the first entry, not to the header, and the
                    // value must end inside the inode.
                    if (blockidx == 7 && blocklen == 4 && valueInode == 0 && Encoding.ASCII.GetString(arr, y + 16, blocklen) == Messages.InlineDataAttributeName() && len >= 0 && off + offmft + len <= x2) {
                        for (int i = 0; i < len; i++) {
                            list.Add(arr[off + offmft + i]);
                        }
                        break;
                    }
                }
            }
            // remove unneccessary zeroes
            if ((Mode & 0xf000) != 0x4000 && list.Count > Size) {
                // Directories keep every byte; other entries drop bytes past Size, such as the
                // zero padding of the 60-byte area.
                list.RemoveRange((int) Size, list.Count - (int) Size);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the furthest run end in bytes, or 0 with no extents, e.g. runs (0,3) and (10,2)
        /// at 4096 bytes give 12 × 4096 = 49152.
        /// </summary>
        public long ComputeExtentLimit(long clustersize) {
            long length = 0;
            if (Extents != null) {
                foreach (Extent2 dataRun in Extents) {
                    length = Math.Max(length, (dataRun.LogicalStart + dataRun.Length) * clustersize);
                }
            }
            return length;
        }

        private static void ParseExtentTree(List<Extent2> datarun, byte[] list, int offset, int len, int level, Ext4FileSystem2 bootsector) {
            // A node starts with a 12-byte header holding magic 0xF30A, the entry count at +2 and
            // the depth at +6.
            if (len < 12 || EndianConverter.FromLittleEndian(BitConverter.ToUInt16(list, offset)) != 0xF30A) {
                return;
            }
            int count = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(list, offset + 2));
            int deep = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(list, offset + 6));
            // A child must be exactly one level below its parent, and depths above 5 are refused,
            // which keeps the recursion bounded.
            if (deep > 5 || (level >= 0 && deep != level)) {
                return;
            }
            // The count is capped by the space available, e.g. 4 entries in the 60-byte root.
            count = Math.Min(count, ((len - 12) / 12));
            long maxcluster = bootsector.MainSuperblock.BlocksCount;
            int off = offset + 12;
            if (deep == 0) {
                for (int i = 0; i < count; i++) {
                    Extent2 dr = new Extent2();
                    dr.LogicalStart = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(list, off));
                    dr.Length = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(list, off + 4));
                    // Lengths above 0x8000 mark uninitialized runs; subtracting 0x8000 gives the
                    // real length.
                    if (dr.Length > 0x8000) {
                        dr.Length -= 0x8000;
                        dr.IsUninitialized = true;
                    }
                    dr.PhysicalStart = ((long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(list, off + 6))) << 32 | EndianConverter.FromLittleEndian(BitConverter.ToUInt32(list, off + 8));
                    // Runs with zero length, start 0, or an end past the volume's block count are
                    // dropped.
                    if (dr.Length > 0 && dr.PhysicalStart > 0 && dr.PhysicalStart + dr.Length <= maxcluster) {
                        datarun.Add(dr);
                    }
                    off += 12;
                }
            } else {
                byte[] values = new byte[bootsector.MainSuperblock.BlockSize];
                for (int i = 0; i < count; i++) {
                    // Index entries hold the child block number as a 32-bit low part at +4 and a
                    // 16-bit high part at +8.
                    long t = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(list, off + 4)) | ((long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(list, off + 8))) << 32;
                    if (t != 0 && t < maxcluster) {
                        bootsector.ReadBlock(t, values);
                        ParseExtentTree(datarun, values, 0, values.Length, deep - 1, bootsector);
                    }
                    off += 12;
                }
            }
        }

        private static void ParseBlockMap(List<Extent2> datarun, byte[] list, int offset, long len, Ext4FileSystem2 bootsect) {
            // Number of 4-byte block pointers per block, e.g. 1024 for 4096-byte blocks.
            long clusterPerPage = bootsect.MainSuperblock.BlockSize / 4;
            long count = 0;
            // The first 12 pointers map logical blocks 0 to 11 directly.
            for (int i = 0; i < 12 && count < len; i++, count++) {
                AppendBlock(datarun, count, EndianConverter.FromLittleEndian(BitConverter.ToUInt32(list, offset + i * 4)), bootsect);
            }
            long step = clusterPerPage;
            // Slots 12, 13 and 14 are the single, double and triple indirect pointers. With 1024
            // pointers per block, single covers 12–1035 and double starts at 1036.
            for (int round = 1; round <= 3 && count < len; round++) {
                uint value = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(list, offset + (11 + round) * 4));
                ParseIndirectBlock(datarun, value, round, count, len, bootsect);
                count += step;
                step *= clusterPerPage;
            }
        }

        /// <summary>
        /// Pointer 0 is a hole and out-of-range pointers are skipped, so the logical blocks they
        /// cover get no run.
        /// </summary>
        private static void ParseIndirectBlock(List<Extent2> datarun, uint idx, int deep, long file, long lenmax, Ext4FileSystem2 bootsector) {
            if (idx == 0 || idx >= bootsector.MainSuperblock.BlocksCount) {
                return;
            }
            long clusterPerPage = bootsector.MainSuperblock.BlockSize / 4;
            // Logical blocks covered per entry at this depth: 1 at depth 1, pointers-per-block at
            // depth 2, and so on.
            long a1 = 1;
            for (int i = 1; i < deep; i++) {
                a1 *= clusterPerPage;
            }
            byte[] values = new byte[bootsector.MainSuperblock.BlockSize];
            bootsector.ReadBlock(idx, values);
            for (int i = 0; i < clusterPerPage; i++) {
                long file2 = file + i * a1;
                // Stops once the entry would start beyond the file's block count.
                if (file2 >= lenmax) {
                    break;
                }
                uint value = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(values, i * 4));
                if (deep == 1) {
                    AppendBlock(datarun, file2, value, bootsector);
                } else {
                    ParseIndirectBlock(datarun, value, deep - 1, file2, lenmax, bootsector);
                }
            }
        }

        private static void AppendBlock(List<Extent2> datarun, long file, uint value, Ext4FileSystem2 bootsector) {
            if (value == 0 || value >= bootsector.MainSuperblock.BlocksCount) {
                return;
            }
            if (datarun.Count > 0) {
                Extent2 dr = datarun[^1];
                // Extends the last run only when both logical and physical positions continue,
                // e.g. a run at logical 5, physical 100, length 2 grows to 3 for block 7 at 102.
                if (dr.LogicalStart + dr.Length == file && dr.PhysicalStart + dr.Length == value) {
                    dr.Length++;
                    return;
                }
            }
            datarun.Add(new Extent2 { LogicalStart = file, PhysicalStart = value, Length = 1 });
        }

        private uint ReadExtraField(int pos, byte[] tmp, int offset) {
            // Reads 4 bytes at pos only when they end inside 128 + extraSize, e.g. 0x9c needs
            // extraSize ≥ 32.
            if (pos + 4 > 128 + extraSize) {
                return 0;
            }
            return EndianConverter.FromLittleEndian(BitConverter.ToUInt32(tmp, offset + pos));
        }
    }
}
