using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    /// <summary>
    /// PDF documents: "%PDF-" and a version. The length runs through the "%%EOF" marker that
    /// ends the last section, incremental updates included.
    /// </summary>
    public class PdfFormat : FormatHandler
    {
        /// <summary>How far from the start the end marker is looked for.</summary>
        private const long SearchLimit = 500000000L;

        private static readonly byte[] EndMarker = { 0x25, 0x25, 0x45, 0x4F, 0x46 };

        public PdfFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, true, Messages.kx(), new List<string> { "PDF" }));
        }

        /// <summary>
        /// "%PDF-", a version digit and a dot, as in "%PDF-1.7".
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            FormatDescriptor result = null;
            if (bytes[0] == '%' && bytes[1] == 'P' && bytes[2] == 'D' && bytes[3] == 'F' && bytes[4] == '-'
                && bytes[5] >= '1' && bytes[5] <= '9' && bytes[6] == '.')
            {
                result = Descriptors()[0];
            }

            return result;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            // No preview is produced for this format; only the status is set.
            image = null;
            status = LoadStatus.Image;
        }

        public override void Recover(DiskReader reader, FileItem item)
        {
            item.Size = FindEnd(reader, item.TotalBytes);
            if (item.Size == 0)
            {
                EndianConverter.Log(Descriptors()[0].Name() + Messages.Bc() + item.TotalBytes + ": no end marker");
            }
        }

        /// <summary>
        /// Finds each "%%EOF" in turn, and the file ends with it and its end-of-line (CR, LF or
        /// CR LF). One that is followed (past white space) by another section of an incremental
        /// update, "xref" or an object "n g obj", is not the last: the search goes on, and when no
        /// later marker comes before the limit or the end of the disk, that one ends the file.
        /// Gives 0 when there is no marker.
        /// </summary>
        private static long FindEnd(DiskReader reader, long start)
        {
            long limit = Math.Min(reader.GetLength() - start, SearchLimit);
            byte[] window = new byte[65536 + EndMarker.Length];
            byte[] after = new byte[40];
            int kept = 0;
            long scanned = 0;
            long lastEnd = 0;
            while (scanned < limit)
            {
                int count = (int)Math.Min(65536, limit - scanned);
                reader.Seek(start + scanned);
                reader.Read(window, kept, count);
                int searchFrom = 0;
                while (true)
                {
                    int found = window.AsSpan(searchFrom, kept + count - searchFrom).IndexOf(EndMarker);
                    if (found < 0)
                    {
                        break;
                    }

                    long markerEnd = scanned - kept + searchFrom + found + EndMarker.Length;
                    reader.Seek(start + markerEnd);
                    reader.Read(after, 0, after.Length);
                    int lineEnd = 0;
                    if (after[0] == '\r')
                    {
                        lineEnd = after[1] == '\n' ? 2 : 1;
                    }
                    else if (after[0] == '\n')
                    {
                        lineEnd = 1;
                    }

                    lastEnd = Math.Min(markerEnd + lineEnd, reader.GetLength() - start);
                    if (!StartsSection(after))
                    {
                        return lastEnd;
                    }

                    searchFrom += found + 1;
                }

                scanned += count;
                int keep = Math.Min(EndMarker.Length - 1, kept + count);
                Array.Copy(window, kept + count - keep, window, 0, keep);
                kept = keep;
            }

            return lastEnd;
        }

        /// <summary>
        /// Whether the bytes, past leading white space, begin "xref" or "n g obj".
        /// </summary>
        private static bool StartsSection(byte[] bytes)
        {
            int i = 0;
            while (i < bytes.Length && IsWhiteSpace(bytes[i]))
            {
                i++;
            }

            if (i + 4 <= bytes.Length && bytes[i] == 'x' && bytes[i + 1] == 'r' && bytes[i + 2] == 'e' && bytes[i + 3] == 'f')
            {
                return true;
            }

            for (int part = 0; part < 2; part++)
            {
                int digits = i;
                while (i < bytes.Length && bytes[i] >= '0' && bytes[i] <= '9')
                {
                    i++;
                }

                if (i == digits || i >= bytes.Length || !IsWhiteSpace(bytes[i]))
                {
                    return false;
                }

                while (i < bytes.Length && IsWhiteSpace(bytes[i]))
                {
                    i++;
                }
            }

            return i + 3 <= bytes.Length && bytes[i] == 'o' && bytes[i + 1] == 'b' && bytes[i + 2] == 'j';
        }

        private static bool IsWhiteSpace(byte value)
        {
            return value == ' ' || value == '\r' || value == '\n' || value == '\t' || value == '\f' || value == 0;
        }
    }
}
