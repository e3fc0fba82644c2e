/*
 * Extends the shared file entry with the Btrfs object id, the directory-entry type byte, a cached
 * symbolic link target and the parsed data extents.
 */
using System.Collections.Generic;
using App.Views2;

namespace FileModel
{
    public class FileEntry : App.Cleanup.FileEntry
    {
        public long ObjectId;

        public byte EntryType;

        public string LinkTarget;

        public List<FileExtent> Extents;

        public FileEntry(Core.FileSystemBase fileSystem)
            : base(fileSystem)
        {
        }
    }
}
