using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Errors;
using Imaging;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Carving by the registered format handlers: a file written at an offset of a disk image
    /// full of noise is identified there and sized by Recover.
    /// </summary>
    public class FormatHandlerTests
    {
        private const int Offset = 8192;

        /// <summary>
        /// Writes noise, the file at Offset, then more noise (or nothing when the file is to end
        /// the image), and identifies and recovers it. Gives the recovered item.
        /// </summary>
        private static FileItem Carve(FormatHandler handler, byte[] file, bool endsImage = false)
        {
            var random = new Random(7);
            byte[] image = new byte[Offset + file.Length + (endsImage ? 0 : 20000)];
            random.NextBytes(image);
            file.CopyTo(image, Offset);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            DiskReader disk = DiskReader.Create(path, 512, true, false);
            disk.Open();
            try
            {
                byte[] buffer = new byte[65536];
                disk.Seek(Offset);
                disk.Read(buffer, 0, buffer.Length);
                disk.Seek(Offset);
                FormatDescriptor descriptor = handler.Identify(buffer, disk, Offset);
                Assert.NotNull(descriptor);
                Assert.Same(handler, descriptor.owner);
                // Noise just before the file is not taken for one.
                disk.Seek(Offset - 512);
                disk.Read(buffer, 0, buffer.Length);
                Assert.Null(handler.Identify(buffer, disk, Offset - 512));
                var item = new FileItem(descriptor, Offset);
                handler.Recover(disk, item);
                return item;
            }
            finally
            {
                disk.Close();
                File.Delete(path);
            }
        }

        private static byte[] Bmp(int width, int height)
        {
            int row = (width * 3 + 3) / 4 * 4;
            byte[] bmp = new byte[54 + row * height];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(54).CopyTo(bmp, 10);
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(width).CopyTo(bmp, 18);
            BitConverter.GetBytes(height).CopyTo(bmp, 22);
            BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
            BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
            new Random(1).NextBytes(bmp.AsSpan(54));
            return bmp;
        }

        [Fact]
        public void PictureBmpIsFoundAndSizedWithItsDimensions()
        {
            byte[] bmp = Bmp(37, 21);
            FileItem item = Carve(new FileFormats.BmpSignature(), bmp);
            Assert.Equal(bmp.Length, item.Size);
            Assert.Equal(37, item.SortOrder2);
            Assert.Equal(21, item.IconIndex);
        }

        [Fact]
        public void AudioSunAuIsSizedFromItsHeader()
        {
            // ".snd", data offset 32, 3000 bytes of 16-bit PCM at 8000 Hz, one channel; all
            // fields big-endian.
            byte[] au = new byte[32 + 3000];
            Encoding.ASCII.GetBytes(".snd").CopyTo(au, 0);
            uint[] fields = { 32, 3000, 3, 8000, 1 };
            for (int i = 0; i < fields.Length; i++)
            {
                byte[] value = BitConverter.GetBytes(fields[i]);
                Array.Reverse(value);
                value.CopyTo(au, 4 + 4 * i);
            }
            FileItem item = Carve(new FileFormats.SunAudioFormat(), au);
            Assert.Equal(au.Length, item.Size);
        }

        [Fact]
        public void DocumentRtfEndsAtItsClosingBrace()
        {
            byte[] rtf = Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Hello \{ world\}.\par}");
            FileItem item = Carve(new FormatReaders.RtfDocumentReader(), rtf);
            Assert.Equal(rtf.Length, item.Size);
        }

        [Fact]
        public void DocumentRtfCutShortRunsToTheScanLimit()
        {
            // The image ends inside the document: its braces never balance, so the scan reads
            // on (zeros past the end of the image) to its limit of 8192 blocks of 2048 bytes.
            byte[] rtf = Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Hello");
            FileItem item = Carve(new FormatReaders.RtfDocumentReader(), rtf, endsImage: true);
            Assert.Equal(8192L * 2048, item.Size);
        }

        [Fact]
        public void ArchiveGzipEndsAtItsTrailer()
        {
            var compressed = new MemoryStream();
            using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal, true))
            {
                byte[] text = Encoding.ASCII.GetBytes(string.Concat(System.Linq.Enumerable.Repeat("carving test line\n", 400)));
                gzip.Write(text, 0, text.Length);
            }
            byte[] gz = compressed.ToArray();
            FileItem item = Carve(new FileFormats.GzipHandler(), gz);
            Assert.Equal(gz.Length, item.Size);
        }

        [Fact]
        public void OtherElfIsSizedBySectionHeaders()
        {
            // A real executable of this system; its section header table ends the file.
            string program = File.Exists("/usr/bin/true") ? "/usr/bin/true" : "/bin/true";
            byte[] elf = File.ReadAllBytes(program);
            FileItem item = Carve(new FileFormats.ElfFormat(), elf);
            Assert.Equal(elf.Length, item.Size);
        }
    }
}
