using System;
using System.Collections.Generic;
using System.IO;
using App.Errors;
using Imaging;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Each test builds a file of its format by its layout, writes it into a disk image of noise
    /// at a known offset, and a copy cut short at the image's end, then carves the image sector
    /// by sector.
    /// </summary>
    public class VideoHandlerTests
    {
        private const long FileOffset = 65536;

        [Fact]
        public void Mp4IsFoundAndSizedByItsTopLevelBoxes()
        {
            // ftyp "isom", moov holding an mvhd (version 0, created 2020-01-01), mdat.
            var file = new List<byte>();
            file.AddRange(Box("ftyp", Ascii("isom"), BigEndian(0x200), Ascii("isom")));
            uint created = (uint)(new DateTime(2020, 1, 1) - new DateTime(1904, 1, 1)).TotalSeconds;
            byte[] mvhd = new byte[100];
            BigEndian(created).CopyTo(mvhd, 4);
            BigEndian(1000).CopyTo(mvhd, 12);
            BigEndian(61000).CopyTo(mvhd, 16);
            file.AddRange(Box("moov", Box("mvhd", mvhd)));
            file.AddRange(Box("mdat", Noise(20000, 7)));

            // Cut inside mdat at the disk's end: the box is cut there.
            var items = Carve(new FormatReaders.Mp4Format(), file.ToArray(), 15000, 15000);
            Assert.Equal("mp4", items[0].Filter.Name());
            Assert.Equal(new DateTime(2020, 1, 1).Ticks, items[0].ModifiedTicks);
        }

        [Fact]
        public void MpegProgramStreamEndsAtItsEndCodes()
        {
            // MPEG-2 pack headers, each followed by one video PES packet, then the sequence end
            // and program end codes.
            var file = new List<byte>();
            for (int pack = 0; pack < 10; pack++)
            {
                file.AddRange(new byte[] { 0, 0, 1, 0xBA, 0x44, 0x00, 0x04, 0x00, 0x04, 0x01, 0x01, 0x89, 0xC3, 0xF8 });
                byte[] payload = Noise(1980, pack);
                file.AddRange(new byte[] { 0, 0, 1, 0xE0, (byte)(payload.Length >> 8), (byte)payload.Length });
                file.AddRange(payload);
            }
            file.AddRange(new byte[] { 0, 0, 1, 0xB7, 0, 0, 1, 0xB9 });

            // Cut before the end codes: no end in reach, so the size is unknown (0).
            Carve(new FormatReaders.MpegPsFormat(), file.ToArray(), 10000, 0);
        }

        [Fact]
        public void TransportStreamsAreSizedByWholePackets()
        {
            // 192-byte packets with rising timestamps: the first sync byte is at offset 4.
            var m2ts = new List<byte>();
            for (int n = 0; n < 100; n++)
            {
                m2ts.AddRange(BigEndian(0x01000000u + (uint)n * 0x300));
                m2ts.AddRange(new byte[] { 0x47, 0x40, 0x00, 0x10 });
                m2ts.AddRange(Noise(184, n));
            }
            // Cut 100 bytes into packet 51: that packet is kept up to the disk's end.
            var items = Carve(new FormatReaders.MpegTsFormat(), m2ts.ToArray(), 50 * 192 + 100, 50 * 192 + 100);
            Assert.Equal("m2ts", items[0].Filter.Name());

            // Bare 188-byte packets.
            var ts = new List<byte>();
            for (int n = 0; n < 100; n++)
            {
                ts.AddRange(new byte[] { 0x47, 0x40, 0x00, 0x10 });
                ts.AddRange(Noise(184, n));
            }
            items = Carve(new FormatReaders.MpegTsFormat(), ts.ToArray(), 60 * 188, 60 * 188);
            Assert.Equal("ts", items[0].Filter.Name());
        }

        [Fact]
        public void OggEndsAtItsEndOfStreamPage()
        {
            // A beginning-of-stream page, eight full data pages, and an end-of-stream page.
            var file = new List<byte>();
            var pageStarts = new List<int>();
            for (int n = 0; n < 10; n++)
            {
                pageStarts.Add(file.Count);
                byte flags = (byte)(n == 0 ? 2 : n == 9 ? 4 : 0);
                int[] lacing = n == 0 ? new[] { 30 } : new[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 255, 100 };
                file.AddRange(OggPage(flags, (ulong)(n == 0 ? 0 : n * 1000), 0x1234, (uint)n, lacing, n));
            }
            pageStarts.Add(file.Count);

            // Cut inside page 6: the file ends after the last whole page, page 5.
            Carve(new FormatReaders.OggFormat(), file.ToArray(), pageStarts[6] + 1000, pageStarts[6]);
        }

        /// <summary>
        /// Writes noise, the file at FileOffset, more noise, and the file's first cutLength bytes
        /// at the image's end; checks that only those two places are identified, and the sizes
        /// Recover gives. Returns the two recovered items.
        /// </summary>
        private static List<ViewModels.FileItem> Carve(FormatHandler handler, byte[] file, int cutLength, long cutSize)
        {
            long cutOffset = (FileOffset + file.Length + 65536) / 512 * 512;
            byte[] image = Noise((int)(cutOffset + cutLength), 99);
            file.CopyTo(image, FileOffset);
            Array.Copy(file, 0, image, cutOffset, cutLength);
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, image);
                DiskReader reader = DiskReader.Create(path, 512, true, false);
                reader.Open();

                var found = new List<long>();
                var items = new List<ViewModels.FileItem>();
                byte[] buffer = new byte[8192];
                for (long offset = 0; offset < image.Length; offset += 512)
                {
                    Array.Clear(buffer);
                    Array.Copy(image, offset, buffer, 0, Math.Min(buffer.Length, image.Length - offset));
                    reader.Seek(offset);
                    FormatDescriptor descriptor = handler.Identify(buffer, reader, offset);
                    if (descriptor != null)
                    {
                        found.Add(offset);
                        var item = new ViewModels.FileItem(descriptor, offset);
                        handler.Recover(reader, item);
                        items.Add(item);
                    }
                }

                Assert.Equal(new List<long> { FileOffset, cutOffset }, found);
                Assert.Equal(file.Length, items[0].Size);
                Assert.Equal(cutSize, items[1].Size);
                return items;
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>Random bytes without the transport stream sync byte.</summary>
        private static byte[] Noise(int length, int seed)
        {
            byte[] bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            for (int i = 0; i < length; i++)
            {
                if (bytes[i] == 0x47 || bytes[i] == 0)
                {
                    bytes[i] = 0x48;
                }
            }
            return bytes;
        }

        private static byte[] Ascii(string text)
        {
            return System.Text.Encoding.ASCII.GetBytes(text);
        }

        private static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] Box(string type, params byte[][] parts)
        {
            var box = new List<byte>();
            foreach (byte[] part in parts)
            {
                box.AddRange(part);
            }
            box.InsertRange(0, Ascii(type));
            box.InsertRange(0, BigEndian((uint)box.Count + 4));
            return box.ToArray();
        }

        private static byte[] OggPage(byte flags, ulong granule, uint serial, uint sequence, int[] lacing, int seed)
        {
            var page = new List<byte> { 0x4F, 0x67, 0x67, 0x53, 0, flags };
            page.AddRange(BitConverter.GetBytes(granule));
            page.AddRange(BitConverter.GetBytes(serial));
            page.AddRange(BitConverter.GetBytes(sequence));
            page.AddRange(new byte[4]);
            page.Add((byte)lacing.Length);
            int dataLength = 0;
            foreach (int length in lacing)
            {
                page.Add((byte)length);
                dataLength += length;
            }
            page.AddRange(Noise(dataLength, seed));
            byte[] bytes = page.ToArray();
            // The page CRC: polynomial 04C11DB7, not reflected, from 0, with the CRC field zero.
            uint crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= (uint)b << 24;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
                }
            }
            BitConverter.GetBytes(crc).CopyTo(bytes, 22);
            return bytes;
        }
    }
}
