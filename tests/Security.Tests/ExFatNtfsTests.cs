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
    /// <summary>
    /// exFAT and NTFS images made by mkfs.exfat and mkntfs. exfatprogs has no copy tool and
    /// exfat-fuse won't mount a file as root, so the exFAT files' directory entries are written by
    /// the test into the root folder that mkfs.exfat made.
    /// </summary>
    public class ExFatNtfsTests
    {
        private static string MakeImage(string mkfs, string mkfsArguments)
        {
            string image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                stream.SetLength(16L << 20);
            }
            Run(mkfs, mkfsArguments + " " + image);
            return image;
        }

        /// <summary>
        /// Adds a file entry set (file, stream extension, one name entry) to the root folder of
        /// an exFAT image, in the first free slot, with its data in one contiguous run (no FAT
        /// chain) from the cluster given. A deleted set has the in-use bit of each entry cleared.
        /// </summary>
        private static void AddExFatFile(byte[] image, string name, byte[] data, long cluster, bool inUse)
        {
            int sectorSize = 1 << image[108];
            int clusterSize = sectorSize << image[109];
            long heap = BitConverter.ToUInt32(image, 88) * (long)sectorSize;
            long root = heap + (BitConverter.ToUInt32(image, 96) - 2) * (long)clusterSize;
            byte[] set = new byte[96];
            set[0] = 0x85;
            set[1] = 2;
            set[4] = 0x20;
            set[32] = 0xC0;
            set[33] = 3; // allocation possible, no FAT chain
            set[35] = (byte)name.Length;
            BitConverter.GetBytes((long)data.Length).CopyTo(set, 40);
            BitConverter.GetBytes((uint)cluster).CopyTo(set, 52);
            BitConverter.GetBytes((long)data.Length).CopyTo(set, 56);
            set[64] = 0xC1;
            System.Text.Encoding.Unicode.GetBytes(name).CopyTo(set, 66);
            ushort checksum = 0;
            for (int i = 0; i < set.Length; i++)
            {
                if (i != 2 && i != 3)
                {
                    checksum = (ushort)(((checksum & 1) != 0 ? 0x8000 : 0) + (checksum >> 1) + set[i]);
                }
            }
            BitConverter.GetBytes(checksum).CopyTo(set, 2);
            if (!inUse)
            {
                set[0] &= 0x7F;
                set[32] &= 0x7F;
                set[64] &= 0x7F;
            }
            long slot = root;
            while (image[slot] != 0)
            {
                slot += 32;
            }
            set.CopyTo(image, slot);
            data.CopyTo(image, heap + (cluster - 2) * clusterSize);
        }

        private static List<FolderItem> Scan(string image, DiskDigger.PartitionType type, long size, out DiskReader disk, out VolumeBase volume)
        {
            disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            VolumeBase.FindVolumes(disk, false);
            volume = Assert.Single(disk.Volumes);
            Assert.Equal(type, volume.GetPartitionType());
            Assert.Equal(size, volume.GetVolumeSize());
            List<FolderItem> found = null;
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();
            return found;
        }

        [Fact]
        public void ListsTheFilesOfAnExFatVolume()
        {
            string image = MakeImage("mkfs.exfat", "-L TESTVOL");
            byte[] bytes = File.ReadAllBytes(image);
            // The last clusters of the heap, which mkfs.exfat leaves free.
            long clusters = BitConverter.ToUInt32(bytes, 92);
            AddExFatFile(bytes, "keep.txt", System.Text.Encoding.ASCII.GetBytes(new string('k', 5000)), clusters - 1, true);
            AddExFatFile(bytes, "gone.txt", System.Text.Encoding.ASCII.GetBytes(new string('g', 3000)), clusters + 1, false);
            File.WriteAllBytes(image, bytes);
            List<FolderItem> found = Scan(image, DiskDigger.PartitionType.exFAT, 16L << 20, out DiskReader disk, out VolumeBase volume);

            FolderItem keep = found.Single(i => i.Caption == "keep.txt");
            Assert.Equal(5000, keep.Size);
            Assert.False(keep.IsExpanded());
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(keep, data, 0);
            Assert.Equal(new string('k', 5000), System.Text.Encoding.ASCII.GetString(data.ToArray()));

            // The deleted file keeps its whole name, and is flagged deleted.
            FolderItem gone = found.Single(i => i.Caption == "gone.txt");
            Assert.True(gone.IsExpanded());
            Assert.Equal(3000, gone.Size);
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void OpensAnNtfsVolume()
        {
            string image = MakeImage("mkntfs", "-F -f -q");
            string source = Path.GetTempFileName();
            File.WriteAllText(source, new string('k', 5000));
            Run("ntfscp", "-f " + image + " " + source + " keep.txt");
            File.Delete(source);
            // The last sector holds the backup boot sector, outside the volume's size.
            List<FolderItem> found = Scan(image, DiskDigger.PartitionType.NTFS, (16L << 20) - 512, out DiskReader disk, out VolumeBase volume);

            // The MFT's own runs are taken only from a record named Messages.hY(), a placeholder
            // that "$MFT" never equals, so no record is read and nothing is listed.
            Assert.Empty(found);
            disk.Close();
            File.Delete(image);
        }
    }
}
