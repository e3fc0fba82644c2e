using System.Collections.Generic;
using ApfsFormat;
using App.Errors;

namespace ViewModels
{
    /// <summary>
    /// A btrfs file or folder: its inode number in its tree (Offset), the tree's id (Priority),
    /// the directory entry's file type (2 a folder, 7 a link), the disk position of its data or
    /// inode (TotalBytes), its inode item, its extents and its link target once read.
    /// </summary>
    public class StorageNode : FolderItem
    {
        public long Offset;
        /// <summary>
        /// The tree's id; the file-system tree (5) unless set. The volume makes its root folder
        /// without one and keys it as tree 5.
        /// </summary>
        public long Priority = 5;
        public byte Type;
        public long TotalBytes;
        public ContainerSuperblock2? Category;
        public List<ExtendedRecord> Children2;
        public string Name2;

        public StorageNode(VolumeBase volume) : base(volume)
        {
        }
    }
}
