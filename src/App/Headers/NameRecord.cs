/*
 * Decodes an 11-byte little-endian record: a 32-bit hash at 0, a 32-bit index at 4, a 16-bit
 * length at 8 and a one-byte kind at 10.
 */
using System;
using Imaging;

namespace App.Headers
{
    public struct NameRecord
    {
        /// <summary>
        /// The kind byte is cast straight to F2fsFileType, so values outside the enum pass through
        /// unchanged.
        /// </summary>
        public static NameRecord Parse(byte[] data, int offset)
        {
            return new NameRecord
            {
                Hash = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset)),
                Index = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 4)),
                Length = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 8)),
                Kind = (F2fsFileType)data[offset + 10]
            };
        }

        public uint Hash;

        public uint Index;

        public ushort Length;

        public F2fsFileType Kind;
    }
}
