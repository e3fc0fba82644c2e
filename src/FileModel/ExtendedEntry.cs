/*
 * Extends a file entry with a public index, a disk offset, a folder flag and record flags, which
 * start at their default value.
 */
using App.Cleanup;
using Core;
using Format;

namespace FileModel
{
    public class ExtendedEntry : FileEntry
    {
        public int Index;

        public long Offset;

        public bool IsFolder;

        public RecordFlags Flags = RecordFlags.Default;

        public ExtendedEntry(FileSystemBase fileSystem)
            : base(fileSystem)
        {
        }
    }
}
