using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    /// <summary>
    /// Netpbm pictures: PBM, PGM and PPM, in plain (P1, P2, P3) and raw (P4, P5, P6) form. The
    /// header is the magic number, then width, height and (except for PBM) the maximum sample
    /// value as decimal numbers, separated by whitespace and '#' comments.
    /// </summary>
    public class PnmFormat : FormatHandler
    {
        /// <summary>
        /// Width and height above this are not taken for a picture.
        /// </summary>
        private const int MaxDimension = 100000;

        /// <summary>
        /// The walk through a plain raster stops once this many bytes are counted and keeps that
        /// size.
        /// </summary>
        private const int MaxSize = 50000000;

        /// <summary>
        /// How much of the file is read for its header in Recover.
        /// </summary>
        private const int HeaderBytes = 4096;

        public PnmFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), new List<string> { "pnm", "pbm", "pgm", "ppm" }));
        }

        /// <summary>
        /// The whole header must lie in bytes.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            if (ParseHeader(bytes, bytes.Length, out _, out _, out _, out _) > 0)
            {
                return Descriptors()[0];
            }

            return null;
        }

        private static bool IsWhitespace(byte c)
        {
            return c == 0x20 || c == 0x09 || c == 0x0A || c == 0x0D || c == 0x0B || c == 0x0C;
        }

        /// <summary>
        /// Gives the length of the header, up to and including the single whitespace byte after
        /// its last number, or -1 when bytes[0..count) does not begin with a whole, valid header.
        /// kind is the digit after 'P'.
        /// </summary>
        private static int ParseHeader(byte[] bytes, int count, out int kind, out int width, out int height, out int maxValue)
        {
            kind = width = height = maxValue = 0;
            if (count < 3 || bytes[0] != 0x50 || bytes[1] < 0x31 || bytes[1] > 0x36)
            {
                return -1;
            }
            kind = bytes[1] - 0x30;

            int fieldCount = kind == 1 || kind == 4 ? 2 : 3;
            int[] fields = new int[3];
            int pos = 2;
            for (int i = 0; i < fieldCount; i++)
            {
                // Each number follows at least one whitespace byte or comment.
                int start = pos;
                while (pos < count && (IsWhitespace(bytes[pos]) || bytes[pos] == 0x23))
                {
                    if (bytes[pos] == 0x23)
                    {
                        // A comment runs to the end of its line.
                        while (pos < count && bytes[pos] != 0x0A && bytes[pos] != 0x0D)
                        {
                            pos++;
                        }
                    }
                    else
                    {
                        pos++;
                    }
                }
                if (pos == start || pos >= count)
                {
                    return -1;
                }

                // At most 6 digits, which holds every accepted value.
                long value = 0;
                int digits = 0;
                while (pos < count && bytes[pos] >= 0x30 && bytes[pos] <= 0x39)
                {
                    if (++digits > 6)
                    {
                        return -1;
                    }
                    value = value * 10 + (bytes[pos] - 0x30);
                    pos++;
                }
                if (digits == 0)
                {
                    return -1;
                }
                fields[i] = (int)value;
            }

            // The last number is followed by one whitespace byte; in the raw forms the raster
            // starts right after it.
            if (pos >= count || !IsWhitespace(bytes[pos]))
            {
                return -1;
            }
            pos++;

            width = fields[0];
            height = fields[1];
            maxValue = fieldCount == 3 ? fields[2] : 1;
            if (width < 1 || width > MaxDimension || height < 1 || height > MaxDimension || maxValue < 1 || maxValue > 65535)
            {
                return -1;
            }

            return pos;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Image;
            // Rewinds so the reader starts at the header.
            _ = stream.Seek(0, SeekOrigin.Begin);
            ImageData pnmFile = PnmReader.Load(stream);
            if (pnmFile == null)
            {
                return;
            }

            if (properties != null)
            {
                properties.Add(Localizer.Translate(Messages.PropWidth()), (long)pnmFile.Width, true);
                properties.Add(Localizer.Translate(Messages.PropHeight()), (long)pnmFile.Height, true);
            }

            image = ImageFactory.FromImageData(pnmFile);
        }

        /// <summary>
        /// A raw raster's size follows from the header: PBM packs 8 pixels a byte with each row
        /// starting on a byte, PGM has one sample a pixel and PPM three, of one byte when the
        /// maximum value is below 256 and two otherwise. A plain raster is walked: it ends after
        /// its last sample and the whitespace up to and including the next line feed; a byte that
        /// is neither whitespace nor a digit ends it early, before that byte.
        /// </summary>
        public override void Recover(DiskReader reader, FileItem item)
        {
            byte[] buffer = GetBuffer();
            item.Size = 0;
            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, HeaderBytes);
            int headerLength = ParseHeader(buffer, HeaderBytes, out int kind, out int width, out int height, out int maxValue);
            if (headerLength < 0)
            {
                return;
            }

            item.SortOrder2 = width;
            item.IconIndex = height;

            long pixels = (long)width * height;
            int sampleBytes = maxValue < 256 ? 1 : 2;
            switch (kind)
            {
                case 4:
                    item.Size = headerLength + (long)((width + 7) / 8) * height;
                    return;
                case 5:
                    item.Size = headerLength + pixels * sampleBytes;
                    return;
                case 6:
                    item.Size = headerLength + pixels * 3 * sampleBytes;
                    return;
            }

            // P1 has one digit a pixel, with or without whitespace between; P2 one number a pixel
            // and P3 three.
            long samples = kind == 3 ? pixels * 3 : pixels;
            long counted = 0;
            bool inNumber = false;
            long position = headerLength;
            reader.Seek(item.TotalBytes + position);
            while (position < MaxSize)
            {
                reader.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < buffer.Length; i++, position++)
                {
                    byte c = buffer[i];
                    bool digit = c >= 0x30 && c <= 0x39;
                    // A number ends at the first byte that is not a digit.
                    if (inNumber && !digit)
                    {
                        counted++;
                        inNumber = false;
                    }

                    if (counted == samples)
                    {
                        // The whitespace after the last sample, up to the line feed.
                        if (!IsWhitespace(c))
                        {
                            item.Size = position;
                            return;
                        }
                        if (c == 0x0A)
                        {
                            item.Size = position + 1;
                            return;
                        }
                    }
                    else if (digit && kind != 1)
                    {
                        inNumber = true;
                    }
                    else if (c == 0x30 || c == 0x31)
                    {
                        counted++;
                    }
                    else if (!IsWhitespace(c))
                    {
                        item.Size = position;
                        return;
                    }
                }
            }

            item.Size = position;
        }
    }
}
