/*
 * Decodes a fixed-layout little-endian node record of at least 4072 bytes into an InodeRecord.
 * Load reads fixed header fields and three seconds-plus-nanoseconds timestamps, and reads an
 * optional extra area when Flags2 bit 32 is set. It then reads a block array whose length shrinks
 * with the extra area and reserved blocks, five checksums at 4052, and, when either Flags2 bit 2
 * or bit 4 is set, a trailer copy of the block area. The predicate methods test bits or values
 * that Load stored.
 */
using System;
using Imaging;

namespace FormatReaders
{
    public class InodeRecord : FileEntry2
    {
        /// <summary>
        /// True when Flags2 bit value 2 is set; together with IsRegularFile it decides whether Load
        /// keeps a Trailer.
        /// </summary>
        public bool FileType()
        {
            return (this.Flags2 & 2) != 0;
        }

        public bool IsRegularFile()
        {
            return (this.Flags2 & 4) != 0;
        }

        public bool IsDirectory()
        {
            // True only when Load accepted a block-size shift from the extra area; otherwise
            // BlockSize stays 0.
            return this.BlockSize > 0;
        }

        public bool IsSymbolicLink()
        {
            return (this.FeatureFlags & 2048U) != 0U;
        }

        public static InodeRecord Load(long id, byte[] data, bool useHeaderReserve)
        {
            InodeRecord inode = new InodeRecord();
            inode.Id = id;
            inode.Mode = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 0));
            inode.Type = data[2];
            inode.Flags2 = data[3];
            inode.OwnerId = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 4));
            inode.GroupId = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 8));
            inode.Flags = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 12));
            inode.Size = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 16));
            inode.Size2 = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 24));
            inode.Generation = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 68));
            inode.Revision = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 76));
            inode.FeatureFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 80));
            inode.CompatFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 84));
            inode.AccessTime = InodeRecord.ConvertTimestamp((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 32)), (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 56)));
            inode.ModifyTime = InodeRecord.ConvertTimestamp((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 40)), (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 60)));
            inode.ChangeTime = InodeRecord.ConvertTimestamp((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 48)), (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 64)));
            int headerReserve = 0;
            if ((inode.Flags2 & 32) != 0)
            {
                int extraSize = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 360));
                // Extra sizes are accepted only as multiples of 4 up to 3488; otherwise ExtraSize
                // stays 0. The cap leaves at least 923 - 872 - 50 = 1 block slot even with 50
                // reserved.
                if (extraSize % 4 == 0 && extraSize <= 3488)
                {
                    inode.ExtraSize = extraSize;
                }
                headerReserve = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 362));
                // The override timestamp occupies bytes 372–383, which lie inside the extra area
                // only when it is at least 24 bytes (360 + 24 = 384).
                if (inode.ExtraSize >= 24)
                {
                    inode.ModifyTime = InodeRecord.ConvertTimestamp((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 372)), (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 380)));
                }
                int shift = (int)data[393];
                // Requires feature bit 4, the POSIX regular-file type in Mode (mask 0xF000 equal
                // to 0x8000), an extra area reaching byte 395 and a shift of 2–8, which gives a
                // BlockSize from 4 to 256.
                if ((inode.FeatureFlags & 4U) != 0U && (inode.Mode & 61440) == 32768 && inode.ExtraSize >= 36 && shift >= 2 && shift <= 8)
                {
                    inode.ExtraShift = data[392];
                    inode.BlockSize = 1 << shift;
                }
            }
            if ((inode.Flags2 & 1) != 0)
            {
                // Reserved blocks come from the header field at 362 only when the caller allows it
                // and the extra area is present; otherwise a fixed 50 is reserved.
                inode.ReservedBlocks = ((useHeaderReserve && (inode.Flags2 & 32) != 0) ? headerReserve : 50);
            }
            // Block slots shrink by one per 4 bytes of extra area and per reserved block, which
            // keeps the array clear of the checksums at 4052. With no extra area and 50 reserved,
            // 873 slots end at 360 + 3492 = 3852.
            int blockCount = Math.Max(923 - inode.ExtraSize / 4 - inode.ReservedBlocks, 1);
            int blockStart = 360 + inode.ExtraSize;
            inode.Blocks = new uint[blockCount];
            for (int i = 0; i < blockCount; i++)
            {
                inode.Blocks[i] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, blockStart + i * 4));
            }
            inode.Checksums = new uint[5];
            int checksumStart = 4052;
            for (int j = 0; j < 5; j++)
            {
                inode.Checksums[j] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, checksumStart + j * 4));
            }
            if (inode.FileType() || inode.IsRegularFile())
            {
                // The trailer copies every block slot except the first; a single slot gives an
                // empty trailer.
                inode.Trailer = new byte[(blockCount - 1) * 4];
                Array.Copy(data, blockStart + 4, inode.Trailer, 0, inode.Trailer.Length);
            }
            return inode;
        }

        /// <summary>
        /// Adds the seconds to the Unix epoch and the nanoseconds as 100-ns ticks, so 1,234,567 ns
        /// adds 12,345 ticks. Results outside DateTime's range fall back to the epoch.
        /// </summary>
        public static DateTime ConvertTimestamp(long seconds, int nanoseconds)
        {
            DateTime result;
            try
            {
                DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                DateTime dateTime2 = dateTime.AddSeconds(seconds);
                dateTime2 = dateTime2.AddTicks(nanoseconds / 100);
                result = dateTime2;
            }
            catch
            {
                result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
            return result;
        }

        public InodeRecord()
        {
        }

        public byte Type;

        public byte Flags2;

        public long Size2;

        public uint[] Blocks = Array.Empty<uint>();

        public uint[] Checksums = Array.Empty<uint>();

        public uint Generation;

        public uint Revision;

        public uint FeatureFlags;

        public uint CompatFlags;

        public int ExtraSize;

        public int ReservedBlocks;

        public byte ExtraShift;

        public int BlockSize;

        public byte[] Trailer;
    }
}
