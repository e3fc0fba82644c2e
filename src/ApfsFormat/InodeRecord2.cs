/*
 * Holds one parsed inode record: its ids, version, mode, flags, size, timestamps and a name that
 * defaults to a placeholder.
 */
using Compression;
using DiskDigger.FileSystem.Apfs;
using Framework;

namespace ApfsFormat;

internal class InodeRecord2
{
    public ulong Id;
    public ulong ParentId;
    public ulong OwnerId;
    public ulong Xid;
    public ushort Mode;
    public uint Flags;
    public ulong Size;
    public long BlockOffset;
    public DateTime CreatedTime;
    public DateTime ModifiedTime;
    public DateTime AccessedTime;

    public bool IsDirectory => ApfsParser.GetItemType(Mode) == ItemType.Directory;

    public string Name = Messages.Unnamed();
}
