using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Errors;
using Framework;
using Xunit;
using static Security.Tests.Tools;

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
            DiskReader disk = DiskReader.Create(image, sectorSize, true, false);
            disk.Open();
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
            disk = DiskReader.Create(images.Convert("vpc", ".vhd"), 512, true, false);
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
            Assert.ThrowsAny<Exception>(() => DiskReader.Create(images.Convert(format, extension), 512, true, false));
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
            Assert.Equal(Messages.QV(), Assert.Throws<ApplicationException>(() => DiskReader.Create(image, 512, true, false)).Message);
        }

        /// <summary>
        /// A version 2 evidence segment built from its layout (no Debian tool writes one): the
        /// 32-byte header, then sections each followed by its 64-byte descriptor, the chunks
        /// compressed by bzip2. The metadata keys are hidden strings, so the reader takes its
        /// sizes from the chunk table (64 sectors a chunk).
        /// </summary>
        [Fact]
        public void Ex01SegmentWithBzip2Chunks()
        {
            const int chunkSize = 64 * 512;
            var file = new MemoryStream();
            file.Write(new byte[] { 69, 86, 70, 50, 13, 10, 129, 0, 2, 1, 2, 0, 1, 0, 0, 0 });
            file.Write(new byte[16]);
            int chunks = images.Bytes.Length / chunkSize;
            var table = new byte[32 + chunks * 16];
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(8), (uint)chunks);
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(16), Adler32(table.AsSpan(0, 16)));
            for (int chunk = 0; chunk < chunks; chunk++)
            {
                byte[] packed = Bzip2(images.Bytes.AsSpan(chunk * chunkSize, chunkSize).ToArray());
                BinaryPrimitives.WriteUInt64LittleEndian(table.AsSpan(32 + chunk * 16), (ulong)file.Position);
                BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(32 + chunk * 16 + 8), (uint)packed.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(32 + chunk * 16 + 12), 1);
                file.Write(packed);
            }
            long previous = WriteSectionDescriptor(file, 3, 0, file.Position - 32);
            long tableStart = file.Position;
            file.Write(table);
            previous = WriteSectionDescriptor(file, 4, previous, file.Position - tableStart);
            WriteSectionDescriptor(file, 15, previous, 0);
            string image = Path.Combine(images.Folder, "fat.Ex01");
            File.WriteAllBytes(image, file.ToArray());

            DiskReader disk = OpenAndCompare(image);
            Assert.Equal(images.Bytes.Length, disk.GetLength());
            Assert.StartsWith(Messages.EvfFormatName(), disk.FormatName());
            disk.Close();
        }

        private static long WriteSectionDescriptor(MemoryStream file, uint type, long previous, long dataSize)
        {
            long offset = file.Position;
            var descriptor = new byte[64];
            BinaryPrimitives.WriteUInt32LittleEndian(descriptor, type);
            BinaryPrimitives.WriteUInt64LittleEndian(descriptor.AsSpan(8), (ulong)previous);
            BinaryPrimitives.WriteUInt64LittleEndian(descriptor.AsSpan(16), (ulong)dataSize);
            BinaryPrimitives.WriteUInt32LittleEndian(descriptor.AsSpan(60), Adler32(descriptor.AsSpan(0, 60)));
            file.Write(descriptor);
            return offset;
        }

        private static uint Adler32(ReadOnlySpan<byte> data)
        {
            uint a = 1, b = 0;
            foreach (byte value in data)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            return b << 16 | a;
        }

        private static byte[] Bzip2(byte[] data)
        {
            var start = new ProcessStartInfo("bzip2", "-c -9") { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process process = Process.Start(start);
            var output = new MemoryStream();
            var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            process.StandardInput.BaseStream.Write(data);
            process.StandardInput.Close();
            copy.Wait();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output.ToArray();
        }

        /// <summary>
        /// affconvert makes the AFF file, but the reader compares its first bytes with a hidden
        /// string, so it rejects the file through its error path.
        /// </summary>
        [Fact]
        public void AffImageIsRejectedByItsHiddenSignature()
        {
            string raw = Path.Combine(images.Folder, "fat.raw");
            File.Copy(images.Raw, raw, true);
            var start = new ProcessStartInfo("affconvert", "-q -O" + images.Folder + " " + raw) { RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
            }
            string image = Path.Combine(images.Folder, "fat.aff");
            Assert.True(File.Exists(image));
            Assert.Equal(Messages.QV(), Assert.Throws<ApplicationException>(() => DiskReader.Create(image, 512, true, false)).Message);
        }

        /// <summary>
        /// A zip container built from the reader's layout: the Turtle metadata names one chunked
        /// image with its capacity and chunk coding, whose chunks are Snappy blocks listed in a
        /// table of 12-byte records.
        /// </summary>
        [Fact]
        public void ZipContainerWithSnappyChunks()
        {
            const int chunkSize = 32768;
            string image = Path.Combine(images.Folder, "container.img");
            using (var archive = new ZipArchive(File.Create(image), ZipArchiveMode.Create))
            {
                string metadata = "<urn:disk1> <urn:x#Storage.encryption.cipher> <urn:x#Storage.type> ;\n"
                    + "  <urn:x#vmfs.Capacity> \"" + images.Bytes.Length + "\" ;\n"
                    + "  <urn:x#workingDirType> \"incompressible\" .\n";
                WriteEntry(archive, "ddsnap.conf", Encoding.UTF8.GetBytes(metadata));
                WriteEntry(archive, "urn:disk1.vmfsDelta", new byte[0]);
                var chunks = new MemoryStream();
                var table = new MemoryStream();
                for (int offset = 0; offset < images.Bytes.Length; offset += chunkSize)
                {
                    byte[] packed = Snappier.Snappy.CompressToArray(images.Bytes.AsSpan(offset, chunkSize));
                    var record = new byte[12];
                    BinaryPrimitives.WriteUInt64LittleEndian(record, (ulong)chunks.Position);
                    BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(8), (uint)packed.Length);
                    table.Write(record);
                    chunks.Write(packed);
                }
                WriteEntry(archive, "urn:disk1.vmem000000", chunks.ToArray());
                WriteEntry(archive, "urn:disk1.vmem000000.vmm0", table.ToArray());
            }

            DiskReader disk = OpenAndCompare(image);
            Assert.Equal(images.Bytes.Length, disk.GetLength());
            disk.Close();

            // A zip file without the metadata entry is rejected.
            string other = Path.Combine(images.Folder, "other.img");
            using (var archive = new ZipArchive(File.Create(other), ZipArchiveMode.Create))
            {
                WriteEntry(archive, "readme.txt", new byte[10]);
            }
            Assert.Throws<ApplicationException>(() => DiskReader.Create(other, 512, true, false));
        }

        private static void WriteEntry(ZipArchive archive, string name, byte[] data)
        {
            using Stream stream = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
            stream.Write(data);
        }

        [Fact]
        public void TruncatedOrMissingImageThrows()
        {
            string image = Path.Combine(images.Folder, "short.qcow2");
            File.WriteAllBytes(image, File.ReadAllBytes(images.Convert("qcow2", ".qcow2")).AsSpan(0, 3).ToArray());
            Assert.Equal(Messages.QV(), Assert.Throws<ApplicationException>(() => DiskReader.Create(image, 512, true, false)).Message);
            Assert.Throws<FileNotFoundException>(() => DiskReader.Create(image + ".missing.qcow2", 512, true, false));
        }
    }
}
