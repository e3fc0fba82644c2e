using System;
using System.Collections.Generic;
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
    /// The ZIP, PDF, XML and OptimFROG carving handlers: each file is written at a known offset in
    /// a disk image of noise, found there and nowhere else, and sized; a copy cut short is sized
    /// as the handler's rules say.
    /// </summary>
    public class DocumentHandlerTests
    {
        private const int At = 8192;

        [Fact]
        public void Zip_FindsDocxAtItsOffsetAndSizesThroughEndRecord()
        {
            byte[] file;
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    zip.Comment = "a comment";
                    foreach (string name in new[] { "[Content_Types].xml", "_rels/.rels", "word/document.xml" })
                    {
                        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                        writer.Write("<x>" + new string('a', 3000) + name + "</x>");
                    }
                }
                file = memory.ToArray();
            }

            var handler = new FormatReaders.ZipSignatureScanner();
            Assert.Equal("DOCX", Carve(handler, file, out long size).Name());
            Assert.Equal(file.Length, size);

            // Cut inside the central directory: the size is the walked local entries.
            int directoryOffset = BitConverter.ToInt32(file, file.Length - 22 - 9 + 16);
            Assert.Equal(directoryOffset, SizeOf(handler, file[..(directoryOffset + 20)]));
        }

        [Fact]
        public void Pdf_FindsItAndSizesThroughTheLastEndMarker()
        {
            string first = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\nxref\n0 2\ntrailer\n<< /Root 1 0 R >>\nstartxref\n40\n%%EOF\n";
            string update = "2 0 obj\n<< /Title (x) >>\nendobj\nxref\n2 1\ntrailer\n<< /Prev 40 >>\nstartxref\n120\n%%EOF\r\n";
            byte[] file = Encoding.ASCII.GetBytes(first + update);

            var handler = new FormatReaders.PdfFormat();
            Assert.Equal("PDF", Carve(handler, file, out long size).Name());
            Assert.Equal(file.Length, size);

            // Cut inside the incremental update: the first section's marker ends the file.
            Assert.Equal(first.Length, SizeOf(handler, file[..(first.Length + 30)]));
        }

        [Fact]
        public void Xml_FindsSvgAndSizesThroughTheRootClosingTag()
        {
            string text = "<?xml version=\"1.0\"?>\n<!-- drawn -->\n<svg xmlns=\"http://www.w3.org/2000/svg\">"
                + new string(' ', 3000) + "<rect width=\"1\"/></svg>";
            byte[] file = Encoding.ASCII.GetBytes(text);

            var handler = new FormatReaders.XmlSignatureScanner();
            Assert.Equal("SVG", Carve(handler, file, out long size).Name());
            Assert.Equal(file.Length, size);

            // Without its closing tag, the scan stops after 10000 steps of 1024 bytes.
            Assert.Equal(10240000, SizeOf(handler, file[..^10]));
        }

        [Fact]
        public void OptimFrog_FindsItAndSizesByItsBlocks()
        {
            var file = new MemoryStream();
            var header = new byte[15];
            header[6] = 3; // signed 16-bit
            header[7] = 1; // stereo
            BitConverter.GetBytes(44100).CopyTo(header, 8);
            WriteBlock(file, "OFR ", header);
            WriteBlock(file, "COMP", Noise(5000, 7));
            long afterAudio = file.Length;
            WriteBlock(file, "MD5 ", new byte[16]);
            // An APEv2 tag with a header: 32 bytes, then the items and the 32-byte footer.
            byte[] tag = new byte[32 + 10 + 32];
            Encoding.ASCII.GetBytes("APETAGEX").CopyTo(tag, 0);
            BitConverter.GetBytes(10 + 32).CopyTo(tag, 12);
            Encoding.ASCII.GetBytes("APETAGEX").CopyTo(tag, 42);
            file.Write(tag);
            byte[] bytes = file.ToArray();

            var handler = new FormatReaders.OptimFrogFormat();
            Assert.Equal("OFR", Carve(handler, bytes, out long size).Name());
            Assert.Equal(bytes.Length, size);

            // Cut after the audio block: the walk ends there.
            Assert.Equal(afterAudio, SizeOf(handler, bytes[..(int)afterAudio]));
        }

        [Fact]
        public void Rar_SizesThroughTheEndBlockPastARecoveryRecord()
        {
            var rar = new MemoryStream();
            rar.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 });
            rar.Write(new byte[] { 0, 0, 0x73, 0, 0, 13, 0, 0, 0, 0, 0, 0, 0 });
            // A recovery record block (0x7A): a 32-byte header whose flag 0x8000 adds 100 bytes.
            rar.Write(new byte[] { 0, 0, 0x7A, 0, 0x80, 32, 0, 100, 0, 0, 0 });
            rar.Write(new byte[21 + 100]);
            rar.Write(new byte[] { 0xC4, 0x3D, 0x7B, 0x00, 0x40, 0x07, 0x00 });
            byte[] file = rar.ToArray();

            Assert.Equal(file.Length, SizeOf(new FormatReaders.RarFormat(), file));
        }

        private static void WriteBlock(Stream stream, string name, byte[] data)
        {
            stream.Write(Encoding.ASCII.GetBytes(name));
            stream.Write(BitConverter.GetBytes(data.Length));
            stream.Write(data);
        }

        private static byte[] Noise(int length, int seed)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            // An image that starts with a zip header would be opened as a zip container.
            bytes[0] = 0;
            return bytes;
        }

        /// <summary>
        /// Writes the file at At in 64 KiB of noise, asks the handler at every sector, checks that
        /// only At is identified, and recovers the item there.
        /// </summary>
        private static FormatDescriptor Carve(FormatHandler handler, byte[] file, out long size)
        {
            byte[] image = Noise(At + file.Length + 65536, 1);
            file.CopyTo(image, At);
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, image);
                DiskReader reader = DiskReader.Create(path, 512, true, false);
                reader.Open();
                FormatDescriptor found = null;
                var hits = new List<long>();
                for (int offset = 0; offset + 512 <= image.Length; offset += 512)
                {
                    byte[] bytes = new byte[4096];
                    Array.Copy(image, offset, bytes, 0, Math.Min(bytes.Length, image.Length - offset));
                    reader.Seek(offset);
                    FormatDescriptor descriptor = handler.Identify(bytes, reader, offset);
                    if (descriptor != null)
                    {
                        hits.Add(offset);
                        found = descriptor;
                    }
                }
                Assert.Equal(new List<long> { At }, hits);

                var item = new FileItem(found, At);
                handler.Recover(reader, item);
                size = item.Size;
                reader.Close();
                return found;
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static long SizeOf(FormatHandler handler, byte[] file)
        {
            Carve(handler, file, out long size);
            return size;
        }
    }
}
