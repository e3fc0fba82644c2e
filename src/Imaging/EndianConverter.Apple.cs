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
    }
}
