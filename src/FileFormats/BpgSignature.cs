/*
 * Recognizes BPG images by four magic bytes and sizes them from the header alone. ReadHeader skips
 * six fixed bytes, then reads width, height and image data length as variable-length numbers,
 * adding every byte it reads to fileSize. Recover stores length, width and height in Size,
 * SortOrder2 and IconIndex, and Decode reports only width and height.
 */
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FileFormats
{
    public class BpgSignature : FormatHandler
    {
        public BpgSignature()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.SigExtension(), Messages.FormatBPG()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            FormatDescriptor retFormat = null;

            if (bytes[0] == 'B' && bytes[1] == 'P' && bytes[2] == 'G' && bytes[3] == 0xFB)
                retFormat = Descriptors()[0];

            return retFormat;
        }


        public override void Decode(Stream stream, ref Image preview, ref string description, ref LoadStatus status, PropertyWriter propertyList, bool doPreview)
        {
            preview = null;
            status = LoadStatus.Image;

            long size = 0;
            int width = 0;
            int height = 0;
            string extension = Messages.Space();
            ReadHeader(stream, ref size, ref width, ref height, propertyList, ref extension, true);
        }

        public override void Recover(DiskReader diskStream, FileItem savedFile)
        {
            using (SourceStream stream = new SourceStream(diskStream, savedFile.TotalBytes))
            {
                ReadHeader(stream, ref savedFile.Size, ref savedFile.SortOrder2, ref savedFile.IconIndex, new PropertyWriter(), ref savedFile.Caption, false);
            }
        }

        /// <summary>
        /// Reads a big-endian base-128 number. Each byte shifts the result left 7 bits and adds its
        /// low 7 bits, and a clear top bit ends the number. Bytes 0x81 0x00 give 1, then 128. At
        /// most five bytes are read, and each adds 1 to fileSize.
        /// </summary>
        private int ReadeULEB128(Stream stream, ref long fileSize)
        {
            int ret = 0;
            int shift = 0;

            do
            {
                int tmp = stream.ReadByte();
                fileSize += 1;
                ret <<= 7;
                ret |= tmp & 127;
                if ((tmp & 128) == 0) break;
                shift += 7;
            } while (shift < 32);

            return ret;
        }

        public void ReadHeader(Stream stream, ref long fileSize, ref int width, ref int height, PropertyWriter propertyList, ref string extension, bool doPreview)
        {
            fileSize = 0;

            stream.ReadExactly(GetBuffer(), 0, 6);
            fileSize += 6;

            // read width
            width = this.ReadeULEB128(stream, ref fileSize);

            // read height
            height = ReadeULEB128(stream, ref fileSize);

            // read image data length
            int imageSize = this.ReadeULEB128(stream, ref fileSize);

            // The length is the header bytes read plus the declared data length. For example, 6
            // fixed bytes, three one-byte numbers and a data length of 1000 give 1009.
            fileSize += (long)imageSize;

            // Capped at 50,000,000 bytes.
            if (fileSize > 50000000)
                fileSize = 50000000;

            if (propertyList != null)
            {
                propertyList.Add(Localizer.Translate(Messages.PropWidth()), width.ToString());
                propertyList.Add(Localizer.Translate(Messages.PropHeight()), height.ToString());
            }
        }
    }
}
