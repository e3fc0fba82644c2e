/*
 * Recognizes FLV video by its signature and walks its tag chain to measure how long a carved file
 * is. Identify checks the three signature bytes and that byte 4 has no bits outside 0x05. Recover
 * opens a SourceStream at item.TotalBytes and lets ReadMetadata write its byte count into
 * item.Size. That count is the header length from byte 5, then 4 + 11 + data-size bytes per tag
 * until a tag fails a check. Decode only reports an Image status with no picture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DiskDigger.Formats;
using Imaging;
using App.Errors;
using FormatReaders;


namespace FileFormats
{
    public class FlvHandler : FormatHandler // FlashVideo (FLV)
    {
        public FlvHandler()
            : base()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Video, true, Framework.Messages.LG(), new List<string> { Framework.Messages.RE() }));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            FormatDescriptor result = null;

            // 'FLV' signature, reserved flag bits clear
            if ((bytes[0] == 0x46) && (bytes[1] == 0x4C) && (bytes[2] == 0x56) && ((bytes[4] & 0xFA) == 0))
            {
                result = Descriptors()[0];
            }

            return result;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Image;
        }

        public override void Recover(DiskReader reader, ViewModels.FileItem item)
        {
            using (SourceStream virtualFS = new SourceStream(reader, item.TotalBytes))
            {
                ReadMetadata(virtualFS, ref item.Size, null);
            }
        }

        public void ReadMetadata(Stream stream, ref long length, PropertyWriter propertyList)
        {
            length = 0;
            // Nine bytes cover the signature, byte 4 and the 32-bit header-length field at offset
            // 5, which passes through EndianConverter.Swap to become headerLength.
            stream.ReadExactly(FormatHandler.GetBuffer(), 0, 9);

            int headerLength = (int)EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 5));

            length += headerLength;
            headerLength -= 9;
            if (headerLength > 0)
            {
                stream.Seek(headerLength, System.IO.SeekOrigin.Current);
            }

            // A header length under 9 stops here with length already set to that value, and no
            // tags are read.
            if (headerLength < 0)
            {
                return;
            }

            uint lastTagLength = 0;

            // The loop ends only through a break and has no count or size cap; a read past the end
            // of the stream throws from ReadExactly.
            while (true)
            {
                // Fifteen bytes are the 4-byte previous-tag length followed by the 11-byte tag
                // header, so the seek below skips just the tag's data.
                stream.ReadExactly(FormatHandler.GetBuffer(), 0, 15);
                int i = 0;

                // previous tag length
                uint previousTagLength = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 0));
                i += 4;
                // The first tag's field is compared against lastTagLength = 0, and a zero field is
                // accepted anywhere. Otherwise the field must equal the previous tag's data size
                // plus 11.
                if ((previousTagLength > 0) && (previousTagLength != lastTagLength))
                {
                    break; // previous tag length does not match
                }

                length += 4;

                byte tagType = FormatHandler.GetBuffer()[i++];
                if ((tagType != 8) && (tagType != 9) && (tagType != 18))
                    break; // unexpected tag type

                // 24-bit tag data size
                int tagDataSize = FormatHandler.GetBuffer()[i++] << 16;
                tagDataSize += FormatHandler.GetBuffer()[i++] << 8;
                tagDataSize += FormatHandler.GetBuffer()[i++];

                // For example, size bytes 00 01 00 give tagDataSize = 256 and lastTagLength = 267;
                // that value is added to length and is expected in the next tag's leading field.
                lastTagLength = (uint)(tagDataSize + 11);

                length += lastTagLength;

                if (tagDataSize > 0)
                {
                    stream.Seek(tagDataSize, System.IO.SeekOrigin.Current);
                }
            }
        }
    }
}
