/*
 * Opens a Minix filesystem inside a disk image and exposes its directories and files as tree
 * nodes. Construction reads block 1 and lets the superblock parser set the version, byte order and
 * entry sizes on this object. It then resizes clusters and loads inode 1 as the root directory.
 * Inodes are read on demand under a lock on the reader and kept in EntryCache. Directories load
 * lazily through LoadChildren, or all at once through ScanVolume, which reports to the registered
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Errors;
using App.Views;
using DiskDigger;
using FormatReaders;
using Imaging;
using Messages = Framework.Messages;

namespace ViewModels
{
	public class MinixVolume : FileContentReader
	{
		public int DirEntrySize;
		private readonly MinixSuperblock superblock;
		private readonly FileNode root;
		private VolumeBase.CompletedHandler completedHandler;
		private VolumeBase.ProgressHandler progressHandler;
		public EndianConverter.Endianness ByteOrder;
		public int InodeSize;
        public override void AddCompletedHandler(VolumeBase.CompletedHandler handler)
		{
			// Lock-free add: combine with a snapshot and store the result only if the field still
			// holds that snapshot. Otherwise retry with the newer value, so concurrent adds are
			// not lost.
			VolumeBase.CompletedHandler current = completedHandler;
			while (true)
			{
				var previous = current;
				var combined = (VolumeBase.CompletedHandler)Delegate.Combine(previous, handler);
				current = global::System.Threading.Interlocked.CompareExchange(ref completedHandler, combined, previous);
				if (current == previous) break;
			}
		}

        public override void AddProgressHandler(VolumeBase.ProgressHandler handler)
		{
            VolumeBase.ProgressHandler current = progressHandler;
			while (true)
			{
				var previous = current;
				var combined = (VolumeBase.ProgressHandler)Delegate.Combine(previous, handler);
				current = global::System.Threading.Interlocked.CompareExchange(ref progressHandler, combined, previous);
				if (current == previous) break;
			}
		}

        /// <summary>
        /// Also serves as the root's inode number in the constructor.
        /// </summary>
        protected override int ElementSize() => 1;

        public MinixVolume(DiskReader io, long offset, int blockSize = 1024) : base(io, offset)
		{
			Version = MinixVersion.V3;
			SetPartitionType(DiskDigger.PartitionType.Minix);
			SetClusterSize(blockSize);
			byte[] block = new byte[GetClusterSize()];
			ReadBlock(1L, block);
			superblock = new MinixSuperblock(block, this);
			// The buffer above is sized by the provisional block size. From here on, V3 uses the
			// superblock's block size and the other versions use 1024, which all later offsets
			// depend on.
			SetClusterSize(((Version == MinixVersion.V3) ? superblock.BlockSize : 1024));
			root = (FileNode)GetRecord(ElementSize());
			if (!IsDirectory(root))
			{
				throw new ApplicationException(Messages.RootNotDirectory());
			}
			root.Caption = EndianConverter.PathSeparator.ToString();
			LoadDirectory(root, 0);
		}

		public MinixVersion Version;

        private MinixInode GetInode(int number)
		{
			// The cache is checked outside the lock. Seeking and reading happen together under the
			// lock because MinixInode reads at the reader's current position.
			if (EntryCache.ContainsKey(number))
			{
				return (MinixInode)EntryCache[number];
			}
			long position = InodeOffset(number);
			lock (GetReader())
			{
				GetReader().Seek(position);
				MinixInode inode = new MinixInode(number, this);
				EntryCache[number] = inode;
				return inode;
			}
		}

		public override void LoadChildren(FolderItem item)
		{
			if (IsDirectory(item) && (item.Children == null || item.Children.Count == 0))
			{
				LoadDirectory((FileNode)item);
			}
		}

        public override bool IsFragmented(FolderItem item)
		{
			MinixInode inode = (MinixInode)((FileNode)item).IsExpanded();
			if (inode.BlockAddresses.Count < 2)
			{
				return false;
			}
			// Any non-consecutive pair counts: [10, 11, 13] is fragmented because 13 - 11 = 2.
			for (int i = 1; i < inode.BlockAddresses.Count; i++)
			{
				if (inode.BlockAddresses[i] - inode.BlockAddresses[i - 1] != 1)
				{
					return true;
				}
			}
			return false;
		}

        private void LoadDirectory(FileNode node, int depth = 0)
		{
			if (depth > 64)
			{
				throw new ApplicationException(Messages.DirectoryTooDeep());
			}
			// Leaves non-directories, directories without blocks, and nodes whose children are
			// already loaded unchanged.
			if (!IsDirectory(node) || ((MinixInode)node.IsExpanded()).BlockAddresses.Count == 0 || node.Children?.Count > 0)
			{
				return;
			}
			node.Children = new List<FolderItem>();
			using var stream = new MemoryStream();
			ExtractEntry(node, stream, 0uL);
			stream.Seek(0L, SeekOrigin.Begin);
			byte[] data = stream.ToArray();
			// Integer division drops a trailing partial entry.
			int entryCount = data.Length / DirEntrySize;
			int inodeCount = GetBlockCount();
			for (int i = 0; i < entryCount; i++)
			{
				uint inodeNumber = ((DirEntrySize == 64) ? EndianConverter.ReadUInt32(data, i * DirEntrySize, ByteOrder) : EndianConverter.ReadUInt16(data, i * DirEntrySize, ByteOrder));
				// Skips zero and, when the inode count is known, any number above it.
				if (inodeNumber == 0 || (inodeCount > 0 && inodeNumber > inodeCount))
				{
					continue;
				}
				int nameOffset = ((DirEntrySize == 64) ? 4 : 2);
				// The name fills the rest of the entry, with NULs removed. With 32-byte entries,
				// entry 3 has its number at byte 96 and its name in bytes 98 to 127.
				string name = UTF8Encoding.ASCII.GetString(data, i * DirEntrySize + nameOffset, DirEntrySize - nameOffset).Replace(Messages.NullChar(), Messages.EmptyText());
				if (!(name == Messages.CurrentDirName()) && name != Messages.ParentDirName())
				{
					try
					{
						FileNode child = (FileNode)GetRecord(inodeNumber);
						child.Caption = name;
						node.Children.Add(child);
					}
					catch (Exception ex)
					{
						// An unreadable child is logged and left out rather than failing the whole
						// directory.
						EndianConverter.Log(Messages.InodeReadError() + inodeNumber + Messages.ErrorSeparator() + ex.Message);
					}
				}
			}
		}

        public override void ExtractEntry(FolderItem item, Stream output, ulong length)
		{
			MinixInode inode = (MinixInode)((FileNode)item).IsExpanded();
			CopyFileData(inode, output, length);
		}

        public override int GetBlockCount() => superblock.InodeCount;

        public override FolderItem GetRecord(long number)
		{
			FileNode node = new FileNode(this, GetInode((int)number));
            node.Size = node.IsExpanded().Size;
            node.AccessedOn = node.IsExpanded().AccessTime;
            node.CreatedOn = node.IsExpanded().ModifyTime;
            node.ModifiedOn = node.IsExpanded().ChangeTime;
			return node;
		}

        public override FileEntry2 GetEntry(long number) => GetInode((int)number);

		public override string GetPath(FolderItem item) => item.DefaultTitle;

		/// <summary>
		/// For example, 20000 zones of 1024 bytes give 20480000 bytes.
		/// </summary>
		public override long GetVolumeSize() => superblock.ZoneCount * GetClusterSize();

        public override void WriteProperties(PropertyWriter writer)
		{
			base.WriteProperties(writer);
			superblock.WriteProperties(writer);
		}

		public override long GetEntryOffset(FolderItem item)
		{
			MinixInode inode = (MinixInode)((FileNode)item).IsExpanded();
			// Empty files and files without blocks point at their inode. Others point at their
			// first block.
			return inode.BlockAddresses.Count == 0 || item.Size == 0 ? InodeOffset(inode.Id) : GetStartOffset() + inode.BlockAddresses[0] * GetClusterSize();
		}

        /// <summary>
        /// Inodes are numbered from 1. With the table at block 4, 1024-byte blocks and 32-byte
        /// inodes, inode 3 lies 4096 + 64 = 4160 bytes past the volume start.
        /// </summary>
        private long InodeOffset(long number) => GetStartOffset() + superblock.InodeTableStart * GetClusterSize() + (number - 1) * InodeSize;

        public override void ScanVolume()
		{
            progressHandler(Messages.EmptyText(), 0.0, ProgressStage.Started);
			try
			{
                ResetEntries();
                root.DefaultTitle = Messages.EmptyText();
                VisitChildren(root, VisitDirectory, ReportProgress, null, 0);
			}
			catch (Exception ex)
			{
                // Errors during the walk are only logged, so the completed handler and the
                // finished progress report still run.
                EndianConverter.Log(Messages.ScanError() + ex.Message);
			}
            completedHandler(GetResults());
            progressHandler(Messages.EmptyText(), 100.0, ProgressStage.Finished);
		}

        private void VisitDirectory(FileNode node) => LoadDirectory(node, 0);

        private bool ReportProgress(string text, double percent) => progressHandler(text, percent, ProgressStage.Running);
	}
}
