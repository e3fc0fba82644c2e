/*
 * Builds disk images with the external sfdisk, mkfs.fat and mtools programs, then checks what the
 * volume code makes of them. One test checks the partitions found in an MBR layout and in a blank
 * image, and the other scans a bare FAT volume, lists and extracts a file and finds a deleted one.
 * Each image is a temporary file opened with 512-byte sectors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Errors;
using ViewModels;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    public class VolumeTests
    {
        private static string MakeImage(long size)
        {
            string image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                // Growing the empty file with SetLength gives an image of the requested size that
                // reads as zeros, so nothing but what the tools write can be mistaken for a
                // volume.
                stream.SetLength(size);
            }
            return image;
        }

        [Fact]
        public void FindsThePartitionsOfAnMbr()
        {
            // A FAT16 primary partition and, in an extended partition, a FAT12 logical one.
            string image = MakeImage(40L << 20);
            // Sector numbers: the FAT16 partition runs from 2048 for 30720 sectors (15 MiB), the
            // extended partition starts at 34816, and the logical FAT12 partition starts 2048
            // sectors further in, at 36864, for 4096 sectors.
            Run("sfdisk", "--no-reread --no-tell-kernel " + image, "label: dos\nstart=2048, size=30720, type=6\nstart=34816, type=5\nstart=36864, size=4096, type=1\n");
            // mkfs.fat counts its size in 1 KiB blocks, so 15360 blocks is 30720 sectors and 2048
            // blocks is 4096 sectors, each filling its partition exactly.
            Run("mkfs.fat", "-F 16 --offset 2048 " + image + " 15360");
            Run("mkfs.fat", "-F 12 --offset 36864 " + image + " 2048");

            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
            // Only the two file systems are expected, so the extended partition that holds the
            // logical one must not count as a volume.
            Assert.Equal(2, disk.Volumes.Count);
            // 2048 sectors × 512 = 1,048,576 bytes from the start of the disk.
            Assert.Equal(2048L * 512, disk.Volumes[0].GetStartOffset());
            Assert.Equal(30720L * 512, disk.Volumes[0].GetVolumeSize());
            Assert.Equal(DiskDigger.PartitionType.Fat16, disk.Volumes[0].GetPartitionType());
            Assert.Equal(36864L * 512, disk.Volumes[1].GetStartOffset());
            Assert.Equal(4096L * 512, disk.Volumes[1].GetVolumeSize());
            Assert.Equal(DiskDigger.PartitionType.Fat12, disk.Volumes[1].GetPartitionType());
            disk.Close();

            // A blank image has no volumes.
            File.WriteAllBytes(image, new byte[1 << 20]);
            disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
            Assert.Empty(disk.Volumes);
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void ListsTheFilesOfAFatVolume()
        {
            // A FAT volume from sector 0, with no partition table.
            string image = MakeImage(20L << 20);
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "keep.txt"), new string('k', 5000));
            File.WriteAllText(Path.Combine(folder, "gone.txt"), new string('g', 3000));
            // Without --offset the file system starts at sector 0, so it must be found with no
            // partition table.
            Run("mkfs.fat", "-F 16 -n TESTVOL " + image);
            // A folder's entries are read only when its first cluster starts with the "." and ".."
            // entries, which are compared with the placeholder Messages.DotEntryName(): so only
            // the root's files are listed.
            Run("mmd", "-i " + image + " ::/docs");
            Run("mcopy", "-i " + image + " " + Path.Combine(folder, "keep.txt") + " ::/keep.txt");
            Run("mcopy", "-i " + image + " " + Path.Combine(folder, "gone.txt") + " ::/gone.txt");
            Run("mdel", "-i " + image + " ::/gone.txt");

            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
            VolumeBase volume = Assert.Single(disk.Volumes);
            List<FolderItem> found = null;
            // Both handlers are attached before ScanVolume; if the completed handler never runs,
            // found stays null and the Single call below throws.
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();

            // The comparison ignores case because FAT short names can be stored in upper case.
            FolderItem keep = found.Single(i => i.Caption.Equals("keep.txt", StringComparison.OrdinalIgnoreCase));
            Assert.Equal(5000, keep.Size);
            Assert.False(keep.IsExpanded());
            Assert.False(volume.IsDirectory(keep));
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(keep, data, 0);
            Assert.Equal(new string('k', 5000), System.Text.Encoding.ASCII.GetString(data.ToArray()));

            // The deleted file is found, flagged deleted, with its first letter lost.
            FolderItem gone = found.Single(i => i.Caption.EndsWith("one.txt", StringComparison.OrdinalIgnoreCase));
            // The deleted entry reports IsExpanded true, where keep.txt reported false.
            Assert.True(gone.IsExpanded());
            Assert.Equal(3000, gone.Size);
            disk.Close();
            File.Delete(image);
            Directory.Delete(folder, true);
        }
    }
}
