using System.Collections.Generic;

namespace Imaging
{
    /// <summary>
    /// Start and Length are fixed at construction. Data, Entries and Clusters start empty and are
    /// filled in afterwards.
    /// </summary>
    public class DirectoryBlock
	{
		public readonly int Start;
		public readonly int Length;
		public readonly List<int> Clusters;
		public byte[] Data;
		public List<FileEntry> Entries;
		public int Position;
		public string Name;
		public DirectoryBlock(int start, int length)
		{
			Start = start;
			Length = length;
			Clusters = new List<int>();
			Data = new byte[0];
			Entries = new List<FileEntry>();
		}
    }
}
