/*
 * Reads an APFS container from a DiskReader at a byte offset and presents one volume's files as
 * FolderItem trees for listing and extraction. The constructor parses the container superblock,
 * walks checkpoint blocks or scans raw blocks to find volume superblocks and, for an encrypted
 * volume, derives the volume key from a password through the container and volume keybags. Object
 * ids resolve to blocks through the object-map B-tree, and the file-system B-tree is read either
 * whole by ScanVolume or one directory at a time by LoadChildren. Both paths fill shared
 * dictionaries of inodes, directory records, extents and attributes, which CreateItems turns into
 * entries. Every seek followed by a read runs under a lock on the reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ApfsFormat;
using App.Errors;
using App.Views;
using DiskDigger.FileSystem.Apfs;
using Framework;
using Imaging;
using DiskDigger;
using FileEntry2 = DiskDigger.FileSystem.Apfs.FileEntry2;
using ViewModels;
using BTreeNode2 = App.Views.BTreeNode2;
using ContainerSuperblock2 = App.Views.ContainerSuperblock2;
using VolumeSuperblock = App.Views.VolumeSuperblock;

namespace ApfsRecovery
{
	/// <summary>
	/// One APFS volume, or one snapshot of it, chosen by the superblock address passed to the
	/// constructor. Tree state is filled lazily and cleared again by Unlock.
	/// </summary>
	public class ApfsVolume : VolumeBase
	{
		/// <summary>
		/// Multicast delegate fired once by ScanVolume with the collected results; it is combined
		/// lock-free by AddCompletedHandler.
		/// </summary>
		private CompletedHandler itemsReady;
		/// <summary>
		/// Progress sink; the bulk loaders stop early when it returns false.
		/// </summary>
		private ProgressHandler progress;
		/// <summary>
		/// Container block size, kept between 4096 and 65536 bytes; every block read and offset
		/// calculation uses it.
		/// </summary>
		private int blockSize;
		private byte[] superblockBuffer;
		/// <summary>
		/// Set once the whole file-system tree has been read, after which LoadDirectory and
		/// GetAttributeExtents skip their on-demand lookups.
		/// </summary>
		private bool treeLoaded;
		/// <summary>
		/// True only inside LoadTree; lets AddExtent append extents out of order because
		/// SortExtents tidies the lists afterwards.
		/// </summary>
		private bool isBulkLoading;
		/// <summary>
		/// Object id of the file-system tree root, checked against each node read from
		/// rootTreeBlock.
		/// </summary>
		private ulong rootTreeOid;
		private bool rootTreeChecked;
		/// <summary>
		/// When true, child pointers in the file-system tree are block numbers; otherwise they are
		/// object ids resolved through the object map.
		/// </summary>
		private bool rootTreeIsPhysical;
		private string unlockPassword;
		private bool isEncrypted;
		private bool needsPassword;
		private bool isUnlocked;
		private string statusMessage;
		public ContainerSuperblock2 Container;
		public VolumeSuperblock Volume;
		/// <summary>
		/// 32-byte unwrapped volume key: bytes 0 to 15 are the data key and bytes 16 to 31 the
		/// tweak key given to DecryptBlocks.
		/// </summary>
		private byte[] volumeKey;
		/// <summary>
		/// Container UUID bytes used to find the volume's keybag entries and to try decrypting the
		/// container keybag.
		/// </summary>
		private byte[] containerUuid;
		private byte[] volumeUuid;

		/// <summary>
		/// Adds the handler without a lock: Delegate.Combine is retried until CompareExchange sees
		/// that no other thread changed the field in between.
		/// </summary>
		public override void AddCompletedHandler(CompletedHandler handler)
		{
			var current = itemsReady;
			CompletedHandler previous;
			do
			{
				previous = current;
				var combined = (CompletedHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref itemsReady, combined, previous);
			}
			while (current != previous);
		}

		/// <summary>
		/// Same lock-free combine loop as AddCompletedHandler, applied to the progress delegate.
		/// </summary>
		public override void AddProgressHandler(ProgressHandler handler)
		{
			var current = progress;
			ProgressHandler previous;
			do
			{
				previous = current;
				var combined = (ProgressHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref progress, combined, previous);
			}
			while (current != previous);
		}

		public bool IsEncrypted()
		{
			return isEncrypted;
		}

		private void SetEncrypted(bool value)
		{
			isEncrypted = value;
		}

		public bool NeedsPassword()
		{
			return needsPassword;
		}

		private void SetNeedsPassword(bool value)
		{
			needsPassword = value;
		}

		public bool IsUnlocked()
		{
			return isUnlocked;
		}

		private void SetUnlocked(bool value)
		{
			isUnlocked = value;
		}

		public string StatusMessage
		{
			get
			{
				return statusMessage;
			}
			private set
			{
				statusMessage = value;
			}
		}

		/// <summary>
		/// Opens every volume superblock the container shows, each as its own ApfsVolume labelled
		/// with its modification time and transaction id. The primary instance is built with
		/// scanAll so that the raw block scan fills SuperblockAddresses; it is used only for that
		/// list and is not returned. Addresses that fail to open are dropped silently.
		/// </summary>
		public static List<ApfsVolume> OpenAllSnapshots(DiskReader reader, long offset, string password = null)
		{
			var volumes = new List<ApfsVolume>();
			var primary = new ApfsVolume(reader, offset, -1L, password, true);
			var addresses = primary.SuperblockAddresses;
			// Addresses reached through the newest checkpoints, so the matching snapshots can be
			// marked as the current state.
			var current = new HashSet<long>(primary.liveSuperblocks);
			foreach (var address in addresses)
			{
				try
				{
					var snapshot = new ApfsVolume(reader, offset, address, password, false);
					// An empty or missing name is left out, so the label does not begin with a
					// separator.
					snapshot.VolumeLabel = (snapshot.VolumeLabel == null || snapshot.VolumeLabel == Messages.Empty() ? Messages.Empty() : snapshot.VolumeLabel + Messages.Separator()) + Messages.SnapshotPrefix() + snapshot.Volume.LastModified.ToString() + Messages.TransactionPrefix() + snapshot.Volume.TransactionId.ToString();
					if (current.Contains(address))
					{
						snapshot.VolumeLabel += Messages.CurrentSnapshotSuffix();
					}
					volumes.Add(snapshot);
				}
				catch
				{
				}
			}
			return volumes;
		}

		/// <summary>
		/// Returns the default volume first, then one instance for each other live superblock found
		/// through the checkpoints. The seen set keeps the default volume's own address and any
		/// duplicate from being opened twice; failures are logged and skipped.
		/// </summary>
		public static List<ApfsVolume> OpenVolumeWithSnapshots(DiskReader reader, long offset, string password = null)
		{
			var volume = new ApfsVolume(reader, offset, -1L, password, false);
			var volumes = new List<ApfsVolume> { volume };
			var seen = new HashSet<long>();
			if (volume.Volume != null)
			{
				seen.Add(volume.Volume.Address);
			}
			foreach (var address in volume.liveSuperblocks)
			{
				if (!seen.Add(address))
				{
					continue;
				}
				try
				{
					volumes.Add(new ApfsVolume(reader, offset, address, password, false));
				}
				catch (Exception ex)
				{
					EndianConverter.Log(Messages.VolumeOpenFailed() + address.ToString() + Messages.Separator() + ex.Message);
				}
			}
			return volumes;
		}

		/// <summary>
		/// Opens the volume at superblockAddress, or finds one when it is negative. A
		/// superblockAddress that holds another object type makes the cast throw, which the static
		/// openers catch. When no superblock is found the label says so and the tree fields stay
		/// empty; Volume stays null.
		/// </summary>
		public ApfsVolume(DiskReader reader, long offset, long superblockAddress = -1L, string password = null, bool scanAll = false) : base(reader, offset)
		{
			rootDirectoryId = 2UL;
			inodes = new Dictionary<ulong, InodeRecord>();
			directoryEntries = new Dictionary<ulong, Dictionary<ulong, EntryRecord>>();
			extents = new Dictionary<ulong, List<Offsets>>();
			symlinkTargets = new Dictionary<ulong, string>();
			compressionHeaders = new Dictionary<ulong, BlockBuffer>();
			resourceForks = new Dictionary<ulong, BlockBuffer>();
			loadedDirectories = new HashSet<ulong>();
			loadedInodes = new HashSet<ulong>();
			rootTreeBlock = -1L;
			nodeCache = new LruCache(1024);
			leafCache = new LruCache(512);
			blockCache = new LruCache(256);
			oidMap = new Dictionary<ulong, long>();
			rootItems = new List<FolderItem>();
			SuperblockAddresses = new List<long>();
			knownSuperblocks = new HashSet<long>();
			liveSuperblocks = new List<long>();
			omapTreeBlock = -1L;
			currentNodeBlock = -1L;

			base.SetPartitionType(DiskDigger.PartitionType.APFS);
			blockSize = 4096;
			superblockBuffer = new byte[4096];
			// Block 0 is read with a provisional 4096-byte buffer because the real block size is
			// only known after the container superblock is parsed.
			this.ReadBlock(0L, superblockBuffer);
			Container = new ContainerSuperblock2(0L, superblockBuffer, 0);
			// A size outside 4096 to 65536 is taken as corrupt and 4096 is used. For example, a
			// parsed BlockSize of 16384 is kept, while 0 or 1048576 falls back to 4096.
			blockSize = Container.BlockSize >= 4096u && Container.BlockSize <= 65536u ? (int)Container.BlockSize : 4096;
			superblockBuffer = new byte[blockSize];
			base.SetClusterSize(blockSize);

			VolumeSuperblock superblock;
			if (superblockAddress >= 0L)
			{
				// Run even with an explicit address so that Container moves to the newest
				// checkpoint copy and addresses found in checkpoint maps are recorded.
				ReadCheckpointSuperblocks();
				superblock = (VolumeSuperblock)this.ReadBlockObject(superblockAddress);
			}
			else
			{
				superblock = this.FindVolumeSuperblock(scanAll);
			}

			if (superblock == null)
			{
				try
				{
					// Last attempt: reads the block just before the container's ObjectMapOid,
					// clamped at 0, and keeps it only if it parses as a volume superblock.
					superblock = (VolumeSuperblock)this.ReadBlockObject(Math.Max(0L, Container.ObjectMapOid - 1L));
				}
				catch
				{
				}
			}
			if (superblock == null)
			{
				VolumeLabel = Messages.NoVolumeFound();
				return;
			}

			Volume = superblock;
			// The container UUID is taken from the 16 bytes at offset 72 of block 0, with the
			// parsed Uuid as fallback.
			containerUuid = this.ReadUuid(0L, 72, Container.Uuid);
			volumeUuid = Volume.Uuid.ToByteArray();
			unlockPassword = password;
			// Encryption state must be set before TryUnlock, which branches on IsEncrypted and
			// NeedsPassword.
			InitEncryptionState();
			if (IsEncrypted())
			{
				TryUnlock();
			}

			VolumeLabel = Volume.VolumeName;
			if (NeedsPassword())
			{
				VolumeLabel += Messages.PasswordRequiredSuffix();
			}
			else if (Volume.Description)
			{
				VolumeLabel += Messages.SealedVolumeSuffix();
			}
		}

		/// <summary>
		/// Inode id of the directory listed at the top; 2 by default, switched to 1 by
		/// LoadRootItems when 2 has no entries.
		/// </summary>
		private ulong rootDirectoryId;
		private readonly Dictionary<ulong, InodeRecord> inodes;
		/// <summary>
		/// Directory inode id mapped to child inode id mapped to its record; a repeated child id
		/// replaces the earlier record.
		/// </summary>
		private readonly Dictionary<ulong, Dictionary<ulong, EntryRecord>> directoryEntries;
		/// <summary>
		/// Extent lists keyed by the id that owns them, either an inode's DataId or an attribute
		/// stream's Id.
		/// </summary>
		private readonly Dictionary<ulong, List<Offsets>> extents;
		private readonly Dictionary<ulong, string> symlinkTargets;
		/// <summary>
		/// Compression attribute per inode id, either inline data or a stream reference.
		/// </summary>
		private readonly Dictionary<ulong, BlockBuffer> compressionHeaders;
		private readonly Dictionary<ulong, BlockBuffer> resourceForks;
		/// <summary>
		/// Directories and inodes whose records have already been looked up, so that lazy loading
		/// never visits the same keys twice.
		/// </summary>
		private readonly HashSet<ulong> loadedDirectories;
		private readonly HashSet<ulong> loadedInodes;
		private long rootTreeBlock;
		/// <summary>
		/// Decrypted file-system tree nodes: index nodes go to nodeCache and leaves to leafCache.
		/// blockCache holds raw, undecrypted object-map blocks.
		/// </summary>
		private readonly LruCache nodeCache;
		private readonly LruCache leafCache;
		private readonly LruCache blockCache;
		/// <summary>
		/// Object id mapped to physical block; failed lookups are stored as -1 as well.
		/// </summary>
		private readonly Dictionary<ulong, long> oidMap;
		private List<FolderItem> rootItems;
		/// <summary>
		/// Every volume superblock address seen, with no duplicates because knownSuperblocks
		/// filters them; FindVolumeSuperblock sorts it.
		/// </summary>
		public List<long> SuperblockAddresses;
		private readonly HashSet<long> knownSuperblocks;
		/// <summary>
		/// Volume superblocks reached through the newest checkpoints, or through the raw scan when
		/// the checkpoints gave none.
		/// </summary>
		private readonly List<long> liveSuperblocks;
		private long omapTreeBlock;
		/// <summary>
		/// Block of the leaf being visited, or -1 outside VisitLeaf; RecordOffset uses it to turn
		/// record offsets into absolute byte offsets.
		/// </summary>
		private long currentNodeBlock;

		/// <summary>
		/// Reads exactly blockSize bytes from the given block. The lock keeps the seek and read
		/// from interleaving with other threads sharing the reader.
		/// </summary>
		private void ReadBlock(long block, byte[] buffer)
		{
			lock (base.GetReader())
			{
				base.GetReader().Seek(this.ToByteOffset(block));
				base.GetReader().Read(buffer, 0, blockSize);
			}
		}

		/// <summary>
		/// Drops all tree data and caches so the next scan rereads every node, which Unlock needs
		/// because nodes read under the old key were decrypted differently. Superblock lists and
		/// encryption state are kept.
		/// </summary>
		private void ResetState()
		{
			rootItems = new List<FolderItem>();
			rootDirectoryId = 2UL;
			inodes.Clear();
			directoryEntries.Clear();
			extents.Clear();
			symlinkTargets.Clear();
			compressionHeaders.Clear();
			resourceForks.Clear();
			loadedDirectories.Clear();
			loadedInodes.Clear();
			treeLoaded = false;
			rootTreeBlock = -1L;
			rootTreeChecked = false;
			nodeCache.Clear();
			leafCache.Clear();
			blockCache.Clear();
			oidMap.Clear();
			omapTreeBlock = -1L;
		}

		/// <summary>
		/// Builds the top-level items once. It does nothing while the volume is locked, when items
		/// already exist, or when Volume.Description is set.
		/// </summary>
		private void LoadRootItems()
		{
			if ((IsEncrypted() && !IsUnlocked()) || rootItems.Count > 0 || (Volume?.Description ?? false))
			{
				return;
			}

			this.LoadDirectory(rootDirectoryId);
			if (!directoryEntries.TryGetValue(rootDirectoryId, out var entries) || entries.Count == 0)
			{
				// Some volumes have no entries under inode 2, so inode 1 is tried and used only if
				// it actually has children.
				this.LoadDirectory(1UL);
				if (directoryEntries.TryGetValue(1UL, out var fallback) && fallback.Count > 0)
				{
					rootDirectoryId = 1UL;
				}
			}

			rootItems = this.CreateItems(rootDirectoryId, Messages.Empty());
		}

		/// <summary>
		/// Size in bytes is the container block count times the cluster size, which the constructor
		/// set to blockSize.
		/// </summary>
		public override long GetVolumeSize()
		{
			return Container.BlockCount * GetClusterSize();
		}

		public override void WriteProperties(PropertyWriter writer)
		{
			base.WriteProperties(writer);
			Container.WriteFields(writer);
			Volume?.WriteFields(writer);
			writer.Add(Messages.EncryptedLabel(), IsEncrypted() ? Messages.Yes() : Messages.No());
			writer.Add(Messages.UnlockedLabel(), IsUnlocked() ? Messages.Yes() : Messages.No());
			if (!string.IsNullOrEmpty(StatusMessage))
			{
				writer.Add(Messages.StatusLabel(), StatusMessage);
			}
		}

		/// <summary>
		/// Writes a file's contents to output, up to maxLength bytes when maxLength is nonzero.
		/// Compressed files go through their compression header and resource fork. Plain files are
		/// copied extent by extent, filling gaps and sparse extents with zeros and decrypting
		/// blocks when the volume is unlocked.
		/// </summary>
		public override void ExtractEntry(FolderItem item, Stream output, ulong maxLength)
		{
			var entry = item as FileEntry2;
			if (entry == null || IsDirectory(entry) || entry.Records == null)
			{
				return;
			}

			// A non-null Node means CreateItems parsed a compression header; when the header is
			// missing nothing is written and the stream is only flushed.
			if (entry.Node != null)
			{
				if (compressionHeaders.TryGetValue(entry.Id, out var header))
				{
					CompressedStreamHeader.ReadChunkCallback readChunk = null;
					var resourceLength = 0L;
					if (resourceForks.TryGetValue(entry.Id, out var resourceFork))
					{
						// An inline fork's length is its data length; a stream fork's length is
						// held in Offset.
						resourceLength = resourceFork.Data?.Length ?? resourceFork.Offset;
						readChunk = (offset, buffer, count) => ReadAttributeRange(resourceFork, offset, buffer, count);
					}
					entry.Node.WriteDecompressed(this.ReadAttributeData(header, int.MaxValue), readChunk, resourceLength, output, maxLength);
				}
				output.Flush();
				return;
			}
			var length = entry.Size;
			if (maxLength > 0UL && length > (long)maxLength)
			{
				length = (long)maxLength;
			}

			// Chunks are up to 64 KiB of whole blocks. With 4096-byte blocks, min(65536, 65536) /
			// 4096 gives 16 blocks; with 65536-byte blocks it gives 1.
			var blocksPerChunk = Math.Max(1, Math.Min(65536, blockSize * 16) / blockSize);
			var chunk = new byte[blockSize * blocksPerChunk];
			// Decryption needs a full 32-byte key so that it can be split into the 16-byte data
			// key and the 16-byte tweak key.
			var decrypt = IsEncrypted() && IsUnlocked() && volumeKey != null && volumeKey.Length == 32;
			byte[] dataKey = null;
			byte[] tweakKey = null;
			if (decrypt && volumeKey != null)
			{
				dataKey = new byte[16];
				tweakKey = new byte[16];
				Array.Copy(volumeKey, 0, dataKey, 0, 16);
				Array.Copy(volumeKey, 16, tweakKey, 0, 16);
			}
			var written = 0L;
			lock (base.GetReader())
			{
				// As AddExtent fills them, each extent's Start is its logical byte offset, Length
				// its physical start block (0 for a hole) and End its byte length.
				foreach (var extent in entry.Records)
				{
					if (written >= length)
					{
						break;
					}

					// Bytes before this extent's logical start are missing from the list and are
					// written as zeros.
					if (extent.Start > written)
					{
						var gapEnd = Math.Min(extent.Start, length);
						WriteZeros(output, gapEnd - written, chunk);
						written = gapEnd;
					}
					// Bytes of this extent already written. For example, an extent at Start 8192
					// with written 12288 and 4096-byte blocks gives a skip of 4096, so reading
					// resumes one block into it.
					var skip = written - extent.Start;
					var remaining = Math.Min(extent.End - skip, length - written);
					if (remaining <= 0L || skip % blockSize != 0L)
					{
						continue;
					}
					if (extent.Length == 0L)
					{
						WriteZeros(output, remaining, chunk);
						written += remaining;
					}
					else
					{
						// Physical block where reading resumes: the extent's first block plus the
						// whole blocks already written.
						var block = extent.Length + skip / blockSize;
						base.GetReader().Seek(this.ToByteOffset(block));
						while (remaining > 0L)
						{
							// Whole blocks are read even when fewer bytes remain, so the final
							// partial block is read in full and only count bytes are written.
							var blocks = Math.Min((long)blocksPerChunk, (remaining + blockSize - 1L) / blockSize);
							var readBytes = (int)(blocks * blockSize);
							var count = (int)Math.Min(remaining, readBytes);
							// When the bounded output can absorb the bytes without storing them,
							// both the output and the reader skip ahead and nothing is read or
							// decrypted.
							if (output is BoundedStream bounded && bounded.Remaining() >= count)
							{
								bounded.Skip(count);
								base.GetReader().Skip(readBytes);
							}
							else
							{
								base.GetReader().Read(chunk, 0, readBytes);
								if (decrypt)
								{
									// Decrypted with the physical block number, because the sector
									// tweaks come from the on-disk position.
									this.DecryptBlocks(chunk, block, blocks, dataKey, tweakKey);
								}
								output.Write(chunk, 0, count);
							}
							// Advancing block keeps the tweak correct for the next chunk; the
							// reader's position advances through Read or Skip.
							block += blocks;
							remaining -= count;
							written += count;
						}
					}
				}
			}

			if (written < length && (entry.ParentId & 512UL) != 0UL)
			{
				WriteZeros(output, length - written, chunk);
			}
			output.Flush();
		}

		/// <summary>
		/// Returns an attribute's bytes: inline data as it is, otherwise up to the smallest of the
		/// stream length, maxLength and 16 MiB, read through ReadAttributeRange. The array is
		/// trimmed when fewer bytes are read.
		/// </summary>
		private byte[] ReadAttributeData(BlockBuffer attribute, int maxLength)
		{
			if (attribute.Data != null)
			{
				return attribute.Data;
			}
			var data = new byte[(int)Math.Min(attribute.Offset, (long)Math.Min(maxLength, 16777216))];
			var read = this.ReadAttributeRange(attribute, 0L, data, data.Length);
			return (read != data.Length) ? data[..read] : data;
		}

		/// <summary>
		/// Returns the extents of an attribute stream, fetching them from the tree first when the
		/// full tree has not been loaded. Returns null if there are none.
		/// </summary>
		private List<Offsets> GetAttributeExtents(BlockBuffer attribute)
		{
			if (!extents.ContainsKey(attribute.Id) && !treeLoaded)
			{
				this.VisitRecords(MakeRanges(new ReadOnlyListWrapper<ulong>(attribute.Id), EntryType.Extent, EntryType.Extent), this.HandleRecord);
			}
			return extents.GetValueOrDefault(attribute.Id);
		}

		/// <summary>
		/// Copies count bytes starting at position in the attribute into buffer. Count is clipped
		/// to the stream length and the buffer is zeroed first, so holes and a missing extent list
		/// read as zeros. With 4096-byte blocks, an extent at Start 0 with End 10000 and a request
		/// for 3000 bytes at position 5000 reads block 1 alone and copies from offset 904 in that
		/// block.
		/// </summary>
		private int ReadAttributeRange(BlockBuffer attribute, long position, byte[] buffer, int count)
		{
			if (attribute.Data != null)
			{
				// Inline data: the copy is clipped to what lies past position and becomes 0 when
				// position is beyond the end.
				var copied = (int)Math.Max(0L, Math.Min(count, attribute.Data.Length - position));
				Array.Copy(attribute.Data, position, buffer, 0L, copied);
				return copied;
			}
			count = (int)Math.Max(0L, Math.Min(count, attribute.Offset - position));
			Array.Clear(buffer, 0, count);
			var list = this.GetAttributeExtents(attribute);
			if (list == null)
			{
				return count;
			}

			var decrypt = IsEncrypted() && IsUnlocked() && volumeKey != null && volumeKey.Length == 32;
			var dataKey = decrypt ? volumeKey[..16] : null;
			var tweakKey = decrypt ? volumeKey[16..32] : null;
			lock (base.GetReader())
			{
				foreach (var extent in list)
				{
					var start = Math.Max(position, extent.Start);
					// Intersection of the requested window with this extent's logical range, whose
					// length is End.
					var end = Math.Min(position + count, extent.Start + extent.End);
					if (start >= end || extent.Length == 0L)
					{
						continue;
					}
					var firstBlock = (start - extent.Start) / blockSize;
					// Number of blocks covering bytes start through end - 1 of the extent, counted
					// from firstBlock.
					var blockCount = (int)((end - 1L - extent.Start) / blockSize - firstBlock + 1L);
					var blocks = new byte[blockCount * blockSize];
					base.GetReader().Seek(this.ToByteOffset(extent.Length + firstBlock));
					base.GetReader().Read(blocks, 0, blocks.Length);
					if (decrypt)
					{
						this.DecryptBlocks(blocks, extent.Length + firstBlock, blockCount, dataKey, tweakKey);
					}
					Array.Copy(blocks, start - extent.Start - firstBlock * blockSize, buffer, start - position, end - start);
				}
			}

			return count;
		}

		/// <summary>
		/// Writes length zero bytes in buffer-sized pieces. The buffer is cleared first because
		/// callers pass the same chunk that holds file data.
		/// </summary>
		private static void WriteZeros(Stream output, long length, byte[] buffer)
		{
			Array.Clear(buffer);
			while (length > 0L)
			{
				var count = (int)Math.Min(length, buffer.Length);
				if (output is BoundedStream bounded && bounded.Remaining() >= count)
				{
					bounded.Skip(count);
				}
				else
				{
					output.Write(buffer, 0, count);
				}
				length -= count;
			}
		}

		/// <summary>
		/// Returns the first extent's nonzero physical block (held in Length), skipping holes, or
		/// -1 when every extent is a hole.
		/// </summary>
		private static long FirstPhysicalBlock(List<Offsets> list)
		{
			foreach (var extent in list)
			{
				if (extent.Length > 0L)
				{
					return extent.Length;
				}
			}
			return -1L;
		}

		public override string GetPath(FolderItem item)
		{
			return item.DefaultTitle;
		}

		/// <summary>
		/// Byte offset on disk to show for an item: the first data block or, for compressed files
		/// kept in a stream resource fork, the fork's first block. Failing that it is the record
		/// offset stored in Offset, or 0 when that is negative.
		/// </summary>
		public override long GetEntryOffset(FolderItem item)
		{
			if (item is not FileEntry2 entry)
			{
				return 0L;
			}
			var block = entry.Records != null ? FirstPhysicalBlock(entry.Records) : -1L;
			if ((entry.Node?.UsesResourceFork ?? false) && resourceForks.TryGetValue(entry.Id, out var resourceFork) && resourceFork.Data == null)
			{
				var list = this.GetAttributeExtents(resourceFork);
				if (list != null)
				{
					block = FirstPhysicalBlock(list);
				}
			}
			if (block > 0L)
			{
				return this.ToByteOffset(block);
			}
			if (entry.Offset < 0L)
			{
				return 0L;
			}
			return entry.Offset;
		}

		public override bool IsDirectory(FolderItem item)
		{
			return item is FileEntry2 entry && entry.Kind4 == ItemType.Directory;
		}

		public override bool IsSymbolicLink(FolderItem item)
		{
			return item is FileEntry2 entry && entry.Kind4 == ItemType.SymLink;
		}

		/// <summary>
		/// Uses the target from the symlink attribute when one was recorded; otherwise reads up to
		/// 4096 bytes of the link's file contents as text.
		/// </summary>
		public override string GetLinkTarget(FolderItem item)
		{
			if (item is FileEntry2 entry && IsSymbolicLink(item))
			{
				return symlinkTargets.TryGetValue(entry.Id, out var target) ? target : base.ReadText(entry, 4096u);
			}
			return Messages.Empty();
		}

		/// <summary>
		/// Lazily fills a directory's children the first time it is expanded; does nothing while
		/// the volume is locked. Existing children are kept.
		/// </summary>
		public override void LoadChildren(FolderItem item)
		{
			if (!IsUnlocked())
			{
				return;
			}
			var entry = item as FileEntry2;
			if (entry == null || !IsDirectory(entry))
			{
				return;
			}
			if (!loadedDirectories.Contains(entry.Id))
			{
				LoadDirectory(entry.Id);
			}
			if (entry.Children == null || entry.Children.Count == 0)
			{
				entry.Children = this.CreateItems(entry.Id, entry.DefaultTitle + entry.Caption + EndianConverter.PathSeparator);
			}
		}

		/// <summary>
		/// Full scan: reads the whole file-system tree, builds the top-level items, adds every
		/// non-directory entry through LoadFolders and then passes the results to the completed
		/// handlers. Locked and skipped volumes report Finished straight away. Exceptions are
		/// logged and the final Finished report still runs.
		/// </summary>
		public override void ScanVolume()
		{
			progress.Invoke(Messages.Empty(), 0d, ProgressStage.Started);
			try
			{
				if (!IsUnlocked())
				{
					progress.Invoke(string.IsNullOrEmpty(StatusMessage) ? Messages.VolumeLocked() : StatusMessage, 100d, ProgressStage.Finished);
					return;
				}
				if (Volume?.Description ?? false)
				{
					EndianConverter.Log(Messages.UnsupportedVolumePrefix() + Volume.VolumeName + Messages.LogSuffix());
					progress.Invoke(Messages.VolumeNotSupported(), 100d, ProgressStage.Finished);
					return;
				}
				// Earlier results are cleared so that a second scan after Unlock does not add the
				// same entries twice.
				base.ResetEntries();
				if (LoadTree())
				{
					LoadRootItems();
					this.LoadFolders(rootItems, Messages.Empty(), 0);
					itemsReady.Invoke(base.GetResults());
				}
			}
			catch (Exception ex)
			{
				EndianConverter.Log(Messages.TreeLoadFailed() + ex.Message);
				EndianConverter.Log(ex.StackTrace);
			}
			progress.Invoke(Messages.Empty(), 100d, ProgressStage.Finished);
		}

		/// <summary>
		/// Turns nanoseconds since the Unix epoch into a UTC DateTime, truncating to whole
		/// milliseconds; 1,500,000,000 ns gives 1500 ms past the epoch. A value too large for
		/// DateTime leaves the epoch itself.
		/// </summary>
		public static DateTime ToDateTime(ulong nanoseconds)
		{
			var result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			try
			{
				result = result.AddMilliseconds(nanoseconds / 1000000UL);
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Reads one block and returns it parsed according to its header's object type. Container
		/// superblocks, volume superblocks and checkpoint maps that fail to parse give null; other
		/// types come back as a plain ObjectHeader.
		/// </summary>
		public ObjectHeader ReadBlockObject(long block)
		{
			var data = new byte[blockSize];
			this.ReadBlock(block, data);
			var result = new ObjectHeader(block, data, 0);
			if (result.ObjectType == BlockType.ContainerSuperblock)
			{
				result = new ContainerSuperblock2(block, data, 0);
				if (!((ContainerSuperblock2)result).IsParsed)
				{
					return null;
				}
			}
			else if (result.ObjectType == BlockType.FS)
			{
				result = new VolumeSuperblock(block, data, 0);
				if (!((VolumeSuperblock)result).IsParsed)
				{
					return null;
				}
			}
			else if (result.ObjectType == BlockType.BTree)
			{
				result = new BTreeNode2(block, data, 0);
			}
			else if (result.ObjectType == BlockType.CheckpointMap)
			{
				result = new CheckpointMap2(block, data, 0);
				if (!((CheckpointMap2)result).EntriesLoaded)
				{
					return null;
				}
			}
			else if (result.ObjectType == BlockType.OMap)
			{
				result = new SpaceManagerHeader(block, data, 0);
			}
			return result;
		}

		/// <summary>
		/// Absolute byte offset of a block, measured from the partition start.
		/// </summary>
		public long ToByteOffset(long block)
		{
			return base.GetStartOffset() + block * blockSize;
		}

		/// <summary>
		/// Prefers the volume reached through the newest checkpoints. The raw block scan runs when
		/// that finds nothing or when scanAll asks for every address, and it marks live superblocks
		/// only when the checkpoints found none.
		/// </summary>
		private VolumeSuperblock FindVolumeSuperblock(bool scanAll)
		{
			var superblock = this.FindVolumeFromCheckpoints(ReadCheckpointSuperblocks());
			if (superblock == null || scanAll)
			{
				var scanned = ScanForVolumeSuperblocks(superblock == null);
				if (superblock == null)
				{
					superblock = scanned;
				}
			}
			SuperblockAddresses.Sort();
			return superblock;
		}

		/// <summary>
		/// Returns the current container superblock followed by every valid copy in the checkpoint
		/// descriptor area, and records volume superblock addresses listed in checkpoint maps.
		/// Container is replaced by the copy with the highest transaction id whose block size
		/// matches.
		/// </summary>
		private List<ContainerSuperblock2> ReadCheckpointSuperblocks()
		{
			var list = new List<ContainerSuperblock2>();
			if (Container == null || !Container.IsParsed)
			{
				return list;
			}

			list.Add(Container);
			// When bit 0x80000000 of CheckpointDescBlocks is set, the descriptor area is not
			// walked and only the current superblock is returned.
			if ((Container.CheckpointDescBlocks & 2147483648u) == 0u)
			{
				var start = Container.CheckpointDescBase;
				var end = (long)start + Container.CheckpointDescBlocks;
				var buffer = new byte[blockSize];
				// The walk stops at the first block outside the container or device; blocks that
				// fail their checksum are skipped.
				for (var block = (long)start; block > 0L && block < end && IsValidBlock(block); block++)
				{
					try
					{
						this.ReadBlock(block, buffer);
						if (!ObjectHeader.VerifyChecksum(buffer, 0, blockSize))
						{
							continue;
						}
						var header = new ObjectHeader(block, buffer, 0);
						if (header.ObjectType == BlockType.ContainerSuperblock)
						{
							var superblock = new ContainerSuperblock2(block, buffer, 0);
							if (superblock.IsParsed)
							{
								list.Add(superblock);
							}
						}
						else if (header.ObjectType == BlockType.CheckpointMap)
						{
							var map = new CheckpointMap2(block, buffer, 0);
							if (map.EntriesLoaded && map.Entries != null)
							{
								foreach (var mapEntry in map.Entries)
								{
									if (mapEntry.Type == BlockType.FS)
									{
										TryReadVolumeSuperblock((long)mapEntry.FileSystemObjectId);
									}
								}
							}
						}
					}
					catch
					{
					}
				}
			}
			// Container is compared as it changes, so after the loop it holds the highest
			// transaction id among the candidates.
			foreach (var candidate in list)
			{
				if (candidate.TransactionId > Container.TransactionId && (long)(ulong)candidate.BlockSize == blockSize)
				{
					Container = candidate;
				}
			}
			return list;
		}

		/// <summary>
		/// Sorts the checkpoints newest first and finds each of the current container's volumes
		/// through the newest checkpoint whose object map resolves it; those addresses go into
		/// liveSuperblocks and the first volume found is returned. A second pass looks up every
		/// volume oid in every checkpoint only to record more addresses for snapshots.
		/// </summary>
		private VolumeSuperblock FindVolumeFromCheckpoints(List<ContainerSuperblock2> superblocks)
		{
			superblocks.Sort((first, second) => second.TransactionId.CompareTo(first.TransactionId));
			var omapBlocks = new List<long>();
			var seenOmaps = new HashSet<long>();
			foreach (var superblock in superblocks)
			{
				// A checkpoint with no volume list, or one sharing an object map already read,
				// gets -1, so omapBlocks stays index-aligned with superblocks and lookups are not
				// repeated.
				var skip = superblock.FileSystemOids == null || !seenOmaps.Add(superblock.ObjectMapOid);
				omapBlocks.Add(skip ? -1L : ReadObjectMapTree(superblock.ObjectMapOid));
			}
			VolumeSuperblock found = null;
			var oids = Container?.FileSystemOids ?? Array.Empty<long>();
			foreach (var oid in oids)
			{
				if (oid <= 0L)
				{
					continue;
				}
				for (var i = 0; i < superblocks.Count; i++)
				{
					if (omapBlocks[i] <= 0L)
					{
						continue;
					}
					VolumeSuperblock candidate = null;
					try
					{
						candidate = TryReadVolumeSuperblock(LookupObjectMap(omapBlocks[i], (ulong)oid, superblocks[i].TransactionId));
					}
					catch
					{
					}
					if (candidate != null)
					{
						liveSuperblocks.Add(candidate.Address);
						if (found == null)
						{
							found = candidate;
						}
						// Older checkpoints are not tried for this oid once a newer one resolves
						// it.
						break;
					}
				}
			}
			for (var i = 0; i < superblocks.Count; i++)
			{
				if (omapBlocks[i] <= 0L)
				{
					continue;
				}
				foreach (var oid in superblocks[i].FileSystemOids)
				{
					if (oid <= 0L)
					{
						continue;
					}
					try
					{
						TryReadVolumeSuperblock(LookupObjectMap(omapBlocks[i], (ulong)oid, superblocks[i].TransactionId));
					}
					catch
					{
					}
				}
			}
			return found;
		}

		/// <summary>
		/// Reads the first 65,536 blocks of the container in 1 MiB runs (256 blocks at 4096 bytes)
		/// and keeps, for each volume UUID, the superblock with the highest transaction id. Every
		/// match is recorded in SuperblockAddresses. Returns the volume with the lowest FsIndex, or
		/// null.
		/// </summary>
		private VolumeSuperblock ScanForVolumeSuperblocks(bool markLive)
		{
			var count = Math.Min(Math.Min(Container.BlockCount, GetDeviceBlockCount()), 65536L);
			if (count <= 0L)
			{
				return null;
			}
			var blocksPerRead = Math.Max(1, 1048576 / blockSize);
			var buffer = new byte[blocksPerRead * blockSize];
			var newest = new Dictionary<Guid, VolumeSuperblock>();
			for (var block = 0L; block < count; block += blocksPerRead)
			{
				var blocksRead = (int)Math.Min(blocksPerRead, count - block);
				try
				{
					lock (base.GetReader())
					{
						base.GetReader().Seek(this.ToByteOffset(block));
						base.GetReader().Read(buffer, 0, blocksRead * blockSize);
					}
				}
				catch
				{
					// A failed read skips the whole run instead of stopping the scan.
					continue;
				}
				for (var j = 0; j < blocksRead; j++)
				{
					var position = j * blockSize;
					// Cheap filter first: the 16-bit object type at offset 24 must be 13 before
					// the checksum and the full parse are tried.
					if (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, position + 24)) != 13 || !ObjectHeader.VerifyChecksum(buffer, position, blockSize))
					{
						continue;
					}
					var superblock = new VolumeSuperblock(block + j, buffer, position);
					if (!superblock.IsParsed)
					{
						continue;
					}
					AddSuperblockAddress(superblock.Address);
					newest.TryGetValue(superblock.Uuid, out var previous);
					newest[superblock.Uuid] = Newer(previous, superblock);
				}
			}
			var list = new List<VolumeSuperblock>(newest.Values);
			list.Sort((first, second) => first.FsIndex.CompareTo(second.FsIndex));
			if (markLive)
			{
				foreach (var superblock in list)
				{
					liveSuperblocks.Add(superblock.Address);
				}
			}
			return list.Count <= 0 ? null : list[0];
		}

		/// <summary>
		/// Reads a block as a volume superblock, returning null for an invalid block, a bad
		/// checksum, a failed parse, a wrong type or any exception. Successful reads are recorded
		/// in SuperblockAddresses.
		/// </summary>
		private VolumeSuperblock TryReadVolumeSuperblock(long block)
		{
			if (block <= 0L || !IsValidBlock(block))
			{
				return null;
			}
			try
			{
				var data = new byte[blockSize];
				this.ReadBlock(block, data);
				if (!ObjectHeader.VerifyChecksum(data, 0, blockSize))
				{
					return null;
				}
				var superblock = new VolumeSuperblock(block, data, 0);
				if (!superblock.IsParsed || superblock.ObjectType != BlockType.FS)
				{
					return null;
				}
				AddSuperblockAddress(block);
				return superblock;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Reads the object-map object at block and returns its tree root, which this code takes
		/// from the DeviceBlockCount field. Returns -1 for an invalid block, a bad checksum, a
		/// wrong type or an out-of-range root.
		/// </summary>
		private long ReadObjectMapTree(long block)
		{
			if (!IsValidBlock(block))
			{
				return -1L;
			}
			try
			{
				var data = new byte[blockSize];
				this.ReadBlock(block, data);
				if (!ObjectHeader.VerifyChecksum(data, 0, blockSize))
				{
					return -1L;
				}
				var header = new SpaceManagerHeader(block, data, 0);
				if (header.ObjectType != BlockType.OMap)
				{
					return -1L;
				}
				var treeBlock = (long)header.DeviceBlockCount;
				return IsValidBlock(treeBlock) ? treeBlock : -1L;
			}
			catch
			{
			}
			return -1L;
		}

		private void AddSuperblockAddress(long address)
		{
			if (knownSuperblocks.Add(address))
			{
				SuperblockAddresses.Add(address);
			}
		}

		/// <summary>
		/// Returns the superblock with the higher transaction id; a tie keeps first, and a null
		/// side yields the other.
		/// </summary>
		private static VolumeSuperblock Newer(VolumeSuperblock first, VolumeSuperblock second)
		{
			if (first == null)
			{
				return second;
			}
			if (second == null)
			{
				return first;
			}
			if (second.TransactionId <= first.TransactionId)
			{
				return first;
			}
			return second;
		}

		private long GetDeviceBlockCount()
		{
			return (base.GetReader().GetLength() - base.GetStartOffset()) / blockSize;
		}

		/// <summary>
		/// A block is valid only if it lies inside both the container's block count and the
		/// device's length.
		/// </summary>
		private bool IsValidBlock(long block)
		{
			return block >= 0L && block < Container.BlockCount && block < GetDeviceBlockCount();
		}

		/// <summary>
		/// Calls visitor with each key's oid and transaction id and the offset of its value, in
		/// table order, stopping when visitor returns false or an offset falls outside the block.
		/// Keys lie after the table of contents, and values are counted back from the block end, or
		/// from 40 bytes before it when the footer flag is set. Returns null if the block is not an
		/// object-map B-tree node.
		/// </summary>
		private BTreeNode2 VisitObjectMapNode(long block, byte[] data, Func<ulong, ulong, int, bool> visitor)
		{
			var node = new BTreeNode2(block, data, 0);
			if ((node.ObjectType != BlockType.BTree && node.ObjectType != BlockType.BTreeNode) || node.ObjectSubtype != BlockType.OMap)
			{
				return null;
			}
			var hasFooter = (node.Flags3 & 1) != 0;
			var tableStart = 56 + node.KeyArea.Offset;
			var keyStart = 56 + node.KeyArea.Offset + node.KeyArea.Length;
			var valueEnd = hasFooter ? blockSize - 40 : blockSize;
			// Leaf values are 16 bytes and index values are 8-byte child block numbers.
			var valueSize = node.Level == 0 ? 16 : 8;
			for (var i = 0; i < (int)node.EntryCount; i++)
			{
				var tableEntry = tableStart + i * 4;
				if (tableEntry + 4 > data.Length)
				{
					break;
				}
				var keyOffset = keyStart + EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, tableEntry));
				var valueOffset = valueEnd - EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, tableEntry + 2));
				if (keyOffset < 0 || keyOffset + 16 > data.Length || valueOffset < 0 || valueOffset + valueSize > data.Length)
				{
					break;
				}
				var oid = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, keyOffset));
				var xid = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, keyOffset + 8));
				if (!visitor(oid, xid, valueOffset))
				{
					break;
				}
			}
			return node;
		}

		/// <summary>
		/// Physical block from an object-map leaf value, or -1 when bit 0 of its first 32-bit word
		/// is set.
		/// </summary>
		private static long ReadObjectMapValue(byte[] data, int offset)
		{
			if ((EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset)) & 1u) == 0)
			{
				return (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 8));
			}
			return -1L;
		}

		/// <summary>
		/// Descends the object-map tree at most 16 levels, keeping in each node the last entry
		/// whose (oid, xid) is not above the target; this relies on entries being sorted. For keys
		/// (5,1), (5,7), (9,2) and a target of oid 5, xid 6, the visit accepts (5,1) and stops at
		/// (5,7), so the result is (5,1). A leaf must match the oid exactly, otherwise -1.
		/// </summary>
		private long LookupObjectMap(long treeBlock, ulong oid, ulong xid)
		{
			var block = treeBlock;
			for (var depth = 0; depth < 16; depth++)
			{
				if (!IsValidBlock(block))
				{
					return -1L;
				}
				var data = ReadCachedBlock(block);
				var foundOid = 0UL;
				var foundOffset = -1;
				var node = VisitObjectMapNode(block, data, (keyOid, keyXid, valueOffset) =>
				{
					if (keyOid > oid || (keyOid == oid && keyXid > xid))
					{
						return false;
					}
					foundOid = keyOid;
					foundOffset = valueOffset;
					return true;
				});
				if (node == null || foundOffset < 0)
				{
					return -1L;
				}
				if (node.Level == 0)
				{
					if (foundOid != oid)
					{
						return -1L;
					}
					return ReadObjectMapValue(data, foundOffset);
				}
				block = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, foundOffset));
			}
			return -1L;
		}

		/// <summary>
		/// Finds and caches the object-map tree root for this volume, reading the object at
		/// Volume.RootTreeOid and taking its DeviceBlockCount field. Returns -1 when either block
		/// is out of range or the read throws.
		/// </summary>
		private long GetObjectMapTreeBlock()
		{
			if (omapTreeBlock < 0L && Volume != null)
			{
				var block = (long)Volume.RootTreeOid;
				if (!IsValidBlock(block))
				{
					return -1L;
				}
				try
				{
					var data = new byte[blockSize];
					ReadBlock(block, data);
					var header = new SpaceManagerHeader(block, data, 0);
					omapTreeBlock = (long)header.DeviceBlockCount;
				}
				catch
				{
					return -1L;
				}
			}
			if (!IsValidBlock(omapTreeBlock))
			{
				return -1L;
			}
			return omapTreeBlock;
		}

		/// <summary>
		/// Resolves an object id to a block for this volume's transaction id, with results cached
		/// in oidMap. Misses are cached as -1; exceptions are not.
		/// </summary>
		public long ResolveOid(ulong oid)
		{
			if (Volume == null)
			{
				return -1L;
			}
			if (oidMap.TryGetValue(oid, out var result))
			{
				return result;
			}
			var treeBlock = GetObjectMapTreeBlock();
			if (treeBlock < 0L)
			{
				return -1L;
			}
			try
			{
				result = LookupObjectMap(treeBlock, oid, Volume.TransactionId);
			}
			catch
			{
				return -1L;
			}
			oidMap[oid] = result;
			return result;
		}

		/// <summary>
		/// Fills oidMap from the whole object map in a single pass, so that resolving the nodes of
		/// a full tree load needs no further lookups.
		/// </summary>
		private void LoadObjectMap()
		{
			var treeBlock = GetObjectMapTreeBlock();
			if (treeBlock >= 0L && Volume != null)
			{
				LoadObjectMapNode(treeBlock, 0, Volume.TransactionId);
			}
		}

		/// <summary>
		/// Recursive walk of the object map, at most 16 levels deep. Leaf entries newer than maxXid
		/// are ignored; for an oid listed several times the last qualifying entry visited wins,
		/// which in sorted order is the highest transaction id not above maxXid.
		/// </summary>
		private void LoadObjectMapNode(long block, int depth, ulong maxXid)
		{
			if (depth >= 16 || !IsValidBlock(block))
			{
				return;
			}
			byte[] data;
			try
			{
				data = ReadCachedBlock(block);
			}
			catch
			{
				return;
			}
			var isLeaf = new BTreeNode2(block, data, 0).Level == 0;
			var children = new List<long>();
			VisitObjectMapNode(block, data, (oid, xid, valueOffset) =>
			{
				if (!isLeaf)
				{
					children.Add((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, valueOffset)));
				}
				else if (xid <= maxXid)
				{
					oidMap[oid] = ReadObjectMapValue(data, valueOffset);
				}
				return true;
			});
			foreach (var child in children)
			{
				LoadObjectMapNode(child, depth + 1, maxXid);
			}
		}

		/// <summary>
		/// Packs an id and record type into one sortable value, with the id's low 60 bits first and
		/// the type in the low 4 bits. For example, id 2 and type 3 give 0x23.
		/// </summary>
		private static ulong MakeKey(ulong id, EntryType type)
		{
			return ((id & 1152921504606846975UL) << 4) | (ulong)type;
		}

		/// <summary>
		/// Reads an on-disk key, whose top 4 bits are the type and low 60 bits the id, and reorders
		/// it into the MakeKey layout so that keys compare by id and then by type.
		/// </summary>
		private static ulong ReadKey(byte[] data, int offset)
		{
			var value = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset));
			return ((value & 1152921504606846975UL) << 4) | (value >> 60);
		}

		/// <summary>
		/// Builds one key range per distinct id, covering types first to last, sorted and without
		/// duplicates, as Overlaps needs.
		/// </summary>
		private static ByteRange[] MakeRanges(IEnumerable<ulong> ids, EntryType first, EntryType last)
		{
			var sorted = new SortedSet<ulong>(ids);
			var ranges = new ByteRange[sorted.Count];
			var index = 0;
			foreach (var id in sorted)
			{
				ranges[index++] = new ByteRange(MakeKey(id, first), MakeKey(id, last));
			}
			return ranges;
		}

		/// <summary>
		/// Binary search over sorted ranges: it finds the first range whose Length (its upper key)
		/// is not below low, then checks that its Start is not above high. Used for single leaf
		/// keys and for whole child key intervals.
		/// </summary>
		private static bool Overlaps(ByteRange[] ranges, ulong low, ulong high)
		{
			var lower = 0;
			var upper = ranges.Length;
			while (lower < upper)
			{
				var middle = lower + (upper - lower) / 2;
				if (ranges[middle].Length < low)
				{
					lower = middle + 1;
				}
				else
				{
					upper = middle;
				}
			}
			return lower < ranges.Length && ranges[lower].Start <= high;
		}

		/// <summary>
		/// Locates the file-system tree root once per state; later calls only report the cached
		/// result. The root must carry a footer and a level below 16, and bit 16 of the footer's
		/// flags decides whether child pointers are physical blocks.
		/// </summary>
		private bool FindRootTree()
		{
			if (rootTreeChecked)
			{
				return rootTreeBlock >= 0L;
			}
			rootTreeChecked = true;
			if (Volume == null)
			{
				return false;
			}
			var oid = Volume.ExtentrefTreeOid;
			// When bit 0x40000000 of RootTreeType is set the oid is used directly as a block;
			// otherwise it goes through the object map.
			var block = (Volume.RootTreeType & 1073741824u) != 0 ? (long)oid : this.ResolveOid(oid);
			var data = IsValidBlock(block) ? this.ReadTreeNode(block, oid) : null;
			var node = data != null ? new BTreeNode2(block, data, 0) : null;
			if (node == null || (node.Flags3 & 1) == 0 || node.Level >= 16)
			{
				EndianConverter.Log(Messages.RootTreeNotFound() + Volume.VolumeName + Messages.LogSuffix());
				return false;
			}
			var info = new Compression.ContainerSuperblock2(data, blockSize - 40);
			rootTreeIsPhysical = (info.Header.Flags & 16u) != 0;
			rootTreeBlock = block;
			rootTreeOid = oid;
			return true;
		}

		/// <summary>
		/// Returns a decrypted file-system tree node from cache or disk. Null comes back when the
		/// read fails or the node's type, subtype or object id does not match, and such results are
		/// not cached.
		/// </summary>
		private byte[] ReadTreeNode(long block, ulong oid)
		{
			if (nodeCache.TryGet(block, out var cached) || leafCache.TryGet(block, out cached))
			{
				return cached;
			}
			var data = new byte[blockSize];
			try
			{
				ReadDecryptedBlock(block, data);
			}
			catch (Exception ex)
			{
				EndianConverter.Log(Messages.BlockReadFailed() + block.ToString() + Messages.Separator() + ex.Message);
				return null;
			}
			var node = new BTreeNode2(block, data, 0);
			if ((node.ObjectType != BlockType.BTree && node.ObjectType != BlockType.BTreeNode) || node.ObjectSubtype != BlockType.FSTree || node.ObjectId != oid)
			{
				EndianConverter.Log(Messages.UnexpectedNodePrefix() + block.ToString() + Messages.ExpectedOidText() + oid.ToString() + Messages.UnexpectedNodeSuffix());
				return null;
			}
			(node.Level == 0 ? leafCache : nodeCache).Add(block, data);
			return data;
		}

		/// <summary>
		/// Visits the records of the file-system tree whose keys fall in ranges, descending only
		/// into children whose key interval overlaps them. Nothing happens for empty ranges or when
		/// no root tree is found.
		/// </summary>
		private void VisitRecords(ByteRange[] ranges, Action<byte[], int, int, int, int> visitor)
		{
			if (ranges.Length == 0 || !FindRootTree())
			{
				return;
			}
			this.VisitNode(rootTreeBlock, rootTreeOid, -1, 0UL, ulong.MaxValue, ranges, visitor);
		}

		/// <summary>
		/// Level -1 accepts any level at the root; below it each child must sit exactly one level
		/// lower than its parent, so a misplaced or looping pointer is ignored.
		/// </summary>
		private void VisitNode(long block, ulong oid, int level, ulong low, ulong high, ByteRange[] ranges, Action<byte[], int, int, int, int> visitor)
		{
			var data = this.ReadTreeNode(block, oid);
			if (data == null)
			{
				return;
			}
			var node = new BTreeNode2(block, data, 0);
			if (level >= 0 && node.Level != level)
			{
				return;
			}
			if (node.Level == 0)
			{
				this.VisitLeaf(block, data, node, (buffer, keyOffset, keyLength, valueOffset, valueLength) =>
				{
					var key = ReadKey(buffer, keyOffset);
					if (Overlaps(ranges, key, key))
					{
						visitor(buffer, keyOffset, keyLength, valueOffset, valueLength);
					}
				});
				return;
			}
			var keys = new List<ulong>();
			var children = new List<ulong>();
			this.ReadIndexEntries(data, node, keys, children);
			for (var i = 0; i < keys.Count; i++)
			{
				// Child i covers keys from its own first key (or the parent's low bound for i = 0)
				// up to the next child's first key (or the parent's high bound).
				var start = (i == 0) ? low : keys[i];
				var end = (i + 1 < keys.Count) ? keys[i + 1] : high;
				if (Overlaps(ranges, start, end))
				{
					var child = this.ChildBlock(children[i]);
					if (!IsValidBlock(child))
					{
						continue;
					}
					this.VisitNode(child, children[i], node.Level - 1, start, end, ranges, visitor);
				}
			}
		}

		/// <summary>
		/// Collects index-node keys in MakeKey layout together with their 8-byte child pointers;
		/// entries too short for either are skipped.
		/// </summary>
		private void ReadIndexEntries(byte[] data, BTreeNode2 node, List<ulong> keys, List<ulong> children)
		{
			this.VisitEntries(data, node, (node.Flags3 & 1) != 0, (buffer, keyOffset, keyLength, valueOffset, valueLength) =>
			{
				if (keyLength >= 8 && valueLength >= 8)
				{
					keys.Add(ReadKey(buffer, keyOffset));
					children.Add(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, valueOffset)));
				}
			});
		}

		/// <summary>
		/// Child pointer as a block number: used directly for a physical tree, otherwise resolved
		/// through the object map.
		/// </summary>
		private long ChildBlock(ulong oid)
		{
			if (!rootTreeIsPhysical)
			{
				return this.ResolveOid(oid);
			}
			return (long)oid;
		}

		/// <summary>
		/// Sets currentNodeBlock for the duration of the visit, so that handlers can record
		/// absolute byte offsets. It is reset in finally even when a handler throws.
		/// </summary>
		private void VisitLeaf(long block, byte[] data, BTreeNode2 node, Action<byte[], int, int, int, int> visitor)
		{
			currentNodeBlock = block;
			try
			{
				this.VisitEntries(data, node, (node.Flags3 & 1) != 0, (buffer, keyOffset, keyLength, valueOffset, valueLength) =>
				{
					if (keyLength >= 8)
					{
						visitor(buffer, keyOffset, keyLength, valueOffset, valueLength);
					}
				});
			}
			finally
			{
				currentNodeBlock = -1L;
			}
		}

		private byte[] ReadCachedBlock(long block)
		{
			return blockCache.GetOrAdd(block, ReadNewBlock);
		}

		/// <summary>
		/// Reads the directory records of one directory and then its children's inodes, attributes
		/// and extents. An empty dictionary is stored first so that CreateItems finds the directory
		/// even when it has no records.
		/// </summary>
		private void LoadDirectory(ulong id)
		{
			if (treeLoaded || loadedDirectories.Contains(id))
			{
				return;
			}
			if (!directoryEntries.TryGetValue(id, out var entries))
			{
				entries = new Dictionary<ulong, EntryRecord>();
				directoryEntries[id] = entries;
			}
			this.VisitRecords(MakeRanges(new ReadOnlyListWrapper<ulong>(id), EntryType.DRec, EntryType.DRec), this.HandleRecord);
			this.LoadInodes(entries.Keys);
			loadedDirectories.Add(id);
		}

		/// <summary>
		/// Looks up records only for ids not loaded before. One key range per id covers every type
		/// from INode to Extent, so inodes, attributes and extents stored under the same id come in
		/// a single walk. A second walk fetches extents stored under a different DataId, but not
		/// for directories or ids whose extents are already known.
		/// </summary>
		private void LoadInodes(IEnumerable<ulong> ids)
		{
			var pending = new List<ulong>();
			foreach (var id in ids)
			{
				if (loadedInodes.Add(id))
				{
					pending.Add(id);
				}
			}
			this.VisitRecords(MakeRanges(pending, EntryType.INode, EntryType.Extent), this.HandleRecord);
			var dataIds = new List<ulong>();
			foreach (var id in pending)
			{
				if (inodes.TryGetValue(id, out var inode) && inode.DataId != 0UL && inode.DataId != id && Compression.ApfsParser.GetItemType(inode.Permissions) != ItemType.Directory && !extents.ContainsKey(inode.DataId))
				{
					dataIds.Add(inode.DataId);
				}
			}
			this.VisitRecords(MakeRanges(dataIds, EntryType.Extent, EntryType.Extent), this.HandleRecord);
		}

		/// <summary>
		/// Reads every record of the file-system tree, through the root when it is found and by
		/// scanning every block otherwise. Extent lists are sorted only on success, and a cancelled
		/// or failed load leaves treeLoaded false so lazy loading keeps working.
		/// </summary>
		private bool LoadTree()
		{
			if (treeLoaded)
			{
				return true;
			}
			isBulkLoading = true;
			bool loaded;
			try
			{
				loaded = FindRootTree() ? LoadTreeFromRoot() : ScanAllLeaves();
			}
			finally
			{
				isBulkLoading = false;
			}
			if (loaded)
			{
				SortExtents();
			}
			treeLoaded = loaded;
			return loaded;
		}

		/// <summary>
		/// Collects every leaf first and then reads them sorted by block number, so disk access
		/// runs forward. A leaf reached twice in a row is visited only once, and a false return
		/// means the user cancelled.
		/// </summary>
		private bool LoadTreeFromRoot()
		{
			if (!rootTreeIsPhysical)
			{
				LoadObjectMap();
			}
			var leaves = new List<(long, ulong)>();
			if (!this.CollectLeaves(rootTreeBlock, rootTreeOid, -1, leaves))
			{
				return false;
			}
			leaves.Sort((first, second) => first.Item1.CompareTo(second.Item1));
			for (var i = 0; i < leaves.Count; i++)
			{
				if (base.IsReportingProgress() && progress?.Invoke(Messages.ReadingFileSystemTree(), i * 100d / leaves.Count, ProgressStage.Running) == false)
				{
					return false;
				}
				var block = leaves[i].Item1;
				var oid = leaves[i].Item2;
				var data = (i > 0 && leaves[i - 1].Item1 == block) ? null : this.ReadTreeNode(block, oid);
				if (data == null)
				{
					continue;
				}
				var node = new BTreeNode2(block, data, 0);
				if (node.Level == 0)
				{
					this.VisitLeaf(block, data, node, this.HandleRecord);
				}
			}
			return true;
		}

		/// <summary>
		/// Depth-first collection of leaf blocks with their oids. Unreadable or mismatched nodes
		/// are skipped; false is returned only when progress reports cancellation.
		/// </summary>
		private bool CollectLeaves(long block, ulong oid, int level, List<(long, ulong)> leaves)
		{
			if (level == 0)
			{
				leaves.Add((block, oid));
				return true;
			}
			var data = this.ReadTreeNode(block, oid);
			if (data == null)
			{
				return true;
			}
			var node = new BTreeNode2(block, data, 0);
			if (level >= 0 && node.Level != level)
			{
				return true;
			}
			if (node.Level == 0)
			{
				leaves.Add((block, oid));
				return true;
			}
			if (base.IsReportingProgress() && progress?.Invoke(Messages.ReadingFileSystemTree(), 0d, ProgressStage.Running) == false)
			{
				return false;
			}
			var keys = new List<ulong>();
			var children = new List<ulong>();
			this.ReadIndexEntries(data, node, keys, children);
			foreach (var child in children)
			{
				var childBlock = this.ChildBlock(child);
				if (IsValidBlock(childBlock) && !CollectLeaves(childBlock, child, node.Level - 1, leaves))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Sorts each extent list by logical start and keeps only the first extent for each start,
		/// with RemoveRange dropping the tail. Lists that are already strictly ascending are left
		/// as they are.
		/// </summary>
		private void SortExtents()
		{
			foreach (var list in extents.Values)
			{
				var sorted = true;
				for (var i = 1; i < list.Count && sorted; i++)
				{
					sorted = list[i - 1].Start < list[i].Start;
				}
				if (sorted)
				{
					continue;
				}
				list.Sort((first, second) => first.Start.CompareTo(second.Start));
				var count = 0;
				for (var j = 0; j < list.Count; j++)
				{
					if (count == 0 || list[count - 1].Start != list[j].Start)
					{
						list[count++] = list[j];
					}
				}
				list.RemoveRange(count, list.Count - count);
			}
		}

		/// <summary>
		/// Fallback when no root tree is found: every block is decrypted and tried as a file-system
		/// leaf with at least one entry, and per-block exceptions are ignored.
		/// </summary>
		private bool ScanAllLeaves()
		{
			var buffer = new byte[blockSize];
			var count = Math.Min(Container.BlockCount, GetDeviceBlockCount());
			for (var block = 0L; block < count; block++)
			{
				if (base.IsReportingProgress() && progress?.Invoke(Messages.ScanningBlock() + block.ToString(), block * 100d / count, ProgressStage.Running) == false)
				{
					return false;
				}
				try
				{
					ReadDecryptedBlock(block, buffer);
					var node = new BTreeNode2(block, buffer, 0);
					if ((node.ObjectType != BlockType.BTree && node.ObjectType != BlockType.BTreeNode) || node.ObjectSubtype != BlockType.FSTree || node.Level != 0 || node.EntryCount == 0)
					{
						continue;
					}
					this.VisitLeaf(block, buffer, node, this.HandleRecord);
				}
				catch
				{
				}
			}
			return true;
		}

		/// <summary>
		/// Sends each leaf record to its handler by key type; other types and keys shorter than 8
		/// bytes are ignored.
		/// </summary>
		private void HandleRecord(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength)
		{
			if (keyLength < 8)
			{
				return;
			}
			var id = Compression.ApfsParser.ReadObjectId(data, keyOffset);
			switch (Compression.ApfsParser.ReadEntryType(data, keyOffset))
			{
			case EntryType.DRec:
				AddDirectoryRecord(data, keyOffset, keyLength, valueOffset, valueLength, id);
				break;
			case EntryType.INode:
				AddInode(data, valueOffset, valueLength, id);
				break;
			case EntryType.XAttr:
				AddExtendedAttribute(data, keyOffset, keyLength, valueOffset, valueLength, id);
				break;
			case EntryType.Extent:
				AddExtent(data, keyOffset, keyLength, valueOffset, valueLength, id);
				break;
			}
		}

		private void VisitEntries(byte[] data, BTreeNode2 node, bool hasFooter, Action<byte[], int, int, int, int> visitor)
		{
			Compression.ApfsParser.VisitBTreeEntries(data, blockSize, node, hasFooter, new Compression.ApfsParser.EntryVisitor(visitor.Invoke));
		}

		/// <summary>
		/// Stores one directory entry under its parent. Values shorter than 18 bytes, a zero child
		/// id or a blank name are ignored. The child id comes from the first 8 value bytes and the
		/// kind from the low 4 bits of the 16-bit field at value offset 16. NodeId is set to the
		/// parent and ParentNodeId to the child, and CreateItems reads them that way.
		/// </summary>
		private void AddDirectoryRecord(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong parentId)
		{
			if (valueLength < 18)
			{
				return;
			}
			var childId = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, valueOffset));
			if (childId == 0)
			{
				return;
			}
			var name = Compression.ApfsParser.ReadName(data, keyOffset, keyLength, Volume.IsSelected());
			if (string.IsNullOrWhiteSpace(name))
			{
				return;
			}
			var kind = ToItemType(EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, valueOffset + 16)));
			if (!directoryEntries.TryGetValue(parentId, out var entries))
			{
				entries = new Dictionary<ulong, EntryRecord>();
				directoryEntries[parentId] = entries;
			}
			entries[childId] = new EntryRecord
			{
				NodeId = parentId,
				ParentNodeId = childId,
				Name = name,
				ItemKind = kind,
				Size = this.RecordOffset(keyOffset)
			};
		}

		/// <summary>
		/// Absolute disk byte offset of a record, or -1 outside a leaf visit.
		/// </summary>
		private long RecordOffset(int offset)
		{
			if (currentNodeBlock < 0L)
			{
				return -1L;
			}
			return this.ToByteOffset(currentNodeBlock) + offset;
		}

		/// <summary>
		/// Parses an inode value of at least 92 bytes at fixed offsets. The size from ReadFileSize
		/// is kept in GroupId only when it is positive and smaller than the container's size in
		/// bytes, and CreateItems shows GroupId as the file size.
		/// </summary>
		private void AddInode(byte[] data, int offset, int length, ulong id)
		{
			if (length < 92)
			{
				return;
			}
			var inode = new InodeRecord
			{
				ExtentId = this.RecordOffset(offset),
				Id = id,
				ParentId = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset)),
				DataId = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 8)),
				CreatedAt = ToDateTime(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 16))),
				ModifiedAt = ToDateTime(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 24))),
				ChangedAt = ToDateTime(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 32))),
				AccessedAt = ToDateTime(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 40))),
				OwnerId = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 48)),
				Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 56)),
				Flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 60)),
				LinkCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 64)),
				Mode = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 68)),
				Owner = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 72)),
				Group = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 76)),
				Permissions = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 80)),
				Rdev = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 84)),
				GroupId = 0UL
			};
			var fileSize = Compression.ApfsParser.ReadFileSize(data, offset, length);
			if (fileSize > 0 && fileSize < (ulong)(Container.BlockCount * blockSize))
			{
				inode.GroupId = fileSize;
			}
			inodes[id] = inode;
		}

		/// <summary>
		/// Stores one file extent: logical offset from the key, length from the low 56 bits of the
		/// first value word and physical block from the second. A physical block beyond the
		/// container, or a zero length, drops the extent.
		/// </summary>
		private void AddExtent(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong id)
		{
			if (keyLength < 16 || valueLength < 16)
			{
				return;
			}
			var logicalOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, keyOffset + 8));
			var length = (long)(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, valueOffset)) & 0xFFFFFFFFFFFFFFUL);
			var physicalBlock = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, valueOffset + 8));
			if (logicalOffset < 0L || length <= 0L || physicalBlock < 0L || physicalBlock >= Container.BlockCount)
			{
				return;
			}
			if (!extents.TryGetValue(id, out var list))
			{
				list = new List<Offsets>();
				extents[id] = list;
			}
			// Outside bulk loading, an extent that does not start after the last one is treated as
			// a repeat and dropped, so lazily built lists stay ascending with no sort needed.
			if (!isBulkLoading && list.Count > 0)
			{
				var last = list[list.Count - 1];
				if (last.Start >= logicalOffset)
				{
					return;
				}
			}
			list.Add(new Offsets
			{
				Start = logicalOffset,
				Length = physicalBlock,
				End = length
			});
		}

		/// <summary>
		/// Keeps only the symlink, compression and resource-fork attributes. The name begins 10
		/// bytes into the key and ends at the first NUL. Compression and fork values become a
		/// BlockBuffer, while a symlink value becomes a NUL-terminated UTF-8 target.
		/// </summary>
		private void AddExtendedAttribute(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong id)
		{
			var nameStart = keyOffset + 10;
			var nameLength = keyLength - 10;
			if (nameLength <= 0 || nameStart + nameLength > data.Length)
			{
				return;
			}
			var nameEnd = nameStart;
			while (nameEnd < nameStart + nameLength && data[nameEnd] != 0)
			{
				nameEnd++;
			}
			var name = Encoding.UTF8.GetString(data, nameStart, nameEnd - nameStart);
			if (name != Messages.SymlinkAttributeName() && name != Messages.CompressionAttributeName() && name != Messages.ResourceForkAttributeName())
			{
				return;
			}
			if (valueLength < 4)
			{
				return;
			}
			var flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, valueOffset));
			var size = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, valueOffset + 2));
			var contentStart = valueOffset + 4;
			if (size == 0 || contentStart + size > data.Length)
			{
				return;
			}
			if (name != Messages.SymlinkAttributeName())
			{
				var attribute = new BlockBuffer();
				// Flag bit 1 marks a value held in a stream: its first 16 bytes give the stream id
				// and its length, which is capped at long.MaxValue and stored in Offset. Otherwise
				// the bytes are inline.
				if ((flags & 1) != 0)
				{
					if (size < 16)
					{
						return;
					}
					attribute.Id = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, contentStart));
					attribute.Offset = (long)Math.Min(9223372036854775807UL, EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, contentStart + 8)));
				}
				else
				{
					attribute.Data = data[contentStart..(contentStart + size)];
				}
				(name == Messages.CompressionAttributeName() ? compressionHeaders : resourceForks)[id] = attribute;
				return;
			}
			var targetEnd = contentStart;
			while (targetEnd < contentStart + size && data[targetEnd] != 0)
			{
				targetEnd++;
			}
			var target = Encoding.UTF8.GetString(data, contentStart, targetEnd - contentStart);
			if (!string.IsNullOrEmpty(target))
			{
				symlinkTargets[id] = target;
			}
		}

		/// <summary>
		/// Maps the low 4 bits to an ItemType, using File for any value the enum does not define.
		/// </summary>
		private static ItemType ToItemType(ushort value)
		{
			var kind = value & 15;
			if (Enum.IsDefined(typeof(ItemType), kind))
			{
				return (ItemType)kind;
			}
			return ItemType.File;
		}

		/// <summary>
		/// Builds an item for each directory record under parentId, combining its inode and
		/// extents. When the inode is missing, the size becomes 0 and the dates become the epoch.
		/// Compressed files take their size from the parsed header, and TotalBytes is the disk
		/// offset of the first physical block.
		/// </summary>
		private List<FolderItem> CreateItems(ulong parentId, string path)
		{
			var list = new List<FolderItem>();
			if (!directoryEntries.TryGetValue(parentId, out var entries))
			{
				return list;
			}
			foreach (var record in entries.Values)
			{
				inodes.TryGetValue(record.ParentNodeId, out var inode);
				var entry = new FileEntry2
				{
					Provider = this,
					Id = record.ParentNodeId,
					Size5 = parentId,
					Caption = record.Name,
					DefaultTitle = path,
					Kind4 = GetItemKind(record, inode),
					Size = (inode != null) ? (long)inode.GroupId : 0L,
					CreatedOn = (inode != null) ? inode.CreatedAt : ToDateTime(0UL),
					ModifiedOn = (inode != null) ? inode.ModifiedAt : ToDateTime(0UL),
					AccessedOn = (inode != null) ? inode.AccessedAt : ToDateTime(0UL),
					ParentId = (inode != null) ? inode.OwnerId : 0UL,
					Offset = (inode != null && inode.ExtentId >= 0L) ? inode.ExtentId : record.Size
				};
				// A compressed file needs bit 32 of the inode's Mode, the File kind and a
				// compression attribute; only the first 16 header bytes are read to parse it.
				if (inode != null && (inode.Mode & 32u) != 0 && entry.Kind4 == ItemType.File && compressionHeaders.TryGetValue(record.ParentNodeId, out var header))
				{
					var compressed = CompressedStreamHeader.Parse(this.ReadAttributeData(header, 16));
					if (compressed != null)
					{
						entry.Node = compressed;
						entry.Size = compressed.UncompressedSize;
					}
				}
				var dataId = (inode != null && inode.DataId != 0UL) ? inode.DataId : record.ParentNodeId;
				if (extents.TryGetValue(dataId, out var extentList))
				{
					entry.Records.AddRange(extentList);
					var firstBlock = FirstPhysicalBlock(extentList);
					if (firstBlock > 0L)
					{
						entry.TotalBytes = this.ToByteOffset(firstBlock);
					}
				}
				list.Add(entry);
			}
			return list;
		}

		/// <summary>
		/// The inode's Permissions decides first, by its file-type bits (12 to 15): 4 means a
		/// directory and 10 a symbolic link. Any other value falls back to the kind from the
		/// directory record.
		/// </summary>
		private static ItemType GetItemKind(EntryRecord record, InodeRecord inode)
		{
			if (inode != null)
			{
				var type = (inode.Permissions >> 12) & 15;
				if (type == 4)
				{
					return ItemType.Directory;
				}
				if (type == 10)
				{
					return ItemType.SymLink;
				}
			}
			return record.ItemKind;
		}

		/// <summary>
		/// Walks the tree depth-first, at most 64 levels deep, adding every non-directory item to
		/// the results and building each directory's children as it goes. A cancelled progress
		/// report stops the current level.
		/// </summary>
		private void LoadFolders(List<FolderItem> items, string path, int depth)
		{
			if (items == null || depth > 64)
			{
				return;
			}
			for (var i = 0; i < items.Count; i++)
			{
				var entry = (FileEntry2)items[i];
				entry.DefaultTitle = path;
				if (!IsDirectory(entry))
				{
					base.AddEntry(entry);
				}
				else
				{
					if (!loadedDirectories.Contains(entry.Id))
					{
						LoadDirectory(entry.Id);
					}
					entry.Children = this.CreateItems(entry.Id, entry.DefaultTitle + entry.Caption + EndianConverter.PathSeparator);
					if (base.IsReportingProgress() && progress?.Invoke(Messages.LoadingFolder() + entry.Caption, i * 100d / Math.Max(1, items.Count), ProgressStage.Running) == false)
					{
						return;
					}
					LoadFolders(entry.Children, entry.DefaultTitle + entry.Caption + EndianConverter.PathSeparator, depth + 1);
				}
			}
		}

		/// <summary>
		/// Reads a block and decrypts it in place when the volume is unlocked with a full 32-byte
		/// key. It always returns true; read failures surface as exceptions.
		/// </summary>
		private bool ReadDecryptedBlock(long block, byte[] buffer)
		{
			ReadBlock(block, buffer);
			if (!IsEncrypted() || !IsUnlocked() || volumeKey == null || volumeKey.Length != 32)
			{
				return true;
			}
			var dataKey = new byte[16];
			var tweakKey = new byte[16];
			Array.Copy(volumeKey, 0, dataKey, 0, 16);
			Array.Copy(volumeKey, 16, tweakKey, 0, 16);
			this.DecryptBlocks(buffer, block, 1L, dataKey, tweakKey);
			return true;
		}

		/// <summary>
		/// Retries unlocking with a new password. State is reset first, so data decrypted with an
		/// earlier key is never reused. Returns whether the volume is now unlocked.
		/// </summary>
		public bool Unlock(string password)
		{
			unlockPassword = password;
			ResetState();
			return TryUnlock();
		}

		/// <summary>
		/// Encrypted comes from Volume.IsExpanded. NeedsPassword is set when the volume is
		/// encrypted and Container.IsExpanded is false; an unencrypted volume counts as unlocked
		/// from the start.
		/// </summary>
		private void InitEncryptionState()
		{
			SetEncrypted(Volume.IsExpanded());
			SetNeedsPassword(IsEncrypted() && !Container.IsExpanded());
			SetUnlocked(!IsEncrypted());
			StatusMessage = null;
		}

		/// <summary>
		/// Sets the unlocked flag, the key and the status message together. Unencrypted volumes
		/// succeed at once, the NeedsPassword case reports that encryption is not supported, and
		/// otherwise a password is required and the key is derived from it.
		/// </summary>
		private bool TryUnlock()
		{
			if (!IsEncrypted())
			{
				SetUnlocked(true);
				StatusMessage = null;
				volumeKey = null;
				return true;
			}
			if (NeedsPassword())
			{
				SetUnlocked(false);
				StatusMessage = Messages.EncryptionNotSupported();
				volumeKey = null;
				return false;
			}
			if (string.IsNullOrEmpty(unlockPassword))
			{
				SetUnlocked(false);
				StatusMessage = Messages.PasswordRequired();
				volumeKey = null;
				return false;
			}
			if (DeriveVolumeKey(unlockPassword, out var key, out var error) && key != null)
			{
				volumeKey = key;
				SetUnlocked(true);
				StatusMessage = null;
				return true;
			}
			SetUnlocked(false);
			volumeKey = null;
			StatusMessage = string.IsNullOrEmpty(error) ? Messages.PasswordIncorrect() : error;
			return false;
		}

		/// <summary>
		/// Returns the 16 bytes at offset in the given block, or the fallback Guid rearranged by
		/// ToUuidBytes when the read fails or the range does not fit.
		/// </summary>
		private byte[] ReadUuid(long block, int offset, Guid fallback)
		{
			try
			{
				if (block >= 0L)
				{
					var data = new byte[blockSize];
					this.ReadBlock(block, data);
					if (offset >= 0 && offset + 16 <= data.Length)
					{
						var uuid = new byte[16];
						Array.Copy(data, offset, uuid, 0, 16);
						return uuid;
					}
				}
			}
			catch
			{
			}
			return ToUuidBytes(fallback);
		}

		/// <summary>
		/// Derives the volume key step by step. The container keybag's tag-3 entry for this volume
		/// gives the block and count of the volume keybag, whose password entries unwrap a
		/// key-encryption key. The container keybag's tag-2 entry holds the wrapped volume key,
		/// which that key-encryption key unwraps. Each failed step sets its own error message.
		/// </summary>
		private bool DeriveVolumeKey(string passwordValue, out byte[] key, out string error)
		{
			key = null;
			error = null;
			if (Container.KeylockerCount == 0UL)
			{
				error = Messages.NoKeybagLocation();
				return false;
			}

			if (!ReadKeybag(1801812339u, Container.KeylockerStart, Container.KeylockerCount, containerUuid, out var containerEntries) || containerEntries == null)
			{
				error = Messages.ContainerKeybagUnreadable();
				return false;
			}

			if (!FindKeybagEntry(containerEntries, volumeUuid, 3, out var keybagEntry) || keybagEntry?.Data == null || keybagEntry.Data.Length < 16)
			{
				error = Messages.VolumeKeybagEntryMissing();
				return false;
			}

			var keybagBlock = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(keybagEntry.Data, 0));
			var keybagBlockCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(keybagEntry.Data, 8));
			if (keybagBlockCount == 0UL)
			{
				error = Messages.VolumeKeybagEmpty();
				return false;
			}

			if (!ReadKeybag(1919247219u, keybagBlock, keybagBlockCount, keybagEntry.Uuid, out var volumeEntries) || volumeEntries == null)
			{
				error = Messages.VolumeKeybagUnreadable();
				return false;
			}

			if (!UnwrapKek(volumeEntries, passwordValue, out var kek, out var kekError))
			{
				error = string.IsNullOrEmpty(kekError) ? Messages.KeyUnwrapFailed() : kekError;
				return false;
			}

			if (!FindKeybagEntry(containerEntries, volumeUuid, 2, out var vekEntry) || vekEntry == null)
			{
				error = Messages.VolumeKeyEntryMissing();
				return false;
			}

			if (!ParseVolumeKeyBlob(vekEntry.Data, out var vekBlob) || vekBlob == null)
			{
				error = Messages.VolumeKeyBlobInvalid();
				return false;
			}
			if (!UnwrapVek(vekBlob, kek, out key))
			{
				error = Messages.VolumeKeyUnwrapFailed();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Tries each tag-3 entry of the volume keybag in order, deriving 32 bytes with
		/// PBKDF2-SHA256 from the password and the blob's salt; the count stored in KeyLength is
		/// used as the iteration count. Flag bit 2 selects a 128-bit unwrap, which keeps 16 bytes;
		/// otherwise a 256-bit unwrap keeps 32. The first entry that unwraps wins.
		/// </summary>
		private bool UnwrapKek(List<KeybagEntry> entries, string password, out byte[] kek, out string error)
		{
			kek = null;
			error = Messages.NoPasswordEntry();
			for (var i = 0; i < entries.Count; i++)
			{
				var entry = entries[i];
				if (entry.Tag == 3 && ParsePasswordKeyBlob(entry.Data, out var blob) && blob != null)
				{
					var derived = DeriveKey(password, blob.Salt, (int)blob.KeyLength, 32);
					if ((blob.Flags & 2u) != 0u)
					{
						if (UnwrapKey(blob.WrappedKey, derived, 128, out var unwrapped, out _) && unwrapped != null)
						{
							kek = new byte[16];
							Array.Copy(unwrapped, 0, kek, 0, 16);
							return true;
						}
					}
					else
					{
						if (UnwrapKey(blob.WrappedKey, derived, 256, out var unwrapped, out _) && unwrapped != null)
						{
							kek = new byte[32];
							Array.Copy(unwrapped, 0, kek, 0, 32);
							return true;
						}
					}
				}
			}
			error = Messages.PasswordNotAccepted();
			return false;
		}

		/// <summary>
		/// With flag bit 2, the 16-byte unwrapped key becomes the data half and the first 16 bytes
		/// of SHA-256(key followed by salt) the tweak half of a 32-byte key. Without it, the
		/// 256-bit unwrap of the 40-byte blob gives all 32 bytes.
		/// </summary>
		private bool UnwrapVek(VolumeKeyBlob vekBlob, byte[] kek, out byte[] key)
		{
			key = null;
			if ((vekBlob.Flags & 2u) != 0u)
			{
				if (!UnwrapKey(vekBlob.WrappedKey, kek, 128, out var unwrapped, out _) || unwrapped == null)
				{
					return false;
				}
				var result = new byte[32];
				Array.Copy(unwrapped, 0, result, 0, 16);
				using var sha = SHA256.Create();
				var hashInput = new byte[32];
				Array.Copy(unwrapped, 0, hashInput, 0, 16);
				Array.Copy(vekBlob.Salt, 0, hashInput, 16, 16);
				Array.Copy(sha.ComputeHash(hashInput), 0, result, 16, 16);
				key = result;
				return true;
			}
			if (!UnwrapKey(vekBlob.WrappedKey, kek, 256, out var fullKey, out _))
			{
				return false;
			}
			key = fullKey;
			return true;
		}

		/// <summary>
		/// Reads blockCount blocks as one keybag and checks the 32-bit object type at offset 24.
		/// When it does not match, the data is decrypted in place and checked again. The raw length
		/// must stay under 2 GiB so it fits one array.
		/// </summary>
		private bool ReadKeybag(uint expectedType, ulong block, ulong blockCount, byte[] uuid, out List<KeybagEntry> entries)
		{
			entries = null;
			if (blockCount == 0UL)
			{
				return false;
			}
			var length = (long)blockCount * blockSize;
			if (length <= 0L || length > 2147483647L)
			{
				return false;
			}
			var data = new byte[(int)length];
			lock (base.GetReader())
			{
				base.GetReader().Seek(this.ToByteOffset((long)block));
				base.GetReader().Read(data, 0, data.Length);
			}
			if (!ReadObjectType(data, out var type) || type != expectedType)
			{
				if (!this.DecryptKeybag(data, (long)block, (long)blockCount, uuid))
				{
					return false;
				}
				if (!ReadObjectType(data, out type) || type != expectedType)
				{
					return false;
				}
			}
			return ParseKeybag(data, out entries);
		}

		/// <summary>
		/// Tries the UUID as it is and with its first three fields byte-swapped, using it as both
		/// data and tweak key, and decrypts a copy each time. The copy replaces data only when the
		/// result carries one of the two keybag object types.
		/// </summary>
		private bool DecryptKeybag(byte[] data, long block, long blockCount, byte[] uuid)
		{
			foreach (var key in UuidVariants(uuid))
			{
				var copy = new byte[data.Length];
				Array.Copy(data, copy, data.Length);
				this.DecryptBlocks(copy, block, blockCount, key, key);
				if (!ReadObjectType(copy, out var type))
				{
					continue;
				}
				if (type == 1801812339u || type == 1919247219u)
				{
					Array.Copy(copy, data, data.Length);
					return true;
				}
			}
			return false;
		}

		private static bool ReadObjectType(byte[] data, out uint type)
		{
			type = 0u;
			if (data == null || data.Length < 28)
			{
				return false;
			}
			type = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 24));
			return true;
		}

		/// <summary>
		/// Parses a keybag whose header at offset 32 must have version 2. Entries start at offset
		/// 48, each with a 24-byte header (16-byte UUID, tag, length) followed by its data and
		/// padded to 16 bytes. Parsing stops at the first entry that overruns the stated byte count
		/// or the buffer. Returns true only if an entry was read.
		/// </summary>
		private static bool ParseKeybag(byte[] data, out List<KeybagEntry> entries)
		{
			entries = new List<KeybagEntry>();
			if (data == null || data.Length < 48)
			{
				return false;
			}
			var header = 32;
			if (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, header)) != 2)
			{
				return false;
			}
			var entryCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, header + 2));
			var byteCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, header + 4));
			if (byteCount < 16u)
			{
				return false;
			}
			var end = 32 + (int)byteCount;
			if (end > data.Length)
			{
				end = data.Length;
			}
			var position = header + 16;
			for (var i = 0; i < (int)entryCount; i++)
			{
				if (position + 24 > end)
				{
					break;
				}
				var uuid = new byte[16];
				Array.Copy(data, position, uuid, 0, 16);
				var tag = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position + 16));
				var length = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position + 18));
				var dataStart = position + 24;
				if (dataStart + length > end)
				{
					break;
				}
				var content = new byte[(int)length];
				Array.Copy(data, dataStart, content, 0, (int)length);
				entries.Add(new KeybagEntry
				{
					Uuid = uuid,
					Tag = tag,
					Data = content
				});
				// The & -16 rounds up to a multiple of 16: data of 10 bytes gives 24 + 10 + 15 =
				// 49, rounded down to 48.
				var entrySize = 24 + length + 15 & -16;
				position += entrySize;
			}
			return entries.Count > 0;
		}

		/// <summary>
		/// Finds the first entry with the tag whose UUID matches as it is or with its first three
		/// fields byte-swapped. If none matches, it takes the first entry with that tag whatever
		/// its UUID.
		/// </summary>
		private static bool FindKeybagEntry(List<KeybagEntry> entries, byte[] uuid, ushort tag, out KeybagEntry entry)
		{
			entry = null;
			if (entries == null)
			{
				return false;
			}
			if (uuid != null && uuid.Length == 16)
			{
				var candidates = new List<byte[]>();
				var asIs = new byte[16];
				Array.Copy(uuid, asIs, 16);
				candidates.Add(asIs);
				var swapped = new byte[16];
				Array.Copy(uuid, swapped, 16);
				Array.Reverse(swapped, 0, 4);
				Array.Reverse(swapped, 4, 2);
				Array.Reverse(swapped, 6, 2);
				candidates.Add(swapped);
				foreach (var candidate in entries)
				{
					if (candidate.Tag != tag || candidate.Uuid == null || candidate.Uuid.Length != 16)
					{
						continue;
					}
					for (var j = 0; j < candidates.Count; j++)
					{
						if (BytesEqual(candidate.Uuid, candidates[j]))
						{
							entry = candidate;
							return true;
						}
					}
				}
			}
			for (var i = 0; i < entries.Count; i++)
			{
				if (entries[i].Tag != tag)
				{
					continue;
				}
				entry = entries[i];
				return true;
			}
			return false;
		}

		private static bool BytesEqual(byte[] first, byte[] second)
		{
			if (first == null || second == null || first.Length != second.Length)
			{
				return false;
			}
			for (var i = 0; i < first.Length; i++)
			{
				if (first[i] != second[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// PBKDF2 with HMAC-SHA256; an iteration count of zero or below is raised to 1.
		/// </summary>
		private static byte[] DeriveKey(string password, byte[] salt, int iterations, int length)
		{
			if (iterations <= 0)
			{
				iterations = 1;
			}
			return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, length);
		}

		/// <summary>
		/// Reads a DER SEQUENCE, finds its first child with tag 163 and, inside it, reads tag 130
		/// as 4 flag bytes in BitConverter order, tag 131 as a 40-byte wrapped key, tag 132 as a
		/// big-endian iteration count capped at uint.MaxValue and tag 133 as a 16-byte salt. A
		/// wrapped key, a salt and a nonzero count are all required.
		/// </summary>
		private static bool ParsePasswordKeyBlob(byte[] data, out PasswordKeyBlob blob)
		{
			blob = null;
			var position = 0;
			if (!ReadDerElement(data, ref position, out var tag, out var start, out var length) || tag != 48)
			{
				return false;
			}
			var cursor = start;
			var end = start + length;
			// Checks only that the SEQUENCE's first child parses; the scan below starts again from
			// the beginning.
			if (!ReadDerElement(data, ref cursor, out _, out _, out _))
			{
				return false;
			}
			cursor = start;
			var innerStart = -1;
			var innerLength = -1;
			while (cursor < end)
			{
				if (!ReadDerElement(data, ref cursor, out var childTag, out var childStart, out var childLength))
				{
					break;
				}
				if (childTag == 163)
				{
					innerStart = childStart;
					innerLength = childLength;
					break;
				}
			}
			if (innerStart < 0)
			{
				return false;
			}
			byte[] wrappedKey = null;
			byte[] salt = null;
			var iterations = 0u;
			var flags = 0u;
			var fieldCursor = innerStart;
			var fieldEnd = innerStart + innerLength;
			while (fieldCursor < fieldEnd)
			{
				if (!ReadDerElement(data, ref fieldCursor, out var fieldTag, out var fieldStart, out var fieldLength))
				{
					break;
				}
				if (fieldTag == 130 && fieldLength >= 4)
				{
					flags = BitConverter.ToUInt32(data, fieldStart);
				}
				else if (fieldTag == 131 && fieldLength == 40)
				{
					wrappedKey = new byte[40];
					Array.Copy(data, fieldStart, wrappedKey, 0, 40);
				}
				else if (fieldTag == 132 && fieldLength >= 1 && fieldLength <= 8)
				{
					var value = 0UL;
					for (var i = 0; i < fieldLength; i++)
					{
						value = (value << 8) | data[fieldStart + i];
					}
					iterations = (uint)Math.Min(value, 4294967295UL);
				}
				else if (fieldTag == 133 && fieldLength == 16)
				{
					salt = new byte[16];
					Array.Copy(data, fieldStart, salt, 0, 16);
				}
			}
			if (wrappedKey == null || salt == null || iterations == 0u)
			{
				return false;
			}
			blob = new PasswordKeyBlob
			{
				Flags = flags,
				WrappedKey = wrappedKey,
				KeyLength = iterations,
				Salt = salt
			};
			return true;
		}

		/// <summary>
		/// Same DER layout as ParsePasswordKeyBlob, but with tag 129 for the 16-byte salt and no
		/// iteration count; the wrapped key and the salt are both required.
		/// </summary>
		private static bool ParseVolumeKeyBlob(byte[] data, out VolumeKeyBlob blob)
		{
			blob = null;
			var position = 0;
			if (!ReadDerElement(data, ref position, out var tag, out var start, out var length) || tag != 48)
			{
				return false;
			}
			var cursor = start;
			var end = start + length;
			var innerStart = -1;
			var innerLength = -1;
			while (cursor < end)
			{
				if (!ReadDerElement(data, ref cursor, out var childTag, out var childStart, out var childLength))
				{
					break;
				}
				if (childTag == 163)
				{
					innerStart = childStart;
					innerLength = childLength;
					break;
				}
			}
			if (innerStart < 0)
			{
				return false;
			}
			byte[] wrappedKey = null;
			byte[] salt = null;
			var flags = 0u;
			var fieldCursor = innerStart;
			var fieldEnd = innerStart + innerLength;
			while (fieldCursor < fieldEnd)
			{
				if (!ReadDerElement(data, ref fieldCursor, out var fieldTag, out var fieldStart, out var fieldLength))
				{
					break;
				}
				if (fieldTag == 129 && fieldLength == 16)
				{
					salt = new byte[16];
					Array.Copy(data, fieldStart, salt, 0, 16);
				}
				else if (fieldTag == 130 && fieldLength >= 4)
				{
					flags = BitConverter.ToUInt32(data, fieldStart);
				}
				else if (fieldTag == 131 && fieldLength == 40)
				{
					wrappedKey = new byte[40];
					Array.Copy(data, fieldStart, wrappedKey, 0, 40);
				}
			}
			if (wrappedKey == null || salt == null)
			{
				return false;
			}
			blob = new VolumeKeyBlob
			{
				Flags = flags,
				Salt = salt,
				WrappedKey = wrappedKey
			};
			return true;
		}

		/// <summary>
		/// Reads one DER tag and length and moves position past the content. The short form stores
		/// the length in the byte itself; the long form uses 1 to 4 following bytes, so 0x82 0x01
		/// 0x00 gives 256. Content running past the array makes it fail.
		/// </summary>
		private static bool ReadDerElement(byte[] data, ref int position, out byte tag, out int start, out int length)
		{
			tag = 0;
			start = 0;
			length = 0;
			if (data == null || position < 0 || position >= data.Length)
			{
				return false;
			}
			tag = data[position++];
			if (position >= data.Length)
			{
				return false;
			}
			var lengthByte = (int)data[position++];
			if ((lengthByte & 128) == 0)
			{
				length = lengthByte;
			}
			else
			{
				var lengthBytes = lengthByte & 127;
				if (lengthBytes < 1 || lengthBytes > 4 || position + lengthBytes > data.Length)
				{
					return false;
				}
				var value = 0;
				for (var i = 0; i < lengthBytes; i++)
				{
					value = (value << 8) | data[position++];
				}
				length = value;
			}
			start = position;
			if (length < 0 || start + length > data.Length)
			{
				return false;
			}
			position = start + length;
			return true;
		}

		/// <summary>
		/// Guid.ToByteArray stores the first three fields little-endian; this reverses them to the
		/// big-endian byte order used on disk.
		/// </summary>
		private static byte[] ToUuidBytes(Guid guid)
		{
			var bytes = guid.ToByteArray();
			return new byte[]
			{
				bytes[3],
				bytes[2],
				bytes[1],
				bytes[0],
				bytes[5],
				bytes[4],
				bytes[7],
				bytes[6],
				bytes[8],
				bytes[9],
				bytes[10],
				bytes[11],
				bytes[12],
				bytes[13],
				bytes[14],
				bytes[15]
			};
		}

		/// <summary>
		/// Candidate byte orders of a 16-byte UUID: as given, then with the 4-, 2- and 2-byte
		/// leading fields reversed. Any other length gives an empty list.
		/// </summary>
		private static IEnumerable<byte[]> UuidVariants(byte[] uuid)
		{
			var list = new List<byte[]>();
			if (uuid != null && uuid.Length == 16)
			{
				var asIs = new byte[16];
				Array.Copy(uuid, asIs, 16);
				list.Add(asIs);
				var swapped = new byte[16];
				Array.Copy(uuid, swapped, 16);
				Array.Reverse(swapped, 0, 4);
				Array.Reverse(swapped, 4, 2);
				Array.Reverse(swapped, 6, 2);
				list.Add(swapped);
			}
			return list;
		}

		/// <summary>
		/// Decrypts blockCount blocks in place as 512-byte sectors numbered from the physical
		/// block. With 4096-byte blocks, block 10 covers sectors 80 to 87. Keys that are null or
		/// not 16 bytes leave the data unchanged.
		/// </summary>
		private void DecryptBlocks(byte[] data, long block, long blockCount, byte[] dataKey, byte[] tweakKey)
		{
			if (data == null || dataKey == null || tweakKey == null || dataKey.Length != 16 || tweakKey.Length != 16)
			{
				return;
			}
			long sectorSize = 512;
			var sectorsPerBlock = Math.Max(1L, blockSize / sectorSize);
			var sectorCount = blockCount * sectorsPerBlock;
			using var tweakAes = Aes.Create();
			using var dataAes = Aes.Create();
			tweakAes.Mode = CipherMode.ECB;
			tweakAes.Padding = PaddingMode.None;
			tweakAes.Key = tweakKey;
			dataAes.Mode = CipherMode.ECB;
			dataAes.Padding = PaddingMode.None;
			dataAes.Key = dataKey;
			using var tweakEncryptor = tweakAes.CreateEncryptor();
			using var dataDecryptor = dataAes.CreateDecryptor();
			for (var i = 0L; i < sectorCount; i++)
			{
				var sector = block * sectorsPerBlock + i;
				var offset = (int)(i * sectorSize);
				DecryptSector(data, offset, (int)sectorSize, sector, tweakEncryptor, dataDecryptor);
			}
		}

		/// <summary>
		/// XTS-style sector decryption: the tweak is the AES encryption of the sector number's 8
		/// bytes (BitConverter order, zero padded). Each 16-byte piece is XORed with the tweak,
		/// decrypted and XORed again, and the tweak is then doubled for the next piece.
		/// </summary>
		private static void DecryptSector(byte[] data, int offset, int length, long sector, ICryptoTransform tweakEncryptor, ICryptoTransform dataDecryptor)
		{
			var sectorBytes = new byte[16];
			Array.Copy(BitConverter.GetBytes((ulong)sector), 0, sectorBytes, 0, 8);
			var tweak = new byte[16];
			tweakEncryptor.TransformBlock(sectorBytes, 0, 16, tweak, 0);
			var input = new byte[16];
			var decrypted = new byte[16];
			var output = new byte[16];
			for (var i = 0; i < length; i += 16)
			{
				for (var j = 0; j < 16; j++)
				{
					input[j] = (byte)(data[offset + i + j] ^ tweak[j]);
				}
				dataDecryptor.TransformBlock(input, 0, 16, decrypted, 0);
				for (var k = 0; k < 16; k++)
				{
					output[k] = (byte)(decrypted[k] ^ tweak[k]);
				}
				Array.Copy(output, 0, data, offset + i, 16);
				MultiplyTweak(tweak);
			}
		}

		/// <summary>
		/// Doubles the tweak in GF(2^128), treating byte 0 as least significant; a bit carried out
		/// of the top is folded back by XORing 135 into byte 0.
		/// </summary>
		private static void MultiplyTweak(byte[] tweak)
		{
			var carry = 0;
			for (var i = 0; i < 16; i++)
			{
				var value = (int)tweak[i];
				var nextCarry = (value >> 7) & 1;
				tweak[i] = (byte)(((uint)value << 1) & 254u | (uint)carry);
				carry = nextCarry;
			}
			if (carry != 0)
			{
				tweak[0] ^= 135;
			}
		}

		/// <summary>
		/// Single AES-ECB block decryption used by the key unwrap.
		/// </summary>
		private static byte[] DecryptAesBlock(byte[] input, byte[] key)
		{
			var output = new byte[16];
			using Aes aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = key;
			using (var decryptor = aes.CreateDecryptor())
			{
				decryptor.TransformBlock(input, 0, 16, output, 0);
			}
			return output;
		}

		/// <summary>
		/// AES key unwrap. Blocks after the leading 8-byte register are read big-endian, at most
		/// keyBits / 64 of them, and six passes run from the last block to the first with a counter
		/// that starts at 6n and drops by one each step (24 down to 1 for n = 4). The
		/// key-encryption key is cut to keyBits / 8 bytes. Success means the final register equals
		/// the fixed integrity constant.
		/// </summary>
		private static bool UnwrapKey(byte[] wrapped, byte[] kek, int keyBits, out byte[] key, out ulong integrityValue)
		{
			key = null;
			integrityValue = 0UL;
			if (wrapped == null || kek == null || wrapped.Length < 24 || wrapped.Length % 8 != 0)
			{
				return false;
			}
			var blockCount = Math.Min(wrapped.Length / 8 - 1, keyBits / 64);
			var aesKey = kek.Length > keyBits / 8 ? kek[..(keyBits / 8)] : kek;
			var blocks = new ulong[blockCount];
			var register = ReadUInt64BigEndian(wrapped, 0);
			for (var i = 0; i < blockCount; i++)
			{
				blocks[i] = ReadUInt64BigEndian(wrapped, (i + 1) * 8);
			}
			var counter = (ulong)(6 * blockCount);
			for (var round = 5; round >= 0; round--)
			{
				for (var index = blockCount - 1; index >= 0; index--)
				{
					var input = new byte[16];
					WriteUInt64BigEndian(input, 0, register ^ counter);
					WriteUInt64BigEndian(input, 8, blocks[index]);
					var output = DecryptAesBlock(input, aesKey);
					register = ReadUInt64BigEndian(output, 0);
					blocks[index] = ReadUInt64BigEndian(output, 8);
					counter -= 1UL;
				}
			}
			integrityValue = register;
			key = new byte[blockCount * 8];
			for (var i = 0; i < blockCount; i++)
			{
				WriteUInt64BigEndian(key, i * 8, blocks[i]);
			}
			var expected = 12008468691120727718UL;
			return integrityValue == expected;
		}

		/// <summary>
		/// Big-endian 64-bit read of 8 bytes at offset.
		/// </summary>
		private static ulong ReadUInt64BigEndian(byte[] data, int offset)
		{
			var value = 0UL;
			for (var i = 0; i < 8; i++)
			{
				value = (value << 8) | data[offset + i];
			}
			return value;
		}

		/// <summary>
		/// Big-endian 64-bit write: the last byte gets the lowest 8 bits.
		/// </summary>
		private static void WriteUInt64BigEndian(byte[] data, int offset, ulong value)
		{
			for (var i = 7; i >= 0; i--)
			{
				data[offset + i] = (byte)(value & 255UL);
				value >>= 8;
			}
		}

		/// <summary>
		/// Cache loader for ReadCachedBlock; reads the raw block without decryption.
		/// </summary>
		private byte[] ReadNewBlock(long block)
		{
			var data = new byte[blockSize];
			this.ReadBlock(block, data);
			return data;
		}

		/// <summary>
		/// One parsed keybag entry: owner UUID, tag and raw data.
		/// </summary>
		private sealed class KeybagEntry
		{
			public byte[] Uuid;

			public ushort Tag;

			public byte[] Data;
		}

		/// <summary>
		/// Fields parsed from a password entry; KeyLength holds the iteration count.
		/// </summary>
		private sealed class PasswordKeyBlob
		{
			public uint Flags;

			public byte[] WrappedKey;

			public uint KeyLength;

			public byte[] Salt;
		}

		/// <summary>
		/// Fields parsed from the wrapped volume key entry.
		/// </summary>
		private sealed class VolumeKeyBlob
		{
			public uint Flags;

			public byte[] Salt;

			public byte[] WrappedKey;
		}
	}
}
