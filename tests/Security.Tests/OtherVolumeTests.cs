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
            disk = DiskReader.Create(path, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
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

        /// <summary>An HPFS fnode at the given sector: its signature, name, parent, and one extent.</summary>
        private static void HpfsFnode(byte[] image, int sector, string name, uint parent, bool directory, uint fileSector, uint length, uint diskSector)
        {
            int fnode = sector * 512;
            BitConverter.GetBytes(0xF7E40AAEu).CopyTo(image, fnode);
            image[fnode + 12] = (byte)name.Length;
            Encoding.ASCII.GetBytes(name).CopyTo(image, fnode + 13);
            BitConverter.GetBytes(parent).CopyTo(image, fnode + 28);
            BitConverter.GetBytes((ushort)(directory ? 0x100 : 0)).CopyTo(image, fnode + 54);
            // The allocation header: 7 free and 1 used extent, 8 + 12 bytes; then the extent.
            image[fnode + 60] = 7;
            image[fnode + 61] = 1;
            BitConverter.GetBytes((ushort)20).CopyTo(image, fnode + 62);
            BitConverter.GetBytes(fileSector).CopyTo(image, fnode + 64);
            BitConverter.GetBytes(length).CopyTo(image, fnode + 68);
            BitConverter.GetBytes(diskSector).CopyTo(image, fnode + 72);
        }

        /// <summary>A directory entry: size, flags, attributes, fnode, times, file size, name.</summary>
        private static int HpfsDirEntry(byte[] image, int offset, byte flags, byte attributes, uint fnode, uint size, byte[] name)
        {
            int length = (31 + name.Length + 3) & ~3;
            BitConverter.GetBytes((ushort)length).CopyTo(image, offset);
            image[offset + 2] = flags;
            image[offset + 3] = attributes;
            BitConverter.GetBytes(fnode).CopyTo(image, offset + 4);
            BitConverter.GetBytes(size).CopyTo(image, offset + 12);
            image[offset + 30] = (byte)name.Length;
            name.CopyTo(image, offset + 31);
            return length;
        }

        /// <summary>An HPFS volume of 200 sectors written here, with HELLO.TXT (600 bytes of 'h').</summary>
        internal static byte[] MakeHpfsImage()
        {
            byte[] image = new byte[200 * 512];
            image[0] = 0xEB;
            image[1] = 0x3C;
            image[2] = 0x90;
            image[510] = 0x55;
            image[511] = 0xAA;
            // The super block at sector 16: its two signature words, version, the root fnode
            // (sector 20) and the sector count.
            int super = 16 * 512;
            BitConverter.GetBytes(0xF995E849u).CopyTo(image, super);
            BitConverter.GetBytes(0xFA53E9C5u).CopyTo(image, super + 4);
            image[super + 8] = 2;
            image[super + 9] = 2;
            BitConverter.GetBytes(20u).CopyTo(image, super + 12);
            BitConverter.GetBytes(200u).CopyTo(image, super + 16);
            // The spare block at sector 17, with no hotfixes and no code pages.
            int spare = 17 * 512;
            BitConverter.GetBytes(0xF9911849u).CopyTo(image, spare);
            BitConverter.GetBytes(0xFA5229C5u).CopyTo(image, spare + 4);
            // The root fnode points at its directory block, four sectors from sector 24.
            HpfsFnode(image, 20, "", 20, true, 0, 4, 24);
            int block = 24 * 512;
            BitConverter.GetBytes(0x77E40AAEu).CopyTo(image, block);
            BitConverter.GetBytes(20u).CopyTo(image, block + 12);
            int at = block + 20;
            at += HpfsDirEntry(image, at, 0x01, 0x10, 20, 0, new byte[] { 1, 1 });
            at += HpfsDirEntry(image, at, 0, 0x20, 30, 600, Encoding.ASCII.GetBytes("HELLO.TXT"));
            at += HpfsDirEntry(image, at, 0x08, 0, 0, 0, new byte[] { 0xFF });
            BitConverter.GetBytes((uint)(at - block)).CopyTo(image, block + 4);
            // The file's fnode and its 600 bytes in two sectors from sector 40.
            HpfsFnode(image, 30, "HELLO.TXT", 20, false, 0, 2, 40);
            Encoding.ASCII.GetBytes(new string('h', 600)).CopyTo(image, 40 * 512);
            return image;
        }

        [Fact]
        public void ListsTheFilesOfAnHpfsVolume()
        {
            string path = Write(MakeHpfsImage());

            List<FolderItem> found = Scan(path, out DiskReader disk, out VolumeBase volume);
            Assert.IsType<FormatReaders.HpfsVolume>(volume);
            Assert.Equal(PartitionType.HPFS, volume.GetPartitionType());
            FolderItem file = Assert.Single(found);
            Assert.Equal("HELLO.TXT", file.Caption);
            Assert.Equal(600, file.Size);
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(file, data, 0);
            Assert.Equal(new string('h', 600), Encoding.ASCII.GetString(data.ToArray()));
            disk.Close();
            File.Delete(path);
        }

        [Fact]
        public void APickVolumeStopsAtItsHiddenSignature()
        {
            // A Pick R83 volume as FormatReaders.FatVolume reads it: the geometry in the first
            // sector (first and data sector, frame sectors, frame clusters, last cluster), 128
            // frame clusters of 512 bytes after the 1024-byte header, the root pointer at byte 74
            // of frame cluster 126, and the root's block at sector 130: a 12-byte link header,
            // then records "length(4 hex) name FE field FE FF" and the FF that ends the block.
            byte[] image = new byte[1024 + 128 * 512 + 64 * 512];
            BitConverter.GetBytes(0u).CopyTo(image, 36);
            BitConverter.GetBytes(2u).CopyTo(image, 52);
            BitConverter.GetBytes((ushort)128).CopyTo(image, 80);
            BitConverter.GetBytes((ushort)128).CopyTo(image, 82);
            BitConverter.GetBytes(200u).CopyTo(image, 84);
            int pointer = 1024 + 126 * 512 + 74;
            image[pointer + 3] = 130;
            image[pointer + 5] = 1;
            int block = 1024 + 128 * 512 + (130 - 128) * 512;
            byte[] record = Encoding.Latin1.GetBytes("000FHELLO\u00feABC\u00fe\u00ff\u00ff");
            record.CopyTo(image, block + 12);
            string path = Write(image);
            DiskReader disk = DiskReader.Create(path, 512, true, false);
            disk.Open();

            // The first sector must hold the signature Messages.PickSignature(), a hidden getter
            // whose placeholder no image holds: the volume doesn't open and Detect passes it by
            // (README, hidden-string effects).
            ApplicationException error = Assert.Throws<ApplicationException>(() => new FormatReaders.FatVolume(disk, 0));
            Assert.Equal(Framework.Messages.NotPickVolume(), error.Message);
            Assert.DoesNotContain(VolumeBase.Detect(disk, 0, false), volume => volume is FormatReaders.FatVolume);
            disk.Close();
            File.Delete(path);
        }

        [Fact]
        public void ShowsAReFsVolumeAndStopsAtItsHiddenBlockSignatures()
        {
            // No tool makes ReFS, and a whole volume is too large to build here: only the boot
            // sector, as ReFsVolume reads it (the name "ReFS" at 3, "FSRS" at 16, the sector count,
            // bytes per sector, sectors per cluster, version 3.4, serial number, container size).
            byte[] image = new byte[300 * 4096];
            Encoding.ASCII.GetBytes("ReFS").CopyTo(image, 3);
            Encoding.ASCII.GetBytes("FSRS").CopyTo(image, 16);
            BitConverter.GetBytes((ulong)(image.Length / 512)).CopyTo(image, 24);
            BitConverter.GetBytes(512u).CopyTo(image, 32);
            BitConverter.GetBytes(8u).CopyTo(image, 36);
            image[40] = 3;
            image[41] = 4;
            BitConverter.GetBytes(0x1234UL).CopyTo(image, 56);
            BitConverter.GetBytes(64UL << 20).CopyTo(image, 64);
            string path = Write(image);

            List<FolderItem> found = Scan(path, out DiskReader disk, out VolumeBase volume);
            Assert.IsType<FormatReaders.ReFsVolume>(volume);
            Assert.Equal(PartitionType.ReFS, volume.GetPartitionType());
            Assert.Equal(4096, volume.GetClusterSize());
            Assert.Equal((long)image.Length, volume.GetVolumeSize());
            // A version 3 volume finds its superblock, checkpoint and tree pages by block
            // signatures that are hidden getters (Messages.abp, abQ, abR); their placeholders
            // never match, so nothing is listed (README, hidden-string effects).
            Assert.Empty(found);
            disk.Close();
            File.Delete(path);
        }
    }
}
