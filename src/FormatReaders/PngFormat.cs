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
    /// PNG and MNG pictures: told by their signature and sized by walking the chunk list up to the
    /// end chunk, a bad chunk or the size cap.
    /// </summary>
    public class PngFormat : FormatHandler
    {
        /// <summary>
        /// The walk stops once this many bytes are counted and keeps that size.
        /// </summary>
        private const int MaxSize = 50000000;

        /// <summary>
        /// A chunk longer than this is taken for a bad one.
        /// </summary>
        private const uint MaxChunkSize = 10000000;

        public PngFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), new List<string> { "png" }));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), new List<string> { "mng" }));
        }

        /// <summary>
        /// Only the first four bytes are examined.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            FormatDescriptor result = null;

            // 0x89 "PNG"
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                result = Descriptors()[0];
            }

            // 0x8A "MNG"
            if (bytes[0] == 0x8A && bytes[1] == 0x4D && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                result = Descriptors()[1];
            }

            return result;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Image;

            // An MNG animation has no decoder here, so it gets no preview.
            stream.ReadExactly(GetBuffer(), 0, 4);
            if (GetBuffer()[0] == 0x8A)
            {
                return;
            }

            stream.Seek(0, SeekOrigin.Begin);
            image = new Bitmap(stream);
            if (properties != null)
            {
                properties.Add(Localizer.Translate(Messages.PropWidth()), (long)image.Width, true);
                properties.Add(Localizer.Translate(Messages.PropHeight()), (long)image.Height, true);
                properties.Add(Localizer.Translate(Messages.PropColors()), image.PixelFormat.ToString());
            }
        }

        /// <summary>
        /// Counts the signature and every chunk (length, type, data, CRC). The first chunk must be
        /// the header chunk (IHDR, or MHDR for MNG), whose first two fields give the width and
        /// height; every later type byte must lie between 'A' and 'z'. A bad chunk ends the walk
        /// with its 8-byte length and type counted. The CRC is not checked.
        /// </summary>
        public override void Recover(DiskReader reader, FileItem item)
        {
            byte[] buffer = GetBuffer();
            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, 8);
            item.Size = 8;
            bool isMng = buffer[0] == 0x8A && buffer[1] == 0x4D && buffer[2] == 0x4E && buffer[3] == 0x47;

            bool first = true;
            while (item.Size <= MaxSize)
            {
                reader.Read(buffer, 0, 8);
                item.Size += 8;
                // Chunk lengths are stored big-endian.
                uint chunkLength = EndianConverter.Swap(BitConverter.ToUInt32(buffer, 0));
                byte a = buffer[4], b = buffer[5], c = buffer[6], d = buffer[7];

                if (first)
                {
                    // 'I' or 'M', then "HDR"
                    if (a != (isMng ? 0x4D : 0x49) || b != 0x48 || c != 0x44 || d != 0x52)
                    {
                        return;
                    }
                    first = false;

                    if (chunkLength >= 8)
                    {
                        reader.Read(buffer, 0, 8);
                        item.SortOrder2 = (int)Math.Min(int.MaxValue, EndianConverter.Swap(BitConverter.ToUInt32(buffer, 0)));
                        item.IconIndex = (int)Math.Min(int.MaxValue, EndianConverter.Swap(BitConverter.ToUInt32(buffer, 4)));
                    }
                }
                else
                {
                    // Chunk type letters: the range 65 to 122 also lets through the six bytes
                    // between 'Z' and 'a'.
                    if (a < 65 || a > 122 || b < 65 || b > 122 || c < 65 || c > 122 || d < 65 || d > 122)
                    {
                        return;
                    }
                }

                if (chunkLength > MaxChunkSize)
                {
                    return;
                }

                // The data and the 4-byte CRC.
                item.Size += chunkLength + 4;
                reader.Seek(item.TotalBytes + item.Size);

                // IEND, or MEND for MNG
                if (a == (isMng ? 0x4D : 0x49) && b == 0x45 && c == 0x4E && d == 0x44)
                {
                    return;
                }
            }
        }
    }
}
