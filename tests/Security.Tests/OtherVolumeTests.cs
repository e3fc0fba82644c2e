using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Errors;
using DiskDigger;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Volumes no Debian tool makes: each image is built here from the layout the volume's code
    /// reads. BitLocker and raw volumes sit in partitions of an MBR partition table; RedSea and a
    /// Commodore 1541 disk are whole images.
    /// </summary>
    public class OtherVolumeTests
    {
        private static string Write(byte[] image)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            return path;
        }

        /// <summary>A 1 MiB disk with one MBR partition of the given type from sector 64, 1000 sectors long.</summary>
        private static byte[] MbrDisk(byte partitionId)
        {
            byte[] image = new byte[1 << 20];
            image[446 + 4] = partitionId;
            BitConverter.GetBytes(64u).CopyTo(image, 446 + 8);
            BitConverter.GetBytes(1000u).CopyTo(image, 446 + 12);
            image[510] = 0x55;
            image[511] = 0xAA;
            return image;
        }

        private static List<FolderItem> Scan(string path, out DiskReader disk, out VolumeBase volume)
        {
            disk = DiskReader.A(path, 512, true, false);
            disk.N();
            VolumeBase.A(disk, false);
            volume = Assert.Single(disk.Volumes);
            List<FolderItem> found = null;
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();
            Assert.NotNull(found);
            return found;
        }

        [Fact]
        public void ShowsABitLockerPartitionAsBitLocker()
        {
            byte[] image = MbrDisk(0x07);
            int boot = 64 * 512;
            image[boot] = 0xEB;
            image[boot + 1] = 0x58;
            image[boot + 2] = 0x90;
            Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(image, boot + 3);
            BitConverter.GetBytes((ushort)512).CopyTo(image, boot + 11);
            image[boot + 13] = 8;
            image[boot + 173] = 0xE3;
            image[boot + 174] = 0xD0;
            image[boot + 175] = 1;
            image[boot + 510] = 0x55;
            image[boot + 511] = 0xAA;
            string path = Write(image);

            List<FolderItem> found = Scan(path, out DiskReader disk, out VolumeBase volume);
            Assert.IsType<BitLockerPartition>(volume);
            Assert.Equal(PartitionType.BitLockerContainer, volume.GetPartitionType());
            Assert.Equal(64L * 512, volume.GetStartOffset());
            Assert.Equal(1000L * 512, volume.GetVolumeSize());
            // Its contents are encrypted: nothing is listed until it is unlocked.
            Assert.Empty(found);
            disk.Close();
            File.Delete(path);
        }

        [Fact]
        public void ShowsAPartitionNoFileSystemOpensAsRaw()
        {
            byte[] image = MbrDisk(0x83);
            new Random(7).NextBytes(image.AsSpan(64 * 512, 1000 * 512 - 1024));
            string path = Write(image);

            List<FolderItem> found = Scan(path, out DiskReader disk, out VolumeBase volume);
            Assert.IsType<RawPartition>(volume);
            Assert.Equal(PartitionType.Unknown, volume.GetPartitionType());
            Assert.Equal(64L * 512, volume.GetStartOffset());
            Assert.Equal(1000L * 512, volume.GetVolumeSize());
            Assert.Empty(found);
            disk.Close();
            File.Delete(path);
        }

        /// <summary>A 64-byte RedSea directory record: attributes, name, sector, size, time.</summary>
        private static void RedSeaRecord(byte[] image, long offset, ushort attributes, string name, long sector, long size)
        {
            BitConverter.GetBytes(attributes).CopyTo(image, offset);
            Encoding.ASCII.GetBytes(name).CopyTo(image, offset + 2);
            BitConverter.GetBytes(sector).CopyTo(image, offset + 40);
            BitConverter.GetBytes(size).CopyTo(image, offset + 48);
        }

        [Fact]
        public void ListsTheFilesOfARedSeaVolume()
        {
            byte[] image = new byte[64 * 512];
            image[0] = 0xEB;
            image[3] = 0x88;
            BitConverter.GetBytes(64L).CopyTo(image, 16);
            BitConverter.GetBytes(2L).CopyTo(image, 24);
            BitConverter.GetBytes(1L).CopyTo(image, 32);
            image[510] = 0x55;
            image[511] = 0xAA;
            // The root folder at sector 2; a subfolder at sector 4 that starts with its two
            // self and parent records, which the code skips below the root.
            RedSeaRecord(image, 2 * 512, 0x20, "HELLO.TXT", 10, 600);
            RedSeaRecord(image, 2 * 512 + 64, 0x10, "SUB", 4, 0);
            RedSeaRecord(image, 4 * 512, 0x10, ".", 4, 0);
            RedSeaRecord(image, 4 * 512 + 64, 0x10, "..", 2, 0);
            RedSeaRecord(image, 4 * 512 + 128, 0x20, "INNER.TXT", 12, 100);
            Encoding.ASCII.GetBytes(new string('h', 600)).CopyTo(image, 10 * 512);
            Encoding.ASCII.GetBytes(new string('i', 100)).CopyTo(image, 12 * 512);
            string path = Write(image);

            List<FolderItem> found = Scan(path, out DiskReader disk, out VolumeBase volume);
            Assert.Equal(PartitionType.RedSea, volume.GetPartitionType());
            Assert.Equal(64L * 512, volume.GetVolumeSize());
            Assert.Equal(new[] { "HELLO.TXT", "INNER.TXT" }, found.Select(i => i.Caption).OrderBy(c => c).ToArray());
            FolderItem inner = found.Single(i => i.Caption == "INNER.TXT");
            Assert.Equal(100, inner.Size);
            Assert.EndsWith("SUB" + Path.DirectorySeparatorChar, volume.GetPath(inner));
            FolderItem hello = found.Single(i => i.Caption == "HELLO.TXT");
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(hello, data, 0);
            Assert.Equal(new string('h', 600), Encoding.ASCII.GetString(data.ToArray()));
            disk.Close();
            File.Delete(path);
        }

        [Fact]
        public void ListsTheFilesOfACommodoreDisk()
        {
            // 683 sectors of 256 bytes; track 17 starts at sector 336, track 18 at 357.
            byte[] image = new byte[174848];
            int header = 357 * 256;
            image[header] = 18;
            image[header + 1] = 1;
            image[header + 2] = 0x41;
            byte[] diskName = Enumerable.Repeat((byte)0xA0, 16).ToArray();
            Encoding.ASCII.GetBytes("TESTDISK").CopyTo(diskName, 0);
            diskName.CopyTo(image, header + 144);
            int directory = header + 256;
            image[directory] = 0;
            image[directory + 1] = 0xFF;
            image[directory + 2] = 0x82;
            image[directory + 3] = 17;
            image[directory + 4] = 0;
            byte[] name = Enumerable.Repeat((byte)0xA0, 16).ToArray();
            Encoding.ASCII.GetBytes("HELLO").CopyTo(name, 0);
            name.CopyTo(image, directory + 5);
            BitConverter.GetBytes((ushort)2).CopyTo(image, directory + 30);
            // The file: 254 bytes in track 17 sector 0, which links to sector 1, the last, whose
            // second byte gives the bytes used plus one.
            int first = 336 * 256;
            image[first] = 17;
            image[first + 1] = 1;
            Enumerable.Repeat((byte)'a', 254).ToArray().CopyTo(image, first + 2);
            int second = 337 * 256;
            image[second] = 0;
            image[second + 1] = 101;
            Enumerable.Repeat((byte)'b', 100).ToArray().CopyTo(image, second + 2);
            string path = Write(image);

            List<FolderItem> found = Scan(path, out DiskReader disk, out VolumeBase volume);
            Assert.Equal(PartitionType.CommodoreD64, volume.GetPartitionType());
            Assert.Equal("TESTDISK", volume.VolumeLabel);
            FolderItem file = Assert.Single(found);
            Assert.Equal("HELLO", file.Caption);
            Assert.Equal(354, file.Size);
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(file, data, 0);
            Assert.Equal(new string('a', 254) + new string('b', 100), Encoding.ASCII.GetString(data.ToArray()));
            disk.Close();
            File.Delete(path);
        }
    }
}
