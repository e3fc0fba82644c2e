/*
 * Decodes a record of fixed little-endian fields at known offsets in a byte array, then copies a
 * payload out of the same array. ExtractData places the payload after a 192-byte prefix and bounds
 * the copy by both PayloadLength and the end of the array.
 */
using System;
using Imaging;

namespace App.Headers
{
    public class DataEntry
    {
        /// <summary>
        /// Reads six fields at offsets 0, 132, 136, 140, 156 and 160 past offset and skips the
        /// bytes between them. The array must hold offset + 164 bytes, or BitConverter throws.
        /// </summary>
        public static DataEntry Parse(byte[] data, int offset)
        {
            DataEntry entry = new DataEntry();
            entry.Address = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset));
            entry.Flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 132));
            entry.BaseOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 136));
            entry.ExtraOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 140));
            entry.PayloadOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 156));
            entry.PayloadLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 160));
            return entry;
        }

        /// <summary>
        /// The start is 192 plus 4 when flag bit 1024 is set, otherwise 192 plus PayloadOffset when
        /// selector is 0, otherwise 192 alone; the flag wins over the selector. The length is
        /// clamped to what the array holds: with 300 bytes, start 192 and PayloadLength 200, only
        /// 108 bytes come back, and a start past the end yields an empty array.
        /// </summary>
        public byte[] ExtractData(byte[] data, uint selector)
        {
            long start = 192L;
            if ((this.Flags & 1024U) != 0U)
            {
                start += 4L;
            }
            else if (selector == 0U)
            {
                start += (long)this.PayloadOffset;
            }
            long available = Math.Clamp((long)data.Length - start, 0L, (long)this.PayloadLength);
            byte[] array = new byte[available];
            if (available > 0L)
            {
                Array.Copy(data, (int)start, array, 0, (int)available);
            }
            return array;
        }

        public DataEntry()
        {
        }

        public ulong Address;

        public uint Flags;

        public uint BaseOffset;

        public uint ExtraOffset;

        public uint PayloadOffset;

        public uint PayloadLength;
    }
}
