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
    /// ZSoft PCX pictures: a 128-byte header, run-length encoded scan lines and, in version 5
    /// files of 8 bits and one plane, a 256-colour palette after the marker byte 0x0C.
    /// </summary>
    public class PcxFormat : FormatHandler
    {
        private const int HeaderSize = 128;

        /// <summary>
        /// The marker byte and 256 RGB entries.
        /// </summary>
        private const int PaletteSize = 769;

        public PcxFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), new List<string> { "pcx" }));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            if (CheckHeader(bytes, out _, out _, out _))
            {
                return Descriptors()[0];
            }

            return null;
        }

        /// <summary>
        /// Byte 0 is 0x0A, the version (byte 1) is 0, 2, 3, 4 or 5, the encoding (byte 2) is 1
        /// (run-length), the bits per pixel of a plane (byte 3) are 1, 2, 4 or 8, the window
        /// (words at 4 to 10) has its maximum at or past its minimum, the reserved byte 64 is 0,
        /// the plane count (byte 65) is 1 to 4, and the bytes per line of a plane (word at 66)
        /// hold at least one row of pixels. rasterBytes is the size of the decoded raster.
        /// </summary>
        private static bool CheckHeader(byte[] header, out int width, out int height, out long rasterBytes)
        {
            width = height = 0;
            rasterBytes = 0;
            if (header.Length < HeaderSize || header[0] != 0x0A)
            {
                return false;
            }

            byte version = header[1];
            byte bitsPerPixel = header[3];
            byte planes = header[65];
            if ((version != 0 && version != 2 && version != 3 && version != 4 && version != 5) || header[2] != 1 ||
                (bitsPerPixel != 1 && bitsPerPixel != 2 && bitsPerPixel != 4 && bitsPerPixel != 8) ||
                header[64] != 0 || planes < 1 || planes > 4)
            {
                return false;
            }

            int xMin = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(header, 4));
            int yMin = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(header, 6));
            int xMax = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(header, 8));
            int yMax = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(header, 10));
            int bytesPerLine = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(header, 66));
            if (xMax < xMin || yMax < yMin)
            {
                return false;
            }

            width = xMax - xMin + 1;
            height = yMax - yMin + 1;
            if (bytesPerLine < ((long)width * bitsPerPixel + 7) / 8)
            {
                return false;
            }

            rasterBytes = (long)bytesPerLine * planes * height;
            return true;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Image;
            // Rewinds so the reader starts at the header.
            _ = stream.Seek(0, SeekOrigin.Begin);
            ImageData pcxFile = PcxReader.Load(stream);
            if (pcxFile == null)
            {
                return;
            }

            if (properties != null)
            {
                properties.Add(Localizer.Translate(Messages.PropWidth()), (long)pcxFile.Width, true);
                properties.Add(Localizer.Translate(Messages.PropHeight()), (long)pcxFile.Height, true);
            }

            image = ImageFactory.FromImageData(pcxFile);
        }

        /// <summary>
        /// The encoded raster is walked until it decodes to bytes per line x planes x height
        /// bytes: a byte with its top two bits set repeats the next byte (its low six bits) times,
        /// any other byte stands for itself. The 769-byte palette is counted only when its marker
        /// byte 0x0C follows the raster of a version 5 file of 8 bits and one plane.
        /// </summary>
        public override void Recover(DiskReader reader, FileItem item)
        {
            byte[] buffer = GetBuffer();
            item.Size = 0;
            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, HeaderSize);
            if (!CheckHeader(buffer, out int width, out int height, out long rasterBytes))
            {
                return;
            }

            item.SortOrder2 = width;
            item.IconIndex = height;
            bool hasPalette = buffer[1] == 5 && buffer[3] == 8 && buffer[65] == 1;

            long position = HeaderSize;
            long decoded = 0;
            bool runValue = false;
            while (decoded < rasterBytes || runValue)
            {
                reader.Read(buffer, 0, buffer.Length);
                int i = 0;
                for (; i < buffer.Length && (decoded < rasterBytes || runValue); i++)
                {
                    byte c = buffer[i];
                    if (runValue)
                    {
                        // The value byte of a run; the count was added with the count byte.
                        runValue = false;
                    }
                    else if ((c & 0xC0) == 0xC0)
                    {
                        decoded += c & 0x3F;
                        runValue = true;
                    }
                    else
                    {
                        decoded++;
                    }
                }
                position += i;
            }

            if (hasPalette)
            {
                reader.Seek(item.TotalBytes + position);
                reader.Read(buffer, 0, 1);
                if (buffer[0] == 0x0C)
                {
                    position += PaletteSize;
                }
            }

            item.Size = position;
        }
    }
}
