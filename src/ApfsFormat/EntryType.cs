namespace DiskDigger.FileSystem.Apfs
{
    /// <summary>
    /// The record type in the top four bits of an APFS file-system tree key (j_obj_types): an
    /// inode, an extended attribute, a file extent or a directory entry.
    /// </summary>
    public enum EntryType
    {
        INode = 3,
        XAttr = 4,
        Extent = 8,
        DRec = 9
    }
}
