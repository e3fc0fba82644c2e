using System;
using System.IO;
using System.Text;
using App.Errors;

namespace Imaging
{
    /// <summary>
    /// The search, checksum, text and copy helpers that the format handlers call.
    /// </summary>
    public static partial class EndianConverter
    {

        public static long ToLong(ulong value)
        {
            return (long)value;
        }

        /// <summary>
        /// Where the ASCII bytes of the text first start in bytes[start..end), or -1. An end of 0
        /// or past the array means the end of the array; a negative start means 0.
        /// </summary>
        public static int IndexOf(byte[] bytes, string text, int start, int end)
        {
            return IndexOf(bytes, Encoding.ASCII.GetBytes(text), start, end);
        }

        public static int IndexOf(byte[] bytes, byte[] pattern, int start, int end)
        {
            if (end <= 0 || end > bytes.Length)
            {
                end = bytes.Length;
            }
            if (start < 0)
            {
                start = 0;
            }
            if (pattern.Length == 0 || start >= end)
            {
                return -1;
            }
            int found = bytes.AsSpan(start, end - start).IndexOf(pattern);
            return found < 0 ? -1 : start + found;
        }

        /// <summary>
        /// Reads forward from the reader's position, at most limit bytes, for the pattern. Gives
        /// how far past that position the first match ends, or limit when there is none.
        /// </summary>
        public static long ByteSearch(DiskReader reader, byte[] pattern, long limit)
        {
            byte[] window = new byte[65536 + pattern.Length];
            int kept = 0;
            long scanned = 0;
            while (scanned < limit)
            {
                int count = (int)Math.Min(65536, limit - scanned);
                reader.Read(window, kept, count);
                int found = window.AsSpan(0, kept + count).IndexOf(pattern);
                if (found >= 0)
                {
                    return scanned - kept + found + pattern.Length;
                }
                scanned += count;
                int keep = Math.Min(pattern.Length - 1, kept + count);
                Array.Copy(window, kept + count - keep, window, 0, keep);
                kept = keep;
            }
            return limit;
        }

        /// <summary>
        /// Reads forward from the stream's position, at most limit bytes, for the pattern. On a
        /// match, leaves the stream at the match, adds the distance to position and gives true;
        /// otherwise gives false. Searching starts skip bytes past the position.
        /// </summary>
        public static bool SeekPattern(Stream stream, byte[] pattern, long limit, ref long position, int skip)
        {
            long start = stream.Position;
            byte[] window = new byte[65536 + pattern.Length];
            int kept = 0;
            long scanned = skip;
            stream.Seek(skip, SeekOrigin.Current);
            while (scanned < limit)
            {
                int count = stream.Read(window, kept, (int)Math.Min(65536, limit - scanned));
                if (count <= 0)
                {
                    break;
                }
                int found = window.AsSpan(0, kept + count).IndexOf(pattern);
                if (found >= 0)
                {
                    long distance = scanned - kept + found;
                    stream.Seek(start + distance, SeekOrigin.Begin);
                    position += distance;
                    return true;
                }
                scanned += count;
                int keep = Math.Min(pattern.Length - 1, kept + count);
                Array.Copy(window, kept + count - keep, window, 0, keep);
                kept = keep;
            }
            return false;
        }

        private static uint[] crcTable;

        /// <summary>
        /// The CRC-32 (as in zip and gzip) of bytes[offset..offset+count), carried on from crc;
        /// start with 0.
        /// </summary>
        public static uint Crc32(uint crc, byte[] bytes, int offset, int count)
        {
            uint[] table = crcTable;
            if (table == null)
            {
                table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                crcTable = table;
            }
            crc = ~crc;
            for (int i = offset; i < offset + count; i++)
            {
                crc = table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        /// <summary>
        /// The readable text in the first count bytes of the stream: printable ASCII characters,
        /// tabs and line ends, with everything else left out.
        /// </summary>
        public static string ExtractText(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            int read = 0;
            int n;
            while (read < count && (n = stream.Read(bytes, read, count - read)) > 0)
            {
                read += n;
            }
            StringBuilder text = new StringBuilder(read);
            for (int i = 0; i < read; i++)
            {
                byte b = bytes[i];
                if ((b >= 32 && b < 127) || b == 9 || b == 10 || b == 13)
                {
                    text.Append((char)b);
                }
            }
            return text.ToString();
        }

        /// <summary>Copies count bytes from the source's position to the destination.</summary>
        public static void CopyBytes(Stream source, Stream destination, long count)
        {
            byte[] buffer = new byte[(int)Math.Min(Math.Max(count, 1), 65536)];
            while (count > 0)
            {
                int n = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n <= 0)
                {
                    break;
                }
                destination.Write(buffer, 0, n);
                count -= n;
            }
        }

        /// <summary>The text with the characters a file name can't hold replaced by '_'.</summary>
        public static string SafeFileName(string name)
        {
            char[] chars = name.ToCharArray();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == '\\' || chars[i] == '/' || chars[i] == ':' || chars[i] == '*' || chars[i] == '?' || chars[i] == '"' || chars[i] == '<' || chars[i] == '>' || chars[i] == '|')
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }
    }
}
