/*
 * Holds a 16-bit offset and a 16-bit length read little-endian from four bytes. BTreeNode2 reads
 * four of these.
 */
using System;
using Imaging;

namespace Compression
{
    public struct FieldLocation
    {
        public ushort Offset;

        public ushort Length;

        public FieldLocation(byte[] data, int offset)
        {
            int cursor = offset;
            Offset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, cursor));
            cursor += 2;
            Length = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, cursor));
        }
    }
}
