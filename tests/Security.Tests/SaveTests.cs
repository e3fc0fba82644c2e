/*
 * Tests that save recovered data from temporary disk images. Carved and FAT-scanned files are
 * written through ExportProgressWindow, a text report through ExportTextService, and a scan state
 * through ExportBinaryService. Images come from seeded random bytes or from mkfs and mtools, are
 * opened with DiskReader, and are closed and deleted at the end of each test. The window tests set
 * the static ExportProgressWindow.ContinueCheck and reset it to null afterwards. They show an
 * owner window before RunAsDialog, and SaveAsync answers any PromptDialog while a save runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Compression;
using Imaging;
using ViewModels;
using FileItem = ViewModels.FileItem;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    public class SaveTests
    {
        /// <summary>A disk image of random bytes, opened; the bytes are returned too.</summary>
        private static DiskReader MakeDisk(int size, out byte[] bytes, out string image)
        {
            bytes = new byte[size];
            // The fixed seed gives the same bytes on every run, so saved files can be compared
            // with slices of the returned array.
            new Random(11).NextBytes(bytes);
            image = Path.GetTempFileName();
            File.WriteAllBytes(image, bytes);
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            // The disk must be opened before it is read; each caller closes it and deletes the
            // image.
            disk.Open();
            return disk;
        }

        private static FormatDescriptor StreamableFormat()
        {
            // The first descriptor of the BMP signature is the carved format in every test here
            // that needs one.
            return new FileFormats.BmpSignature().Descriptors()[0];
        }

        /// <summary>
        /// Runs the save; a format whose files' ends are not known asks once (PromptDialog) before
        /// the first of them: the answer here is Ok with "ask again" unticked.
        /// </summary>
        private static async Task<int> SaveAsync(ExportProgressWindow window, Window owner)
        {
            int prompts = 0;
            // The save is started without awaiting it, so the loop can watch for prompts while it
            // runs.
            Task run = window.RunAsDialog(owner);
            while (!run.IsCompleted)
            {
                // ToList takes a copy, because closing a prompt changes OwnedWindows during the
                // loop.
                foreach (PromptDialog prompt in window.OwnedWindows.OfType<PromptDialog>().ToList())
                {
                    prompts++;
                    prompt.VS.IsEnabled = false;
                    prompt.Close(MessageDialog.DialogResult.Ok);
                }
                // The delay yields, so the save and its dialogs can keep running between polls.
                await Task.Delay(10);
            }
            // Awaiting the finished task passes on any exception the save threw.
            await run;
            return prompts;
        }

        private static Dictionary<FormatDescriptor, List<FileItem>> Carved(FormatDescriptor format, params FileItem[] items)
        {
            // The same item may be listed more than once; the first test relies on this to force a
            // name clash.
            return new Dictionary<FormatDescriptor, List<FileItem>> { { format, items.ToList() } };
        }

        [AvaloniaFact]
        public async Task SavesCarvedFilesAndNumbersNameClashes()
        {
            DiskReader disk = MakeDisk(1 << 20, out byte[] bytes, out string image);
            // The carved file starts at disk offset 8192 and is 30000 bytes long.
            FileItem item = new FileItem(StreamableFormat(), 8192) { Size = 30000 };
            string output = Directory.CreateTempSubdirectory().FullName;
            Window owner = new Window();
            owner.Show();
            int asked = 0;
            // The gate always allows the save and counts how often it is consulted.
            ExportProgressWindow.ContinueCheck = () => { asked++; return Task.FromResult(true); };

            // The same file twice: the second copy gets a numbered name.
            int prompts = await SaveAsync(new ExportProgressWindow(output, null, Carved(item.Filter, item, item), null, disk), owner);
            // Exactly one prompt is expected when CanSelect returns false, and none otherwise.
            Assert.Equal(item.CanSelect() ? 0 : 1, prompts);
            string[] saved = Directory.GetFiles(output, "*", SearchOption.AllDirectories);
            Assert.Equal(2, saved.Length);
            Assert.NotEqual(saved[0], saved[1]);
            foreach (string file in saved)
            {
                // Both copies must hold disk bytes 8192 to 38191, even though their names differ.
                Assert.Equal(bytes.Skip(8192).Take(30000).ToArray(), File.ReadAllBytes(file));
            }
            // With two items in the list, the gate ran twice in this save.
            Assert.Equal(2, asked);

            // Size 0 saves AppSettings.MaxSize bytes (here past the end of the disk, as zeroes).
            long maxSize = AppSettings.MaxSize;
            // MaxSize is restored before the assertion below, so a failing check does not leave
            // 4096 in place for later tests.
            AppSettings.MaxSize = 4096;
            string output2 = Directory.CreateTempSubdirectory().FullName;
            await SaveAsync(new ExportProgressWindow(output2, null, Carved(item.Filter, new FileItem(item.Filter, 512)), null, disk), owner);
            AppSettings.MaxSize = maxSize;
            // An item at offset 512 with size 0 and MaxSize 4096 is expected to hold bytes 512 to
            // 4607.
            Assert.Equal(bytes.Skip(512).Take(4096).ToArray(), File.ReadAllBytes(Directory.GetFiles(output2, "*", SearchOption.AllDirectories).Single()));

            // The licence gate says no: nothing is written, and no empty folder is left.
            string output3 = Directory.CreateTempSubdirectory().FullName;
            // This gate refuses every file.
            ExportProgressWindow.ContinueCheck = () => Task.FromResult(false);
            await SaveAsync(new ExportProgressWindow(output3, null, Carved(item.Filter, item), null, disk), owner);
            // The folder itself remains, because it was created by the test, but the save must add
            // nothing to it.
            Assert.Empty(Directory.GetFileSystemEntries(output3));
            // The gate is reset to null so later tests do not inherit it.
            ExportProgressWindow.ContinueCheck = null;

            owner.Close();
            disk.Close();
            File.Delete(image);
            foreach (string folder in new[] { output, output2, output3 })
            {
                // The delete is recursive because saved files may sit in subfolders, which is why
                // the checks search all directories.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>A FAT image with one file and one deleted file, scanned.</summary>
        private static List<FolderItem> ScanFat(out DiskReader disk, out string image)
        {
            image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                // The 20 MiB length is also the disk size the report test expects at the end of a
                // line.
                stream.SetLength(20L << 20);
            }
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "keep.txt"), new string('k', 5000));
            File.WriteAllText(Path.Combine(folder, "gone.txt"), new string('g', 3000));
            Run("mkfs.fat", "-F 16 " + image);
            Run("mcopy", "-i " + image + " " + Path.Combine(folder, "keep.txt") + " ::/keep.txt");
            Run("mcopy", "-i " + image + " " + Path.Combine(folder, "gone.txt") + " ::/gone.txt");
            // Deleting gone.txt after copying it leaves its directory entry and data on the image
            // as a deleted file.
            Run("mdel", "-i " + image + " ::/gone.txt");
            Directory.Delete(folder, true);

            disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            // FindVolumes fills disk.Volumes, and Assert.Single then requires exactly one volume
            // there.
            VolumeBase.FindVolumes(disk, false);
            VolumeBase volume = Assert.Single(disk.Volumes);
            List<FolderItem> found = null;
            // The list is taken from the completed handler; returning it assumes ScanVolume has
            // called the handler before it returns.
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) => true);
            volume.ScanVolume();
            return found;
        }

        [AvaloniaFact]
        public async Task SavesFilesOfAFatVolumeDeletedOnesToo()
        {
            List<FolderItem> found = ScanFat(out DiskReader disk, out string image);
            FolderItem keep = found.Single(i => i.Caption.Equals("keep.txt", StringComparison.OrdinalIgnoreCase));
            // On FAT a deleted entry's first name byte is overwritten, so the file is matched by
            // the end of its name only.
            FolderItem gone = found.Single(i => i.Caption.EndsWith("one.txt", StringComparison.OrdinalIgnoreCase));
            string output = Directory.CreateTempSubdirectory().FullName;
            Window owner = new Window();
            owner.Show();
            ExportProgressWindow.ContinueCheck = () => Task.FromResult(true);

            // The save is awaited directly because these folder items raise no prompts.
            await new ExportProgressWindow(output, new List<FolderItem> { keep, gone }, null, null, disk).RunAsDialog(owner);
            ExportProgressWindow.ContinueCheck = null;
            string[] saved = Directory.GetFiles(output, "*", SearchOption.AllDirectories);
            Assert.Equal(2, saved.Length);
            // Each saved file must carry its item's caption as its name, including the deleted
            // one.
            string keepFile = saved.Single(f => Path.GetFileName(f).Equals(keep.Caption));
            Assert.Equal(new string('k', 5000), File.ReadAllText(keepFile));
            string goneFile = saved.Single(f => Path.GetFileName(f).Equals(gone.Caption));
            Assert.Equal(new string('g', 3000), File.ReadAllText(goneFile));

            owner.Close();
            disk.Close();
            File.Delete(image);
            Directory.Delete(output, true);
        }

        [Fact]
        public void ReportListsTheFoundFiles()
        {
            List<FolderItem> found = ScanFat(out DiskReader disk, out string image);
            SortedDictionary<long, FolderItem> entries = new SortedDictionary<long, FolderItem>();
            for (int i = 0; i < found.Count; i++)
            {
                // Entries are keyed by their index in the scan list.
                entries.Add(i, found[i]);
            }
            FormatDescriptor format = StreamableFormat();
            FileItem carved = new FileItem(format, 123456) { Size = 789 };
            string report = Path.GetTempFileName();

            ExportTextService.WriteReport(report, disk, entries, new Dictionary<FormatDescriptor, IList<FileItem>> { { format, new List<FileItem> { carved } } });
            string[] lines = File.ReadAllLines(report);
            Assert.Contains(lines, l => l.StartsWith("keep.txt", StringComparison.OrdinalIgnoreCase) && l.Contains("5000"));
            Assert.Contains(lines, l => l.Contains("one.txt", StringComparison.OrdinalIgnoreCase) && l.Contains("3000"));
            Assert.Contains(lines, l => l.StartsWith(format.Name()) && l.Contains("123456") && l.Contains("789"));
            // One line must end with the disk length, 20 << 20 = 20971520.
            Assert.Contains(lines, l => l.EndsWith((20L << 20).ToString()));

            disk.Close();
            File.Delete(image);
            File.Delete(report);
        }

        [Fact]
        public void SavingOntoTheScannedImageIsToldApart()
        {
            string image = Path.GetTempFileName();
            string mountPoint = Directory.CreateTempSubdirectory().FullName;
            using (FileStream stream = new FileStream(image, FileMode.Create))
            {
                // The image is 8 MiB, large enough for mke2fs to build an ext4 file system.
                stream.SetLength(8 << 20);
            }
            Run("mke2fs", "-q -t ext4 " + image);
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            try
            {
                // A folder beside the image is on another file system than the image's own.
                Assert.False(DiskReader.IsOnSameVolume(disk, mountPoint));
                // The image's file system mounted (where this machine lets the test mount it).
                bool mounted;
                // The mount may fail without privileges, and Process.Start throws Win32Exception
                // when there is no mount tool.
                try
                {
                    using Process mount = Process.Start("mount", "-o loop " + image + " " + mountPoint);
                    mount.WaitForExit();
                    mounted = mount.ExitCode == 0;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    mounted = false;
                }
                if (mounted)
                {
                    // mke2fs creates lost+found in the root, so this path lies inside the mounted
                    // image.
                    Assert.True(DiskReader.IsOnSameVolume(disk, Path.Combine(mountPoint, "lost+found")));
                    // Unmounting first leaves mountPoint empty, which the non-recursive
                    // Directory.Delete in finally requires.
                    Run("umount", mountPoint);
                }
            }
            finally
            {
                disk.Close();
                File.Delete(image);
                Directory.Delete(mountPoint);
            }
        }

        [Fact]
        public void ScanStateOfAnotherDiskOrNoStateIsRefused()
        {
            DiskReader disk = MakeDisk(1 << 20, out _, out string image);
            FormatDescriptor format = StreamableFormat();
            Dictionary<FormatDescriptor, IList<FileItem>> results = new Dictionary<FormatDescriptor, IList<FileItem>> { { format, new List<FileItem> { new FileItem(format, 65536) { Size = 4321 } } } };
            string state = Path.GetTempFileName();
            // The state is saved for a 1 MiB disk with one carved result.
            ExportBinaryService.SaveState(state, disk, 300000, ref results);
            Assert.True(new FileInfo(state).Length > 0);

            // A disk of another size, or a file that is no state, is refused and changes nothing.
            DiskReader other = MakeDisk(1 << 19, out _, out string otherImage);
            Assert.Throws<InvalidDataException>(() => ExportBinaryService.LoadState(state, other));
            // The other image's random bytes are passed as a state file, which is not a valid
            // state.
            Assert.Throws<InvalidDataException>(() => ExportBinaryService.LoadState(otherImage, disk));
            // After both refusals the static load results must still be empty.
            Assert.Null(ExportBinaryService.StartOffsetOverride);
            Assert.Empty(ExportBinaryService.PendingItems);

            disk.Close();
            other.Close();
            File.Delete(image);
            File.Delete(otherImage);
            File.Delete(state);
        }
    }
}
