using System;
using Imaging;

namespace App.Headers
{
    public struct ExtentRecord2
    {
        public static ExtentRecord2 Parse(byte[] data, int offset)
        {
            return new ExtentRecord2
            {
                Index = EndianConverter.Convert(BitConverter.ToUInt32(data, offset)),
                Size = EndianConverter.Convert(BitConverter.ToUInt32(data, offset + 4)),
                Count = EndianConverter.Convert(BitConverter.ToUInt32(data, offset + 8)),
                Hash = EndianConverter.Convert(BitConverter.ToUInt64(data, offset + 12)),
                Reserved = EndianConverter.Convert(BitConverter.ToUInt32(data, offset + 20))
            };
        }

        public uint Index;

        public uint Size;

        public uint Count;

        public ulong Hash;

        public uint Reserved;
    }
}
