using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using App.Errors;
using App.Headers;
using ViewModels;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    /// <summary>
    /// The whole-disk carving volumes: each is shown an image of its file system sector by
    /// sector, as ScanRunner shows the disk, and then lists the entries it found, deleted ones
    /// included.
    /// </summary>
    public class CarvingVolumeTests
    {
        private static string Output(string tool, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(tool, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using Process process = Process.Start(start);
            process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static string MakeImage(long size, string mkfs, string mkfsArguments)
        {
            string image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                stream.SetLength(size);
            }
            Run(mkfs, mkfsArguments + " " + image);
            return image;
        }

        private static string TempFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Adds an entry set (file, stream extension, one name entry) to the exFAT folder whose
        /// first cluster is given, in its first free slot, for data in one contiguous run (no FAT
        /// chain) from firstCluster. A deleted set has the in-use bit of each entry cleared.
        /// </summary>
        private static void AddExFatEntry(byte[] image, long folderCluster, string name, long firstCluster, long length, bool directory, bool inUse)
        {
            byte[] set = new byte[96];
            set[0] = 0x85;
            set[1] = 2;
            set[4] = (byte)(directory ? 0x10 : 0x20);
            set[32] = 0xC0;
            set[33] = 3; // allocation possible, no FAT chain
            set[35] = (byte)name.Length;
            BitConverter.GetBytes(length).CopyTo(set, 40);
            BitConverter.GetBytes((uint)firstCluster).CopyTo(set, 52);
            BitConverter.GetBytes(length).CopyTo(set, 56);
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
            long slot = ExFatClusterOffset(image, folderCluster);
            while (image[slot] != 0)
            {
                slot += 32;
            }
            set.CopyTo(image, slot);
        }

        private static int ExFatClusterSize(byte[] image) => (1 << image[108]) << image[109];

        private static long ExFatClusterOffset(byte[] image, long cluster)
        {
            long heap = BitConverter.ToUInt32(image, 88) * (long)(1 << image[108]);
            return heap + (cluster - 2) * ExFatClusterSize(image);
        }

        /// <summary>Shows the volume each sector of the disk, as ScanRunner does.</summary>
        private static void Feed(DiskReader disk, VolumeBase volume)
        {
            byte[] sector = new byte[512];
            for (long offset = 0; offset < disk.GetLength(); offset += sector.Length)
            {
                lock (disk)
                {
                    disk.Seek(offset);
                    disk.Read(sector, 0, sector.Length);
                }
                volume.ProcessRawSector(offset, sector, sector.Length);
            }
        }

        /// <summary>
        /// Ends the scan as page 3 does: the result store asks each carving volume for the
        /// entries it rebuilt.
        /// </summary>
        private static List<FolderItem> Complete(VolumeBase volume)
        {
            App.Views.Commands store = new App.Views.Commands(new List<Imaging.FormatHandler>());
            store.Complete(new List<VolumeBase> { volume });
            return store.FolderItems.Values.ToList();
        }

        private static DiskReader Open(string image)
        {
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            return disk;
        }

        [Fact]
        public void FatVolumeFindsTheDeletedFilesOfFat32Folders()
        {
            string image = MakeImage(40L << 20, "mkfs.fat", "-F 32 -s 1");
            string keep = TempFile(new string('k', 5000));
            string gone = TempFile(new string('g', 3000));
            // Names without I, N or C: the short-name check takes its disallowed characters from
            // a hidden string (Messages.InvalidNameChars), whose placeholder rules those out.
            // "Lost.txt" has mixed case, so mtools gives it a long name, which keeps the first
            // letter that deletion overwrites in the short name.
            Run("mmd", "-i " + image + " ::/alpha ::/beta ::/delta");
            Run("mcopy", "-i " + image + " " + keep + " ::/alpha/keep.txt");
            Run("mcopy", "-i " + image + " " + gone + " ::/beta/Lost.txt");
            Run("mcopy", "-i " + image + " " + keep + " ::/delta/more.txt");
            Run("mdel", "-i " + image + " ::/beta/Lost.txt");
            DiskReader disk = Open(image);
            FatVolume volume = new FatVolume(disk, 0L, disk.GetLength());
            Feed(disk, volume);

            List<FolderItem> found = Complete(volume);
            Assert.True(found.Any(i => i.Caption == "Lost.txt"), string.Join(",", found.Select(i => i.DefaultTitle + "/" + i.Caption + ":" + i.Size)));
            FolderItem deleted = found.Single(i => i.Caption == "Lost.txt");
            Assert.Equal(3000, deleted.Size);
            Assert.EndsWith("beta", deleted.DefaultTitle);
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(deleted, data, 0);
            Assert.Equal(new string('g', 3000), System.Text.Encoding.ASCII.GetString(data.ToArray()));
            Assert.Contains(found, i => i.Caption == "keep.txt" && i.Size == 5000);
            disk.Close();
            File.Delete(image);
            File.Delete(keep);
            File.Delete(gone);
        }
            [Fact]
        public void RecoveryVolumeFindsTheDeletedFilesOfExFat()
        {
            string image = MakeImage(16L << 20, "mkfs.exfat", "-L TESTVOL");
            byte[] bytes = File.ReadAllBytes(image);
            // The last clusters of the heap, which mkfs.exfat leaves free.
            long clusters = BitConverter.ToUInt32(bytes, 92);
            long root = BitConverter.ToUInt32(bytes, 96);
            int clusterSize = ExFatClusterSize(bytes);
            // Two folders in the last clusters of the heap, which mkfs.exfat leaves free; the
            // carver places the heap by the folders' entries found at their clusters' starts.
            long alpha = clusters - 4, beta = clusters - 3, keep = clusters - 2, gone = clusters;
            AddExFatEntry(bytes, root, "alpha", alpha, clusterSize, true, true);
            AddExFatEntry(bytes, root, "beta", beta, clusterSize, true, true);
            AddExFatEntry(bytes, alpha, "keep.txt", keep, 5000, false, true);
            AddExFatEntry(bytes, beta, "gone.txt", gone, 3000, false, false);
            System.Text.Encoding.ASCII.GetBytes(new string('k', 5000)).CopyTo(bytes, ExFatClusterOffset(bytes, keep));
            System.Text.Encoding.ASCII.GetBytes(new string('g', 3000)).CopyTo(bytes, ExFatClusterOffset(bytes, gone));
            File.WriteAllBytes(image, bytes);
            DiskReader disk = Open(image);
            RecoveryVolume volume = new RecoveryVolume(disk, 0L, disk.GetLength());
            Feed(disk, volume);

            List<FolderItem> found = Complete(volume);
            Assert.True(found.Any(i => i.Caption == "gone.txt"), string.Join(",", found.Select(i => i.DefaultTitle + "/" + i.Caption + ":" + i.Size + "@" + i.TotalBytes)));
            FolderItem deleted = found.Single(i => i.Caption == "gone.txt");
            Assert.Equal(3000, deleted.Size);
            Assert.Equal(EntryKind.Mapped, deleted.Kind);
            Assert.EndsWith("beta", deleted.DefaultTitle);
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(deleted, data, 0);
            Assert.Equal(new string('g', 3000), System.Text.Encoding.ASCII.GetString(data.ToArray()));
            Assert.Contains(found, i => i.Caption == "keep.txt" && i.Size == 5000);
            disk.Close();
            File.Delete(image);
        }
            [Fact]
        public void DbFindsTheDeletedFileRecordsOfNtfs()
        {
            string image = MakeImage(16L << 20, "mkntfs", "-F -f -q");
            string keep = TempFile(new string('k', 5000));
            string gone = TempFile(new string('g', 3000));
            Run("ntfscp", "-f " + image + " " + keep + " keep.txt");
            Run("ntfscp", "-f " + image + " " + gone + " gone.txt");
            // A deleted file record has the in-use bit of its flags (byte 22) cleared.
            byte[] bytes = File.ReadAllBytes(image);
            byte[] name = System.Text.Encoding.Unicode.GetBytes("gone.txt");
            int records = 0;
            for (int record = 0; record + 1024 <= bytes.Length; record += 1024)
            {
                if (bytes[record] == (byte)'F' && bytes[record + 1] == (byte)'I' && bytes[record + 2] == (byte)'L' && bytes[record + 3] == (byte)'E'
                    && bytes.AsSpan(record, 1024).IndexOf(name) >= 0)
                {
                    bytes[record + 22] &= 0xFE;
                    records++;
                }
            }
            Assert.True(records > 0);
            File.WriteAllBytes(image, bytes);
            DiskReader disk = Open(image);
            ReconstructedNtfsVolume volume = new ReconstructedNtfsVolume(disk, 0L, disk.GetLength());
            Feed(disk, volume);

            List<FolderItem> found = Complete(volume);
            Assert.True(found.Any(i => i.Caption == "gone.txt"), string.Join(",", found.Select(i => i.DefaultTitle + "/" + i.Caption + ":" + i.Size + "@" + i.TotalBytes)));
            FolderItem deleted = found.Single(i => i.Caption == "gone.txt");
            Assert.Equal(3000, deleted.Size);
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(deleted, data, 0);
            Assert.Equal(new string('g', 3000), System.Text.Encoding.ASCII.GetString(data.ToArray()));
            Assert.Contains(found, i => i.Caption == "keep.txt" && i.Size == 5000);
            disk.Close();
            File.Delete(image);
            File.Delete(keep);
            File.Delete(gone);
        }
            /// <summary>
        /// The ext4 carver lists files from the copies of inode table blocks that the journal
        /// keeps: debugfs writes such a copy (jo, jw, jc) before it removes the file, as the
        /// kernel would have journaled the inode's last state. The kernel frees a removed file's
        /// extents (debugfs rm keeps them): punch does that first.
        /// </summary>
        [Fact]
        public void Ext4FileSystemFindsDeletedFilesFromTheJournal()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "alpha"));
            Directory.CreateDirectory(Path.Combine(folder, "beta"));
            File.WriteAllText(Path.Combine(folder, "alpha", "keep.txt"), new string('k', 5000));
            File.WriteAllText(Path.Combine(folder, "beta", "gone.txt"), new string('g', 3000));
            string image = MakeImage(32L << 20, "mke2fs", "-q -t ext4 -b 4096 -d " + folder);
            string block = Path.GetTempFileName();
            string commands = Path.GetTempFileName();
            // The inode table block that holds gone.txt's inode (imap: "located at block N").
            string imap = Output("debugfs", "-R \"imap /beta/gone.txt\" " + image);
            long table = long.Parse(System.Text.RegularExpressions.Regex.Match(imap, @"block (\d+)").Groups[1].Value);
            byte[] bytes = File.ReadAllBytes(image);
            File.WriteAllBytes(block, bytes.AsSpan((int)(table * 4096), 4096).ToArray());
            File.WriteAllText(commands, "jo\njw -b " + table + " " + block + "\njc\npunch /beta/gone.txt 0\nrm /beta/gone.txt\n");
            Run("debugfs", "-w -f " + commands + " " + image);
            DiskReader disk = Open(image);
            Ext4FileSystem volume = new Ext4FileSystem(disk, 0L, disk.GetLength());
            Feed(disk, volume);

            List<FolderItem> found = Complete(volume);
            Assert.True(found.Any(i => i.Caption == "gone.txt"), string.Join(",", found.Select(i => i.DefaultTitle + "/" + i.Caption + ":" + i.Size + "@" + i.TotalBytes)));
            FolderItem deleted = found.Single(i => i.Caption == "gone.txt");
            Assert.Equal(3000, deleted.Size);
            // This carver's paths end with the separator and don't start with it.
            Assert.Equal("beta" + Imaging.EndianConverter.PathSeparator, deleted.DefaultTitle);
            MemoryStream data = new MemoryStream();
            volume.ExtractEntry(deleted, data, 0);
            Assert.Equal(new string('g', 3000), System.Text.Encoding.ASCII.GetString(data.ToArray()));
            disk.Close();
            File.Delete(image);
            File.Delete(block);
            File.Delete(commands);
            Directory.Delete(folder, true);
        }
    }
}
