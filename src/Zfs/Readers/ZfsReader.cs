/*
 * Reads a volume from a block device. The superblock is in cluster 1, chunk descriptors are at
 * clusters 2 + i*stride, and the inode table holds 64-byte records. The constructor checks the
 * superblock, loads the chunks, creates the root node and lists it. Each directory's data is read
 * through CopyNodeData as 16-byte entries: a 2-byte inode number followed by a 14-byte name.
 * BuildTree walks the folders, listing each one just before recursing into it, and then raises the
 * finished and progress callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Cleanup;
using App.Export;
using App.Text;
using Core;
using DiskDigger;
using FileSystems;
using Support;

namespace Zfs.Readers
{
	public class ZfsReader : CachingFileSystem
	{
		public Log.ByteOrder ByteOrder;
		public Options Options;
		private readonly PoolLabel superBlock;
		private readonly ZfsNode root;
		private FileSystemBase.CompletedHandler finished;
		private FileSystemBase.ProgressHandler progressChanged;

		/// <summary>
		/// Adds the handler without a lock. If another thread changed the field between the read
		/// and the CompareExchange, the loop merges again with the newer value, so no handler is
		/// lost.
		/// </summary>
		public override void AddFinished(FileSystemBase.CompletedHandler value)
		{
			FileSystemBase.CompletedHandler current = finished;
			FileSystemBase.CompletedHandler previous;
			do
			{
				previous = current;
				var combined = (FileSystemBase.CompletedHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref finished, combined, previous);
			} while (current != previous);
		}

		public override void AddProgress(FileSystemBase.ProgressHandler value)
		{
			FileSystemBase.ProgressHandler current = progressChanged;
			FileSystemBase.ProgressHandler previous;
			do
			{
				previous = current;
				var combined = (FileSystemBase.ProgressHandler)Delegate.Combine(previous, value);
				current = Interlocked.CompareExchange(ref progressChanged, combined, previous);
			} while (current != previous);
		}

		public ZfsReader(BlockDevice im, long offset, int bytesPerSector = 1024, Options options = Options.None, Log.ByteOrder order = Log.ByteOrder.LittleEndian) : base(im, offset)
		{
			this.chunks = new List<Chunk>();
			this.Options = options;
			this.ByteOrder = order;
			this.setType(PartitionType.Xenix);
			this.setBytesPerSector(bytesPerSector);
			byte[] buf = new byte[this.getClusterSize()]; //superblock - one sector
			this.readCluster(1, buf);
			this.superBlock = new PoolLabel(buf, this);
			// Construction fails unless S_nfree >= S_isize >= S_fsize.
			if (this.superBlock.S_nfree < this.superBlock.S_isize || this.superBlock.S_isize < this.superBlock.S_fsize)
			{
				throw new ApplicationException(StringTable.InvalidSuperblock());
			}

			this.freeBlocks = this.superBlock.S_freeBlocks;
			for (int i = 0; i < this.superBlock.S_chunkCount; i += 1)
			{
				// The same buffer is reused for each chunk. With a stride of 4, chunks come from
				// clusters 2, 6, 10 and so on.
				this.readCluster(2 + i * this.superBlock.S_chunkStride, buf);
				this.chunks.Add(new Chunk(buf, this));
			}

			// The root is listed right away, so LoadChildren and BuildTree find its children
			// already present.
			this.root = (ZfsNode)this.CreateNode(this.GetRootInodeNumber());
			this.root.name = Log.PathSeparator.ToString();
			this.mkdir(this.root, 0);
		}

		private readonly List<Chunk> chunks;

		/// <summary>
		/// Inode numbers start at 1, so inode n is record n-1, and each record is 64 bytes. Entries
		/// are cached in inodes and read once. An inode past the loaded chunk descriptors gives null.
		/// </summary>
		private XenixInode readInode(int inode)
		{
			if (inodes.ContainsKey((long)inode))
			{
				return (XenixInode)inodes[(long)inode];
			}

			int reqNext = inode - 1;
			long pos;

			if (chunks.Count > 0)
			{
				// Example: with 16 inodes per cluster, inode 35 gives record 34, which is chunk 2,
				// slot 2, at chunk start * cluster size + 128.
				int num1 = reqNext / this.superBlock.inodesPerCluster;
				int num2 = reqNext % this.superBlock.inodesPerCluster;

				if (num1 >= chunks.Count)
				{
					Log.Write(StringTable.InodeTableOutOfRange());
					return null;
				}
				pos = this.getOffset() + chunks[num1].start * this.getClusterSize() + num2 * 64;
			}
			else
			{
				// When there are no chunk descriptors, the table is treated as one contiguous run
				// starting at cluster 2.
				pos = this.getOffset() + 2 * this.getClusterSize() + reqNext * 64;
			}

			// The seek and the construction of the entry happen together under the stream lock, so
			// another caller cannot move the stream between the two steps.
			lock (this.getStream())
			{
				this.getStream().Seek(pos);
				var entry = new XenixInode(inode, this);
				inodes[(long)inode] = entry;
				return entry;
			}
		}

		public override void LoadChildren(FileEntry pp)
		{
			if (this.isFolder(pp))
			{
				if (pp.vertices == null || pp.vertices.Count == 0)
				{
					this.mkdir((ZfsNode)pp, 0);
				}
			}
		}

		private void mkdir(ZfsNode p, int level = 0)
		{
			if (level > 64)
				throw new ApplicationException(StringTable.DirectoryTooDeep());
			// The method stops without listing if the node is not a folder, has no blocks, or
			// already has children. This keeps repeated calls from adding duplicate entries.
			if (!this.isFolder(p) || ((XenixInode)p.getInode()).blocks.Count == 0 || p.vertices?.Count > 0)
				return;

			p.vertices = new List<FileEntry>();

			byte[] buf2;
			using (var m = new MemoryStream())
			{
				this.CopyNodeData(p, m, 0);
				m.Seek(0, SeekOrigin.Begin);
				buf2 = m.ToArray();
			}

			// Bytes left over after the last full entry are ignored. For example, 100 bytes give 6
			// entries and the last 4 bytes are dropped.
			int len = buf2.Length / 16; // Length of the directory in DIRENTs
			for (int i = 0; i < len; i++)
			{
				// Check for non-empty (ie., non-NULL) directory entries
				ushort inode = Log.ReadUInt16(buf2, i * 16, ByteOrder); // Inode number in 1st two bytes
				if (inode != 0)
				{
					string name = Log.Sanitize(Encoding.ASCII.GetString(buf2, i * 16 + 2, 14).Replace(StringTable.GetString117(), StringTable.GetString59()));
					// Entries with either of two reserved names from the string table are skipped.
					if (name != StringTable.GetString278() && name != StringTable.GetString251())
					{
						var vxFile = (ZfsNode)this.CreateNode(inode);
						// An entry whose inode lies outside the inode table is left out.
						if (vxFile == null)
							continue;
						vxFile.name = name;
						p.vertices.Add(vxFile);
					}
				}
			}
		}

		/// <summary>
		/// Blocks are written in order, each cut to the bytes still left of the inode size. With a
		/// 1024-byte cluster and a size of 2500, it writes 1024, 1024 and then 452 bytes. A limit
		/// of 0 means no limit.
		/// </summary>
		public override void CopyNodeData(FileEntry pp, Stream m, ulong limit)
		{
			ZfsNode p = (ZfsNode)pp;

			var buf = new byte[this.getClusterSize()];
			int unp = 0;
			for (int i = 0; i < ((XenixInode)p.getInode()).blocks.Count; i++)
			{
				int readBytes = this.getClusterSize();
				int max = (int)p.getInode().size - unp;
				if (max < 0)
					break;

				if (readBytes > max)
					readBytes = max;

				this.readCluster(((XenixInode)p.getInode()).blocks[i], buf);
				unp += readBytes;
				m.Write(buf, 0, readBytes);
				if (limit > 0 && (ulong)unp >= limit)
					break;
			}
		}

		/// <summary>
		/// Returns null when readInode finds the inode outside the table. Otherwise the size and
		/// the three timestamps are copied from the inode.
		/// </summary>
		public override FileEntry CreateNode(long inode)
		{
			var node = this.readInode((int)inode);
			if (node == null)
				return null;
			var r = new ZfsNode(this, node);

			r.dataLength = r.getInode().size;
			r.atime = r.getInode().dataAccessTime;
			r.crtime = r.getInode().creationTime;
			r.mtime = r.getInode().contentModificationTime;

			return r;
		}

		public override Entry FindEntry(long inode)
		{
			return this.readInode((int)inode);
		}

		public override string GetNodeName(FileEntry pp)
		{
			return pp.path;
		}

		public override long GetCapacity()
		{
			return this.superBlock.S_isize * this.getClusterSize();
		}

		public override void ApplyNodeHeader(MetadataWriter writer)
		{
			base.ApplyNodeHeader(writer);
			this.superBlock.WriteInfo(writer);
		}

		/// <summary>
		/// Gives the absolute byte offset of the first data block, or 0 for a node with no blocks.
		/// </summary>
		public override long GetNodeOffset(FileEntry pp)
		{
			XenixInode inode = (XenixInode)((ZfsNode)pp).getInode();
			if (inode.blocks.Count == 0)
			{
				return 0;
			}
			return this.getOffset() + inode.blocks[0] * this.getClusterSize();
		}

		/// <summary>
		/// Any exception during the walk is logged, and the finished and final progress callbacks
		/// are still raised with the results gathered up to that point.
		/// </summary>
		public override void BuildTree()
		{
			progressChanged(StringTable.GetString59(), 0, ProgressStage.Started);
			try
			{
				this.reset();
				this.root.path = StringTable.GetString59();
				this.buildPaths(this.root, 0);
			}
			catch (Exception ex)
			{
				Log.Write(StringTable.TreeBuildError() + ex.Message);
			}
			finished(this.getResults());
			progressChanged(StringTable.GetString59(), 100, ProgressStage.Finished);
		}

		private void buildPaths(ZfsNode p, int level)
		{
			if (p.vertices == null)
				return;
			if (level > 64)
				return;

			for (int i = 0; i < p.vertices.Count; i++)
			{
				var child = (ZfsNode)p.vertices[i];
				// A child's path is its parent's path followed by the parent's name and a
				// separator.
				child.path = p.path + p.name + Log.PathSeparator;
				if (this.isFolder(child))
				{
					// If the progress handler returns false, the loop at this level stops.
					if (this.isReportingProgress() && !progressChanged(StringTable.ScanningFolder() + child.name, i * 100d / p.vertices.Count, ProgressStage.Running))
						return;
					this.mkdir(child, 0);
					this.buildPaths(child, level + 1);
				}
				else
				{
					this.addFile(child);
				}
			}
		}
	}
}
