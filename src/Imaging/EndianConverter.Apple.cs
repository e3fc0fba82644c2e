using System;

namespace Imaging
{
    public static partial class EndianConverter
    {
        /// <summary>
        /// An HFS or HFS+ date: seconds since midnight, January 1, 1904. Zero (never set) gives
        /// that epoch.
        /// </summary>
        public static DateTime FromHfsTime(ulong seconds)
        {
            return new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        /// <summary>
        /// A GUID stored in big-endian byte order (an APFS UUID), 16 bytes at offset.
        /// </summary>
        public static Guid Swap(byte[] data, int offset)
        {
            return new Guid(data.AsSpan(offset, 16), true);
        }
    }
}
