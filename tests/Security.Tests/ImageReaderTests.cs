using System;
using System.Diagnostics;
using System.IO;
using App.Errors;
using Framework;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A small FAT image, with random bytes from 1 MiB on, and the image files qemu-img makes of it.
    /// </summary>
    public sealed class FatImages : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "images-" + Guid.NewGuid().ToString("N"));
        public readonly string Raw;
        public readonly byte[] Bytes;

        public FatImages()
        {
            Directory.CreateDirectory(Folder);
            Raw = Path.Combine(Folder, "fat.img");
            Run("mkfs.fat", "-C " + Raw + " 4096");
            Bytes = File.ReadAllBytes(Raw);
            new Random(1).NextBytes(Bytes.AsSpan(1 << 20));
            File.WriteAllBytes(Raw, Bytes);
        }

        /// <summary>The raw image converted to a format, with qemu-img's options.</summary>
        public string Convert(string format, string extension, string options = "")
        {
            string image = Path.Combine(Folder, format + options.Replace(" ", "").Replace("=", "") + extension);
            if (!File.Exists(image))
            {
                Run("qemu-img", "convert -f raw -O " + format + " " + options + " " + Raw + " " + image);
            }
            return image;
        }

        private static void Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            using Process process = Process.Start(start);
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, program + ": " + errors);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class ImageReaderTests : IClassFixture<FatImages>
    {
        private readonly FatImages images;

        public ImageReaderTests(FatImages images)
        {
            this.images = images;
        }

        /// <summary>
        /// Opens the image through the factory as page 1 does, and compares the boot sector and a
        /// read across the 3 MiB mark (past the first cluster, grain or block) with the raw image.
        /// </summary>
        private DiskReader OpenAndCompare(string image, int sectorSize = 512)
        {
            DiskReader disk = DiskReader.A(image, sectorSize, true, false);
            disk.N();
            Assert.Equal(sectorSize, disk.SectorSize());
            Assert.True(disk.GetLength() >= images.Bytes.Length);
            byte[] buffer = new byte[512];
            disk.Seek(0);
            disk.Read(buffer, 0, buffer.Length);
            Assert.Equal(images.Bytes.AsSpan(0, 512).ToArray(), buffer);
            buffer = new byte[70000];
            disk.Seek((3 << 20) - 1000);
            disk.Read(buffer, 0, buffer.Length);
            Assert.Equal(images.Bytes.AsSpan((3 << 20) - 1000, buffer.Length).ToArray(), buffer);
            return disk;
        }

        [Fact]
        public void RawImageAndIsoSectors()
        {
            OpenAndCompare(images.Raw).Close();
            string iso = Path.Combine(images.Folder, "fat.iso");
            File.Copy(images.Raw, iso);
            OpenAndCompare(iso, 2048).Close();
        }

        [Fact]
        public void FixedVhdReadsAsRawAndDynamicVhdIsRejectedByItsReader()
        {
            DiskReader disk = OpenAndCompare(images.Convert("vpc", ".vhd", "-o subformat=fixed"));
            Assert.Equal(Messages.Ol(), disk.FormatName());
            disk.Close();

            // The dynamic reader compares the footer with a hidden string, so the file opens raw.
            disk = DiskReader.A(images.Convert("vpc", ".vhd"), 512, true, false);
            Assert.Equal(Messages.Ol(), disk.FormatName());
            disk.Close();
        }

        [Fact]
        public void Qcow2PlainAndCompressed()
        {
            DiskReader disk = OpenAndCompare(images.Convert("qcow2", ".qcow2"));
            Assert.Equal(Messages.alH(), disk.FormatName());
            Assert.Equal(images.Bytes.Length, disk.GetLength());
            disk.Close();
            OpenAndCompare(images.Convert("qcow2", ".qcow2", "-c")).Close();
        }

        [Fact]
        public void SimhTapeOfRecords()
        {
            // 32 KiB records, each with its length before and after, then a tape mark and the end.
            string image = Path.Combine(images.Folder, "fat.tap");
            using (var tape = new BinaryWriter(File.Create(image)))
            {
                for (int offset = 0; offset < images.Bytes.Length; offset += 32768)
                {
                    tape.Write(32768);
                    tape.Write(images.Bytes, offset, 32768);
                    tape.Write(32768);
                }
                tape.Write(0);
                tape.Write(-1);
            }
            DiskReader disk = OpenAndCompare(image);
            Assert.Equal(images.Bytes.Length, disk.GetLength());
            disk.Close();
        }

        /// <summary>These readers compare their header with a hidden string, so they reject the file.</summary>
        [Theory]
        [InlineData("vhdx", ".vhdx")]
        [InlineData("vmdk", ".vmdk")]
        [InlineData("vdi", ".vdi")]
        public void ReadersWithAHiddenSignatureRejectTheirImage(string format, string extension)
        {
            Assert.ThrowsAny<Exception>(() => DiskReader.A(images.Convert(format, extension), 512, true, false));
        }

        /// <summary>
        /// The segment reader accepts the file's header, but it names its sections with hidden
        /// strings, so it finds no media description and rejects the segment.
        /// </summary>
        [Fact]
        public void EvidenceSegmentWithUnknownSectionsIsRejected()
        {
            string image = Path.Combine(images.Folder, "disk.E01");
            byte[] segment = new byte[13 + 76 + 1024];
            new byte[] { 69, 86, 70, 9, 13, 10, 255, 0, 1, 1, 0, 0, 0 }.CopyTo(segment, 0);
            BitConverter.GetBytes((ulong)(76 + 1024)).CopyTo(segment, 13 + 24);
            File.WriteAllBytes(image, segment);
            Assert.Equal(Messages.QV(), Assert.Throws<ApplicationException>(() => DiskReader.A(image, 512, true, false)).Message);
        }

        [Fact]
        public void TruncatedOrMissingImageThrows()
        {
            string image = Path.Combine(images.Folder, "short.qcow2");
            File.WriteAllBytes(image, File.ReadAllBytes(images.Convert("qcow2", ".qcow2")).AsSpan(0, 3).ToArray());
            Assert.Equal(Messages.QV(), Assert.Throws<ApplicationException>(() => DiskReader.A(image, 512, true, false)).Message);
            Assert.Throws<FileNotFoundException>(() => DiskReader.A(image + ".missing.qcow2", 512, true, false));
        }
    }
}
