/*
 * Builds disk images with Linux formatting tools called through Tools.Run and checks which volumes
 * the program finds in them. Some tests call VolumeBase.FindVolumes directly and map each volume
 * to a row. Others drive AppWindow in the headless platform from page 1 to page 2. OpenPageTwo
 * sets page 1's private image path through reflection, presses Next, and pumps the dispatcher
 * until RecoveryView's StartButton is enabled again, which marks the end of the volume scan.
 * Opened and Dialog find the window's owned dialogs while skipping page 1's no-disks notice, and
 * each test deletes its images in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Compression;
using Imaging;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    /// <summary>
    /// Page 2 (RecoveryView): its volume list, and where the format registry stops it.
    /// </summary>
    public class RecoveryViewTests
    {
        /// <summary>
        /// Start sectors and lengths in 512-byte sectors; the three partitions are contiguous: 2048
        /// + 32768 = 34816 and 34816 + 16384 = 51200, so NTFS ends at sector 67583.
        /// </summary>
        private const long FatStart = 2048, FatSectors = 32768;
        private const long ExFatStart = 34816, ExFatSectors = 16384;
        private const long NtfsStart = 51200, NtfsSectors = 16384;

        private static string MakeFile(long size)
        {
            string path = Path.GetTempFileName();
            using (FileStream stream = new FileStream(path, FileMode.Create))
            {
                // SetLength gives an empty file of exactly size bytes; the tools below then write
                // their structures into it.
                stream.SetLength(size);
            }
            return path;
        }

        /// <summary>Makes a file system in a file of its own and copies it into the disk image.</summary>
        private static void Place(string image, long startSector, long sectors, string tool, string arguments)
        {
            // The tool formats a separate file the size of the partition, and its bytes are then
            // copied to startSector * 512 in the image; for exFAT that is 34816 * 512 = 17825792.
            string part = MakeFile(sectors * 512);
            Run(tool, arguments + " " + part);
            using (FileStream output = new FileStream(image, FileMode.Open))
            {
                output.Position = startSector * 512;
                byte[] data = File.ReadAllBytes(part);
                output.Write(data, 0, data.Length);
            }
            File.Delete(part);
        }

        /// <summary>An MBR with a FAT16, an exFAT and an NTFS partition.</summary>
        private static string MakeThreePartitionImage()
        {
            // The image is NTFS's end plus 2048 spare sectors: (51200 + 16384 + 2048) * 512 =
            // 35651584 bytes.
            string image = MakeFile((NtfsStart + NtfsSectors + 2048) * 512);
            // The third argument is the sfdisk script: a DOS label with type 6 for FAT16 and type
            // 7 for both exFAT and NTFS, so the MBR type byte alone can't tell those two apart and
            // the volume scan has to do it.
            Run("sfdisk", "--no-reread --no-tell-kernel " + image,
                "label: dos\n"
                + "start=" + FatStart + ", size=" + FatSectors + ", type=6\n"
                + "start=" + ExFatStart + ", size=" + ExFatSectors + ", type=7\n"
                + "start=" + NtfsStart + ", size=" + NtfsSectors + ", type=7\n");
            // mkfs.fat formats in place at the partition's sector offset; its block count is in
            // 1024-byte blocks, so 32768 / 2 = 16384 blocks covers the whole partition.
            Run("mkfs.fat", "-F 16 --offset " + FatStart + " " + image + " " + (FatSectors / 2));
            Place(image, ExFatStart, ExFatSectors, "mkfs.exfat", "-L EXVOL");
            // mkntfs is given the partition's start sector with -p, to be recorded in the boot
            // sector, although it formats the separate file that Place then copies into the image.
            Place(image, NtfsStart, NtfsSectors, "mkntfs", "-F -f -q -p " + NtfsStart);
            return image;
        }

        /// <summary>Page 2's rows for a disk: what ScanVolumes and LoadFiles make of it.</summary>
        private static List<FileItem> ListVolumes(string image)
        {
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            // FindVolumes fills disk.Volumes; the rows are built before Close so each row's Source
            // is taken while the disk is open.
            VolumeBase.FindVolumes(disk, false);
            List<FileItem> rows = disk.Volumes.Select(volume => new FileItem(volume)).ToList();
            disk.Close();
            return rows;
        }

        [Fact]
        public void VolumeListShowsTheThreePartitionsWithTypesAndSizes()
        {
            string image = MakeThreePartitionImage();
            try
            {
                List<FileItem> rows = ListVolumes(image);
                Assert.Equal(3, rows.Count);
                // Every row a scan produces starts out selected.
                Assert.All(rows, row => Assert.True(row.IsSelected));
                Assert.Equal(new[] { DiskDigger.PartitionType.Fat16, DiskDigger.PartitionType.exFAT, DiskDigger.PartitionType.NTFS },
                    rows.Select(row => row.Source.GetPartitionType()));
                Assert.Equal(new[] { FatStart * 512, ExFatStart * 512, NtfsStart * 512 },
                    rows.Select(row => row.Source.GetStartOffset()));
                // Each row's text names the type and the size.
                foreach (FileItem row in rows)
                {
                    // A row's Name begins with the partition type's name, one space, and the
                    // volume size as FormatSize writes it.
                    Assert.StartsWith(row.Source.GetPartitionType().ToString() + " " + EndianConverter.FormatSize(row.Source.GetVolumeSize()), row.Name);
                }
                // EXVOL is the label given to mkfs.exfat with -L, so the exFAT row also shows its
                // label.
                Assert.Contains("EXVOL", rows[1].Name);
            }
            finally
            {
                File.Delete(image);
            }
        }

        [Fact]
        public void BlankImageHasNoVolumeRows()
        {
            // 4L << 20 is 4 MiB of zeros: no partition table and no file system, so no rows.
            string image = MakeFile(4L << 20);
            try
            {
                Assert.Empty(ListVolumes(image));
            }
            finally
            {
                File.Delete(image);
            }
        }

        /// <summary>
        /// Page 1 with the image chosen, then Next: the window shows page 2, whose volume scan
        /// has ended (Start is enabled again).
        /// </summary>
        /// <summary>One of page 2's controls, which the page keeps in internal fields.</summary>
        internal static T Field<T>(RecoveryView view, string name)
        {
            // Reads a non-public instance field by name; a wrong name makes GetField return null,
            // and the call on it throws.
            return (T)typeof(RecoveryView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
        }

        internal static async Task<RecoveryView> OpenPageTwo(AppWindow window, string image)
        {
            window.Show();
            ContentControl host = window.FindControl<ContentControl>("pageHost");
            MainWindow2 page = (MainWindow2)host.Content;
            // Page 1's choices are written straight into its view model and its private
            // selectedImagePath instead of going through its controls.
            page.viewModel.StatusText = "512";
            typeof(MainWindow2).GetField("selectedImagePath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, image);
            window.GoNext();
            // At most 500 rounds of 10 ms; the loop ends early once the host shows a RecoveryView
            // whose StartButton is enabled, and if time runs out the IsType check below fails
            // unless a RecoveryView is already showing.
            for (int i = 0; i < 500 && !(host.Content is RecoveryView view && Field<Button>(view, "StartButton").IsEnabled); i++)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }
            return Assert.IsType<RecoveryView>(host.Content);
        }

        [AvaloniaFact]
        public async Task NextShowsTheVolumesOnPageTwo()
        {
            string image = MakeThreePartitionImage();
            AppWindow window = new AppWindow();
            try
            {
                RecoveryView view = await OpenPageTwo(window, image);
                var model = (ViewModels.DiskDetailViewModel)view.DataContext;
                Assert.Equal(new[] { DiskDigger.PartitionType.Fat16, DiskDigger.PartitionType.exFAT, DiskDigger.PartitionType.NTFS },
                    model.Files.Select(row => row.Source.GetPartitionType()));
                // The page's grid is bound to the very collection the view model holds.
                Assert.Same(model.Files, Field<DataGrid>(view, "PreviewGrid").ItemsSource);
                Assert.Contains("EXVOL", model.Files[1].Name);
                // The file-type list comes from the registry.
                Assert.Equal(FormatRegistry.Handlers().SelectMany(handler => handler.Descriptors()).Count(), model.FileTypes.Count);
                window.HandleAction();
                window.Close();
            }
            finally
            {
                File.Delete(image);
            }
        }

        /// <summary>An image of the size given, made by a Debian tool.</summary>
        private static string MakeWith(long size, string tool, string arguments)
        {
            string image = MakeFile(size);
            Run(tool, arguments + " " + image);
            return image;
        }

        [AvaloniaFact]
        public async Task PageTwoShowsTheLinuxHpfsAndAppleVolumes()
        {
            // An empty directory for mkfs.btrfs --rootdir; it is only read, so Directory.Delete
            // without recursion can remove it afterwards.
            string empty = Directory.CreateTempSubdirectory().FullName;
            // Two empty temp files, overwritten at once with the Apple partition map and HPFS
            // images built by the other test classes.
            string apple = MakeFile(0), hpfs = MakeFile(0);
            File.WriteAllBytes(apple, AppleVolumeTests.MakeApplePartitionMap());
            File.WriteAllBytes(hpfs, OtherVolumeTests.MakeHpfsImage());
            // Each image holds a single file system with no partition table (16 MiB ext4, 128 MiB
            // btrfs, 64 MiB f2fs, 2 MiB minix), and page 2 must show exactly one row of the
            // expected type.
            var images = new (string Image, DiskDigger.PartitionType Type)[]
            {
                (MakeWith(16L << 20, "mke2fs", "-q -t ext4 -F"), DiskDigger.PartitionType.ext4),
                (MakeWith(128L << 20, "mkfs.btrfs", "-q -f --rootdir " + empty), DiskDigger.PartitionType.BTRFS),
                (MakeWith(64L << 20, "mkfs.f2fs", "-q"), DiskDigger.PartitionType.F2FS),
                (MakeWith(2L << 20, "mkfs.minix", ""), DiskDigger.PartitionType.Minix),
                (hpfs, DiskDigger.PartitionType.HPFS),
                (apple, DiskDigger.PartitionType.HFSPlus),
            };
            try
            {
                foreach (var (image, type) in images)
                {
                    // A new window for each image, so no page state carries over between images.
                    AppWindow window = new AppWindow();
                    RecoveryView view = await OpenPageTwo(window, image);
                    FileItem row = Assert.Single(((ViewModels.DiskDetailViewModel)view.DataContext).Files);
                    Assert.Equal(type, row.Source.GetPartitionType());
                    // The row text begins with the enum's name followed by a space.
                    Assert.StartsWith(type + " ", row.Name);
                    window.HandleAction();
                    window.Close();
                }
            }
            finally
            {
                Directory.Delete(empty);
                foreach (var (image, _) in images)
                {
                    File.Delete(image);
                }
            }
        }

        /// <summary>
        /// The window's dialogs of the given kind, less page 1's notice that no disks are listed
        /// (the machine may list none).
        /// </summary>
        internal static IEnumerable<T> Opened<T>(Window window) where T : Window
        {
            // Keeps owned windows of type T, except those whose DataContext is a TemplateItem
            // titled Framework.Messages.aGW(); windows with any other DataContext pass.
            return window.OwnedWindows.OfType<T>()
                .Where(w => !(w.DataContext is ViewModels.TemplateItem item && item.Title == Framework.Messages.aGW()));
        }

        /// <summary>Waits for the window's dialog of the given kind and returns it.</summary>
        private static async Task<T> Dialog<T>(Window window) where T : Window
        {
            // Same polling as OpenPageTwo; Single fails when no dialog or more than one dialog is
            // open.
            for (int i = 0; i < 500 && !Opened<T>(window).Any(); i++)
            {
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }
            return Assert.Single(Opened<T>(window));
        }

        /// <summary>
        /// An MBR with a BitLocker partition and a FAT16 one: page 2 offers the BitLocker one for
        /// unlocking; the stand-in decryptor can't unlock it, so a password gives the error and the
        /// password is asked again; Cancel leaves the volumes listed, FAT selected.
        /// </summary>
        [AvaloniaFact]
        public async Task ABitLockerPartitionAsksForItsPasswordOnPageTwo()
        {
            string image = MakeFile((FatStart + FatSectors + 2048) * 512);
            // Two partitions: 1000 sectors of type 7 at sector 64, and the FAT16 one at FatStart.
            Run("sfdisk", "--no-reread --no-tell-kernel " + image,
                "label: dos\nstart=64, size=1000, type=7\nstart=" + FatStart + ", size=" + FatSectors + ", type=6\n");
            Run("mkfs.fat", "-F 16 --offset " + FatStart + " " + image + " " + (FatSectors / 2));
            byte[] boot = new byte[512];
            // "-FVE-FS-" at offset 3 with 0x55 0xAA at bytes 510 and 511 is the BitLocker boot
            // sector signature, enough for the scan to list the partition as a BitLocker
            // container.
            System.Text.Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(boot, 3);
            boot[510] = 0x55;
            boot[511] = 0xAA;
            using (FileStream stream = new FileStream(image, FileMode.Open))
            {
                // 64 * 512 = 32768 is the first partition's start.
                stream.Position = 64 * 512;
                stream.Write(boot);
            }
            AppWindow window = new AppWindow();
            try
            {
                RecoveryView view = await OpenPageTwo(window, image);
                // The password dialog opens without further input once page 2 has scanned.
                Cw password = await Dialog<Cw>(window);
                var model = (ViewModels.DiskDetailViewModel)view.DataContext;
                Assert.Equal(new[] { DiskDigger.PartitionType.BitLockerContainer, DiskDigger.PartitionType.Fat16 },
                    model.Files.Select(row => row.Source.GetPartitionType()));
                password.FindControl<TextBox>("passwordBox").Text = "secret";
                password.Close(MessageDialog.DialogResult.Yes);
                MessageDialog error = await Dialog<MessageDialog>(window);
                // The title is the prefix from Framework.Messages.aGy() followed by the fixed
                // sentence.
                Assert.Equal(Framework.Messages.aGy() + "BitLocker volumes can't be unlocked in this build.",
                    ((ViewModels.TemplateItem)error.DataContext).Title);
                error.Close(MessageDialog.DialogResult.Ok);
                // After the error is dismissed, the password dialog comes back.
                password = await Dialog<Cw>(window);
                password.Close(MessageDialog.DialogResult.Cancel);
                // Runs the jobs the Cancel queued before checking that no dialog remains.
                Avalonia.Threading.Dispatcher.UIThread.RunJobs();
                Assert.Empty(Opened<Window>(window));
                Assert.Same(model, view.DataContext);
                Assert.Equal(2, model.Files.Count);
                // Files[1] is the FAT16 row; it must stay selected and be part of the options that
                // Start would use.
                Assert.True(model.Files[1].IsSelected);
                Assert.Contains(model.Files[1].Source, view.GetRecoveryOptions());
                Assert.True(Field<Button>(view, "StartButton").IsEnabled);
                window.HandleAction();
                window.Close();
            }
            finally
            {
                File.Delete(image);
            }
        }
    }
}
