/*
 * Builds a 4 MiB noise image with a BMP, a PNG, a ZIP and a PDF at fixed offsets, then runs
 * ScanRunner over it and checks what the Host was told. Host is the only link to the pass. It
 * collects found items, counts starts and signals each finish through an event the tests wait on.
 * Resume starts or continues a pass and StopAsync pauses it; each run reports ExportStarted and
 * ExportFinished. Scan runs one handler over a small image for format-specific cases.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Errors;
using Imaging;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The carving pass: a raw image of noise with a BMP, a PNG, a ZIP and a PDF at known offsets
    /// is scanned with every format handler; each file is found at its offset with its size.
    /// Stop pauses the pass, and Resume goes on where it stopped.
    /// </summary>
    public class ScanRunnerTests
    {
        /// <summary>
        /// AddFile and the start and finish calls come while a pass runs, not from the test's own
        /// code, so the bag, the interlocked counter and the event keep them safe to read from the
        /// test.
        /// </summary>
        private class Host : IExportHost
        {
            public readonly ConcurrentBag<FileItem> Files = new ConcurrentBag<FileItem>();
            /// <summary>
            /// The event is set on every finish, including one caused by a stop, so a test must
            /// Reset it before resuming.
            /// </summary>
            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();
            public int Started;
            public void AddFile(FileItem item) => Files.Add(item);
            public void AddFolders(List<FolderItem> items) { }
            public void ExportStarted() => Interlocked.Increment(ref Started);
            public void ExportFinished() => Finished.Set();
        }

        /// <summary>
        /// This builds a 24-bit BMP, 16 by 8 pixels, with a 54-byte header (14 + 40). Each row is
        /// 48 bytes, already a multiple of 4, so there is no padding and the total is 54 + 384 =
        /// 438 bytes. The size field at offset 2 holds that length.
        /// </summary>
        private static byte[] Bmp()
        {
            int width = 16, height = 8, row = width * 3;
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
            BitConverter.GetBytes(row * height).CopyTo(bmp, 34);
            new Random(7).NextBytes(bmp.AsSpan(54));
            return bmp;
        }

        /// <summary>
        /// This is the standard reflected CRC-32 that PNG requires over each chunk's type and data.
        /// </summary>
        private static uint Crc(byte[] data)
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

        /// <summary>
        /// This builds a 20 by 10 RGB PNG whose IDAT compresses 10 rows of 61 zero bytes (one
        /// filter byte plus 60 samples each).
        /// </summary>
        private static byte[] Png()
        {
            static byte[] Be(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            // Each chunk is written as a big-endian data length, then the type and data, then the
            // CRC of the type and data.
            void Chunk(string type, byte[] data)
            {
                byte[] typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                png.Write(Be((uint)data.Length));
                png.Write(typed);
                png.Write(Be(Crc(typed)));
            }
            Chunk("IHDR", Be(20).Concat(Be(10)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            var idat = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true))
            {
                z.Write(new byte[(20 * 3 + 1) * 10]);
            }
            Chunk("IDAT", idat.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static byte[] Zip()
        {
            var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                using var writer = new StreamWriter(zip.CreateEntry("notes.txt").Open());
                writer.Write(new string('z', 5000));
            }
            return memory.ToArray();
        }

        private static byte[] Pdf() => Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\nxref\n0 2\ntrailer\n<< /Root 1 0 R >>\nstartxref\n40\n%%EOF\n");

        private static (string path, Dictionary<long, int> files) Image()
        {
            // The test below pairs these entries with the owners array by enumeration order, so
            // the files must keep being added in the order BMP, PNG, ZIP, PDF.
            var files = new Dictionary<long, int>();
            byte[] image = new byte[4 << 20];
            new Random(1).NextBytes(image);
            image[0] = 0;
            // The files go at 64 KiB, 576 KiB, 1088 KiB and 1600 KiB, 512 KiB apart, all well
            // inside the 4 MiB image.
            long at = 64 * 1024;
            foreach (byte[] file in new[] { Bmp(), Png(), Zip(), Pdf() })
            {
                file.CopyTo(image, at);
                files[at] = file.Length;
                at += 512 * 1024;
            }
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            return (path, files);
        }

        [Fact]
        public void FindsEachFileAtItsOffsetWithItsSize()
        {
            var (path, files) = Image();
            DiskReader disk = DiskReader.Create(path, 512, true, false);
            disk.Open();
            try
            {
                var host = new Host();
                // This is a pass from offset 0 with no volumes and every registered handler.
                var runner = new ScanRunner(disk, new List<VolumeBase>(), 0, FormatRegistry.Handlers(), host);
                int progress = 0;
                runner.AddProgressHandler(() => Interlocked.Increment(ref progress));
                // Page 2 sets the abort flag when it is left, before page 3 starts the pass.
                VolumeBase.IsAborted = true;
                runner.Resume();
                Assert.True(host.Finished.Wait(TimeSpan.FromMinutes(2)));
                // The flag is static, so it is cleared again to keep it from reaching other tests.
                VolumeBase.IsAborted = false;
                Assert.False(runner.IsPaused());
                Assert.Equal(disk.GetLength(), runner.CurrentPosition());
                Assert.True(progress > 0);
                // Items are keyed by TotalBytes, their start offset, and the first item at each
                // offset is the one checked.
                var found = host.Files.GroupBy(f => f.TotalBytes).ToDictionary(g => g.Key, g => g.First());
                Type[] owners = { typeof(FileFormats.BmpSignature), typeof(FormatReaders.PngFormat), typeof(FormatReaders.ZipSignatureScanner), typeof(FormatReaders.PdfFormat) };
                int i = 0;
                foreach (var (offset, length) in files)
                {
                    Assert.True(found.ContainsKey(offset), owners[i].Name + " not found at " + offset);
                    // Filter.owner is the handler behind the item's descriptor, so each file must
                    // be claimed by the handler for its own format.
                    Assert.IsType(owners[i], found[offset].Filter.owner);
                    Assert.Equal(length, found[offset].Size);
                    i++;
                }
                // An unknown size is marked.
                Assert.All(host.Files.Where(f => f.Size <= 0), f => Assert.True(f.IsBusy()));
            }
            finally
            {
                disk.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public async Task StopPausesAndResumeGoesOnFromThere()
        {
            var (path, files) = Image();
            DiskReader disk = DiskReader.Create(path, 512, true, false);
            disk.Open();
            try
            {
                var host = new Host();
                // The start offset is past the BMP: it is not looked for.
                var runner = new ScanRunner(disk, new List<VolumeBase>(), 128 * 1024 + 100, FormatRegistry.Handlers(), host);
                // The start offset is rounded down: 131172 becomes 131072.
                Assert.Equal(128 * 1024, runner.CurrentPosition());
                runner.Resume();
                await runner.StopAsync();
                Assert.False(runner.IsRunning());
                Assert.True(runner.IsPaused());
                long stoppedAt = runner.CurrentPosition();
                Assert.True(stoppedAt < disk.GetLength());
                // A stop also reports a finish, which is why the event is reset before resuming.
                Assert.True(host.Finished.Wait(1000));

                host.Finished.Reset();
                runner.Resume();
                Assert.True(host.Finished.Wait(TimeSpan.FromMinutes(2)));
                Assert.False(runner.IsPaused());
                // Two starts are expected, one for each Resume.
                Assert.Equal(2, host.Started);
                var offsets = host.Files.Select(f => f.TotalBytes).ToList();
                Assert.DoesNotContain(64 * 1024L, offsets);
                // Skip(1) leaves out the BMP; each other file is reported exactly once, so
                // resuming does not scan again what was done before the stop.
                foreach (long offset in files.Keys.Skip(1))
                {
                    Assert.Single(offsets, offset);
                }
            }
            finally
            {
                disk.Close();
                File.Delete(path);
            }
        }

        /// <summary>
        /// Runs a single handler from offset 0 over the image, waits up to a minute for the finish,
        /// and returns the items found.
        /// </summary>
        private static List<FileItem> Scan(byte[] image, FormatHandler handler)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            DiskReader disk = DiskReader.Create(path, 512, true, false);
            disk.Open();
            try
            {
                var host = new Host();
                new ScanRunner(disk, new List<VolumeBase>(), 0, new List<FormatHandler> { handler }, host).Resume();
                Assert.True(host.Finished.Wait(TimeSpan.FromMinutes(1)));
                return host.Files.ToList();
            }
            finally
            {
                disk.Close();
                File.Delete(path);
            }
        }

        [Fact]
        public void StartsADiscImageAtItsStartNotAtItsVolumeDescriptor()
        {
            // The volume descriptor that identifies an ISO 9660 image lies 32 KiB into it.
            byte[] image = new byte[1 << 20];
            new byte[] { 1, (byte)'C', (byte)'D', (byte)'0', (byte)'0', (byte)'1' }.CopyTo(image, 256 * 1024 + 32768);
            // The single item starts at 256 KiB, where the image begins, rather than 32 KiB
            // further on at the descriptor.
            Assert.Equal(256 * 1024, Assert.Single(Scan(image, new FileFormats.Iso9660Format())).TotalBytes);
        }

        [Fact]
        public void ADvdHeaderWhoseTitleStartsPastItsLastSectorGivesNoTitleItem()
        {
            byte[] image = new byte[256 * 1024];
            Encoding.ASCII.GetBytes("DVDVIDEO-VTS").CopyTo(image, 64 * 1024);
            image[64 * 1024 + 15] = 10;
            image[64 * 1024 + 199] = 20;
            // Exactly one item comes back for the header at 64 KiB; no second item follows from
            // the two values set after its identifier.
            Assert.Single(Scan(image, new FileFormats.DvdIfoFormat()));
        }
    }
}
