namespace ApfsFormat
{
	/// <summary>
	/// A directory record parsed from a sector that matched the FAT32 directory pattern while carving.
	/// </summary>
	public class FatEntry
	{
		public long Offset;
		public long ClusterIndex;
		/// <summary>
		/// Cluster named by the '..' record; zero means the parent is the root.
		/// </summary>
		public long ParentCluster;
	}
}
