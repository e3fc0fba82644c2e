using App.Headers;
using App.Views;
using Imaging;

namespace ViewModels
{
    /// <summary>
    /// An F2FS directory entry: the node id of its inode, the file type its directory entry
    /// gives, and a symbolic link's target once read. The inode is read when the entry is made.
    /// </summary>
    public class FileEntry3 : FileNode
    {
        public readonly int InodeId;

        public F2fsFileType Kind;

        public string LinkTarget;

        public FileEntry3(FileContentReader volume, int inodeId) : base(volume, volume.GetEntry(inodeId))
        {
            InodeId = inodeId;
        }

        /// <summary>The entry's inode, or null when its node couldn't be read.</summary>
        public FileEntry2 GetInode()
        {
            return IsExpanded();
        }
    }
}
