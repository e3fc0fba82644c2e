/*
 * Mounts a volume whose header passes Superblock's checks and exposes its directory tree, file
 * data and properties to the FileContentReader base. The constructor reads the main superblock and
 * every group descriptor, then fails unless the root record is a directory. ReadInode maps an
 * inode number through the inode tables to a disk offset and caches the result, and
 * PopulateChildren turns inline or extent-based directory data into child nodes. ScanVolume walks
 * that tree depth first and registers each entry that is not a directory, and exportDataFromNode
 * follows extents to produce file bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ApfsFormat;
using App.Errors;
using App.Views;
using DiskDigger;
using FormatReaders;
using Extent2 = ApfsFormat.Extent2;
using Imaging;
using ViewModels;

namespace ApfsRecovery {
	public class Ext4FileSystem2 : FileContentReader {

		private static readonly byte[] zeroPad = new byte[65536];
		private static readonly DateTime jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public Superblock MainSuperblock;
		public BlockGroupDescriptor[] BlockGroups;
		private VolumeBase.CompletedHandler completedHandler;
		private VolumeBase.ProgressHandler progressHandler;
		public FileNode RootNode;

		/// <summary>
		/// Adds the handler with a compare-and-swap loop. If another thread changes
		/// completedHandler between the read and the exchange, the loop combines with the newer
		/// value, so no registration is lost.
		/// </summary>
		public override void AddCompletedHandler(VolumeBase.CompletedHandler handler) {
			VolumeBase.CompletedHandler current = completedHandler;
			VolumeBase.CompletedHandler previous;
			do {
				previous = current;
				VolumeBase.CompletedHandler combined = (VolumeBase.CompletedHandler) Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
			} while (!ReferenceEquals(current, previous));
		}

		public override void AddProgressHandler(VolumeBase.ProgressHandler handler) {
			VolumeBase.ProgressHandler current = progressHandler;
			VolumeBase.ProgressHandler previous;
			do {
				previous = current;
				VolumeBase.ProgressHandler combined = (VolumeBase.ProgressHandler) Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
			} while (!ReferenceEquals(current, previous));
		}

		public Ext4FileSystem2(DiskReader parent, long startingPointInBytes) : base(parent, startingPointInBytes) {
			SetPartitionType(DiskDigger.PartitionType.ext4);

			// The superblock must be read before getContainerBlockPointers, which sizes its arrays
			// and block reads from MainSuperblock.
			lock(parent) {
				this.MainSuperblock = getBootSector(0);

				VolumeLabel = MainSuperblock.VolumeLabel;
				SetClusterSize((int) MainSuperblock.BlockSize);

				this.BlockGroups = getContainerBlockPointers();
			}

			FileNode root = GetRecord(ElementSize()) as FileNode;

			if (root == null || !IsDirectory(root)) {
				throw new ApplicationException(Framework.Messages.aJZ());
			}

			this.RootNode = root;
			root.Caption = EndianConverter.PathSeparator.ToString();
		}

		/// <summary>
		/// A quick test on a raw buffer that starts at volume offset 0. The superblock begins at
		/// byte 1024, so each index is 1024 plus a field offset from Superblock's layout; for
		/// example, 1080 is the magic at offset 56, tested one byte at a time.
		/// </summary>
		public static bool LooksLikeExt4(byte[] bootSectorBytes) {
			if (bootSectorBytes.Length < 1024 + 256) {
				return false;
			}

			if (bootSectorBytes[1080] != 0x53 || bootSectorBytes[1081] != 0xef)
				return false;

			uint inodeCount = getUint32(bootSectorBytes, 1024);
			uint firstDataBlock = getUint32(bootSectorBytes, 1044);
			uint logBlockSize = getUint32(bootSectorBytes, 1048);
			uint blocksPerGroup = getUint32(bootSectorBytes, 1056);
			uint inodesPerGroup = getUint32(bootSectorBytes, 1064);
			uint revisionLevel = getUint32(bootSectorBytes, 1100);
			int inodeSize = getUint16(bootSectorBytes, 1112);
			int blockGroupNumber = getUint16(bootSectorBytes, 1114);

			// some critical sanity checks
			if (logBlockSize > 6 || inodeCount == 0 || blocksPerGroup == 0 || inodesPerGroup == 0 || revisionLevel > 1 || blockGroupNumber != 0)
				return false;

			long maxBlockSize = 1024 << (int) logBlockSize;

			// The first data block may be 1 only with 1024-byte blocks: a log value of 0 allows 0
			// or 1, while a log value of 2 requires 0. Inodes per group cannot exceed the number
			// of bits in one block.
			if (firstDataBlock > (logBlockSize == 0 ? 1 : 0) || inodesPerGroup > maxBlockSize * 8)
				return false;

			if (revisionLevel > 0 && (inodeSize < 128 || inodeSize > maxBlockSize || (inodeSize & (inodeSize - 1)) != 0))
				return false;

			return true;
		}

		public override void LoadChildren(FolderItem node) {
			this.PopulateChildren((FileNode) node);
		}

		public override FolderItem GetRecord(long nodeNum) {
			Inode inode = this.ReadInode(nodeNum);

			if (inode == null)
				return null;

			FileNode node = new FileNode(this, inode);

			this.PopulateChildren(node);

			return node;
		}

		public void PopulateChildren(FileNode node) {
			Inode inode = (Inode) node.IsExpanded();

			if (!this.IsDirectory(node))
				return;

			node.Children = new List<FolderItem>();

			// Inline data is parsed in two ranges: bytes 4 to 60, then bytes 60 up to the
			// directory size when the size is larger. Example: a size of 100 parses 4 to 60 and
			// then 60 to 100.
			if (inode.InlineData != null) {
				int length = (int) Math.Min((long) inode.InlineData.Length, inode.Size);
				parseDirectoryEntries(node, inode.InlineData, 4, Math.Min(length, 60));
				if (length > 60)
					parseDirectoryEntries(node, inode.InlineData, 60, length);
			} else if (inode.Extents != null && inode.Extents.Count > 0) {
				long blockSize64 = MainSuperblock.BlockSize;
				// The size read is capped by the inode size, by ComputeExtentLimit and by
				// 1073741824 bytes, which keeps the int cast for the MemoryStream capacity in
				// range.
				long directorySize = Math.Min(Math.Min(inode.Size, inode.ComputeExtentLimit(blockSize64)), 1073741824L);
				byte[] directoryData;
				using (MemoryStream directoryStream = new MemoryStream((int) directorySize)) {
					exportDataFromNode(inode, directorySize, directoryStream);
					// exportDataFromNode pads with zeros up to directorySize, so the first
					// directorySize bytes of this buffer have all been written.
					directoryData = directoryStream.GetBuffer();
				}

				// Each block is parsed as its own range, so a malformed record stops parsing only
				// for the rest of that block. Example: 4096-byte blocks and a size of 10000 give
				// the ranges 0 to 4096, 4096 to 8192 and 8192 to 10000.
				for (long blockStart = 0; blockStart < directorySize; blockStart += blockSize64) {
					parseDirectoryEntries(node, directoryData, (int) blockStart, (int) Math.Min(blockStart + blockSize64, directorySize));
				}
			}

			foreach (FileNode child in node.Children) {
				child.Size = child.IsExpanded().Size;
				child.AccessedOn = child.IsExpanded().AccessTime;
				child.CreatedOn = child.IsExpanded().ModifyTime;
				child.ModifiedOn = child.IsExpanded().ChangeTime;
			}
		}

		/// <summary>
		/// Walks variable-length records between start and end. Each record has a 4-byte inode
		/// number and a 2-byte record length, followed by a name length that is one byte with
		/// file-type entries and two bytes otherwise; the name starts at byte 8. Parsing stops at
		/// the first record whose length is under 8, is not a multiple of 4, runs past end or
		/// cannot hold its name.
		/// </summary>
		private void parseDirectoryEntries(FileNode node, byte[] data, int start, int end) {
			int pos = start;
			while (pos + 8 <= end) {
				uint inodeNum = getUint32(data, pos);
				int recordLength = getUint16(data, pos + 4);

				// With blocks of 65536 bytes or more, a stored length of 0 or 65535 is taken as a
				// whole block.
				if (MainSuperblock.BlockSize >= 65536) {
					if (recordLength == 65535 || recordLength == 0)
						recordLength = (int) MainSuperblock.BlockSize;
				}

				int nameLength = MainSuperblock.HasFileTypeEntries() ? data[pos + 6] : getUint16(data, pos + 6);

				if (recordLength < 8 || recordLength % 4 != 0 || pos + recordLength > end || 8 + nameLength > recordLength)
					break;

				// Skips inode 0, numbers beyond InodesCount, empty names and entries pointing back
				// to this directory; the two names compared next are skipped as well.
				if (inodeNum > 0 && inodeNum <= MainSuperblock.InodesCount && nameLength > 0 && inodeNum != node.IsExpanded().Id) {
					string name = Encoding.UTF8.GetString(data, pos + 8, nameLength);
					if (name != Framework.Messages.gx() && name != Framework.Messages.cr()) {
						Inode childInode = null;
						// A child that cannot be read is logged and left out, instead of failing
						// the whole directory.
						try {
							childInode = this.ReadInode(inodeNum);
						} catch (Exception e) {
							EndianConverter.Log(Framework.Messages.aJz() + inodeNum.ToString() + Framework.Messages.BQ() + e.Message);
						}
						if (childInode != null)
							node.Children.Add(new FileNode(this, childInode) { Caption = name });
					}
				}

				pos += recordLength;
			}
		}

		private Superblock getBootSector(int groupIndex) {
			lock(GetReader()) {
				// Group 0's copy is at byte 1024. Other groups compute their position from
				// MainSuperblock, so only index 0 can be read before MainSuperblock is set.
				long bootSectorOffset = groupIndex == 0 ? 1024L : (MainSuperblock.FirstDataBlock + groupIndex * MainSuperblock.BlocksPerGroup) * MainSuperblock.BlockSize;
				byte[] sectorData = new byte[1024];
				GetReader().Seek(GetStartOffset() + bootSectorOffset);
				GetReader().Read(sectorData, 0, 1024);
				return new Superblock(sectorData, 0);
			}
		}

		private BlockGroupDescriptor[] getContainerBlockPointers() {
			long groupCount = MainSuperblock.GetGroupCount();
			// Example: 4096-byte blocks and 64-byte descriptors give 64 descriptors per block, so
			// group 130 is descriptor 2 of descriptor block 2, at byte 128.
			int descriptorsPerBlock = (int) (MainSuperblock.BlockSize / MainSuperblock.DescriptorSize);
			BlockGroupDescriptor[] containerBlockPointers = new BlockGroupDescriptor[groupCount];
			byte[] physicalBlock = new byte[MainSuperblock.BlockSize];

			for (long groupIndex = 0; groupIndex < groupCount; groupIndex++) {
				int descriptorNum = (int) (groupIndex % descriptorsPerBlock);

				// physicalBlock is refilled only when a new descriptor block starts, and each
				// descriptor is decoded from it before the next refill.
				if (descriptorNum == 0) {
					this.ReadBlock(this.getBlockSource(groupIndex / descriptorsPerBlock), physicalBlock);
				}

				containerBlockPointers[groupIndex] = new BlockGroupDescriptor(physicalBlock, descriptorNum * MainSuperblock.DescriptorSize, MainSuperblock.DescriptorSize);
			}

			return containerBlockPointers;
		}

		/// <summary>
		/// Maps a descriptor block index to a volume block number. Without meta groups, or below
		/// FirstMetaBlockGroup, descriptor blocks follow the block that holds the superblock: index
		/// 0 is block 2 with 1024-byte blocks and block 1 otherwise. In meta groups, the result is
		/// the first block of the described group, plus one when that group holds a superblock
		/// backup.
		/// </summary>
		private long getBlockSource(long blockNum) {
			long firstBlock = MainSuperblock.BlockSize == 1024L ? 1 : 0;

			if (!MainSuperblock.HasMetaBlockGroups() || blockNum < MainSuperblock.FirstMetaBlockGroup) {
				return firstBlock + blockNum + 1;
			}

			long groupNum = blockNum * (MainSuperblock.BlockSize / MainSuperblock.DescriptorSize);
			long backupOffset = MainSuperblock.IsSparseBackupGroup(groupNum) ? 1 : 0;

			if (MainSuperblock.BlockSize == 1024L && blockNum == 0L && MainSuperblock.FirstDataBlock == 0L)
				backupOffset++;

			return MainSuperblock.FirstDataBlock + groupNum * MainSuperblock.BlocksPerGroup + backupOffset;
		}

		public override int GetBlockCount() {
			return (int) MainSuperblock.InodesCount;
		}

		public override FileEntry2 GetEntry(long nodeNum) {
			return this.ReadInode(nodeNum);
		}

		public Inode ReadInode(long nodeNum) {
			FileEntry2 cached;
			if (EntryCache.TryGetValue(nodeNum, out cached)) {
				return (Inode) cached;
			}

			long inodeOffset = this.GetInodeDiskOffset(nodeNum);
			if (inodeOffset == 0L) {
				EndianConverter.Log(Framework.Messages.ajA() + nodeNum.ToString(Framework.Messages.Bu()));
				return null;
			}

			byte[] data = new byte[MainSuperblock.InodeSize];
			lock(GetReader()) {
				GetReader().Seek(inodeOffset);
				GetReader().Read(data, 0, MainSuperblock.InodeSize);
			}

			Inode inode = new Inode(nodeNum, data, 0, this);
			// The cache stops growing at 65536 entries; inodes read after that are still returned
			// but not stored.
			if (EntryCache.Count < 65536) {
				EntryCache[nodeNum] = inode;
			}
			return inode;
		}

		/// <summary>
		/// Example: with 8192 inodes per group and 256-byte inodes, inode 8194 is in group 1 at
		/// index 1, which is 256 bytes into that group's inode table.
		/// </summary>
		public long GetInodeDiskOffset(long nodeNum) {
			if (nodeNum < 1L || nodeNum > MainSuperblock.InodesCount)
				return 0L;

			long groupIndex = (nodeNum - 1L) / MainSuperblock.InodesPerGroup;
			if (groupIndex >= BlockGroups.Length)
				return 0L;

			long offsetInTable = (nodeNum - 1L) % MainSuperblock.InodesPerGroup * MainSuperblock.InodeSize;
			return GetBlockOffset(BlockGroups[groupIndex].InodeTableBlock) + offsetInTable;
		}

		/// <summary>
		/// Uses the cluster size the constructor set from BlockSize and adds the volume's start
		/// offset, so the result is an absolute position for the reader.
		/// </summary>
		public long GetBlockOffset(long blockNum) {
			return GetStartOffset() + blockNum * this.GetClusterSize();
		}

		public override string GetLinkTarget(FolderItem node) {
			FileNode fileNode = (FileNode) node;
			if (this.IsSymbolicLink(fileNode) && fileNode.DisplayName == null)
				fileNode.DisplayName = ReadLinkText(fileNode, 4096u);
			return fileNode.DisplayName ?? Framework.Messages.aC();
		}

		public override void ScanVolume() {
			progressHandler(Framework.Messages.aC(), 0d, ProgressStage.Started);
			try {
				ResetEntries();
				RootNode.DefaultTitle = Framework.Messages.aC();

				FileNode walkNode = RootNode;
				int depth = 0;

				HashSet<long> pathHashNums = new HashSet<long>();
				pathHashNums.Add(RootNode.IsExpanded().Id);

				this.listFilesInDir(walkNode, depth, pathHashNums);
			} catch (Exception e) {
				EndianConverter.Log(Framework.Messages.aja() + e.Message);
			}
			completedHandler(GetResults());
			progressHandler(Framework.Messages.aC(), 100d, ProgressStage.Finished);
		}

		/// <summary>
		/// A depth-first walk that registers only entries that are not directories. pathHashNums is
		/// never pruned, so each directory inode is expanded once per scan even when several paths
		/// reach it, and the walk stops beyond depth 64.
		/// </summary>
		private void listFilesInDir(FileNode node, int depth, HashSet<long> pathHashNums) {
			if (node.Children == null)
				return;

			if (depth > 64) {
				return;
			}

			for (int i = 0; i < node.Children.Count; i++) {
				FileNode newChild = (FileNode) node.Children[i];
				newChild.DefaultTitle = node.DefaultTitle + node.Caption + EndianConverter.PathSeparator;
				if (IsDirectory(newChild)) {
					if (pathHashNums.Add(newChild.IsExpanded().Id)) { // if not already present in tree 
						if (IsReportingProgress() && !progressHandler(Framework.Messages.aax() + newChild.Caption, i * 100d / node.Children.Count, ProgressStage.Running))
							return;
						try {
							this.PopulateChildren(newChild);
						} catch (Exception e) when(!GetReader().GetCancellationToken().IsCancellationRequested) {
							EndianConverter.Log(Framework.Messages.ajB() + newChild.DefaultTitle + newChild.Caption + Framework.Messages.BQ() + e.Message);
						}
						this.listFilesInDir(newChild, depth + 1, pathHashNums);
					}
				} else {
					AddEntry(newChild);
				}
			}
		}

		public override void ExtractEntry(FolderItem node, Stream destinationStream,
			ulong totalBytesToCopy) {

			FileNode fileNode = (FileNode) node;
			long remainingBytesToCopy = fileNode.Size;
			if (totalBytesToCopy > 0 && remainingBytesToCopy > (long) totalBytesToCopy)
				remainingBytesToCopy = (long) totalBytesToCopy;

			this.exportDataFromNode((Inode) fileNode.IsExpanded(), remainingBytesToCopy, destinationStream);

			destinationStream.Flush();
		}

		/// <summary>
		/// Inline data is written up to bytesToCopy. Extents are taken in list order and
		/// currentByte only moves forward, so holes, uninitialized ranges and any tail past the
		/// last extent become zeros. Example: with 4096-byte blocks, one extent at logical block 2
		/// and bytesToCopy of 10000, the method writes 8192 zeros and then 1808 bytes from the
		/// extent.
		/// </summary>
		private void exportDataFromNode(Inode node, long bytesToCopy, Stream destinationStream) {
			if(node.InlineData != null) {
				destinationStream.Write(node.InlineData, 0, (int) Math.Min(bytesToCopy, node.InlineData.Length));
				return;
			}

			if (node.Extents == null)
				return;

			long containerBlockSize = this.MainSuperblock.BlockSize;
			long currentByte = 0;

			foreach (Extent2 extent in node.Extents) {
				if (currentByte >= bytesToCopy)
					break;

				long currentBlockStart = extent.LogicalStart * containerBlockSize;
				long currentBlockEnd = Math.Min(currentBlockStart + extent.Length * containerBlockSize, bytesToCopy);

				if (currentBlockEnd <= currentByte)
					continue;

				if (currentBlockStart > currentByte) {
					// copy zeros for sparse block
					copyZeros(destinationStream,  Math.Min(currentBlockStart, bytesToCopy) - currentByte);
					currentByte = Math.Min(currentBlockStart, bytesToCopy);
				}

				long numBytesThisBlock = currentBlockEnd - currentByte;

				if (numBytesThisBlock > 0) {
					if (extent.IsUninitialized) {
						copyZeros(destinationStream, numBytesThisBlock);
					} else {
						lock(GetReader()) {
							// Seeks into the extent by how far currentByte already lies past the
							// extent's logical start, which is non-zero when an earlier extent
							// overlapped this one.
							GetReader().Seek(this.GetBlockOffset(extent.PhysicalStart) + (currentByte - currentBlockStart));

							GetReader().CopyTo(destinationStream, numBytesThisBlock);
						}
					}

					currentByte += numBytesThisBlock;
				}					
			}

			if(currentByte < bytesToCopy) {
				copyZeros(destinationStream, bytesToCopy - currentByte);
			}
		}

		private static void copyZeros(Stream destinationStream, long count) {
			while (count > 0) {
				int chunkSize = (int) Math.Min(count, (long) zeroPad.Length);
				destinationStream.Write(zeroPad, 0, chunkSize);
				count -= chunkSize;
			}
		}

		public override long GetEntryOffset(FolderItem node) {
			Inode inode = (Inode) ((FileNode) node).IsExpanded();

			if (inode.Extents != null && inode.Extents.Count > 0) {
				return this.GetBlockOffset(inode.Extents[0].PhysicalStart);
			}
			return this.GetInodeDiskOffset(inode.Id);
		}

		/// <summary>
		/// Counts as fragmented when any neighbouring pair of extents is not contiguous both
		/// physically and logically.
		/// </summary>
		public override bool IsFragmented(FolderItem node) {
			List<Extent2> extents = ((Inode) ((FileNode) node).IsExpanded()).Extents;
			if (extents == null)
				return false;

			for (int i = 1; i < extents.Count; i++) {
				Extent2 lastExtent = extents[i - 1];
				if(extents[i].PhysicalStart != lastExtent.PhysicalStart + lastExtent.Length || extents[i].LogicalStart != 
					lastExtent.LogicalStart + lastExtent.Length)
					return true;
			}

			return false;
		}

		public override string GetPath(FolderItem node) {
			return node.DefaultTitle;
		}

		public override long GetVolumeSize() {
			return MainSuperblock.BlocksCount * MainSuperblock.BlockSize;
		}

		public override void WriteProperties(PropertyWriter attribs) {
			base.WriteProperties(attribs);
			MainSuperblock.WriteMetadata(attribs);
		}

		/// <summary>
		/// Seconds since 1970 plus ticks of 100 ns. A value outside the DateTime range gives
		/// 1970-01-01.
		/// </summary>
		public static DateTime ToDateTime(long seconds, long ticks) {
			try {
				return jan1st1970.AddSeconds(seconds).AddTicks(ticks);
			} catch (ArgumentOutOfRangeException) {
				return jan1st1970;
			}
		}

		private static ushort getUint16(byte[] bytes, int offset) {
			return EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, offset));
		}

		private static uint getUint32(byte[] bytes, int offset) {
			return EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, offset));
		}
	}
}
