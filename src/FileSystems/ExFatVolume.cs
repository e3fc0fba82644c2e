/*
 * Lists deleted files found by an exFAT reader as a flat set of entries with no children.
 * ScanEntries runs only once. It gives each deleted record a device offset in one of three ways.
 * It uses the record's cluster position when that falls inside the partition. Failing that, it
 * borrows the offset of an unused FileRecord with the same size and a matching extension.
 * Otherwise it gives the record a unique negative placeholder. The three counters tally these
 * outcomes. ExcludeOffsets must be called before ScanEntries for its set to take effect.
 * CopyContent reads entries straight from their stored offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FileSystems;

using Core;
using Format;
using App.Views;
using App.Views2;
using App.Text;
using App.Cleanup;
using Support;

public class ExFatVolume : FileSystemBase, IRecoverySource
{
	private FileSystemBase.CompletedHandler foundHandler;

	private FileSystemBase.ProgressHandler progressHandler;

	/// <summary>
	/// Adds a handler without a lock. The CompareExchange loop retries if another thread changed
	/// the field first, so no handler is lost.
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

	private readonly ExFatReader reader;

	private readonly long partitionLength;

	/// <summary>
	/// Set by the first ScanEntries call, so later calls return an empty list.
	/// </summary>
	private bool scanned;

	/// <summary>
	/// Offsets in this set are dropped by ScanEntries when they match a cluster-derived position.
	/// </summary>
	private ISet<long> excludedOffsets;

	public override int GetSectorSize()
	{
		return this.reader.C();
	}

	public int RecoveredCount { get; private set; }

	public int FragmentedCount { get; private set; }

	public int UnknownCount { get; private set; }

	public bool HasData => this.reader.a() > 0;

	public void ExcludeOffsets(ISet<long> knownOffsets, ISet<long> excluded)
	{
		this.excludedOffsets = excluded;
	}

	public ExFatVolume(BlockDevice device, long offset, long length)
		: base(device, offset)
	{
		((FileSystemBase)this).A(DiskDigger.PartitionType.exFAT);
		((FileSystemBase)this).A(true);
		((FileSystemBase)this).aqx = true;
		this.partitionLength = length;
		((FileSystemBase)this).aqu = StringTable.GetString2620();
		this.reader = new ExFatReader(device, offset, length);
	}

	public override void WriteSector(long offset, byte[] data, int count)
	{
		try
		{
			this.reader.chz(offset, data, count);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Only FileRecords with a positive size and an apb whose c() is true are grouped by size (apa)
	/// for matching.
	/// </summary>
	public List<FileEntry> ScanEntries(IEnumerable<FileRecord> records)
	{
		List<FileEntry> list = new List<FileEntry>();
		if (this.scanned)
		{
			return list;
		}
		this.scanned = true;
		this.reader.E();
		this.reader.e();
		Dictionary<long, List<FileRecord>> dictionary = new Dictionary<long, List<FileRecord>>();
		foreach (FileRecord record in records)
		{
			if (record.apb != null && record.apb.c() && record.apa > 0L)
			{
				if (!dictionary.TryGetValue(record.apa, out List<FileRecord> value))
				{
					value = new List<FileRecord>();
					dictionary[record.apa] = value;
				}
				value.Add(record);
			}
		}
		HashSet<FileRecord> hashSet = new HashSet<FileRecord>();
		// Placeholder offsets count down from -1, so each unmatched entry gets a distinct negative
		// value: -1, -2, and so on.
		long k = -1L;
		foreach (DeletedRecord item in this.reader.chz())
		{
			if (item.chc)
			{
				continue;
			}
			long num = -1L;
			// A cluster-derived offset is used only when D() is true, the cluster number is 2 or
			// more, and the size is positive. It must also fall within [F(), F() +
			// partitionLength).
			if (this.reader.D() && item.chd >= 2 && item.B > 0L)
			{
				long num2 = this.reader.C(item.chd);
				if (num2 >= base.F() && num2 < base.F() + partitionLength)
				{
					num = num2;
				}
			}
			// Entries without a real offset are always kept. Entries with one are dropped only
			// when the excluded set contains it.
			if (num < 0 || excludedOffsets == null || !excludedOffsets.Contains(num))
			{
				FileEntry val = new FileEntry(this);
				val.aoy = item.chb;
				val.apa = item.B;
				val.apm = item.chf;
				val.apn = item.chg;
				val.apo = item.chh;
				((DiskEntry)val).A(true);
				val.apl = this.reader.c(item.b);
				FileEntry item2 = val;
				if (num >= 0)
				{
					item2.aoz = num;
					item2.apq = FileOrigin.A;
					this.RecoveredCount++;
				}
				else
				{
					if (FindMatch(item, dictionary, hashSet, out FileRecord match))
					{
						if (match != null)
						{
							// Marking the match as used stops one FileRecord from being assigned
							// to two deleted entries.
							hashSet.Add(match);
							item2.aoz = match.aoz;
							item2.apb = match.apb;
							item2.apq = FileOrigin.B;
							this.FragmentedCount++;
						}
					}
					else
					{
						item2.aoz = k--;
						item2.apq = FileOrigin.b;
						this.UnknownCount++;
					}
				}
				list.Add(item2);
			}
		}
		return list;
	}

	/// <summary>
	/// Matches a deleted record to a FileRecord of the same size whose apb.b() contains the
	/// lowercase extension. For example, "photo.JPG" of 20000 bytes needs "jpg" and a record of
	/// 20000 bytes. Names with no dot or a trailing dot never match.
	/// </summary>
	private static bool FindMatch(DeletedRecord record, Dictionary<long, List<FileRecord>> bySize, HashSet<FileRecord> used, out FileRecord match)
	{
		match = null;
		if (record.B <= 0)
		{
			return false;
		}
		int num = record.chb.LastIndexOf('.');
		if (num < 0 || num == record.chb.Length - 1)
		{
			return false;
		}
		string text = record.chb.Substring(num + 1).ToLowerInvariant();
		if (!bySize.TryGetValue(record.B, out List<FileRecord> value))
		{
			return false;
		}
		foreach (FileRecord item in value)
		{
			if (!used.Contains(item) && item.apb.b().Contains(text))
			{
				match = item;
				return true;
			}
		}
		return false;
	}

	public override long GetTotalSize()
	{
		return this.partitionLength;
	}

	public override long GetPhysicalOffset(FileEntry entry)
	{
		// This can be a negative placeholder for entries whose location is unknown.
		return entry.aoz;
	}

	public override string GetPath(FileEntry entry)
	{
		return entry.apl;
	}

	public override bool HasChildren(FileEntry entry)
	{
		return false;
	}

	public override void CopyContent(FileEntry entry, Stream output, ulong maxLength)
	{
		// Negative placeholder offsets copy nothing.
		if (entry.aoz >= 0 && entry.aoz < base.F() + partitionLength)
		{
			long num = entry.apa;
			if (maxLength > 0 && num > (long)maxLength)
			{
				num = (long)maxLength;
			}
			// The length is clipped to what remains of the partition. For example, with the
			// partition at 0 and 1,000,000 bytes long, an entry at 999,000 with apa 5000 copies
			// 1000 bytes.
			long num2 = base.F() + partitionLength - entry.aoz;
			if (num > num2)
			{
				num = num2;
			}
			if (num > 0)
			{
				lock (this.f())
				{
					this.f().B(entry.aoz);
					this.f().A(output, num);
				}
				output.Flush();
			}
		}
	}
}
