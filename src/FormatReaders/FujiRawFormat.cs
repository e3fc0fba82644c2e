/*
 * Recognises a raw-image container by fixed header bytes, loads its embedded thumbnail for
 * preview, and sizes a recovered file from two header fields. Identify checks literal bytes within
 * the first 20. Decode and Recover each read a 128-byte header and first re-check its leading 16
 * ASCII bytes against the Messages.uJ() string before trusting any offsets. Multi-byte fields are
 * read at fixed positions through EndianConverter.Swap.
 */
using System;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    public class FujiRawFormat : FormatHandler
    {
        public FujiRawFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.ui()));
        }

        public override FormatDescriptor? Identify(byte[] bytes, DiskReader reader, long fileSize)
        {
            FormatDescriptor? returnValue = null;

            // Bytes 4 to 11 are not tested, so only the four-letter tag at 0 and the
            // eight-character tag at 12 must match.
            if (bytes[0] == 'F' && bytes[1] == 'U' && bytes[2] == 'J' && bytes[3] == 'I' && bytes[12] == 'R' && bytes[13] == 'A' && bytes[14] == 'W' && bytes[15] == ' ' && bytes[16] == '0' && bytes[17] == '2' && bytes[18] == '0' && bytes[19] == '1')
            {
                returnValue = Descriptors()[0];
            }

            return returnValue;
        }

        public override void Decode(Stream stream, ref Image thumbnail, ref string suggestedName, ref LoadStatus quality, PropertyWriter propertyList, bool isUpdate)
        {
            thumbnail = null;
            quality = LoadStatus.Image;
            byte[] buffer = GetBuffer();
            stream.ReadExactly(buffer, 0, 128);
            if (!System.Text.Encoding.ASCII.GetString(buffer, 0, 16).Equals(Messages.uJ()))
            {
                return;
            }

            // Offset 84 gives where the thumbnail data starts and offset 88 how many bytes it
            // holds.
            uint dataOffset = EndianConverter.Swap(BitConverter.ToUInt32(buffer, 84));
            uint thumbSize = EndianConverter.Swap(BitConverter.ToUInt32(buffer, 88));

            if (thumbSize < 5242880) //5MB
            {
                stream.Seek(dataOffset, SeekOrigin.Begin);
                var data = new byte[thumbSize];
                // ReadExactly throws if the stream ends before thumbSize bytes arrive.
                stream.ReadExactly(data, 0, (int)thumbSize);

                using var memStream = new MemoryStream();
                memStream.Write(data, 0, (int)thumbSize);
                memStream.Seek(0, SeekOrigin.Begin);
                thumbnail = new Bitmap(memStream);
            }
        }

        public override void Recover(DiskReader reader, FileItem item)
        {
            byte[] buffer = GetBuffer();
            using (var dataStream = new SourceStream(reader, item.TotalBytes))
            {
                dataStream.ReadExactly(buffer, 0, 128);
            }

            if (!System.Text.Encoding.ASCII.GetString(buffer, 0, 16).Equals(Messages.uJ()))
            {
                item.Size = 0;
                return;
            }

            // Bytes 100 and 104 give the raw data's start and length, and the file is taken to end
            // where that data ends.
            uint rawDataOffset = EndianConverter.Swap(BitConverter.ToUInt32(buffer, 100));
            uint rawDataLength = EndianConverter.Swap(BitConverter.ToUInt32(buffer, 104));

            // Widening to long before adding keeps the sum from wrapping: 0xFFFFFFF0 plus 0x20
            // would wrap to 0x10 as uint but stays 0x100000010 here, which the upper bound below
            // then rejects.
            long actualLength = (long)rawDataOffset + rawDataLength;
            // Accepted ends run from 128, the header size, to 1,073,741,824 bytes (1 GiB); outside
            // that range the item is marked through SetBusy and Size is left unchanged.
            if (actualLength < 128 || actualLength > 1073741824)
            {
                item.SetBusy(true);
                return;
            }

            item.Size = actualLength;
        }
    }
}
