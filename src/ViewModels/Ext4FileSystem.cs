using App.Errors;
using App.Views;
using ApfsFormat;
using FileFormats;
using Framework;
using Imaging;
using DiskDigger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ViewModels
{
	// An ext4 volume located by the disk scan. Its deleted files are taken from
	// journal copies of their inodes and named from directory blocks seen while scanning.
	public class Ext4FileSystem : VolumeBase, IPartition
	{
		private CompletedHandler statusHandlers;
		private ProgressHandler progressHandlers;
		private readonly DirectoryScanner scanner;
		private readonly long size;
		private bool scanned;
		private ISet<long> excludedBlocks;
		private int resultCount;
		private int entryCount;
		public override void AddCompletedHandler(CompletedHandler handler)
		{
			// Lock-free add: if another thread changed the field between the read and the
			// exchange, the combine is redone on the new value, so no handler is lost.
			CompletedHandler current = statusHandlers;
			CompletedHandler seen;
			do
			{
				seen = current;
				CompletedHandler combined = (CompletedHandler)Delegate.Combine(seen, handler);
				current = Interlocked.CompareExchange(ref statusHandlers, combined, seen);
			} while (current != seen);
		}
		public override void AddProgressHandler(ProgressHandler handler)
		{
			// Same compare-and-swap loop as for status handlers.
			ProgressHandler current = progressHandlers;
			ProgressHandler seen;
			do
			{
				seen = current;
				ProgressHandler combined = (ProgressHandler)Delegate.Combine(seen, handler);
				current = Interlocked.CompareExchange(ref progressHandlers, combined, seen);
			} while (current != seen);
		}
		public bool HasPendingEntries { get { return scanner.HasEntries; } }
		public int GetEntryCount
		{
			get { return entryCount; }
			private set { entryCount = value; }
		}
		public Ext4FileSystem(DiskReader reader, long offset, long size) : base(reader, offset)
		{
			SetPartitionType(DiskDigger.PartitionType.ext4);
			SetHasFileSystem(true);
			IsReconstructed = true;
			this.size = size;
			VolumeLabel = Messages.aen();
			// The scanner ignores blocks outside this volume's offset and size.
			scanner = new DirectoryScanner(reader, offset, size);
		}
		// Data offsets that are to be left out of the results.
		public void SetExclusions(ISet<long> known, ISet<long> excluded)
		{
			excludedBlocks = excluded;
		}
		public override void ProcessRawSector(long offset, byte[] data, int count)
		{
			try
			{
				scanner.ProcessSector(offset, data, count);
			}
			catch
			{
				// A malformed block is ignored.
			}
		}
		// List the deleted files found on the volume; this runs only once.
		public List<FolderItem> RecoverEntries(IEnumerable<FileItem> items)
		{
			List<FolderItem> results = new List<FolderItem>();
			// The scan runs only once; later calls get an empty list.
			if (scanned)
				return results;
			scanned = true;
			scanner.LoadVolume();
			if (scanner.Volume == null)
				return results;
			// Only one entry per data offset.
			HashSet<long> offsets = new HashSet<long>();
			foreach ((uint number, Inode content) in scanner.Entries)
			{
				long offset = scanner.GetFirstBlock(content);
				// Data outside GetStartOffset() to GetStartOffset() + size is not reported.
				if (offset < GetStartOffset() || offset >= GetStartOffset() + size)
					continue;
				if (scanner.GetInodeBlock(number) == offset) // the inode on disk still points here
					continue;
				// Only the first inode seen with a given first data block is kept.
				if (!offsets.Add(offset))
					continue;
				if (excludedBlocks != null && excludedBlocks.Contains(offset))
					continue;
				(string name, uint parent) = scanner.FindBestName(number);
				bool named = name.Length > 0;
				// Unnamed entries get a numbered caption and aren't counted in GetEntryCount.
				if (!named)
				{
					name = Messages.aeO() + number.ToString();
				}
				else
				{
					int count = GetEntryCount;
					GetEntryCount = count + 1;
				}
				FileNode node = new FileNode(this, content)
				{
					Caption = name,
					Size = content.Size,
					CreatedOn = content.ModifyTime,
					ModifiedOn = content.ChangeTime,
					AccessedOn = content.AccessTime
				};
				((DiskViewModel)node).SetExpanded(true);
				// A parent of 0 gets BuildPath's result for 0.
				node.DefaultTitle = named ? scanner.BuildPath(parent) : Messages.aC();
				// Holds the data offset, which GetEntryOffset returns.
				node.TotalBytes = offset;
				node.Kind = EntryKind.Mapped;
				results.Add(node);
			}
			resultCount = results.Count;
			return results;
		}
		// The entries are listed after the carving pass has shown the sectors (RecoverEntries):
		// the file-system pass has nothing to list.
		public override void ScanVolume()
		{
			progressHandlers?.Invoke(Messages.Empty(), 100.0, ProgressStage.Finished);
			statusHandlers?.Invoke(GetResults());
		}
		public override long GetVolumeSize()
		{
			return size;
		}
		public override long GetEntryOffset(FolderItem item)
		{
			return item.TotalBytes;
		}
		public override string GetPath(FolderItem item)
		{
			return item.DefaultTitle;
		}
		public override bool IsDirectory(FolderItem item)
		{
			return false;
		}
		public override void ExtractEntry(FolderItem item, Stream output, ulong length)
		{
			scanner.Volume?.ExtractEntry(item, output, length);
		}
	}
}
