/*
 * Reads a volume whose 512-byte boot sector is parsed in the constructor, then walks its directory
 * tree of 64-byte records to list files and extract their contents. The constructor records the
 * boot-sector fields and loads the root's children at once. ScanVolume then recurses through
 * ScanDirectory, which loads each subdirectory's children as it reaches them and passes each file
 * to AddEntry. Every read locks the shared reader, because each read depends on the Seek just
 * before it. ExtractEntry either decompresses a file in memory or copies its raw bytes, found at
 * its sector number times the cluster size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Imaging;
using App.Errors;
using Compression;
using DiskDigger;
using Framework;
using ViewModels;

namespace FormatReaders;

public class RedSeaVolume : VolumeBase
{
	/// <summary>
	/// One 64-byte directory record: 2 bytes of attributes, a 38-byte name, then sector, size and
	/// timestamp as 8-byte little-endian values (2+38+8+8+8 = 64).
	/// </summary>
	public class RedSeaEntry : FolderItem
	{
		/// <summary>
		/// LoadChildren uses this as its end-of-directory test; the parsing constructor leaves it
		/// false unless the name is non-empty.
		/// </summary>
		public bool isValid;

		public ushort Attributes;

		public long SectorOffset;

		public RedSeaEntry()
		{
			isValid = true;
		}

		public RedSeaEntry(VolumeBase volume, byte[] data, int offset)
			: base(volume)
		{
			int pos = offset;
			Attributes = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, pos));
			pos += 2;
			Caption = EndianConverter.CleanText(EndianConverter.Ascii.GetString(data, pos, 38));
			pos += 38;
			// An empty name marks an unused slot: the remaining fields are not read and isValid
			// stays false, which ends the directory listing.
			if (Caption.Length != 0)
			{
				SectorOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, pos));
				pos += 8;
				Size = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, pos));
				pos += 8;
				ulong timestamp = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, pos));
				try
				{
					// The high 32 bits count days and the low 32 bits a fraction of a day; low =
					// 49710 gives 49710 * 10,000,000 / 49710 = 10,000,000 ticks, one second. If
					// DateTime throws on a result out of range, the exception is swallowed and the
					// three dates stay unset.
					long days = (long)((timestamp >> 32) & 0xFFFFFFFFu);
					long ticks = (long)((timestamp & 0xFFFFFFFFu) * 10000000) / 49710;
					CreatedOn = (ModifiedOn = (AccessedOn = new DateTime(0L).AddDays(days).AddYears(-1).AddTicks(ticks)));
				}
				catch
				{
				}
				isValid = true;
			}
		}
	}

	private CompletedHandler completedHandler;
	private ProgressHandler progressHandler;

	private readonly long sectorCount;

	private readonly long signature;

	private readonly long driveOffset;

	private readonly long rootSector;

	private readonly long bitmapSectors;

	private readonly long uniqueId;

	private readonly RedSeaEntry rootEntry;

	/// <summary>
	/// Adds a handler without a lock: if another thread replaced the field between the read and
	/// CompareExchange, the loop rebuilds the combined delegate from the new value and retries.
	/// </summary>
	public override void AddCompletedHandler(CompletedHandler value)
	{
		CompletedHandler current = completedHandler;
		CompletedHandler previous;
		do
		{
			previous = current;
			CompletedHandler combined = (CompletedHandler)Delegate.Combine(previous, value);
			current = System.Threading.Interlocked.CompareExchange(ref completedHandler, combined, previous);
		}
		while ((object)current != previous);
	}

	/// <summary>
	/// Same compare-and-retry scheme as AddCompletedHandler, for progress callbacks.
	/// </summary>
	public override void AddProgressHandler(ProgressHandler value)
	{
		ProgressHandler current = progressHandler;
		ProgressHandler previous;
		do
		{
			previous = current;
			ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, value);
			current = System.Threading.Interlocked.CompareExchange(ref progressHandler, combined, previous);
		}
		while ((object)current != previous);
	}

	public RedSeaVolume(DiskReader reader, long offset)
		: base(reader, offset)
	{
		base.SetPartitionType(PartitionType.RedSea);
		SetClusterSize(512);
		byte[] array = new byte[GetClusterSize()];
		int pos;
		lock (reader)
		{
			reader.Seek(offset);
			reader.Read(array, 0, GetClusterSize());
		}
		// Boot-sector layout: a 4-byte signature at byte 3, one skipped byte at 7, then five
		// 8-byte fields from byte 8 on, in the order they are read below.
		pos = 3;
		signature = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
		pos += 4;
		pos++;
		driveOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, pos));
		pos += 8;
		sectorCount = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, pos));
		pos += 8;
		rootSector = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, pos));
		pos += 8;
		bitmapSectors = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, pos));
		pos += 8;
		uniqueId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, pos));
		pos += 8;
		// Attribute 16 sets the 0x10 bit that IsDirectory tests, so LoadChildren reads this root.
		rootEntry = new RedSeaEntry
		{
			SectorOffset = rootSector,
			Attributes = 16,
			Caption = Messages.aC(),
			DefaultTitle = Messages.aC()
		};
		// includeAll keeps the first two records, which subdirectory listings skip through the
		// count > 2 test.
		LoadChildren(rootEntry, true);
	}

	public override long GetVolumeSize()
	{
		// Sector count times 512; for example, 1000 sectors give 512,000 bytes. This is also the
		// bound used for reads in LoadChildren and ExtractEntry.
		return sectorCount * GetClusterSize();
	}

	public override void WriteProperties(PropertyWriter writer)
	{
		base.WriteProperties(writer);
		writer.Add(Messages.HR(), signature, true);
		writer.Add(Messages.Gv(), sectorCount, true);
		writer.Add(Messages.abY(), driveOffset, true);
		writer.Add(Messages.aby(), rootSector, true);
		writer.Add(Messages.abZ(), bitmapSectors, true);
		writer.Add(Messages.abz(), uniqueId, true);
	}

	public override void ExtractEntry(FolderItem item, Stream output, ulong length)
	{
		RedSeaEntry entry = (RedSeaEntry)item;
		lock (GetReader())
		{
			try
			{
				// Decompression is tried only for names ending in the Messages.aCa() suffix, with
				// a size that is non-negative, fits in an array and does not run past the volume
				// end; any other entry, or a thrown error, takes the raw copy.
				if (entry.Caption.ToLower().EndsWith(Messages.aCa()) && entry.Size >= 0 && entry.Size <= Array.MaxLength && entry.Size <= GetVolumeSize() - entry.SectorOffset * GetClusterSize())
				{
					GetReader().Seek(entry.SectorOffset * GetClusterSize());
					using MemoryStream memoryStream = new MemoryStream();
					GetReader().CopyTo(memoryStream, entry.Size);
					byte[] bytes = memoryStream.ToArray();
					// Decoded in memory first, so a failure partway leaves output untouched for the
					// raw copy below.
					using MemoryStream decoded = new MemoryStream();
					new Decompressor().Decompress(bytes, bytes.Length, decoded);
					decoded.WriteTo(output);
					return;
				}
			}
			catch (Exception ex)
			{
				EndianConverter.Log(Messages.aCB());
				EndianConverter.LogException(ex);
			}
			GetReader().Seek(entry.SectorOffset * GetClusterSize());
			GetReader().CopyTo(output, entry.Size);
		}
	}

	/// <summary>
	/// Returns the parent path that ScanDirectory stored in DefaultTitle; it ends with a separator
	/// and leaves out the item's own name.
	/// </summary>
	public override string GetPath(FolderItem item)
	{
		return item.DefaultTitle;
	}

	public override long GetEntryOffset(FolderItem item)
	{
		return ((RedSeaEntry)item).SectorOffset * GetClusterSize();
	}

	public override bool IsDirectory(FolderItem item)
	{
		return (((RedSeaEntry)item).Attributes & 0x10) != 0;
	}

	/// <summary>
	/// Loads a directory's records only if it has none yet. The call resolves to the private
	/// overload with includeAll false.
	/// </summary>
	public override void LoadChildren(FolderItem item)
	{
		RedSeaEntry entry = (RedSeaEntry)item;
		if (IsDirectory(entry) && (entry.Children == null || entry.Children.Count <= 0))
		{
			LoadChildren(entry);
		}
	}

	public override bool IsFolderNode(FolderItem item)
	{
		return false;
	}

	/// <summary>
	/// Reads 512-byte sectors one after another after a single Seek, parsing 512 / 64 = 8 records
	/// per sector. It stops at the volume end, after Size bytes when Size is positive, or at the
	/// first record with an empty name. Records named Messages.gx() or Messages.cr() are never
	/// added. Children is assigned before reading, so a directory that yields no records keeps an
	/// empty list and is read again on the next call.
	/// </summary>
	private void LoadChildren(RedSeaEntry entry, bool includeAll = false)
	{
		if (!IsDirectory(entry) || (entry.Children != null && entry.Children.Count > 0))
		{
			return;
		}
		entry.Children = new List<FolderItem>();
		lock (GetReader())
		{
			byte[] array = new byte[4096];
			GetReader().Seek(entry.SectorOffset * GetClusterSize());
			int entriesPerSector = GetClusterSize() / 64;
			bool more = true;
			int count = 0;
			long bytesRead = 0;
			while (more)
			{
				// A negative sector, or a position at or past the volume end, ends the read.
				if (entry.SectorOffset < 0 || entry.SectorOffset * GetClusterSize() + bytesRead >= GetVolumeSize())
				{
					break;
				}
				GetReader().Read(array, 0, GetClusterSize());
				for (int i = 0; i < entriesPerSector; i++)
				{
					if (entry.Size > 0 && bytesRead >= entry.Size)
					{
						more = false;
						break;
					}
					RedSeaEntry child = new RedSeaEntry(this, array, i * 64);
					bytesRead += 64;
					if (!child.isValid)
					{
						more = false;
						break;
					}
					count++;
					if (!(child.Caption == Messages.gx()) && !(child.Caption == Messages.cr()))
					{
						if (includeAll || count > 2)
						{
							entry.Children.Add(child);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Walks the tree from the root after resetting the results. Completion is reported with
	/// GetResults even when the walk threw, because exceptions here are only logged.
	/// </summary>
	public override void ScanVolume()
	{
		progressHandler(Messages.aC(), 0.0, ProgressStage.Started);
		try
		{
			ResetEntries();
			rootEntry.DefaultTitle = Messages.aC();
			ScanDirectory(rootEntry, 0);
		}
		catch (Exception ex)
		{
			EndianConverter.Log(ex.Message);
			EndianConverter.Log(ex.StackTrace);
		}
		completedHandler(GetResults());
		progressHandler(Messages.aC(), 100.0, ProgressStage.Finished);
	}

	/// <summary>
	/// Recursion stops below depth 64. A false return from the progress handler breaks only this
	/// directory's loop; the caller's loop goes on with its next child.
	/// </summary>
	private void ScanDirectory(RedSeaEntry entry, int depth)
	{
		if (entry.Children == null || depth > 64)
		{
			return;
		}
		for (int index = 0; index < entry.Children.Count; index++)
		{
			RedSeaEntry child = (RedSeaEntry)entry.Children[index];
			// Each child stores its parent's full path: the parent's path, then the parent's name,
			// then a separator.
			child.DefaultTitle = entry.DefaultTitle + entry.Caption + EndianConverter.PathSeparator;
			if (IsDirectory(child))
			{
				if (IsReportingProgress() && !progressHandler(Messages.aax() + child.Caption, (double)index * 100.0 / (double)entry.Children.Count, ProgressStage.Running))
				{
					break;
				}
				LoadChildren(child);
				ScanDirectory(child, depth + 1);
			}
			else
			{
				// Only files are added to the results; directories are recursed into but not
				// added.
				AddEntry(child);
			}
		}
	}
}
