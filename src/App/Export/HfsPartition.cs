namespace App.Export
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using App.Cleanup;
	using App.Text;
	using Chunks;
	using Core;
	using DiskDigger;
	using FileModel;
	using Format;

	/// <summary>
	///   <para>HFS(+) partition reader.</para>
	/// </summary>
	public class HfsPartition : global::FileSystems.FileSystemBase
	{
		/// <summary>
		///   <para>HFS(+) volume header.</para>
		/// </summary>
		public HFSHeader BootSector;

		/// <summary>
		///   <para>Catalog as a B+ tree.</para>
		/// </summary>
		public Catalog Catalog;

		private event global::Core.FileSystemBase.CompletedHandler Completed;

		private event global::Core.FileSystemBase.ProgressHandler ProgressChanged;

		public override void AddCompleted(global::Core.FileSystemBase.CompletedHandler handler)
		{
			Completed += handler;
		}

		public override void AddProgress(global::Core.FileSystemBase.ProgressHandler handler)
		{
			ProgressChanged += handler;
		}

		/// <summary>
		///   <para>Initializes a new instance of this class.</para>
		/// </summary>
		/// <param name="device">
		///   <para>Image device.</para>
		/// </param>
		/// <param name="vpartition">
		///   <para>HFS(+) volume offset.</para>
		/// </param>
		public HfsPartition(BlockDevice device, long vpartition) : base(device, vpartition)
		{
			Type(PartitionType.HFS);

			byte[] vheader = new byte[512];
			// The volume header sits 1024 bytes into the volume and is read as one 512-byte block.
			device.Seek(base.GetPartitionOffset() + 1024);
			device.Read(vheader, 0, 512);

			BootSector = new HFSHeader(vheader, 0, 512);
			RootName = BootSector.VolumeName;
			SectorSize((int) BootSector.AllocationBlockSize);

			Catalog = new Catalog(device, this);

			ItemTable vroot = Catalog.Root((int) Catalog.Header.RootNode);
			// Parent ID 1 collects the entries directly under the catalog root.
			LoadTable(1, FileSystemEntries, vroot, 0);

			if (FileSystemEntries.Count > 0)
			{
				RootName = FileSystemEntries[0].Name;
			}

			// When the root level holds a single entry, its children replace the top-level list;
			// any failure there keeps the single entry as the list.
			if (FileSystemEntries.Count == 1)
			{
				try
				{
					LoadChildren((SectionBase) FileSystemEntries[0]);
					if (FileSystemEntries[0].Properties != null && FileSystemEntries[0].Properties.Count > 0)
					{
						FileSystemEntries = FileSystemEntries[0].Properties;
					}
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		///   <para>Returns the offset just past the volume, or 0 if the header is not valid.</para>
		/// </summary>
		public long GetEndOffset()
		{
			if (!BootSector.LoadHeader())
			{
				return 0;
			}

			return BootSector.Header() + BootSector.Size;
		}

		public override void AddEntry(FileEntry index)
		{
			LoadChildren((SectionBase) index);
		}

		/// <summary>
		///   <para>Load subfolder from one folder.</para>
		/// </summary>
		public void LoadChildren(SectionBase index)
		{
			ItemTable vroot = Catalog.Root((int) Catalog.Header.RootNode);
			index.Properties = new List<FileEntry>();
			LoadTable(index.FileFolderNumber, index.Properties, vroot, 0);
		}

		/// <summary>
		///   <para>Loads recursively the filetable of HFS(+) image.</para>
		/// </summary>
		/// <param name="pn_ParentDirectoryID">
		///   <para>Unique folder identifier.</para>
		/// </param>
		/// <param name="table">
		///   <para>Entry list.</para>
		/// </param>
		/// <param name="node">
		///   <para>B+ tree node from HFS(+) volume.</para>
		/// </param>
		/// <param name="depth">
		///   <para>Recursion depth.</para>
		/// </param>
		void LoadTable(uint pn_ParentDirectoryID, List<FileEntry> table, ItemTable node, int depth)
		{
			// Depth cap stops a looping or corrupt node chain from recursing without end; past 64
			// levels the entries found so far are kept.
			if (depth > 64) return;
			// Header and map nodes hold tree bookkeeping, not catalog records, so they are
			// skipped.
			if (node.Header.Kind == HeaderKind.Header || node.Header.Kind == HeaderKind.Map) return;

			if (node.Header.Kind == HeaderKind.IndexNode)
			{
				for (var v_count = 0; v_count < ((BranchNode) node).RecordData.Length; v_count++)
				{
					// Index keys are ordered by parent ID, so only children whose key is not above
					// the wanted ID can hold matching records. Every such child is visited, not
					// only the last, so records for one parent that span several leaves are all
					// found.
					if (((BranchNode) node).RecordData[v_count].ParentID <= pn_ParentDirectoryID)
					{
						ItemTable vnext = Catalog.Root((int) ((BranchNode) node).RecordData[v_count].Tag);
						LoadTable(pn_ParentDirectoryID, table, vnext, depth + 1);
					}
				}

				return;
			}

			foreach (ItemRecordBase nent in ((BranchNode) node).RecordData)
			{
				// Leaf records are sorted by parent ID; once one passes the wanted ID no later
				// record in this leaf can match.
				if (nent.ParentID > pn_ParentDirectoryID)
				{
					break;
				}

				if (nent.ParentID == pn_ParentDirectoryID)
				{
					// A record carries either a file or a folder; the file is taken first when
					// both are set.
					if (nent.FilePartition != null)
					{
						table.Add((FileEntry) nent.FilePartition);
					}
					else if (nent.FolderTable != null)
					{
						table.Add((FileEntry) nent.FolderTable);
					}
				}
			}
		}

		/// <summary>
		///   <para>Walks the whole volume and reports progress.</para>
		/// </summary>
		public override void Run()
		{
			ProgressChanged(StringTable.GetString59(), 0, ProgressStage.Init);

			try
			{
				ManageOutput();
				ScanEntries(FileSystemEntries, StringTable.GetString59(), 0);
			}
			catch (Exception ex)
			{
				Log.WriteError(StringTable.GetErrorPrefix() + ex.Message);
				Log.WriteException(ex);
			}

			// Completion is raised even after an error, so listeners are never left waiting.
			Completed(Directory());

			ProgressChanged(StringTable.GetString59(), 100, ProgressStage.Done);
		}

		/// <summary>
		///   <para>Walks the entries of HFS(+) volume recursively.</para>
		/// </summary>
		/// <param name="list">
		///   <para>File system entries of one directory.</para>
		/// </param>
		/// <param name="label">
		///   <para>Directory path.</para>
		/// </param>
		void ScanEntries(List<FileEntry> list, string label, int depth)
		{
			// Same depth cap as the table walk, against folder cycles in a damaged catalog.
			if (depth > 64) return;
			ItemTable vtrunk = Catalog.Root((int) Catalog.Header.RootNode);

			for (var v_cont_0 = 0; v_cont_0 < list.Count; v_cont_0++)
			{
				SectionBase vindex = (SectionBase) list[v_cont_0];
				vindex.DirName = label;

				if (vindex is ShortSection)
				{
					vindex.Properties = new List<FileEntry>();
					LoadTable(vindex.FileFolderNumber, vindex.Properties, vtrunk, 0);

					// A false result from the progress handler stops the scan of this level.
					if (Scan() && !ProgressChanged(StringTable.GetScanningPrefix() + vindex.Name, v_cont_0 * 100.0 / list.Count, ProgressStage.Search))
					{
						return;
					}

					try
					{
						ScanEntries(vindex.Properties, vindex.DirName + vindex.Name + Log.Separator, depth + 1);
					}
					catch (Exception ex)
					{
						Log.WriteError(StringTable.GetFolderErrorPrefix() + ex.Message);
						Log.WriteError(ex.StackTrace);
					}
				}
				else
				{
					SaveItem((FileEntry) vindex);
				}
			}
		}

		/// <summary>
		///   <para>Copies the data of a file to a stream.</para>
		/// </summary>
		/// <param name="node">
		///   <para>File entry to export.</para>
		/// </param>
		/// <param name="stream">
		///   <para>Destination stream.</para>
		/// </param>
		/// <param name="segment">
		///   <para>Maximum number of bytes to copy, or 0 for the whole file.</para>
		/// </param>
		public override void ExtractFile(FileEntry node, Stream stream, ulong segment)
		{
			ExtendedSection table = (ExtendedSection) node;
			ChunkTrio vextents = table.PickSpan();

			long vn_DataOffsetCalculated = 0;

			// Calculate data increment total from extents N records.

			for (var i = 0; i < vextents.Quads.Length; i++)
			{
				if (vextents.Quads[i].BlockCount > 0)
				{
					// Extents with a zero block count add nothing; only positive counts enter the
					// total.
					vn_DataOffsetCalculated += vextents.Quads[i].BlockCount * BootSector.AllocationBlockSize;
				}
			}

			//
			// Sometimes calculated size is greater than the one reported
			// by the director table (so we take it).
			//

			if (vn_DataOffsetCalculated > table.FileSize)
			{
				vn_DataOffsetCalculated = table.FileSize;
			}

			// A segment of 0 means no extra limit; a nonzero segment only ever shrinks the length,
			// never extends it past the file size.
			if (segment > 0)
			{
				if (segment < (ulong) vn_DataOffsetCalculated)
				{
					vn_DataOffsetCalculated = (long) segment;
				}
			}

			// The shared cache is seeked and then read, so both steps must run under one lock or
			// another export could move the position between them.
			lock (Cache())
			{
				// Each extent is copied from its own start block; the running remainder limits the
				// last copy so no bytes past the capped length are written. Example: 4096-byte
				// blocks, extents of 3 and 5 blocks, file size 20000: the first copies 12288, the
				// second copies 7712, then the loop stops.
				for (var v_count = 0; v_count < vextents.Quads.Length; v_count++)
				{
					long v_index = GetAbsoluteOffset(vextents.Quads[v_count].StartBlock);

					Cache().Seek(v_index);

					long vExtentStream = vextents.Quads[v_count].BlockCount * BootSector.AllocationBlockSize;
					if (vExtentStream > vn_DataOffsetCalculated)
					{
						vExtentStream = vn_DataOffsetCalculated;
					}

					Cache().CopyTo(stream, vExtentStream);

					vn_DataOffsetCalculated -= vExtentStream;

					if (vn_DataOffsetCalculated <= 0)
					{
						break;
					}
				}
			}

			stream.Flush();
		}

		/// <summary>
		///   <para>Returns the offset of the first data block of a file.</para>
		/// </summary>
		/// <param name="node">
		///   <para>File entry.</para>
		/// </param>
		/// <returns>
		///   <para>Offset in the image, or 0.</para>
		/// </returns>
		public override long GetFileOffset(FileEntry node)
		{
			if (!(node is ExtendedSection))
			{
				return 0;
			}

			ChunkTrio vextents = ((ExtendedSection) node).PickSpan();
			// A file with no extents has no data block, so 0 is returned.
			if (vextents.Quads.Length == 0)
			{
				return 0;
			}

			return GetAbsoluteOffset(vextents.Quads[0].StartBlock);
		}

		/// <summary>
		///   <para>Calculates the size of the volume.</para>
		/// </summary>
		/// <returns>
		///   <para>Volume size in bytes.</para>
		/// </returns>
		public override long GetSize()
		{
			return BootSector.AllocationBlockSize * BootSector.AllocationBlocks;
		}

		/// <summary>
		///   <para>Returns true if the entry is a folder.</para>
		/// </summary>
		public override bool IsFolder(FileEntry node)
		{
			return node is ShortSection;
		}

		/// <summary>
		///   <para>Passes the metadata writer on to the header and the catalog.</para>
		/// </summary>
		public override void SetSource(MetadataWriter node)
		{
			base.SetSource(node);

			BootSector.SetSource(node);
			Catalog?.Header.SetSource(node);
		}

		/// <summary>
		///   <para>Converts an allocation block number to an offset in the image.</para>
		/// </summary>
		/// <param name="blockNo">
		///   <para>Allocation block number.</para>
		/// </param>
		/// <returns>
		///   <para>Calculated offset.</para>
		/// </returns>
		public long GetAbsoluteOffset(long blockNo)
		{
			// Block numbers count from the volume start plus the header size. Example: offset 0,
			// size 1024, 4096-byte blocks, block 2 gives 1024 + 8192 = 9216.
			return base.GetPartitionOffset() + BootSector.Size + blockNo * BootSector.AllocationBlockSize;
		}
	}
}
