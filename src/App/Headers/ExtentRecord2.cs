/*
 * Decodes a 24-byte little-endian record into five fields.
 */
using System;
using Imaging;

namespace App.Headers
{
    public struct ExtentRecord2
    {
        /// <summary>
        /// Fields sit at offsets 0, 4, 8, 12 (eight bytes) and 20. Fewer than 24 bytes from offset
        /// makes BitConverter throw.
        /// </summary>
        public static ExtentRecord2 Parse(byte[] data, int offset)
        {
            return new ExtentRecord2
            {
                Index = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset)),
                Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 4)),
                Count = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 8)),
                Hash = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 12)),
                Reserved = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 20))
            };
        }

        public uint Index;

        public uint Size;

        public uint Count;

        public ulong Hash;

        public uint Reserved;
    }
}
