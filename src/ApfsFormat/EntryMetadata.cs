/*
 * Plain data holder for one file-system entry: name, sizes, attribute bits, directory, deleted and
 * contiguous flags, three timestamps, and a first cluster that defaults to -1.
 */
using System;
using Framework;

namespace ApfsFormat
{
	public class EntryMetadata
	{
        public string Name = Messages.Empty();
        public long Size;
        public int Attributes;
        public bool IsDirectory;
        public bool IsDeleted;
        public long AllocatedSize;
        public long DataSize;
        public bool IsContiguous;
        public DateTime CreatedTime;
        public DateTime ModifiedTime;
        public DateTime AccessedTime;
        public long FirstCluster = -1L;
	}
}
