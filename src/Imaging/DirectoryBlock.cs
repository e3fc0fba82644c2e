using System.Collections.Generic;

namespace Imaging
{
    /// <summary>
    /// Block and Cluster are fixed at construction. Data, Entries and Clusters start empty and are
    /// filled in afterwards.
    /// </summary>
    public class DirectoryBlock
	{
		public readonly int Block;
		public readonly int Cluster;
		public readonly List<int> Clusters;
		public byte[] Data;
		public List<FileEntry> Entries;
		public int End;
		public string Error;
		public DirectoryBlock(int block, int cluster)
		{
			Block = block;
			Cluster = cluster;
			Clusters = new List<int>();
			Data = new byte[0];
			Entries = new List<FileEntry>();
		}
    }
}
