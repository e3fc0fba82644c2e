using System;
using Imaging;

namespace App.Headers
{
    public struct NameRecord
    {
        public static NameRecord Parse(byte[] data, int offset)
        {
            return new NameRecord
            {
                Hash = EndianConverter.Convert(BitConverter.ToUInt32(data, offset)),
                Index = EndianConverter.Convert(BitConverter.ToUInt32(data, offset + 4)),
                Length = EndianConverter.Convert(BitConverter.ToUInt16(data, offset + 8)),
                Kind = (EntryKind)data[offset + 10]
            };
        }

        public uint Hash;

        public uint Index;

        public ushort Length;

        public EntryKind Kind;
    }
}
