/*
 * Reads a header block: a 16-byte ObjectHeader, then block size and feature flags of 4 bytes each,
 * then block and free-block counts of 8 bytes each. All values are little-endian and end at offset
 * + 40.
 */
using System;
using Imaging;

namespace Compression
{
    public class ContainerSuperblock2
    {
        public ObjectHeader Header;

        public uint BlockSize;

        public uint FeatureFlags;

        public ulong BlockCount;

        public ulong FreeBlockCount;

        public ContainerSuperblock2(byte[] data, int offset)
        {
            int cursor = offset;
            Header = new ObjectHeader(data, cursor);
            // This skips exactly the four 4-byte values that ObjectHeader reads.
            cursor += 16;
            BlockSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            FeatureFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            BlockCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, cursor));
            cursor += 8;
            FreeBlockCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, cursor));
        }
    }
}
