using System;
using Framework;

namespace ApfsFormat;

/// <summary>
/// A file record carved from FAT32 directory data.
/// </summary>
public class FoundFile
{
	public bool IsDeleted;
	public bool IsDirectory;
	public long FirstCluster;
	public long Size;
	public string Name = Messages.aC();
	public DateTime Created;
	public DateTime Modified;
	public DateTime Accessed;
	public bool IsOrphan;
	/// <summary>
	/// Holds the cluster of the directory the record was read from, not a byte offset.
	/// </summary>
	public long ParentOffset;
}
