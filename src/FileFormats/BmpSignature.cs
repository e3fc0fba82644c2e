/*
 * Validates a BMP file header and DIB header held in a 134-byte buffer and derives the file's
 * length from them. Identify and Recover both go through checkHeader. Recover re-reads 134 bytes
 * at the hit, stores length, width and height in Size, SortOrder2 and IconIndex, and calls SetBusy
 * with true when no length was found. Decode loads the whole stream into memory and lets
 * System.Drawing build the preview and its properties.
 */
using System;
using System.Drawing;
using System.IO;
using System.Buffers.Binary;
using App.Errors;
using DiskDigger.Formats;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FileFormats
{
    /// <summary>
    /// Signature for Windows Bitmap file
    /// </summary>
    public class BmpSignature : FormatHandler
    {
        /// <summary>
        /// Allowed DIB header sizes, read from byte 14.
        /// </summary>
        private static readonly int[] HeaderSizes = new int[] { 12, 16, 40, 52, 56, 64, 108, 124 };
        private static readonly int[] PlaneDepths = new int[] { 1, 2, 4, 8, 16, 24, 32, 64 };
        /// <summary>
        /// Depths allowed with the 12-byte core header; PlaneDepths applies to every larger header.
        /// </summary>
        private static readonly int[] BmpDepths = new int[] { 1, 4, 8, 24 };

        public BmpSignature()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.SigExtension(), Messages.FormatBMP()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            if (!checkHeader(bytes, out _, out _, out _))
                return null;
            return Descriptors()[0];
        }

        private static ushort Read16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset));
        private static uint Read32(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
        private static int ReadI32(byte[] bytes, int offset) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset));

        private static bool checkHeader(byte[] header, out long size, out int width, out int height)
        {
            size = width = height = 0;
            // Needs all 134 bytes, the "BM" magic and zero reserved words at 6 and 8. offset is
            // the file-size field at byte 2, and listoffset is the pixel-data offset at byte 10.
            if (header.Length < 134 || header[0] != 'B' || header[1] != 'M' || Read16(header, 6) != 0 || Read16(header, 8) != 0) return false;
            var offset = Read32(header, 2);
            var listoffset = Read32(header, 10);
            var headerSize = ReadI32(header, 14);
            // Pixel data must start after the 14-byte file header plus the DIB header, and no more
            // than 1 MiB in.
            if (Array.IndexOf(HeaderSizes, (int)headerSize) < 0 || listoffset < 14 + headerSize || listoffset > 1048576) return false;
            int depth;
            uint compression = 0;
            long imageSize = 0;
            if (headerSize == 12)
            {
                width = Read16(header, 18);
                height = Read16(header, 20);
                depth = Read16(header, 24);
                if (Read16(header, 22) != 1 || Array.IndexOf(BmpDepths, (int)depth) < 0) return false;
            }
            else
            {
                width = ReadI32(header, 18);
                height = ReadI32(header, 22);
                // A negative height marks a top-down image. int.MinValue cannot be negated, so it
                // becomes 0 and fails the range check below.
                height = height == int.MinValue ? 0 : Math.Abs(height);
                depth = Read16(header, 28);
                if (headerSize > 16)
                {
                    compression = Read32(header, 30);
                    imageSize = Read32(header, 34);
                }
                // Planes must be 1 and compression at most 6; depth 0 is accepted only with
                // compression 4 or 5.
                if (Read16(header, 26) != 1 || compression > 6 || (depth == 0 ? compression != 4 && compression != 5 : Array.IndexOf(PlaneDepths, (int)depth) < 0)) return false;
            }
            if (width <= 0 || width > 100000 || height <= 0 || height > 100000) return false;
            // For these compressions each row is padded to 32 bits. Width 10 at depth 24 gives
            // (240 + 31) / 32 * 4 = 32 bytes per row, and height 5 makes 160. Other cases use the
            // header's image-size field.
            long minimgsize = compression == 0 || (compression == 3 && headerSize != 64) || compression == 6 ? (((long)width * depth + 31) / 32 * 4) * height : imageSize;
            // When no image size is known, the file-size field is used only if it lies beyond the
            // pixel offset; otherwise size stays 0 but the header still passes.
            if (minimgsize == 0)
            {
                if (offset > listoffset) size = offset;
                return true;
            }
            var maxoffset = listoffset + minimgsize;
            // A 124-byte header whose field at 70 holds 0x4D424544 has extra data placed by the
            // offset and size at 126 and 130, counted after the 14-byte file header; its end can
            // push maxoffset further.
            if (headerSize == 124 && Read32(header, 70) == 0x4D424544) maxoffset = Math.Max(maxoffset, 14 + Read32(header, 126) + Read32(header, 130));
            if (maxoffset > uint.MaxValue) return false;
            // The file-size field wins only when it lies at or up to 64 KiB past the computed end.
            // With listoffset 54 and 160 image bytes the end is 214: a field of 214 is kept, while
            // a field of 100000 gives 214.
            size = offset >= maxoffset && offset - maxoffset <= 65536 ? offset : maxoffset;
            return true;
        }

        public override void Decode(Stream stream, ref Image preview, ref string description, ref LoadStatus status, PropertyWriter propertyList, bool doPreview)
        {
            preview = null;

            using (MemoryStream bufStream = new MemoryStream((int)stream.Length))
            {
                EndianConverter.CopyBytes(stream, bufStream, (int)stream.Length);
                bufStream.Flush();
                bufStream.Seek(0, SeekOrigin.Begin);
                preview = new Bitmap(bufStream);
            }

            propertyList?.Add(Localizer.Translate(Messages.PropWidth()), (long)preview.Width, true);
            propertyList?.Add(Localizer.Translate(Messages.PropHeight()), (long)preview.Height, true);
            propertyList?.Add(Localizer.Translate(Messages.PropColors()), preview.PixelFormat.ToString());
        }

        public override void Recover(DiskReader diskStream, FileItem savedFile)
        {
            diskStream.Seek(savedFile.TotalBytes);
            byte[] header = new byte[134];
            diskStream.Read(header, 0, 134);
            // The return value is ignored; a failed check leaves all three outputs at 0, so
            // SetBusy receives true.
            checkHeader(header, out savedFile.Size, out savedFile.SortOrder2, out savedFile.IconIndex);
            savedFile.SetBusy(savedFile.Size == 0);
        }
    }
}
