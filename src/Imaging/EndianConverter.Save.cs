using System;
using System.IO;
using System.Linq;

namespace Imaging
{
    /// <summary>The helpers the save path uses: output names, the output folder.</summary>
    public static partial class EndianConverter
    {
        /// <summary>The stack size of the worker threads (save, scan); 0 takes the default.</summary>
        public static int ThreadStackSize = 16 * 1024 * 1024;

        /// <summary>True when path is the folder or lies below it, after both are made full.</summary>
        public static bool IsInsideFolder(string path, string folder)
        {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            StringComparison comparison = IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.Equals(root, comparison) || full.StartsWith(root + Path.DirectorySeparatorChar, comparison);
        }

        /// <summary>
        /// Deletes the folders under folder, and folder itself, that hold nothing, so that a save
        /// that wrote nothing leaves no empty folders behind. Errors are ignored.
        /// </summary>
        public static void RemoveEmptyFolders(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }
                foreach (string sub in Directory.GetDirectories(folder))
                {
                    RemoveEmptyFolders(sub);
                }
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>The last part of a name that may hold folders, without NULs and outer spaces.</summary>
        public static string FileNamePart(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            string text = CleanText(name).Replace('\\', '/');
            int slash = text.LastIndexOf('/');
            return text.Substring(slash + 1).Trim();
        }

        /// <summary>
        /// A relative folder path made from path: each part made a safe file name, empty and dot
        /// parts dropped.
        /// </summary>
        public static string SafePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            string[] parts = CleanText(path).Split('/', '\\')
                .Where(part => part.Length > 0 && part != "." && part != "..")
                .Select(SafeFileName)
                .ToArray();
            return Path.Combine(parts);
        }
    }
}
