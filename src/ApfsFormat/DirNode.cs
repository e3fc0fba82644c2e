using System.Collections.Generic;
using Framework;

namespace ApfsFormat
{
	/// <summary>
	/// A directory node in the carved FAT32 directory tree, keyed by its starting cluster.
	/// </summary>
	public class DirNode
	{
		public long Cluster;
		public string DirName;
		public DirNode Parent;
		public readonly List<DirNode> Children = new List<DirNode>();

		/// <summary>
		/// Nodes created only as someone's parent have no name, so the cluster number is shown
		/// instead.
		/// </summary>
		public string DisplayName() => DirName ?? Messages.hX() + Cluster + Messages.hx();
	}
}
