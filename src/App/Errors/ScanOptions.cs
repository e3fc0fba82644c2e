/*
 * Lists the disks that can be opened, in one of two ways. When EndianConverter.cw is set, the
 * helper daemon lists them and each is opened through its own DaemonClient. Otherwise it builds
 * device paths (PhysicalDrive0 to 63 on Windows, or /sys/block devices with a nonzero size), sorts
 * them, and keeps each DiskReader whose length is positive. Failures are logged, not thrown, and
 * the static bx is set when one looks like a permission refusal. On Windows, DrivesByDisk and
 * DriveSizes key drive letters by physical disk and drive sizes by drive name, using the WMI
 * lookups in DisksOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using FileFormats;
using Framework;
using Imaging;

namespace App.Errors
{
    /// <summary>
    /// Finds the machine's disks, and on Windows which drive letters each one holds.
    /// </summary>
    public static class ScanOptions
    {
        /// <summary>A disk was found that this user may not read.</summary>
        public static bool bx;

        /// <summary>
        /// The machine's disks that can be opened; the others are skipped. On macOS they are the
        /// helper daemon's, each read through its own DaemonClient.
        /// </summary>
        public static List<DiskReader> ListDisks()
        {
            List<DiskReader> disks = new List<DiskReader>();
            // Reset on each call, so bx speaks only of this listing.
            bx = false;
            if (EndianConverter.cw)
            {
                // On macOS the disks are read through the helper daemon, which lists them.
                foreach (ItemInfo item in DaemonClient.FetchItems())
                {
                    DaemonClient client = new DaemonClient();
                    try
                    {
                        // Uses 512 when the daemon reports no sector size. The DiskReader takes
                        // its length from the daemon's item, not from the returned DiskInfo.
                        DiskInfo info = client.GetDiskInfo(item.CV, item.CW > 0 ? item.CW : 512);
                        DiskReader disk = new DiskReader(client, item.CV, info.SectorSize, item.Cv);
                        disk.SetFormatName(item.CX);
                        if (disk.GetLength() > 0)
                        {
                            disks.Add(disk);
                            // Skips the Dispose below, because the kept DiskReader still reads
                            // through this client. A disk of length 0, or one that threw, falls
                            // through and its client is disposed.
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        // The daemon lists a disk it may not open (EPERM, EACCES).
                        if (e is ProtocolException refused && (refused.Status == 1 || refused.Status == 13))
                        {
                            bx = true;
                        }
                        EndianConverter.Log(item.CV + Messages.ErrorSeparator() + e.Message);
                    }
                    client.Dispose();
                }
                return disks;
            }

            List<string> paths = new List<string>();
            if (EndianConverter.IsWindows)
            {
                // Probes 64 numbers; a path that doesn't open is dropped by the length check or
                // the catch below.
                for (int i = 0; i < 64; i++)
                {
                    paths.Add(@"\\.\PhysicalDrive" + i);
                }
            }
            else if (Directory.Exists("/sys/block"))
            {
                foreach (string entry in Directory.GetDirectories("/sys/block"))
                {
                    // A block device with no medium (an unused loop device, say) has size 0.
                    string device = "/dev/" + Path.GetFileName(entry);
                    if (File.Exists(device) && File.ReadAllText(Path.Combine(entry, "size")).Trim() != "0")
                    {
                        paths.Add(device);
                    }
                }
            }
            // Ordinal order is by character, so PhysicalDrive1, PhysicalDrive10 and PhysicalDrive2
            // come in that order.
            paths.Sort(StringComparer.Ordinal);
            foreach (string path in paths)
            {
                try
                {
                    DiskReader disk = new DiskReader(null, path, null);
                    if (disk.GetLength() > 0)
                    {
                        disks.Add(disk);
                    }
                }
                catch (Exception e)
                {
                    // The exception type catches the managed refusal, and the localized system
                    // text for code 13 catches refusals reported only in the message.
                    if (e is UnauthorizedAccessException || e.Message.Contains(SystemInterop.GetLocalizedText(13)))
                    {
                        bx = true;
                    }
                    EndianConverter.Log(path + Messages.ErrorSeparator() + e.Message);
                }
            }
            return disks;
        }

        /// <summary>For each physical disk (by its device name), the drives on it (Windows).</summary>
        public static Dictionary<string, List<string>> DrivesByDisk(List<DriveInfo> drives)
        {
            // Keys ignore case, so device IDs that differ only in case share one list.
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (DriveInfo drive in drives)
            {
                string letter = drive.Name.Replace(Messages.bL(), Messages.aC());
                try
                {
                    // Trimming turns "C:\" into "C:", the form the WMI query's DeviceID takes.
                    foreach (string disk in DisksOf(drive.Name.TrimEnd('\\')))
                    {
                        if (!result.ContainsKey(disk))
                        {
                            result[disk] = new List<string>();
                        }
                        // A drive spread over several disks is added under each; a disk holding
                        // several drives gets each letter.
                        result[disk].Add(letter);
                    }
                }
                catch (Exception e)
                {
                    // Errors are caught per drive, so one failing lookup leaves the other drives'
                    // results intact.
                    EndianConverter.Log(letter + Messages.ErrorSeparator() + e.Message);
                }
            }
            return result;
        }

        /// <summary>The size of each drive that is ready, by drive name.</summary>
        public static Dictionary<string, long> DriveSizes(List<DriveInfo> drives)
        {
            Dictionary<string, long> result = new Dictionary<string, long>();
            foreach (DriveInfo drive in drives)
            {
                try
                {
                    // A drive that isn't ready (an empty card reader, say) is left out. The try
                    // still covers other failures of TotalSize.
                    if (drive.IsReady)
                    {
                        result[drive.Name.Replace(Messages.bL(), Messages.aC())] = drive.TotalSize;
                    }
                }
                catch (Exception e)
                {
                    EndianConverter.Log(drive.Name + Messages.ErrorSeparator() + e.Message);
                }
            }
            return result;
        }

        private static IEnumerable<string> DisksOf(string letter)
        {
            // Walks two WMI associations, logical disk to partitions and partition to disk drives.
            // As an iterator it runs lazily, so its queries and errors happen inside the caller's
            // foreach and its try.
            using var partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + letter + "'} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementBaseObject partition in partitions.Get())
            {
                using var disks = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (ManagementBaseObject disk in disks.Get())
                {
                    yield return (string)disk["DeviceID"];
                }
            }
        }
    }
}
