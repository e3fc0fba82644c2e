using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Errors;
using Compression;
using FileFormats;
using Framework;
using Imaging;
using ViewModels;
using FileItem = ViewModels.FileItem;

namespace DiskDigger
{
    /// <summary>
    /// The command-line mode: what the window does, in text. With no path it lists the disks;
    /// with a disk or image and a folder it lists the volumes, runs the file-system pass of each
    /// and the carving pass, and saves what they found into the folder with the window's save
    /// code (ExportWorker), the licence gate included. Its own texts are plain literals.
    /// </summary>
    public static class CommandLine
    {
        /// <summary>Every pass ran and every file was saved.</summary>
        public const int Success = 0;

        /// <summary>Wrong arguments: a missing path or folder, or too many arguments.</summary>
        public const int BadArguments = 1;

        /// <summary>The disk or image could not be opened or read.</summary>
        public const int Unreadable = 2;

        /// <summary>A pass or a file failed; what was found was saved.</summary>
        public const int PartlyDone = 3;

        /// <summary>args[0] is the switch; then a disk or image path and an output folder.</summary>
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                PrintUsage(Console.Out, args.Length > 0 ? args[0] : Messages.CommandLineModeArgument());
                ListDisks();
                return Success;
            }
            if (args.Length != 3)
            {
                Console.Error.WriteLine(args.Length == 2 ? "No output folder given." : "Too many arguments.");
                PrintUsage(Console.Error, args[0]);
                return BadArguments;
            }

            string path = args[1];
            string output = args[2];
            if (!IsDevicePath(path) && !File.Exists(path) && !Directory.Exists(path))
            {
                Console.Error.WriteLine("No such disk or image: " + path);
                return BadArguments;
            }
            if (!Directory.Exists(output))
            {
                Console.Error.WriteLine("No such output folder: " + output);
                return BadArguments;
            }

            DiskReader disk;
            try
            {
                disk = Open(path);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot open " + path + ": " + e.Message);
                return Unreadable;
            }

            try
            {
                return Recover(disk, output);
            }
            finally
            {
                disk.Close();
            }
        }

        private static void PrintUsage(TextWriter writer, string name)
        {
            writer.WriteLine("Usage:");
            writer.WriteLine("  " + name + "                          list the disks");
            writer.WriteLine("  " + name + " DISK-OR-IMAGE OUTPUT-FOLDER  scan it and save what is found into the folder");
        }

        /// <summary>The machine's disks, as page 1 lists them.</summary>
        private static void ListDisks()
        {
            Console.WriteLine();
            Console.WriteLine("Disks:");
            List<DiskReader> disks = ScanOptions.ListDisks();
            foreach (DiskReader disk in disks)
            {
                Console.WriteLine("  " + disk.DevicePath() + "  " + EndianConverter.FormatSize(disk.GetLength()) + "  " + disk.FormatName());
                disk.Close();
            }
            if (disks.Count == 0)
            {
                Console.WriteLine("  (none that can be opened)");
            }
            if (ScanOptions.bx)
            {
                Console.WriteLine("Some disks could not be opened by this user.");
            }
        }

        /// <summary>A device the system names, read as ScanOptions reads the disks it lists.</summary>
        private static bool IsDevicePath(string path)
        {
            return path.StartsWith("/dev/", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal);
        }

        /// <summary>Opens a device as ScanOptions does, or an image file as page 1 does.</summary>
        private static DiskReader Open(string path)
        {
            DiskReader disk;
            if (IsDevicePath(path))
            {
                disk = new DiskReader(null, path, null);
            }
            else
            {
                int sectorSize = 512;
                if (path.ToLower().EndsWith(Messages.aGf()))
                {
                    sectorSize = 2048;
                }
                disk = DiskReader.Create(path, sectorSize, true, false);
            }
            disk.Open();
            return disk;
        }

        private static int Recover(DiskReader disk, string output)
        {
            bool failed = false;
            // With no window to ask, a block that can't be read is passed over (logged), as when
            // the user turns the read-error messages off.
            AppSettings.UseCache = true;
            Console.WriteLine(disk.DevicePath() + "  " + EndianConverter.FormatSize(disk.GetLength()));

            VolumeBase.FindVolumes(disk, false);
            List<VolumeBase> volumes = disk.Volumes;
            Console.WriteLine(volumes.Count + " volume(s):");
            for (int i = 0; i < volumes.Count; i++)
            {
                VolumeBase volume = volumes[i];
                Console.WriteLine("  " + (i + 1) + ": " + volume.GetPartitionType() + "  at " + volume.GetStartOffset()
                    + "  " + EndianConverter.FormatSize(volume.GetVolumeSize()) + (string.IsNullOrEmpty(volume.VolumeLabel) ? "" : "  " + volume.VolumeLabel));
            }

            // The file-system pass of each volume.
            List<List<FolderItem>> entries = new List<List<FolderItem>>();
            int entryCount = 0;
            for (int i = 0; i < volumes.Count; i++)
            {
                List<FolderItem> found = FileSystemPass(volumes[i], i + 1, ref failed);
                entries.Add(found);
                entryCount += found.Count;
            }

            // The carving pass, every format enabled.
            CarvedFiles carved = new CarvedFiles();
            try
            {
                CarvingPass(disk, volumes, carved);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The carving pass cannot run: " + Reason(e));
                failed = true;
            }
            // Entries the volumes added while they saw the raw sectors go with their own.
            entryCount += carved.Folders.Count;

            // The save, with the window's save code. ContinueCheck, the licence gate, is asked
            // before each file; with no window to ask in, it is the stored licence's state.
            ExportProgressWindow.ContinueCheck = () => System.Threading.Tasks.Task.FromResult(LicenseViewModel.IsLicensed);
            string folder = Path.Combine(output, Messages.MM());
            Console.WriteLine("Saving into " + folder);
            int before = CountFiles(folder);
            ExportWorker worker = new ExportWorker(disk) { IncludeChildren = true };
            int saveErrors = 0;
            int lastTenth = -1;
            worker.Progress = (name, percent) =>
            {
                if (percent / 10 != lastTenth)
                {
                    lastTenth = percent / 10;
                    Console.WriteLine("  " + percent + "%  " + name);
                }
            };
            worker.MountedWarning = () =>
            {
                Console.WriteLine(Localizer.Translate(Messages.aNb()));
                return false;
            };
            worker.ErrorCallback = (name, e) =>
            {
                Console.Error.WriteLine("Cannot save " + name + ": " + e.Message);
                saveErrors++;
                return MessageDialog2.DialogResult.No;
            };
            worker.SetRootFolder(folder);
            try
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].Count > 0)
                    {
                        // Two or more volumes get one subfolder each, numbered as listed.
                        worker.ExportEntries(entries[i], entries.Count > 1 ? Path.Combine(folder, (i + 1).ToString()) : folder, 0);
                    }
                }
                if (carved.Folders.Count > 0)
                {
                    worker.ExportEntries(carved.Folders, folder, 0);
                }
                worker.ExportGrouped(folder, carved.Files);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The save failed: " + e.Message);
                failed = true;
            }
            EndianConverter.RemoveEmptyFolders(folder);
            long unreadable = DiskReader.ErrorByteCount();
            if (unreadable > 0)
            {
                Console.WriteLine(string.Format(Localizer.Translate(Messages.MP()), unreadable));
            }

            int carvedCount = 0;
            foreach (List<FileItem> files in carved.Files.Values)
            {
                carvedCount += files.Count;
            }
            int saved = CountFiles(folder) - before;
            Console.WriteLine("Found " + entryCount + " file-system entries and " + carvedCount + " carved files; "
                + saved + " files saved" + (saveErrors > 0 ? ", " + saveErrors + " failed" : "") + ".");
            return failed || saveErrors > 0 ? PartlyDone : Success;
        }

        /// <summary>Lists a volume's files, existing and deleted, as the tests and page 2 do.</summary>
        private static List<FolderItem> FileSystemPass(VolumeBase volume, int number, ref bool failed)
        {
            List<FolderItem> found = null;
            int lastTenth = -1;
            volume.AddCompletedHandler(items => found = items);
            volume.AddProgressHandler((text, percent, stage) =>
            {
                if ((int)percent / 10 != lastTenth)
                {
                    lastTenth = (int)percent / 10;
                    Console.WriteLine("  volume " + number + ": " + (int)percent + "%");
                }
                return true;
            });
            Console.WriteLine("File-system pass, volume " + number + ":");
            try
            {
                volume.ScanVolume();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The file-system pass of volume " + number + " failed: " + Reason(e));
                failed = true;
            }
            found ??= volume.GetResults() ?? new List<FolderItem>();
            Console.WriteLine("  " + found.Count + " entries");
            return found;
        }

        /// <summary>The pass page 3 runs, with every format of every handler enabled.</summary>
        private static void CarvingPass(DiskReader disk, List<VolumeBase> volumes, CarvedFiles carved)
        {
            List<FormatHandler> handlers = FormatRegistry.Handlers();
            foreach (FormatHandler handler in handlers)
            {
                foreach (FormatDescriptor format in handler.Descriptors())
                {
                    format.IsEnabled = true;
                }
            }
            Console.WriteLine("Carving pass:");
            ScanRunner runner = new ScanRunner(disk, volumes, 0, handlers, carved);
            long length = Math.Max(1, disk.GetLength());
            int lastTenth = -1;
            runner.AddProgressHandler(() =>
            {
                int percent = (int)(runner.CurrentPosition() * 100 / length);
                if (percent / 10 != lastTenth)
                {
                    lastTenth = percent / 10;
                    Console.WriteLine("  " + percent + "%");
                }
            });
            runner.Resume();
            carved.Finished.Wait();
            Console.WriteLine("  " + carved.Files.Count + " formats found");
        }

        private static int CountFiles(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length : 0;
        }

        /// <summary>The message of an exception and of the ones inside it.</summary>
        private static string Reason(Exception e)
        {
            string reason = e.Message;
            for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            {
                reason += " " + inner.Message;
            }
            return reason;
        }

        /// <summary>What the carving pass hands on, kept for the save.</summary>
        private sealed class CarvedFiles : IExportHost
        {
            public readonly Dictionary<FormatDescriptor, List<FileItem>> Files = new Dictionary<FormatDescriptor, List<FileItem>>();

            public readonly List<FolderItem> Folders = new List<FolderItem>();

            public readonly ManualResetEventSlim Finished = new ManualResetEventSlim();

            public void AddFile(FileItem item)
            {
                lock (Files)
                {
                    if (!Files.TryGetValue(item.Filter, out List<FileItem> list))
                    {
                        list = new List<FileItem>();
                        Files.Add(item.Filter, list);
                    }
                    list.Add(item);
                }
            }

            public void AddFolders(List<FolderItem> items)
            {
                lock (Folders)
                {
                    Folders.AddRange(items);
                }
            }

            public void ExportStarted()
            {
            }

            public void ExportFinished()
            {
                Finished.Set();
            }
        }
    }
}
