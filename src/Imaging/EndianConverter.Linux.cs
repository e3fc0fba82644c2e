using System;
using System.Buffers.Binary;

namespace Imaging
{
    public static partial class EndianConverter
    {
        public static ushort ReadUInt16(byte[] data, int offset, Endianness order)
        {
            return order == Endianness.LittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
        }

        /// <summary>A 3-byte unsigned value.</summary>
        public static uint ReadUInt24(byte[] data, int offset, Endianness order)
        {
            return order == Endianness.LittleEndian
                ? (uint)(data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16)
                : (uint)(data[offset] << 16 | data[offset + 1] << 8 | data[offset + 2]);
        }

        public static ulong ReadUInt64(byte[] data, int offset, Endianness order)
        {
            return order == Endianness.LittleEndian ? BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(offset));
        }
    }
}
