using System;
using System.Text;
using Imaging;

namespace ApfsFormat
{
    /// <summary>
    /// The btrfs superblock (4096 bytes, 64 KiB into the volume), with the fields the reader uses:
    /// the root and chunk tree addresses, the system chunk array that maps the chunk tree, the
    /// label, and the values the volume's properties list.
    /// </summary>
    public class BtrfsSuperblock
    {
        /// <summary>The magic "_BHRfS_M" at byte 64, read as a little-endian number.</summary>
        private const ulong Magic = 0x4D5F53665248425FUL;

        public bool HasValidSignature;
        public Guid VolumeGuid;
        public long FirstSector;
        public long HeaderFlags;
        public long CatalogOffset;
        public long CatalogSize;
        public long BackupCatalogOffset;
        public long Region2Offset;
        public long LastSector;
        public long Region1Offset;
        public long Region1Size;
        public long Region2Size;
        public int Version;
        public int SectorsPerBlock;
        public int KeyCount;
        public long BackupCatalogSize;
        public long Algorithm;
        public int Encoding;
        public string VolumeLabel;
        public byte[] Checksum;

        /// <summary>
        /// Fields by their superblock offsets: fsid 32, bytenr 48, flags 56, generation 72, root
        /// 80, chunk_root 88, log_root 96, total_bytes 112, bytes_used 120, root_dir_objectid 128,
        /// num_devices 136, sectorsize 144, nodesize 148, sys_chunk_array_size 160,
        /// chunk_root_generation 164, incompat_flags 188, csum_type 196, label 299 (256 bytes),
        /// sys_chunk_array 811 (2048 bytes).
        /// </summary>
        public BtrfsSuperblock(byte[] data, long offset)
        {
            int at = (int)offset;
            HasValidSignature = BitConverter.ToUInt64(data, at + 64) == Magic;
            VolumeGuid = new Guid(data.AsSpan(at + 32, 16));
            FirstSector = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 48));
            HeaderFlags = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 56));
            CatalogOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 72));
            CatalogSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 80));
            BackupCatalogOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 88));
            Region2Offset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 96));
            LastSector = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 112));
            Region1Offset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 120));
            Region1Size = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 128));
            Region2Size = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 136));
            Version = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, at + 144));
            SectorsPerBlock = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, at + 148));
            KeyCount = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, at + 160));
            BackupCatalogSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 164));
            Algorithm = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, at + 188));
            Encoding = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, at + 196));
            VolumeLabel = EndianConverter.CleanText(System.Text.Encoding.UTF8.GetString(data, at + 299, 256));
            Checksum = new byte[2048];
            Array.Copy(data, at + 811, Checksum, 0, Checksum.Length);
        }
    }
}
