/*
 * Decodes a little-endian on-disk header from a byte buffer into a struct of geometry values,
 * region counts, start blocks and IDs, and derives a size bound from them. Parse walks the fixed
 * field order with a running offset. It throws at once if the first word is not the expected
 * magic, and turns several stored exponents into powers of two. It then jumps to absolute
 * positions for the volume name and two trailing words. GetMaxFileSize reads only fields that
 * Parse has filled, so Parse must run first.
 */
using System;
using Framework;
using Endian = Imaging.EndianConverter;

namespace App.Headers
{
    public struct SuperBlock
    {
        public uint Magic;        // 0
        public int MajorVersion;  // 4
        public int MinorVersion;
        public int SectorSize;
        public int SectorsPerBlock;
        public int BlockSize;
        public int BlocksPerSegment;
        public int SegmentsPerSection;
        public int SectionsPerZone;
        public long BlockCount;
        public long SegmentCount;
        public long CheckpointSegmentCount;
        public long SitSegmentCount;
        public long NatSegmentCount;
        public long SsaSegmentCount;
        public long MainSegmentCount;
        public long SsaStartBlock;
        public long MainStartBlock;
        public long CheckpointStartBlock;
        public long SitStartBlock;
        public long NatStartBlock;
        public long NodeInodeId;
        public long MetaInodeId;
        public int RootInodeId;
        public int QuotaInodeId;
        public int CheckpointInodeId;
        public string VolumeName;
        public uint NodeBitmapBlocks;
        public uint Flags;

        /// <summary>
        /// All reads are relative to the base index i. BitConverter throws if the buffer ends
        /// before a fixed field. The magic mismatch throws with a localized message.
        /// </summary>
        public static SuperBlock Parse(byte[] data, int i)
        {
            SuperBlock sb = new();
            int offset = i;
            sb.Magic = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            // The magic is checked before any other field is read, so the fields that follow are
            // never taken from a buffer in another format.
            if (sb.Magic != 0xF2F52010)
                throw new Exception(Messages.InvalidSuperBlockMagic());
            sb.MajorVersion = (int)Endian.FromLittleEndian(BitConverter.ToUInt16(data, offset));
            offset += 2;
            sb.MinorVersion = (int)Endian.FromLittleEndian(BitConverter.ToUInt16(data, offset));
            offset += 2;
            int sLog = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            // The stored value is an exponent. For example, 9 gives 1 << 9 = 512. C# masks an int
            // shift count to its low five bits, so a stored 33 yields 2.
            sb.SectorSize = 1 << sLog;
            int blkSizeBits = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            sb.SectorsPerBlock = 1 << blkSizeBits;
            int logSecOff = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            // A stored 12 gives 4096, the only block size the F2fsVolume constructor accepts.
            sb.BlockSize = 1 << logSecOff;
            int segSizeBits = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            sb.BlocksPerSegment = 1 << segSizeBits;
            sb.SegmentsPerSection = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            sb.SectionsPerZone = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            // The value is discarded. Only the 4-byte advance matters, because it keeps the
            // following fields at their positions.
            Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4;
            sb.BlockCount = (long)Endian.FromLittleEndian(BitConverter.ToUInt64(data, offset));
            offset += 8; // block_count
            // From here on, each 32-bit field is widened to long. The offset advances by 4 after
            // every field.
            sb.SegmentCount = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // section_count
            sb.CheckpointSegmentCount = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // segment_count
            sb.SitSegmentCount = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // segment_count_ckpt
            sb.NatSegmentCount = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // segment_count_sit
            sb.SsaSegmentCount = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // segment_count_nat
            sb.MainSegmentCount = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // segment_count_ssa
            sb.SsaStartBlock = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // segment_count_main
            sb.MainStartBlock = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // segment0_blkaddr
            sb.CheckpointStartBlock = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // cp_blkaddr
            sb.SitStartBlock = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // sit_blkaddr
            sb.NatStartBlock = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // nat_blkaddr
            sb.NodeInodeId = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // ssa_blkaddr
            sb.MetaInodeId = Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // main_blkaddr
            sb.RootInodeId = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // root_ino
            sb.QuotaInodeId = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // node_ino
            sb.CheckpointInodeId = (int)Endian.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            offset += 4; // meta_ino
            // The offset is reset to an absolute position from i, so the name's location does not
            // depend on the sequential reads above.
            offset = i + 124; // skip to volume_name (offset 124 in sb)
            // The name is decoded as UTF-16 little-endian over at most 1024 bytes, clamped to what
            // remains in the buffer. With a 4096-byte buffer and i = 0, the full 1024 bytes are
            // used.
            sb.VolumeName = Endian.CleanText(System.Text.Encoding.Unicode.GetString(data, offset, Math.Min(1024, data.Length - offset)));
            // The last word read spans i+2180 to i+2183, so the buffer must reach i+2184. Shorter
            // buffers leave NodeBitmapBlocks and Flags at 0.
            if (data.Length >= i + 2184)
            {
                sb.NodeBitmapBlocks = Endian.FromLittleEndian(BitConverter.ToUInt32(data, i + 1664));
                sb.Flags = Endian.FromLittleEndian(BitConverter.ToUInt32(data, i + 2180));
            }

            return sb;
        }

        public int GetMaxFileSize()
        {
            // The count is halved by integer division, multiplied by BlocksPerSegment and by 455,
            // minus 1, then clamped. The arithmetic is long because SsaSegmentCount is long. For
            // example, 4 and 512 give 2*512*455-1 = 465919. This equals natBlockCount*455-1 in
            // F2fsVolume, which is the highest node ID that LookupNat can place in a table block.
            return (int)Math.Min(SsaSegmentCount / 2 * BlocksPerSegment * 455 - 1, int.MaxValue);
        }
    }
}
