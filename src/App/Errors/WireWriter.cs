/*
 * Builds a little-endian binary message in an in-memory buffer, one value at a time. Callers
 * append fields in the order the receiver expects and then take the finished bytes with ToBytes.
 * Strings are written as a two-byte length followed by their UTF-8 bytes.
 */
using System;
using System.IO;
using System.Text;

namespace App.Errors
{
    internal sealed class WireWriter
    {
        private readonly MemoryStream stream = new MemoryStream();

        public void Write8(byte value)
        {
            stream.WriteByte(value);
        }

        public void Write2(ushort value)
        {
            stream.WriteByte((byte)(value & 0xFF));
            stream.WriteByte((byte)((value >> 8) & 0xFF));
        }

        public void Write4(uint value)
        {
            stream.WriteByte((byte)(value & 0xFF));
            stream.WriteByte((byte)((value >> 8) & 0xFF));
            stream.WriteByte((byte)((value >> 16) & 0xFF));
            stream.WriteByte((byte)((value >> 24) & 0xFF));
        }

        public void Write3(ulong value)
        {
            // Writes the low 32 bits first, so 0x0000000100000002 becomes 02 00 00 00 01 00 00 00.
            this.Write4((uint)(value & 0xFFFFFFFFUL));
            this.Write4((uint)(value >> 32));
        }

        public void Write7(int value)
        {
            this.Write4((uint)value);
        }

        public void Write6(long value)
        {
            this.Write3((ulong)value);
        }

        public void Write5(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // The limit is 65535 encoded bytes, not characters, because the length prefix written
            // next is only two bytes wide.
            if (bytes.Length > 0xFFFF)
            {
                throw new ArgumentException(Framework.Messages.Cs());
            }
            this.Write2((ushort)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        public byte[] ToBytes()
        {
            return stream.ToArray();
        }
    }
}
