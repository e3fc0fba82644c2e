using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ApfsRecovery;
using App.Errors;
using ViewModels;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    /// <summary>
    /// ext2, ext4, F2FS, Minix, swap and ISO 9660 images made at test time by mke2fs, debugfs,
    /// mkfs.f2fs, sload.f2fs, mkfs.minix, mkswap and xorriso, opened through the disk's volume
    /// list as page 2 does.
    /// mkfs.minix makes an empty file system and Debian has no tool that writes files into one,
    /// so the Minix file is written by the test.
    /// </summary>
    public class LinuxVolumeTests
    {
        private static string NewImage(long size)
        {
            string image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                stream.SetLength(size);
            }
            return image;
        }

        /// <summary>A folder with keep.bin (5000 bytes), gone.txt and sub/a.txt.</summary>
        private static string MakeTree(byte[] keep)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "keep.bin"), keep);
            File.WriteAllText(Path.Combine(folder, "gone.txt"), new string('g', 3000));
            File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "hello\n");
            return folder;
        }

        private static List<VolumeBase> OpenVolumes(string image, out DiskReader disk)
        {
            disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
            return disk.Volumes;
        }

        private static List<FolderItem> Scan(VolumeBase volume)
        {
            List<FolderItem> found = null;
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();
            return found;
        }

        private static byte[] Extract(VolumeBase volume, FolderItem item)
        {
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(item, data, 0);
            return data.ToArray();
        }

        private static void ListsExtFiles(string type)
        {
            byte[] keep = new byte[5000];
            new Random(1).NextBytes(keep);
            string tree = MakeTree(keep);
            string image = NewImage(8L << 20);
            Run("mke2fs", "-q -F -t " + type + " -L EXTVOL -d " + tree + " " + image);
            Run("debugfs", "-w -R \"rm gone.txt\" " + image);
            Directory.Delete(tree, true);

            VolumeBase volume = Assert.Single(OpenVolumes(image, out DiskReader disk));
            Assert.IsType<Ext4FileSystem2>(volume);
            Assert.Equal(DiskDigger.PartitionType.ext4, volume.GetPartitionType());
            // The label's NULs are replaced through Messages.BN(), a placeholder, so they stay.
            Assert.Equal("EXTVOL", volume.VolumeLabel.TrimEnd('\0'));
            Assert.Equal(8L << 20, volume.GetVolumeSize());
            List<FolderItem> found = Scan(volume);

            FolderItem kept = found.Single(i => i.Caption == "keep.bin");
            Assert.Equal(5000, kept.Size);
            Assert.Equal(keep, Extract(volume, kept));
            FolderItem inSub = found.Single(i => i.Caption == "a.txt");
            Assert.Equal("hello\n", Encoding.ASCII.GetString(Extract(volume, inSub)));
            // The file-system pass lists what the directories hold; a file unlinked by debugfs
            // has a zero inode number in its entry and is not listed (finding it is the ext4
            // carving pass's job).
            Assert.DoesNotContain(found, i => i.Caption == "gone.txt");
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void ListsTheFilesOfAnExt2Volume()
        {
            ListsExtFiles("ext2");
        }

        [Fact]
        public void ListsTheFilesOfAnExt4Volume()
        {
            ListsExtFiles("ext4");
        }

        [Fact]
        public void RejectsAnExtVolumeWithACorruptSuperblock()
        {
            string image = NewImage(8L << 20);
            Run("mke2fs", "-q -F -t ext4 " + image);
            byte[] bytes = File.ReadAllBytes(image);
            // The superblock's magic (offset 56 of the superblock at 1024) is cleared.
            bytes[1024 + 56] = 0;
            File.WriteAllBytes(image, bytes);

            Assert.Empty(OpenVolumes(image, out DiskReader disk));
            // Opened anyway, the superblock's own check throws.
            Assert.Throws<ApplicationException>(() => new Ext4FileSystem2(disk, 0));
            disk.Close();
            File.Delete(image);
        }

        /// <summary>
        /// Adds a regular file as inode 3 to the root folder of a Minix v1 image with 30-character
        /// names, as mkfs.minix makes by default: its inode, a 32-byte directory entry after "."
        /// and "..", and its data in the last zone (mkfs.minix's bitmaps are left as they are).
        /// </summary>
        private static void AddMinixFile(byte[] image, string name, byte[] data)
        {
            const int block = 1024;
            int zones = BitConverter.ToUInt16(image, block + 2);
            int inodeTable = 2 + BitConverter.ToUInt16(image, block + 4) + BitConverter.ToUInt16(image, block + 6);
            int rootInode = inodeTable * block;
            int rootZone = BitConverter.ToUInt16(image, rootInode + 14);
            int rootSize = BitConverter.ToInt32(image, rootInode + 4);
            BitConverter.GetBytes(rootSize + 32).CopyTo(image, rootInode + 4);

            int entry = rootZone * block + rootSize;
            BitConverter.GetBytes((ushort)3).CopyTo(image, entry);
            Encoding.ASCII.GetBytes(name).CopyTo(image, entry + 2);

            int inode = rootInode + 2 * 32;
            BitConverter.GetBytes((ushort)0x81A4).CopyTo(image, inode);
            BitConverter.GetBytes(data.Length).CopyTo(image, inode + 4);
            image[inode + 13] = 1;
            BitConverter.GetBytes((ushort)(zones - 1)).CopyTo(image, inode + 14);
            data.CopyTo(image, (zones - 1) * block);
        }

        [Fact]
        public void ListsTheFilesOfAMinixVolume()
        {
            string image = NewImage(2L << 20);
            Run("mkfs.minix", image);
            byte[] bytes = File.ReadAllBytes(image);
            AddMinixFile(bytes, "note.txt", Encoding.ASCII.GetBytes("minix data"));
            File.WriteAllBytes(image, bytes);

            VolumeBase volume = Assert.Single(OpenVolumes(image, out DiskReader disk));
            Assert.IsType<MinixVolume>(volume);
            Assert.Equal(DiskDigger.PartitionType.Minix, volume.GetPartitionType());
            Assert.Equal(2L << 20, volume.GetVolumeSize());
            List<FolderItem> found = Scan(volume);

            // Names are read whole from the 30-byte field, and their NULs are removed by replacing
            // Messages.NullChar(); while that getter is a placeholder they stay at the end.
            FolderItem note = found.Single(i => i.Caption.TrimEnd('\0') == "note.txt");
            Assert.Equal(10, note.Size);
            Assert.Equal("minix data", Encoding.ASCII.GetString(Extract(volume, note)));
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void ListsTheFilesOfAnF2fsVolume()
        {
            byte[] keep = new byte[5000];
            new Random(2).NextBytes(keep);
            string tree = MakeTree(keep);
            string image = NewImage(64L << 20);
            Run("mkfs.f2fs", "-q -l F2VOL " + image);
            // sload.f2fs copies a folder into the image without mounting it.
            Run("sload.f2fs", "-f " + tree + " " + image);
            Directory.Delete(tree, true);

            VolumeBase volume = Assert.Single(OpenVolumes(image, out DiskReader disk));
            Assert.IsType<F2fsVolume>(volume);
            Assert.Equal(DiskDigger.PartitionType.F2FS, volume.GetPartitionType());
            Assert.Equal(64L << 20, volume.GetVolumeSize());
            List<FolderItem> found = Scan(volume);

            FolderItem kept = found.Single(i => i.Caption == "keep.bin");
            Assert.Equal(5000, kept.Size);
            Assert.Equal(keep, Extract(volume, kept));
            FolderItem inSub = found.Single(i => i.Caption == "a.txt");
            Assert.Equal("hello\n", Encoding.ASCII.GetString(Extract(volume, inSub)));
            Assert.Equal(3000, found.Single(i => i.Caption == "gone.txt").Size);
            // A second scan walks the folders it has already read without listing them again.
            Assert.Single(Scan(volume), i => i.Caption == "a.txt");
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void OpensASwapVolume()
        {
            string image = NewImage(4L << 20);
            Run("mkswap", "-L SWAPLBL " + image);

            VolumeBase volume = Assert.Single(OpenVolumes(image, out DiskReader disk));
            Assert.Equal(DiskDigger.PartitionType.Swap, volume.GetPartitionType());
            Assert.Equal("SWAPLBL", volume.VolumeLabel);
            Assert.Equal(4L << 20, volume.GetVolumeSize());
            // A swap volume lists no files.
            Assert.Empty(Scan(volume));
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void AnIsoVolumeStopsAtTheStandardIdentifierPlaceholder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "keep.txt"), new string('k', 5000));
            string image = Path.GetTempFileName();
            Run("xorriso", "-as mkisofs -J -V ISOVOL -o " + image + " " + folder);
            Directory.Delete(folder, true);

            // The primary descriptor is taken only when its identifier equals
            // Messages.PrimaryStandardId(), a placeholder that "CD001" never equals: no root
            // folder is read, the constructor throws, and the volume is left out.
            Assert.Empty(OpenVolumes(image, out DiskReader disk));
            disk.Close();
            File.Delete(image);
        }
    }
}
