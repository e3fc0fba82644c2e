using System;
using System.IO;
using System.Text.RegularExpressions;

namespace App.Errors
{
    public partial class DiskReader
    {
        /// <summary>Stops the work reading the disk (the scan in progress).</summary>
        public void Cancel()
        {
            cancellation.Cancel();
        }

        /// <summary>
        /// True when the folder's file system lives on the scanned disk (a partition of the
        /// device, or the image file set up as a loop device), so saving there could overwrite
        /// what is being recovered; null when the system can't tell.
        /// </summary>
        public static bool? IsOnSameVolume(DiskReader disk, string folder)
        {
            if (disk == null)
            {
                return null;
            }
            string folderPath = Path.GetFullPath(folder);
            if (OperatingSystem.IsWindows())
            {
                // A volume opened by its letter (\\.\E:) holds the folders under E:\.
                string path = disk.DevicePath();
                return path.Length == 6 && path.StartsWith(@"\\.\", StringComparison.Ordinal) && path[5] == ':'
                    ? string.Equals(Path.GetPathRoot(folderPath), path.Substring(4) + @"\", StringComparison.OrdinalIgnoreCase)
                    : null;
            }
            if (!File.Exists("/proc/mounts"))
            {
                return null;
            }
            // The device of the deepest mount point that holds the folder.
            string source = null;
            int deepest = -1;
            foreach (string line in File.ReadLines("/proc/mounts"))
            {
                string[] fields = line.Split(' ');
                string mountPoint = fields.Length > 1 ? fields[1].Replace("\\040", " ") : "";
                if (mountPoint.Length > deepest && (folderPath == mountPoint || folderPath.StartsWith(mountPoint.TrimEnd('/') + "/", StringComparison.Ordinal)))
                {
                    deepest = mountPoint.Length;
                    source = fields[0];
                }
            }
            if (source == null)
            {
                return null;
            }
            // A loop device (or a partition of one) stands for the file it was set up on.
            Match loop = Regex.Match(source, @"^/dev/(loop\d+)(p\d+)?$");
            string backingFile = loop.Success ? "/sys/block/" + loop.Groups[1].Value + "/loop/backing_file" : null;
            if (backingFile != null && File.Exists(backingFile))
            {
                source = File.ReadAllText(backingFile).Trim();
            }
            string diskPath = File.Exists(disk.DevicePath()) ? Path.GetFullPath(disk.DevicePath()) : disk.DevicePath();
            // /dev/sdb holds /dev/sdb1, /dev/nvme0n1 holds /dev/nvme0n1p1.
            return source == diskPath || source.StartsWith(diskPath, StringComparison.Ordinal) && Regex.IsMatch(source.Substring(diskPath.Length), @"^p?\d+$");
        }
    }
}
