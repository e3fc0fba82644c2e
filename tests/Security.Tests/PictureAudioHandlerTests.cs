using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App.Errors;
using Imaging;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Carving PNG, PNM, PCX and MP3: a file made here is written at a sector of a disk image of
    /// noise, identified there and nowhere else in the noise, and sized by Recover, whole and cut
    /// short.
    /// </summary>
    public class PictureAudioHandlerTests
    {
        private const int Offset = 16 * 512;

        /// <summary>
        /// Identifies at every sector outside the file (and at its start) and recovers the file
        /// at Offset. Gives the recovered item.
        /// </summary>
        private static FileItem Carve(FormatHandler handler, byte[] file, int descriptor = 0)
        {
            byte[] image = new byte[Offset + file.Length + 16384];
            new Random(11).NextBytes(image);
            file.CopyTo(image, Offset);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            DiskReader disk = DiskReader.Create(path, 512, true, false);
            disk.Open();
            try
            {
                FormatDescriptor found = null;
                byte[] buffer = new byte[4096];
                for (long at = 0; at + buffer.Length <= image.Length; at += 512)
                {
                    if (at > Offset && at < Offset + file.Length)
                    {
                        continue;
                    }
                    disk.Seek(at);
                    disk.Read(buffer, 0, buffer.Length);
                    FormatDescriptor result = handler.Identify(buffer, disk, at);
                    if (at == Offset)
                    {
                        Assert.Same(handler.Descriptors()[descriptor], result);
                        found = result;
                    }
                    else
                    {
                        Assert.True(result == null, "found at " + at);
                    }
                }
                var item = new FileItem(found, Offset);
                handler.Recover(disk, item);
                return item;
            }
            finally
            {
                disk.Close();
                File.Delete(path);
            }
        }

        private static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }

        private static void Chunk(MemoryStream png, string type, byte[] data)
        {
            byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian((uint)data.Length));
            png.Write(typed);
            png.Write(BigEndian(Crc32(typed)));
        }

        /// <summary>An RGB picture of width x height with a text chunk.</summary>
        private static byte[] Png(int width, int height)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(png, "IHDR", BigEndian((uint)width).Concat(BigEndian((uint)height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            Chunk(png, "tEXt", Encoding.ASCII.GetBytes("Comment\0carving test"));
            byte[] raw = new byte[(width * 3 + 1) * height];
            new Random(3).NextBytes(raw);
            for (int y = 0; y < height; y++)
            {
                raw[y * (width * 3 + 1)] = 0;
            }
            var idat = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true))
            {
                z.Write(raw);
            }
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        [Fact]
        public void PngIsFoundAndSizedByItsChunks()
        {
            byte[] png = Png(40, 30);
            FileItem item = Carve(new FormatReaders.PngFormat(), png);
            Assert.Equal(png.Length, item.Size);
            Assert.Equal(40, item.SortOrder2);
            Assert.Equal(30, item.IconIndex);

            // Without its end chunk the walk stops at the noise after IDAT, counting the 8 bytes
            // read as that chunk's length and type.
            byte[] cut = png[..^12];
            Assert.Equal(cut.Length + 8, Carve(new FormatReaders.PngFormat(), cut).Size);
        }

        [Fact]
        public void PnmIsFoundAndSizedByItsHeaderOrSamples()
        {
            byte[] header = Encoding.ASCII.GetBytes("P6\n# carving test\n7 5\n255\n");
            byte[] ppm = new byte[header.Length + 7 * 5 * 3];
            new Random(5).NextBytes(ppm);
            header.CopyTo(ppm, 0);
            FileItem item = Carve(new FormatReaders.PnmFormat(), ppm);
            Assert.Equal(ppm.Length, item.Size);
            Assert.Equal(7, item.SortOrder2);
            Assert.Equal(5, item.IconIndex);

            // A raw raster's size is the header's, whatever follows the cut.
            Assert.Equal(ppm.Length, Carve(new FormatReaders.PnmFormat(), ppm[..(header.Length + 40)]).Size);

            // A plain raster ends after its last sample and line feed.
            byte[] plain = Encoding.ASCII.GetBytes("P3\n2 2\n255\n255 0 0  0 255 0\n0 0 255  9 9 9\n");
            Assert.Equal(plain.Length, Carve(new FormatReaders.PnmFormat(), plain).Size);
        }

        /// <summary>An 8-bit PCX of width x height with runs, and its 256-colour palette.</summary>
        private static byte[] Pcx(int width, int height, out int rasterEnd)
        {
            var pcx = new MemoryStream();
            byte[] header = new byte[128];
            header[0] = 0x0A;
            header[1] = 5;
            header[2] = 1;
            header[3] = 8;
            BitConverter.GetBytes((ushort)(width - 1)).CopyTo(header, 8);
            BitConverter.GetBytes((ushort)(height - 1)).CopyTo(header, 10);
            header[65] = 1;
            BitConverter.GetBytes((ushort)width).CopyTo(header, 66);
            header[68] = 1;
            pcx.Write(header);
            var random = new Random(9);
            for (int y = 0; y < height; y++)
            {
                byte[] row = new byte[width];
                random.NextBytes(row);
                row.AsSpan(0, width / 2).Fill((byte)y);
                for (int x = 0; x < width;)
                {
                    int run = 1;
                    while (x + run < width && run < 63 && row[x + run] == row[x])
                    {
                        run++;
                    }
                    if (run > 1 || row[x] >= 0xC0)
                    {
                        pcx.WriteByte((byte)(0xC0 | run));
                    }
                    pcx.WriteByte(row[x]);
                    x += run;
                }
            }
            rasterEnd = (int)pcx.Length;
            pcx.WriteByte(0x0C);
            byte[] palette = new byte[768];
            random.NextBytes(palette);
            pcx.Write(palette);
            return pcx.ToArray();
        }

        [Fact]
        public void PcxIsFoundAndSizedByItsRunsAndPalette()
        {
            byte[] pcx = Pcx(24, 12, out int rasterEnd);
            FileItem item = Carve(new FormatReaders.PcxFormat(), pcx);
            Assert.Equal(pcx.Length, item.Size);
            Assert.Equal(24, item.SortOrder2);
            Assert.Equal(12, item.IconIndex);

            // Without the palette's marker after the raster, the palette is not counted.
            Assert.Equal(rasterEnd, Carve(new FormatReaders.PcxFormat(), pcx[..rasterEnd]).Size);
        }

        /// <summary>
        /// MPEG-1 layer III frames of 128 kbit/s at 44.1 kHz (417 bytes, 418 padded), with an
        /// ID3v2 tag before and an ID3v1 tag after when asked. frameEnds are the frames' ends.
        /// </summary>
        private static byte[] Mp3(bool tags, out List<int> frameEnds)
        {
            var mp3 = new MemoryStream();
            var random = new Random(13);
            if (tags)
            {
                mp3.Write(Encoding.ASCII.GetBytes("ID3"));
                mp3.Write(new byte[] { 3, 0, 0, 0, 0, 1, 4 }); // size 132
                mp3.Write(new byte[132]);
            }
            frameEnds = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                bool padded = i % 2 == 1;
                byte[] frame = new byte[padded ? 418 : 417];
                random.NextBytes(frame);
                new byte[] { 0xFF, 0xFB, (byte)(padded ? 0x92 : 0x90), 0x44 }.CopyTo(frame, 0);
                mp3.Write(frame);
                frameEnds.Add((int)mp3.Length);
            }
            if (tags)
            {
                byte[] tag = new byte[128];
                Encoding.ASCII.GetBytes("TAGcarving test").CopyTo(tag, 0);
                mp3.Write(tag);
            }
            return mp3.ToArray();
        }

        [Fact]
        public void Mp3IsFoundAndSizedByItsFrames()
        {
            byte[] mp3 = Mp3(true, out List<int> frameEnds);
            Assert.Equal(mp3.Length, Carve(new FormatReaders.Mp3Format(), mp3).Size);

            // Cut inside the fourth frame: that frame is counted whole.
            Assert.Equal(frameEnds[3], Carve(new FormatReaders.Mp3Format(), mp3[..(frameEnds[2] + 100)]).Size);

            // Without tags the frames themselves identify it.
            byte[] bare = Mp3(false, out _);
            Assert.Equal(bare.Length, Carve(new FormatReaders.Mp3Format(), bare).Size);
        }

        [Fact]
        public void AmrWideBandIsSizedByItsFrames()
        {
            // "#!AMR-WB\n", five frames of type 2 (a header byte and 32 bytes each), then a byte
            // that is no frame header.
            var amr = new MemoryStream();
            amr.Write(Encoding.ASCII.GetBytes("#!AMR-WB\n"));
            for (int i = 0; i < 5; i++)
            {
                amr.WriteByte(2 << 3 | 4);
                amr.Write(new byte[32]);
            }
            amr.WriteByte(0x83);
            Assert.Equal(9 + 5 * 33, Carve(new FileFormats.AmrFormat(), amr.ToArray()).Size);
        }
    }
}
