using System;
using System.IO;
using System.Text;

namespace Imaging
{
    public static partial class EndianConverter
    {
        /// <summary>Separates the folders of a path inside a volume.</summary>
        public static readonly char PathSeparator = Path.DirectorySeparatorChar;

    
        /// <summary>
        /// A Windows file time (100-nanosecond ticks since 1601-01-01 UTC) as a UTC date; a value
        /// outside the DateTime range gives DateTime.MinValue.
        /// </summary>
        public static DateTime FromFileTime(long fileTime)
        {
            if (fileTime < 0 || fileTime > DateTime.MaxValue.ToFileTimeUtc())
            {
                return DateTime.MinValue;
            }
            return DateTime.FromFileTimeUtc(fileTime);
        }

        /// <summary>A GUID stored in its little-endian byte layout, 16 bytes at offset.</summary>
        public static Guid ReadGuid(byte[] data, int offset)
        {
            return new Guid(data.AsSpan(offset, 16));
        }
    }
}
