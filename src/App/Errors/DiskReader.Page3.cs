using System;
using System.IO;
using System.Linq;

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
        /// True when the folder is on the file system that holds the disk image, so saving there
        /// could overwrite what is being recovered; null when the disk is not an image file.
        /// </summary>
        public static bool? IsOnSameVolume(DiskReader disk, string folder)
        {
            if (disk == null || !File.Exists(disk.h()))
            {
                return null;
            }
            return MountPoint(Path.GetFullPath(disk.h())) == MountPoint(Path.GetFullPath(folder));
        }

        /// <summary>The deepest mounted file system's root that holds the path.</summary>
        private static string MountPoint(string path)
        {
            StringComparison comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName)
                .Where(root => path.StartsWith(root, comparison))
                .OrderByDescending(root => root.Length).FirstOrDefault();
        }
    }
}
