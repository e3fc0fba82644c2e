/*
 * Decodes a 9-byte record with no alignment padding: a tag byte, then a little-endian 32-bit
 * offset at byte 1 and a 32-bit count at byte 5.
 */
using System;
using Imaging;

namespace App.Headers
{
    public struct SlotRecord
    {
        public static SlotRecord Parse(byte[] data, int offset)
        {
            return new SlotRecord
            {
                Tag = data[offset],
                Offset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 1)),
                Count = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 5))
            };
        }

        public byte Tag;

        public uint Offset;

        public uint Count;
    }
}
