/*
 * Recognizes FLIF images by a four-byte signature plus two range-checked header bytes, and reads a
 * few header fields without decoding pixels. Identify runs the quick signature test on a byte
 * array. Decode and Recover both go through ReadMetadata, which reads six header bytes and then
 * three variable-length integers via ReadVarInt, adding every byte it consumes to its ref length.
 * Decode reports a LoadStatus of Image with no bitmap and, when given a PropertyWriter, fills in
 * the format nibble, byte 5, the width and the height.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Errors;
using FormatReaders;


namespace FileFormats
{
    public class FlifHandler : Imaging.FormatHandler // FLIF
    {
        public FlifHandler()
            : base()
        {
            Descriptors().Add(new Imaging.FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, false, Framework.Messages.Lf(), new List<string> { Framework.Messages.Rc() }));
        }

        public override Imaging.FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            Imaging.FormatDescriptor result = null;

            // 'FLIFxxxx'
            if ((bytes[0] == 0x46) && (bytes[1] == 0x4C) && (bytes[2] == 0x49) && (bytes[3] == 0x46))
            {
                // validate fields
                int k1 = (bytes[4] >> 4) & 0xF;
                int k2 = bytes[4] & 0xF;
                // k3 treats byte 5 as an offset from the ASCII digit zero, so only the bytes '0',
                // '1' and '2' pass. For example, byte 4 = 0x31 gives k1 = 3 and k2 = 1, and with
                // byte 5 = '1' the header is accepted.
                int k3 = bytes[5] - 48;
                if (((k1 >= 3) && (k1 <= 6)) &&  // interpretation
                    ((k2 >= 1) && (k2 <= 4)) &&  // bytes per pixel
                    ((k3 >= 0) && (k3 <= 2))
                )  // next character
                {
                    // Only one descriptor is registered, so a match always returns index 0; any
                    // failed check leaves result null.
                    result = Descriptors()[0];
                }
            }

            return result;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref Imaging.LoadStatus status, PropertyWriter properties, bool preview)
        {
            // Decode never builds a bitmap; the header values go only to the property list.
            image = null;
            status = Imaging.LoadStatus.Image;

            long dummyStreamPos = 0; // don't care
            ReadMetadata(stream, ref dummyStreamPos, properties);
        }

        public override void Recover(DiskReader reader, ViewModels.FileItem item)
        {
            // Recover uses item.TotalBytes as the starting offset, and ReadMetadata writes its
            // byte count straight into item.Size through the ref.
            using (SourceStream virtualFS = new SourceStream(reader, item.TotalBytes))
            {
                ReadMetadata(virtualFS, ref item.Size, null);
            }

            // The count written by ReadMetadata is replaced with zero once reading finishes.
            item.Size = 0;
        }

        public void ReadMetadata(Stream stream, ref long length, PropertyWriter propertyList)
        {
            length = 0;
            // The six bytes land in the array from GetBuffer(). The lines below index that array
            // again, so they depend on each GetBuffer() call returning the same array.
            stream.ReadExactly(Imaging.FormatHandler.GetBuffer(), 0, 6);

            // length ends up as 6 plus one per varint byte; for example, a one-byte width, height
            // and frame count give 9.
            length += 4;
            // format byte
            int format = Imaging.FormatHandler.GetBuffer()[4] & 0xF;
            // c0 keeps byte 5 raw, unlike Identify, which subtracts 48 from it.
            int c0 = Imaging.FormatHandler.GetBuffer()[5];
            length += 2;

            // width, height
            int width = ReadVarInt(stream, ref length);
            int height = ReadVarInt(stream, ref length);

            // SKIP FRAMES
            ReadVarInt(stream, ref length);

            if (propertyList != null)
            {
                propertyList.Add(Framework.Messages.RD(), format.ToString());
                propertyList.Add(Framework.Messages.Rd(), c0.ToString());
                propertyList.Add(Imaging.Localizer.Translate(Framework.Messages.Oo()), width.ToString());
                propertyList.Add(Imaging.Localizer.Translate(Framework.Messages.OP()), height.ToString());
            }
        }

        /// <summary>
        /// Reads a big-endian base-128 integer: each byte shifts the value left by 7 and adds its
        /// low 7 bits, and a clear high bit ends the number. For 0x81 0x00 the value is (1 &lt;&lt;
        /// 7) | 0 = 128 and length grows by 2. The loop stops after 8 bytes even if every high bit
        /// is set.
        /// </summary>
        private int ReadVarInt(Stream stream, ref long length)
        {
            int value = 0;
            int b2;
            for (int k = 0; k < 8; k++)
            {
                b2 = stream.ReadByte();
                length++;
                value <<= 7;
                value |= b2 & 0x7f;
                if ((b2 & 0x80) == 0)
                {
                    break;
                }
            }
            return value;
        }

    }
}
