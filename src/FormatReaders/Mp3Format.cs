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
    /// MPEG audio (MP3, and layers I and II): an optional ID3v2 tag, a run of frames that each
    /// begin with a 4-byte header giving the frame's length, and an optional 128-byte ID3v1 tag.
    /// </summary>
    public class Mp3Format : FormatHandler
    {
        /// <summary>
        /// How many frames in a row must follow one another for a file without an ID3v2 tag to be
        /// taken for MPEG audio.
        /// </summary>
        private const int FramesToMatch = 3;

        /// <summary>
        /// Bit rates in kbit/s by bit-rate index: MPEG-1 layers I, II and III, then MPEG-2 and 2.5
        /// layer I, then MPEG-2 and 2.5 layers II and III. Index 0 (free format) and 15 are not
        /// accepted.
        /// </summary>
        private static readonly int[][] BitRates =
        {
            new[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            new[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            new[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            new[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 },
        };

        /// <summary>
        /// Sample rates in Hz by sample-rate index for MPEG-1; MPEG-2 halves them and MPEG-2.5
        /// quarters them. Index 3 is not accepted.
        /// </summary>
        private static readonly int[] SampleRates = { 44100, 48000, 32000 };

        public Mp3Format()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true, Messages.AudioGroup(), new List<string> { "mp3" }));
        }

        /// <summary>
        /// An ID3v2 tag: "ID3", a major version of 2 to 4, a revision below 0xFF and a size whose
        /// four bytes are below 0x80. Otherwise a frame header at the start, followed by further
        /// frames of the same version, layer and sample rate; those past the end of bytes are read
        /// from the reader, or taken on trust when there is none.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            if (IsId3Header(bytes, 0))
            {
                return Descriptors()[0];
            }

            int length = FrameLength(bytes, 0);
            if (length <= 0)
            {
                return null;
            }

            long position = length;
            byte[] header = new byte[4];
            for (int i = 1; i < FramesToMatch; i++)
            {
                if (position + 4 <= bytes.Length)
                {
                    Array.Copy(bytes, position, header, 0, 4);
                }
                else if (reader != null)
                {
                    reader.Seek(offset + position);
                    reader.Read(header, 0, 4);
                }
                else
                {
                    break;
                }

                int next = FrameLength(header, 0);
                if (next <= 0 || !SameStream(bytes, header))
                {
                    return null;
                }
                position += next;
            }

            return Descriptors()[0];
        }

        private static bool IsId3Header(byte[] bytes, int at)
        {
            // "ID3"
            return bytes[at] == 0x49 && bytes[at + 1] == 0x44 && bytes[at + 2] == 0x33 &&
                bytes[at + 3] >= 2 && bytes[at + 3] <= 4 && bytes[at + 4] != 0xFF &&
                bytes[at + 6] < 0x80 && bytes[at + 7] < 0x80 && bytes[at + 8] < 0x80 && bytes[at + 9] < 0x80;
        }

        /// <summary>
        /// The ID3v2 tag's length: the 10-byte header, the size (7 bits a byte, most significant
        /// first) and, when flag 0x10 is set, a 10-byte footer.
        /// </summary>
        private static long Id3Length(byte[] bytes, int at)
        {
            long size = (bytes[at + 6] << 21) | (bytes[at + 7] << 14) | (bytes[at + 8] << 7) | bytes[at + 9];
            return 10 + size + ((bytes[at + 5] & 0x10) != 0 ? 10 : 0);
        }

        /// <summary>
        /// Both headers have the same version, layer and sample-rate index.
        /// </summary>
        private static bool SameStream(byte[] first, byte[] header)
        {
            return (first[1] & 0x1E) == (header[1] & 0x1E) && (first[2] & 0x0C) == (header[2] & 0x0C);
        }

        /// <summary>
        /// The length of the frame whose header is at bytes[at], or 0 when it is no valid header:
        /// 11 sync bits, a version other than the reserved one, a layer, a bit-rate index of 1 to
        /// 14 and a sample-rate index of 0 to 2. Layer I frames are 12 x bit rate / sample rate
        /// slots of 4 bytes; layer II and MPEG-1 layer III frames are 144 x bit rate / sample rate
        /// bytes, MPEG-2 and 2.5 layer III frames half that; the padding bit adds one slot.
        /// </summary>
        private static int FrameLength(byte[] bytes, int at)
        {
            if (bytes[at] != 0xFF || (bytes[at + 1] & 0xE0) != 0xE0)
            {
                return 0;
            }

            int version = (bytes[at + 1] >> 3) & 3; // 0 = 2.5, 2 = 2, 3 = 1
            int layer = (bytes[at + 1] >> 1) & 3;   // 1 = III, 2 = II, 3 = I
            int bitRateIndex = bytes[at + 2] >> 4;
            int sampleRateIndex = (bytes[at + 2] >> 2) & 3;
            int padding = (bytes[at + 2] >> 1) & 1;
            if (version == 1 || layer == 0 || bitRateIndex == 0 || bitRateIndex == 15 || sampleRateIndex == 3)
            {
                return 0;
            }

            int table = version == 3 ? 3 - layer : (layer == 3 ? 3 : 4);
            int bitRate = BitRates[table][bitRateIndex] * 1000;
            int sampleRate = SampleRate(version, sampleRateIndex);

            if (layer == 3)
            {
                return (12 * bitRate / sampleRate + padding) * 4;
            }
            if (layer == 1 && version != 3)
            {
                return 72 * bitRate / sampleRate + padding;
            }
            return 144 * bitRate / sampleRate + padding;
        }

        private static int SampleRate(int version, int sampleRateIndex)
        {
            return SampleRates[sampleRateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Image;
            if (properties == null)
            {
                return;
            }

            // The first frame header, after the ID3v2 tag if there is one.
            byte[] header = new byte[10];
            stream.ReadExactly(header, 0, 10);
            if (IsId3Header(header, 0))
            {
                stream.Seek(Id3Length(header, 0), SeekOrigin.Begin);
                stream.ReadExactly(header, 0, 4);
            }

            if (FrameLength(header, 0) > 0)
            {
                int version = (header[1] >> 3) & 3;
                // Channel mode 3 is mono.
                int channels = (header[3] >> 6) == 3 ? 1 : 2;
                properties.Add(Localizer.Translate(Messages.ChannelsLabel()), channels.ToString());
                properties.Add(Localizer.Translate(Messages.SampleRateLabel()), SampleRate(version, (header[2] >> 2) & 3).ToString());
            }
        }

        /// <summary>
        /// The size is the ID3v2 tag, if any, then every frame as long as each header is valid and
        /// of the same version, layer and sample rate as the first, then a 128-byte ID3v1 tag when
        /// "TAG" follows the last frame. A frame whose header is whole is counted whole, so a file
        /// cut short inside a frame is sized to that frame's end.
        /// </summary>
        public override void Recover(DiskReader reader, FileItem item)
        {
            byte[] buffer = GetBuffer();
            item.Size = 0;
            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, 10);
            long position = 0;
            if (IsId3Header(buffer, 0))
            {
                position = Id3Length(buffer, 0);
            }

            byte[] first = new byte[4];
            byte[] header = new byte[4];
            bool firstFrame = true;
            while (true)
            {
                reader.Seek(item.TotalBytes + position);
                reader.Read(header, 0, 4);
                int length = FrameLength(header, 0);
                if (length <= 0 || (!firstFrame && !SameStream(first, header)))
                {
                    break;
                }
                if (firstFrame)
                {
                    Array.Copy(header, first, 4);
                    firstFrame = false;
                }
                position += length;
            }

            // "TAG"
            if (!firstFrame && header[0] == 0x54 && header[1] == 0x41 && header[2] == 0x47)
            {
                position += 128;
            }

            item.Size = position;
        }
    }
}
