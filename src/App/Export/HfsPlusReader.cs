/*
 * Reads a volume's header and catalog tree from a block device, lists its folders and files as
 * FileEntry objects, and copies a file's contents by walking its data fork extents. The
 * constructor parses the 512-byte header, builds the catalog, and fills bfw with the entries whose
 * parent ID is 1. If there is exactly one such entry, it steps into that entry. Run then walks bfw
 * recursively through ScanFolder. For each folder, ScanFolder calls CollectRecords against the
 * catalog node read from Catalog.bzy.cag. Progress and completion are raised through the two
 * delegate fields. CopyData, GetOffset and GetSize all scale extent and header values by
 * VolumeHeader.bzh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Cleanup;
using App.Text;
using Core;
using FileModel;
using Format;

namespace App.Export
{
	public class HfsPlusReader : FileSystems.FileSystemBase
	{
		public VolumeHeaderData VolumeHeader;
		public CatalogTree Catalog;

		// events...
		private Core.FileSystemBase.CompletedHandler completed;
		/// <summary>
		/// Receives a message, a percentage and a stage. Inside ScanFolder its return value can
		/// stop a folder's listing.
		/// </summary>
		private Core.FileSystemBase.ProgressHandler progressChanged;

		public HfsPlusReader(BlockDevice device, long partitionOffset)
			: base(device, partitionOffset)
		{
			this.A(DiskDigger.PartitionType.HFSPlus);

			byte[] buf = new byte[512];
			// The header is read from 2 * 512 = 1024 bytes past F().
			device.B(this.F() + 2 * 512);
			device.A(buf, 0, 512);

			VolumeHeader = new VolumeHeaderData(buf, 0);
			
			this.a((int)VolumeHeader.bzh);

			Catalog = new CatalogTree(device, this.F(), VolumeHeader.bzh, VolumeHeader.bzn);

			// Every CollectRecords search starts from the node numbered by Catalog.bzy.cag.
			IndexNode fBTree = Catalog.A(this, (int)Catalog.bzy.cag);
			this.CollectRecords(1, bfw, fBTree, 0);

			// aqu takes the name of the first top-level entry. It stays unset when no entry was
			// found.
			if (bfw.Count > 0)
				aqu = bfw[0].aoy;

			if (bfw.Count == 1)
			{
				// A single root entry is expanded to reach the real files.
				try
				{
					// Any failure here is swallowed, which leaves bfw holding just the single
					// entry.
					this.LoadChildren((CatalogRecord)bfw[0]);
					if (bfw[0].api != null && bfw[0].api.Count > 0)
						bfw = bfw[0].api;
				}
				catch { }
			}
		}

		/// <summary>
		/// Expects a CatalogRecord; any other FileEntry throws InvalidCastException on the cast.
		/// </summary>
		public override void VisitRecord(FileEntry entry)
		{
			this.LoadChildren((CatalogRecord)entry);
		}


		/// <summary>
		/// Gives record.api a fresh list on each call, so repeated calls re-read the catalog
		/// instead of appending duplicates.
		/// </summary>
		public void LoadChildren(CatalogRecord record)
		{
			IndexNode fBTree = Catalog.A(this, (int)Catalog.bzy.cag);
			record.api = new List<FileEntry>();
			this.CollectRecords(record.bfy, record.api, fBTree, 0);
		}

		/// <summary>
		/// Collects the files/folders whose parent is "iVirtualCabinetID" into the "files" list.
		/// </summary>
		private void CollectRecords(uint iVirtualCabinetID, List<FileEntry> files, IndexNode fBTree, int iLoopDetector)
		{
			// Capping the depth at 64 stops a cyclic or corrupt tree from recursing without end.
			if (iLoopDetector > 64)
				return;

			if (fBTree.cab.cac == HeaderKind.B || fBTree.cab.cac == HeaderKind.b)
				return;

			else if (fBTree.cab.cac == HeaderKind.A)
			{
				// In an index node, it descends into every child whose key bgb is at most the
				// target, because one parent's records can span several children. For example,
				// keys 1, 16 and 40 with target 20 visit the first two children.
				for (int i = 0; i < ((BranchNode)fBTree).A.Length; i++)
				{
					if (((BranchNode)fBTree).A[i].bgb <= iVirtualCabinetID)
					{
						IndexNode tmpObject = Catalog.A(this, (int)((BranchNode)fBTree).A[i].a);
						this.CollectRecords(iVirtualCabinetID, files, tmpObject, iLoopDetector + 1);
					}
				}

				return;
			}

			// In a leaf node, records are in key order, so the scan breaks at the first key above
			// the target.
			foreach (ItemRecordBase ghn in ((BranchNode)fBTree).A)
			{
				if (ghn.bgb > iVirtualCabinetID)
				{
					break;
				}
				if (ghn.bgb == iVirtualCabinetID)
				{
					// A folder wins when both a folder and a file are set. Thread records (bge)
					// are never added.
					if (ghn.bgd != null)
					{
						files.Add(ghn.bgd);
					}
					else if (ghn.bgc != null)
					{
						files.Add(ghn.bgc);
					}
				}
			}
			return;
		}

		/// 
		/// Overridden methods
		/// 

		public override void Run()
		{
			this.progressChanged(StringTable.GetString59(), 0, ProgressStage.A);
			try
			{
				this.h();

				string sPath = StringTable.GetString59();

				this.ScanFolder(bfw, sPath, 0);

			}
			catch (Exception e)
			{
				// Errors are logged rather than rethrown, so completion and the final 100 percent
				// progress still fire.
				Log.D(StringTable.GetString3008() + e.Message);
				Log.A(e); // log the stack trace
			}

			this.completed(this.I());
			this.progressChanged(StringTable.GetString59(), 100, ProgressStage.b);

		}

		
		// Directory listing recursion method
		private void ScanFolder(List<FileEntry> al, string sPath, int iLoopCnt)
		{
			// This is the same 64-level cap that CollectRecords uses.
			if (iLoopCnt > 64)
				return;

			IndexNode fBTree = Catalog.A(this, (int)Catalog.bzy.cag);

			for (int i = 0; i < al.Count; i++)
			{
				CatalogRecord node = (CatalogRecord)al[i];
				// apl holds the path of the containing folder, not the entry's own name.
				node.apl = sPath;

				if (node is FolderRecord)
				{
					node.api = new List<FileEntry>();
					this.CollectRecords(node.bfy, node.api, fBTree, 0);
					// When i() is true, a false return from the progress handler ends this
					// folder's listing. Callers further up keep looping.
					if (this.i() && !this.progressChanged(StringTable.GetString2435() + node.aoy, (double)i * 100 / node.api.Count, ProgressStage.a))
						return;

					try
					{
						// The child path is the parent path plus the folder name plus Log.awj. A
						// failing subfolder is logged and its siblings are still scanned.
						this.ScanFolder(node.api, node.apl + node.aoy + Log.awj, iLoopCnt + 1);
					}
					catch (Exception e)
					{
						Log.D(StringTable.GetString3009() + e.Message);
						Log.D(e.StackTrace);
					}
				}
				else
				{
					this.F((FileEntry)node);
				}
			}
		}

		public override void CopyData(FileEntry entry, System.IO.Stream output, ulong iMaxCapacity)
		{
			// Throws InvalidCastException for anything that is not a FileRecord.
			FileRecord fDataChunk = (FileRecord)entry;

			long iExactSize = 0;
			// Sums each extent's a field times bzh. For example, extents of 3 and 2 with bzh 4096
			// give 20480 bytes, which is then clipped to apa and to iMaxCapacity when that is
			// nonzero.
			for (int i = 0; i < fDataChunk.DataFork.bzr.Length; i++)
			{
				if (fDataChunk.DataFork.bzr[i].a > 0)
					iExactSize += fDataChunk.DataFork.bzr[i].a * VolumeHeader.bzh;
			}

			// make sure exact size doesn't exceed the logical size
			if (iExactSize > fDataChunk.apa)
				iExactSize = fDataChunk.apa;

			// make sure our read size is constrained to the iMaxCapacity
			if (iMaxCapacity > 0 && iExactSize > (long)iMaxCapacity)
				iExactSize = (long)iMaxCapacity;

			// Holding the lock on f() keeps each B call and the A call after it together, without
			// another thread's calls on f() in between.
			lock (this.f())
			{

				for (int i = 0; i < fDataChunk.DataFork.bzr.Length; i++)
				{
					long addr = (fDataChunk.DataFork.bzr[i].A) * (long)VolumeHeader.bzh + this.F();
					
					this.f().B(addr);

					// write the file
					long iCurSize = (fDataChunk.DataFork.bzr[i].a) * (long)VolumeHeader.bzh;
					// This copies only what remains. For example, with 20480 clipped to 10000, the
					// first 12288-byte extent copies 10000 bytes, the remainder reaches 0, and the
					// loop breaks.
					if (iCurSize > iExactSize)
						iCurSize = iExactSize;
					this.f().A(output, iCurSize);

					iExactSize -= iCurSize;
					if (iExactSize <= 0)
						break;
				}

			}
			output.Flush();
		}

		public override long GetOffset(FileEntry entry)
		{
			if (entry is not FileRecord)
				return 0;

			FileRecord fDataChunk = (FileRecord)entry;
			if (fDataChunk.DataFork.bzr == null || fDataChunk.DataFork.bzr.Length == 0)
				return 0;
			// Only the first extent's address is returned; later extents may lie elsewhere.
			return this.F() + fDataChunk.DataFork.bzr[0].A * (long)VolumeHeader.bzh;
		}

		public override long GetSize()
		{
			// Casting bzh to long first makes the multiplication run in 64 bits.
			return (long)VolumeHeader.bzh * VolumeHeader.bzi;
		}
        

		public override bool IsFolder(FileEntry entry)
		{
			return entry is FolderRecord;
		}

		public override void Configure(MetadataWriter writer)
		{
			base.Configure(writer);

			this.VolumeHeader.A(writer);
			this.Catalog.bzy.A(writer);
		}

		// events...
		public override void AddCompleted(Core.FileSystemBase.CompletedHandler handler)
		{
			// This compare-and-swap loop retries Combine until no other thread replaced the
			// delegate in between, so concurrent subscriptions are not lost.
			Core.FileSystemBase.CompletedHandler current = this.completed;
			Core.FileSystemBase.CompletedHandler previous;
			do
			{
				previous = current;
				var combined = (Core.FileSystemBase.CompletedHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref this.completed, combined, previous);
			}
			while (current != previous);
		}

		/// <summary>
		/// Uses the same lock-free retry loop as AddCompleted.
		/// </summary>
		public override void AddProgressChanged(Core.FileSystemBase.ProgressHandler handler)
		{
			Core.FileSystemBase.ProgressHandler current = this.progressChanged;
			Core.FileSystemBase.ProgressHandler previous;
			do
			{
				previous = current;
				var combined = (Core.FileSystemBase.ProgressHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref this.progressChanged, combined, previous);
			}
			while (current != previous);
		}
	}
}
