/*
 * Reads four consecutive little-endian 32-bit values, 16 bytes in all, starting at offset.
 * ContainerSuperblock2 embeds one and advances 16 bytes past it.
 */
using System;
using Imaging;

namespace Compression
{
    public class ObjectHeader
    {
        public uint Kind;

        public uint Subkind;

        public uint Flags;

        public uint Revision;

        public ObjectHeader(byte[] data, int offset)
        {
            int cursor = offset;
            Kind = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            Subkind = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            Flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            Revision = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
        }
    }
}
