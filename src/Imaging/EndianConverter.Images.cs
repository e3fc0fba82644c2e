using System;
using System.Buffers.Binary;
using System.IO;

namespace Imaging
{
    /// <summary>
    /// The byte-order, text and stream helpers that the disk image readers call.
    /// </summary>
    public static partial class EndianConverter
    {
        public static ushort FromLittleEndian(ushort value)
        {
            return BitConverter.IsLittleEndian ? value : BinaryPrimitives.ReverseEndianness(value);
        }

        public static ulong FromLittleEndian(ulong value)
        {
            return BitConverter.IsLittleEndian ? value : BinaryPrimitives.ReverseEndianness(value);
        }

        /// <summary>A value read in host order from big-endian bytes.</summary>
        public static ushort Swap(ushort value)
        {
            return BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public static uint Swap(uint value)
        {
            return BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public static ulong Swap(ulong value)
        {
            return BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        /// <summary>The text up to its first NUL character.</summary>
        public static string CleanText(string text)
        {
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>Closes a stream, if there is one, ignoring any error.</summary>
        public static void DisposeQuietly(Stream stream)
        {
            try
            {
                stream?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        public static bool BytesEqual(byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
        {
            return first.AsSpan(firstOffset, count).SequenceEqual(second.AsSpan(secondOffset, count));
        }

        /// <summary>The byte order of a value read from bytes.</summary>
        public enum Endianness
        {
            LittleEndian,
            BigEndian
        }

        public static uint ReadUInt32(byte[] data, int offset, Endianness order)
        {
            return order == Endianness.LittleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset)) : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
        }
    }
}
