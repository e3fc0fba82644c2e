using System;
using System.IO;
using System.Text;

namespace App.Errors
{
    /// <summary>
    /// Reads the fields of a reply payload in the order WireWriter writes them: integers
    /// little-endian, strings as a two-byte length and UTF-8 bytes. Reading past the end throws.
    /// </summary>
    internal sealed class WireReader
    {
        private readonly byte[] data;
        private int position;

        public WireReader(byte[] data)
        {
            this.data = data;
        }

        private int Take(int count)
        {
            if (count < 0 || position + count > data.Length)
            {
                throw new EndOfStreamException();
            }
            int start = position;
            position += count;
            return start;
        }

        public byte ReadByte()
        {
            return data[Take(1)];
        }

        public ushort ReadUInt16()
        {
            return BitConverter.ToUInt16(data, Take(2));
        }

        public uint ReadUInt32()
        {
            return BitConverter.ToUInt32(data, Take(4));
        }

        public ulong ReadUInt64()
        {
            return BitConverter.ToUInt64(data, Take(8));
        }

        /// <summary>A signed 32-bit status.</summary>
        public int ReadStatus()
        {
            return BitConverter.ToInt32(data, Take(4));
        }

        /// <summary>A signed 32-bit count.</summary>
        public int ReadCount()
        {
            return BitConverter.ToInt32(data, Take(4));
        }

        public string ReadString()
        {
            int length = ReadUInt16();
            return Encoding.UTF8.GetString(data, Take(length), length);
        }

        public void Read(byte[] buffer, int offset, int count)
        {
            Array.Copy(data, Take(count), buffer, offset, count);
        }

        /// <summary>The bytes not read yet.</summary>
        public byte[] ReadRest()
        {
            int count = data.Length - position;
            byte[] rest = new byte[count];
            Array.Copy(data, Take(count), rest, 0, count);
            return rest;
        }
    }
}
