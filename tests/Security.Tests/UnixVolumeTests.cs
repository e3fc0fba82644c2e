using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using App.Errors;
using ViewModels;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    /// <summary>
    /// Xenix, which no Debian tool makes: a small disk built by the test, with the header that
    /// VolumeReader checks in sector 0 and a file system laid out as VolumeSection reads it,
    /// opened through the disk's volume list as page 2 does.
    /// </summary>
    public class UnixVolumeTests
    {
        private const int Block = 1024;
        private const int Region = 4 * Block;

        private static void PutInode(byte[] disk, int number, ushort mode, int size, params int[] blocks)
        {
            int at = Region + 2 * Block + (number - 1) * 64;
            BitConverter.GetBytes(mode).CopyTo(disk, at);
            BitConverter.GetBytes((ushort)1).CopyTo(disk, at + 2);
            BitConverter.GetBytes(size).CopyTo(disk, at + 8);
            for (int i = 0; i < blocks.Length; i++)
            {
                // 3-byte little-endian block addresses.
                disk[at + 12 + i * 3] = (byte)blocks[i];
                disk[at + 13 + i * 3] = (byte)(blocks[i] >> 8);
                disk[at + 14 + i * 3] = (byte)(blocks[i] >> 16);
            }
            BitConverter.GetBytes(1000000000).CopyTo(disk, at + 56);
        }

        private static void PutEntry(byte[] disk, int block, int slot, ushort inode, string name)
        {
            int at = Region + block * Block + slot * 16;
            BitConverter.GetBytes(inode).CopyTo(disk, at);
            Encoding.ASCII.GetBytes(name).CopyTo(disk, at + 2);
        }

        /// <summary>
        /// Sector 0: "xenixbd" at 384, block size 1024 at 412, region start (block 4) at 462. The
        /// region: superblock in block 1 (first data zone 4, 64 zones), inodes in blocks 2 and 3,
        /// root (inode 2) in block 4 with hello.txt, big.bin and sub; big.bin's last two blocks
        /// go through a single indirect block.
        /// </summary>
        private static byte[] MakeXenixDisk(byte[] big)
        {
            byte[] disk = new byte[Region + 64 * Block];
            Encoding.ASCII.GetBytes("xenixbd").CopyTo(disk, 384);
            BitConverter.GetBytes((ushort)Block).CopyTo(disk, 412);
            BitConverter.GetBytes((ushort)4).CopyTo(disk, 462);

            int super = Region + Block;
            BitConverter.GetBytes((ushort)4).CopyTo(disk, super);
            BitConverter.GetBytes(64).CopyTo(disk, super + 2);
            BitConverter.GetBytes(40).CopyTo(disk, super + 618);
            Encoding.ASCII.GetBytes("XVOL").CopyTo(disk, super + 632);

            PutInode(disk, 2, 0x41ED, 5 * 16, 4);
            PutEntry(disk, 4, 0, 2, ".");
            PutEntry(disk, 4, 1, 2, "..");
            PutEntry(disk, 4, 2, 3, "hello.txt");
            PutEntry(disk, 4, 3, 4, "big.bin");
            PutEntry(disk, 4, 4, 5, "sub");

            PutInode(disk, 3, 0x81A4, 6, 6);
            Encoding.ASCII.GetBytes("hello\n").CopyTo(disk, Region + 6 * Block);

            int[] direct = Enumerable.Range(7, 10).ToArray();
            PutInode(disk, 4, 0x81A4, big.Length, direct.Concat(new[] { 19 }).ToArray());
            big.CopyTo(disk, Region + 7 * Block);
            BitConverter.GetBytes(17).CopyTo(disk, Region + 19 * Block);
            BitConverter.GetBytes(18).CopyTo(disk, Region + 19 * Block + 4);

            PutInode(disk, 5, 0x41ED, 3 * 16, 5);
            PutEntry(disk, 5, 0, 5, ".");
            PutEntry(disk, 5, 1, 2, "..");
            PutEntry(disk, 5, 2, 6, "a.txt");
            PutInode(disk, 6, 0x81A4, 3, 20);
            Encoding.ASCII.GetBytes("abc").CopyTo(disk, Region + 20 * Block);
            return disk;
        }

        private static List<VolumeBase> OpenVolumes(byte[] bytes, out DiskReader disk, out string image)
        {
            image = Path.GetTempFileName();
            File.WriteAllBytes(image, bytes);
            disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
            return disk.Volumes;
        }

        private static byte[] Extract(VolumeBase volume, FolderItem item)
        {
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(item, data, 0);
            return data.ToArray();
        }

        [Fact]
        public void ListsTheFilesOfAXenixVolume()
        {
            byte[] big = new byte[12000];
            new Random(2).NextBytes(big);
            // The header's second region (block 13329) lies past this small disk: its superblock
            // reads as zeros, fails the check, and only the first region is listed.
            VolumeBase volume = Assert.Single(OpenVolumes(MakeXenixDisk(big), out DiskReader disk, out string image));
            Assert.IsType<VolumeSection>(volume);
            Assert.Equal(DiskDigger.PartitionType.Xenix, volume.GetPartitionType());
            Assert.Equal(Region, volume.GetStartOffset());
            Assert.Equal("XVOL", volume.VolumeLabel);
            Assert.Equal(64L * Block, volume.GetVolumeSize());

            List<FolderItem> found = null;
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();

            Assert.Equal(new[] { "a.txt", "big.bin", "hello.txt" }, found.Select(i => i.Caption).OrderBy(n => n));
            FolderItem bigItem = found.Single(i => i.Caption == "big.bin");
            Assert.Equal(12000, bigItem.Size);
            Assert.Equal(big, Extract(volume, bigItem));
            Assert.Equal("abc", Encoding.ASCII.GetString(Extract(volume, found.Single(i => i.Caption == "a.txt"))));
            Assert.Equal("hello\n", Encoding.ASCII.GetString(Extract(volume, found.Single(i => i.Caption == "hello.txt"))));
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void RejectsAXenixVolumeWithACorruptSuperblock()
        {
            byte[] bytes = MakeXenixDisk(new byte[100]);
            // The first data zone (4) is set beyond the zone count (64).
            BitConverter.GetBytes((ushort)500).CopyTo(bytes, Region + Block);

            Assert.Empty(OpenVolumes(bytes, out DiskReader disk, out string image));
            Assert.Throws<ApplicationException>(() => new VolumeSection(disk, Region, Block));
            disk.Close();
            File.Delete(image);
        }
        [Fact]
        public void DecodesAnLzjbBlock()
        {
            // Control byte 0x02: a literal 'a', a copy of 9 bytes from 1 back, a literal 'b'.
            byte[] block = { 0x02, (byte)'a', (9 - 3) << 2, 0x01, (byte)'b' };
            Assert.Equal("aaaaaaaaaab", Encoding.ASCII.GetString(Compression.BlockDecompressor.Decompress(block, 11)));
            // A copy that reaches before the block's start gives an empty result.
            Assert.Empty(Compression.BlockDecompressor.Decompress(new byte[] { 0x01, 0x00, 0x05 }, 8));
        }

        /// <summary>
        /// No tool here makes ZFS. A disk with the label's "version" pair at 16384 is taken for a
        /// pool; its name-value list holds no entries, so the constructor's lookups fail and no
        /// volume is listed. (A real pool stops at the same point: the names it looks up are
        /// hidden strings, read as placeholders.)
        /// </summary>
        [Fact]
        public void RejectsAZfsLabelWithoutItsEntries()
        {
            byte[] bytes = new byte[256 * 1024];
            byte[] pair = { 36, 0, 0, 0, 32, 0, 0, 0, 7, 118, 101, 114, 115, 105, 111, 110 };
            pair.CopyTo(bytes, 16384 + 12);

            Assert.Empty(OpenVolumes(bytes, out DiskReader disk, out string image));
            Assert.Throws<Exception>(() => new FormatReaders.ZfsVolume(disk, 0));
            disk.Close();
            File.Delete(image);
        }
        /// <summary>A btrfs image of 128 MiB made by mkfs.btrfs from a folder.</summary>
        private static string MakeBtrfsImage(byte[] keep)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "keep.bin"), keep);
            File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "hello\n");
            string image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                stream.SetLength(128L << 20);
            }
            Run("mkfs.btrfs", "-q -f -L BTRVOL --rootdir " + folder + " " + image);
            Directory.Delete(folder, true);
            return image;
        }

        [Fact]
        public void ListsTheFilesOfABtrfsVolume()
        {
            byte[] keep = new byte[50000];
            new Random(3).NextBytes(keep);
            string image = MakeBtrfsImage(keep);

            VolumeBase volume = Assert.Single(OpenVolumes(File.ReadAllBytes(image), out DiskReader disk, out string copy));
            Assert.IsType<BtrfsFileSystem>(volume);
            Assert.Equal(DiskDigger.PartitionType.BTRFS, volume.GetPartitionType());
            Assert.Equal("BTRVOL", volume.VolumeLabel);
            List<FolderItem> found = null;
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();

            FolderItem kept = found.Single(i => i.Caption == "keep.bin");
            Assert.Equal(50000, kept.Size);
            Assert.Equal(keep, Extract(volume, kept));
            // A.txt's six bytes are held inline in its extent item.
            Assert.Equal("hello\n", Encoding.ASCII.GetString(Extract(volume, found.Single(i => i.Caption == "a.txt"))));
            disk.Close();
            File.Delete(copy);
            File.Delete(image);
        }

        [Fact]
        public void RejectsABtrfsVolumeWithACorruptSuperblock()
        {
            string image = MakeBtrfsImage(new byte[10]);
            byte[] bytes = File.ReadAllBytes(image);
            // The superblock's magic (byte 64 of the superblock at 65536) is cleared.
            bytes[65536 + 64] = 0;

            Assert.Empty(OpenVolumes(bytes, out DiskReader disk, out string copy));
            Assert.Throws<Exception>(() => new BtrfsFileSystem(disk, 0));
            disk.Close();
            File.Delete(copy);
            File.Delete(image);
        }
    }
}
