/*
 * Reads an ext4 volume and exposes its files as a tree of entries. The constructor reads the
 * superblock-style header at volume offset 1024 and then reads the group descriptor table from a
 * fixed position. It then loads the root entry. LoadRecord finds each inode through the group
 * descriptors (ComputeRecordOffset) and caches it in bgg. LoadChildren reads a directory's data
 * blocks and parses the directory entries into child entries. Scan walks the tree from the root,
 * building each entry's path and reporting progress. Every device seek and read pair runs under a
 * lock on f(), so the position set by B is still in place for the read that follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace App.Export;

using Core;
using FileSystems;
using App.Views2;
using App.Text;
using Support;

public class Ext4Volume : CachingFileSystem
{
	public BootSector bootSector;

	public GroupDescriptor[] groupDescriptors;

	private FileSystemBase.CompletedHandler foundHandler;

	private FileSystemBase.ProgressHandler progressHandler;

	public FileEntry rootEntry;

	/// <summary>
	/// Adds a handler without a lock. If another thread replaced the field between the read and the
	/// CompareExchange, the loop combines again with the newer value, so no handler is lost.
	/// </summary>
	public override void AddFoundHandler(FileSystemBase.CompletedHandler handler)
	{
		FileSystemBase.CompletedHandler current = this.foundHandler;
		FileSystemBase.CompletedHandler previous;
		do
		{
			previous = current;
			FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref this.foundHandler, combined, previous);
		}
		while (current != previous);
	}

	public override void AddProgressHandler(FileSystemBase.ProgressHandler handler)
	{
		FileSystemBase.ProgressHandler current = this.progressHandler;
		FileSystemBase.ProgressHandler previous;
		do
		{
			previous = current;
			FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler)Delegate.Combine(previous, handler);
			current = Interlocked.CompareExchange(ref this.progressHandler, combined, previous);
		}
		while (current != previous);
	}

	public Ext4Volume(BlockDevice device, long offset)
		: base(device, offset)
	{
		((FileSystemBase)this).A(DiskDigger.PartitionType.ext4);
		lock (device)
		{
			this.bootSector = this.ReadBootSector(0);
			((FileSystemBase)this).aqu = this.bootSector.A();
			((FileSystemBase)this).a((int)this.bootSector.D);
			long num = this.bootSector.b();
			this.groupDescriptors = new GroupDescriptor[num];
			// The buffer holds one descriptor and is never smaller than 32 bytes, even when cjs is
			// smaller.
			byte[] array = new byte[(this.bootSector.cjs > 32) ? this.bootSector.cjs : 32];
			// The descriptor table starts at offset + D when D is above 2048, otherwise at offset
			// + 2048. For example, D = 4096 seeks to offset + 4096, and D = 1024 seeks to offset +
			// 2048.
			if (this.bootSector.D > 2048)
			{
				device.B(((FileSystemBase)this).F() + this.bootSector.D);
			}
			else
			{
				device.B(((FileSystemBase)this).F() + 2048);
			}
			// Descriptors are read back to back with no seek between them, so each read continues
			// where the previous one ended.
			for (int i = 0; i < num; i++)
			{
				device.A(array, 0, array.Length);
				this.groupDescriptors[i] = new GroupDescriptor(array, 0);
			}
		}
		// Needs groupDescriptors filled first, because GetEntry finds the inode through
		// ComputeRecordOffset.
		this.rootEntry = (FileEntry)this.GetEntry((uint)this.d());
		this.rootEntry.aoy = Log.awj.ToString();
	}

	public override void RegisterEntry(App.Cleanup.FileEntry entry)
	{
		this.LoadChildren((FileEntry)entry);
	}

	public override App.Cleanup.FileEntry GetEntry(long inode)
	{
		Record record = this.LoadRecord(inode);
		if (record == null)
		{
			return null;
		}
		FileEntry x = new FileEntry(this, record);
		this.LoadChildren(x);
		return x;
	}

	/// <summary>
	/// Fills entry.api only when the record has block runs and HasChildren is true; otherwise api
	/// is left unchanged.
	/// </summary>
	public void LoadChildren(FileEntry entry)
	{
		Record record = (Record)entry.a();
		if (record.ckf == null || record.ckf.Count == 0 || !this.HasChildren(entry))
		{
			return;
		}
		entry.api = new List<App.Cleanup.FileEntry>();
		long num = 0L;
		foreach (BlockRun item in record.ckf)
		{
			// The buffer size is the sum of each run's B * D. For example, runs with B = 1 and B =
			// 3 at D = 4096 give 16384 bytes.
			num += item.B * this.bootSector.D;
		}
		// Stops before allocating when the total is zero, negative or larger than a .NET array can
		// hold.
		if (num <= 0 || num > Array.MaxLength)
		{
			return;
		}
		byte[] array = new byte[num];
		int num2;
		lock (this.f())
		{
			num2 = 0;
			foreach (BlockRun item2 in record.ckf)
			{
				this.f().B(this.GetBlockOffset(item2.a));
				this.f().A(array, num2, (int)(item2.B * this.bootSector.D));
				num2 += (int)(item2.B * this.bootSector.D);
			}
		}
		// Parsing stops at the directory's own size (bgm), even though whole blocks were read.
		if (num > record.bgm)
		{
			num = record.bgm;
		}
		num2 = 0;
		// Each entry has an 8-byte header: a 4-byte inode number, a 2-byte entry length and the
		// name length. The loop needs all 8 bytes to be inside the buffer.
		while (num2 < num && num2 + 8 <= array.Length)
		{
			uint value = Log.a(BitConverter.ToUInt32(array, num2));
			num2 += 4;
			// An inode number above cir ends parsing, because the rest of the buffer cannot be
			// trusted.
			if (value > this.bootSector.cir)
			{
				break;
			}
			ushort num3 = Log.a(BitConverter.ToUInt16(array, num2));
			num2 += 2;
			// An entry length under 8 cannot even hold the header. Continuing would loop on the
			// same bytes or run backwards.
			if (num3 < 8)
			{
				break;
			}
			ushort num4;
			// When B() is true, the name length is one byte and the next byte is skipped.
			// Otherwise the name length is a 2-byte field.
			if (this.bootSector.B())
			{
				num4 = array[num2++];
				num2++;
			}
			else
			{
				num4 = Log.a(BitConverter.ToUInt16(array, num2));
				num2 += 2;
			}
			if (num4 > 255)
			{
				break;
			}
			if (num2 + Math.Min(num4, num3 - 8) > array.Length)
			{
				break;
			}
			int nameOffset = num2;
			// The cursor moves to the start of this entry plus its entry length. For example, an
			// entry at 0 with length 12 and a 3-byte name is followed by the next entry at 12.
			num2 += num3 - 8;
			Record childRecord = this.LoadRecord(value);
			// The cursor has already moved, so an entry whose inode cannot be located is simply
			// skipped.
			if (childRecord == null)
			{
				continue;
			}
			FileEntry x = new FileEntry(this, childRecord);
			// The name cannot run past its own entry, so its length is clamped to the entry length
			// minus 8.
			if (num3 - 8 < num4)
			{
				num4 = (ushort)(num3 - 8);
			}
			if (num4 > 0)
			{
				x.aoy = Encoding.UTF8.GetString(array, nameOffset, num4).Replace(StringTable.GetString117(), StringTable.GetString59());
			}
			// Entries with inode 0 are dropped, and so are the two names compared here.
			if (value > 0 && !x.aoy.Equals(StringTable.GetString278()) && !x.aoy.Equals(StringTable.GetString251()))
			{
				entry.api.Add(x);
			}
		}
		// Copies size, times and similar fields from each child's inode onto the entry, because
		// CopyContent relies on apa.
		foreach (FileEntry item3 in entry.api)
		{
			item3.apa = item3.a().bgm;
			item3.apo = item3.a().bgn;
			item3.apm = item3.a().bgp;
			item3.apn = item3.a().bgo;
		}
	}

	/// <summary>
	/// Index 0 reads the header at offset 1024. Any other index uses the fields of this.bootSector,
	/// so index 0 must be read first.
	/// </summary>
	private BootSector ReadBootSector(int index)
	{
		lock (this.f())
		{
			byte[] array = new byte[1024];
			if (index == 0)
			{
				this.f().B(base.F() + 1024);
				this.f().A(array, 0, 1024);
				return new BootSector(array, 0);
			}
			long num = this.bootSector.E * this.bootSector.D * index;
			this.f().B(base.F() + num);
			this.f().A(array, 0, 1024);
			return new BootSector(array, 0);
		}
	}

	public override RecordBase GetRecord(long inode)
	{
		return this.LoadRecord(inode);
	}

	/// <summary>
	/// Results are cached by inode number. Once the cache holds 65536 records, new ones are still
	/// returned but are no longer stored.
	/// </summary>
	public Record LoadRecord(long inode)
	{
		if (this.bgg.ContainsKey(inode))
		{
			return (Record)this.bgg[inode];
		}
		long num = this.ComputeRecordOffset(inode);
		// A zero offset means the inode's group is past the descriptor table.
		if (num == 0L)
		{
			Log.D(StringTable.GetString3069() + inode.ToString(StringTable.GetString132()));
			return null;
		}
		byte[] array = new byte[this.bootSector.cjg];
		lock (this.f())
		{
			this.f().B(num);
			this.f().A(array, 0, this.bootSector.cjg);
		}
		Record record = new Record(inode, array, 0, this);
		if (this.bgg.Count < 65536)
		{
			this.bgg[inode] = record;
		}
		return record;
	}

	public long ComputeRecordOffset(long inode)
	{
		// Inode numbers start at 1. For example, with F = 8192 and cjg = 256, inode 8194 is in
		// group 1 at slot 1, which is 256 bytes past that group's cju block.
		int num = (int)((inode - 1) / this.bootSector.F);
		if (num >= this.groupDescriptors.Length)
		{
			return 0L;
		}
		long num2 = (inode - 1) % this.bootSector.F * (long)this.bootSector.cjg;
		return this.GetBlockOffset(this.groupDescriptors[num].cju) + num2;
	}

	public long GetBlockOffset(long block)
	{
		// Turns a block number into an absolute device position by scaling it with GetSectorSize
		// and adding the volume start F().
		return base.F() + block * this.GetSectorSize();
	}

	public override string ReadName(App.Cleanup.FileEntry entry)
	{
		FileEntry obj = (FileEntry)entry;
		// Computed on first request and kept in obj.A, so later calls return the stored value.
		if (this.B(obj) && obj.A == null)
		{
			obj.A = base.A(obj, 4096u);
		}
		return obj.A ?? StringTable.GetString59();
	}

	public override void Scan()
	{
		this.progressHandler(StringTable.GetString59(), 0.0, ProgressStage.A);
		// Exceptions are logged and swallowed, so the found handlers and the final 100% progress
		// report still run after a partial scan.
		try
		{
			this.h();
			this.rootEntry.apl = StringTable.GetString59();
			this.ScanDirectory(this.rootEntry, 0);
		}
		catch (Exception ex)
		{
			Log.D(StringTable.GetString3070() + ex.Message);
		}
		this.foundHandler(this.I());
		this.progressHandler(StringTable.GetString59(), 100.0, ProgressStage.b);
	}

	private void ScanDirectory(FileEntry directory, int depth)
	{
		if (directory.api == null)
		{
			return;
		}
		// Recursion stops below depth 64, which guards against deep or looping directory
		// structures.
		if (depth > 64)
		{
			return;
		}
		for (int i = 0; i < directory.api.Count; i++)
		{
			FileEntry x = (FileEntry)directory.api[i];
			// A child's path is its parent's path, then the parent's name, then the separator. The
			// root's path is empty.
			x.apl = directory.apl + directory.aoy + Log.awj;
			if (this.HasChildren(x))
			{
				// The progress handler returning false stops the remaining siblings at this level.
				if (this.i() && !this.progressHandler(StringTable.GetString2435() + x.aoy, i * 100.0 / directory.api.Count, ProgressStage.a))
				{
					break;
				}
				this.LoadChildren(x);
				this.ScanDirectory(x, depth + 1);
			}
			else
			{
				this.F(x);
			}
		}
	}

	/// <summary>
	/// Inline data in ckg is written as is. Otherwise the block runs are copied in order up to the
	/// file size apa, further capped by maxLength when it is non-zero.
	/// </summary>
	public override void CopyContent(App.Cleanup.FileEntry entry, Stream output, ulong maxLength)
	{
		FileEntry obj = (FileEntry)entry;
		Record record = (Record)obj.a();
		if (record.ckg != null)
		{
			output.Write(record.ckg, 0, record.ckg.Length);
			return;
		}
		if (record.ckf == null || record.ckf.Count == 0)
		{
			return;
		}
		long num = 0L;
		for (int i = 0; i < record.ckf.Count; i++)
		{
			if (record.ckf[i].B > 0)
			{
				num += record.ckf[i].B * this.bootSector.D;
			}
		}
		if (num > obj.apa)
		{
			num = obj.apa;
		}
		if (maxLength > 0 && num > (long)maxLength)
		{
			num = (long)maxLength;
		}
		lock (this.f())
		{
			for (int j = 0; j < record.ckf.Count; j++)
			{
				long num2 = this.GetBlockOffset(record.ckf[j].a);
				this.f().B(num2);
				// Each run is clipped to the bytes still owed. For example, a size of 5000 with
				// two 4096-byte runs copies 4096 bytes and then 904.
				long num3 = record.ckf[j].B * this.bootSector.D;
				if (num3 > num)
				{
					num3 = num;
				}
				this.f().A(output, num3);
				num -= num3;
				if (num <= 0)
				{
					break;
				}
			}
		}
		output.Flush();
	}

	public override long GetPhysicalOffset(App.Cleanup.FileEntry entry)
	{
		Record record = (Record)((FileEntry)entry).a();
		if (record.ckf != null && record.ckf.Count > 0)
		{
			return this.GetBlockOffset(record.ckf[0].a);
		}
		// Entries with no data blocks report the position of their inode instead.
		return this.ComputeRecordOffset(record.bgh);
	}

	public override string GetPath(App.Cleanup.FileEntry entry)
	{
		return entry.apl;
	}

	public override long GetTotalSize()
	{
		// The volume size is cis multiplied by D.
		return this.bootSector.cis * this.bootSector.D;
	}

	public override void Configure(MetadataWriter writer)
	{
		base.Configure(writer);
		this.bootSector.A(writer);
	}
}
