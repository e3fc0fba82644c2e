/*
 * Presents a file of framed records as one contiguous byte range. Each record is a little-endian
 * 32-bit header (top four bits flags, low 28 bits length), then the data padded to an even size,
 * then a trailer equal to the header. The constructor checks the opening records, then
 * ParseFirstLevel walks the file once and merges adjacent equal-size data records into runs that
 * map virtual offsets to file offsets. ReadBlock and ReadVirtual serve reads through FindRun. They
 * share the stream with Seek32's header cache, so streamPosition records where the stream was
 * left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Errors;
using FileFormats;
using Framework;
using Imaging;

namespace App.Views
{
	public class ArchiveReader : BufferedFileReader
	{
		/// <summary>
		/// Runs in increasing virtual order with no gaps between them, as ParseFirstLevel builds
		/// them. FindRun's binary search depends on this ordering.
		/// </summary>
		private readonly BlockRun[] runs;
		private int lastRunIndex;
		private int cacheLength;
		/// <summary>
		/// Counts sequences of blocks closed by a zero header, plus one more if the scan stops
		/// while a sequence is still open.
		/// </summary>
		private int recordError;
		private long blockCount;

		public int RecordError()
		{
			return recordError;
		}

		private void SetRecordError(int value)
		{
			recordError = value;
		}

		public long GetBlockCount()
		{
			return blockCount;
		}

		private void SetBlockCount(long value)
		{
			blockCount = value;
		}

		public ArchiveReader(string filename, int bytesPerSector) : base(filename, bytesPerSector)
		{
			// The cache must exist before VerifyHeader, because every header read goes through
			// Seek32. A cacheOffset of -1 with cacheLength zero forces the first Seek32 to reload.
			cache = new byte[0x10000];
			cacheOffset = -1;
			streamPosition = -1;
			VerifyHeader();
			runs = ParseFirstLevel();
			if (runs.Length == 0)
			{
				throw new ApplicationException(Messages.QV());
			}
			var lastRun = runs[runs.Length - 1];
			// The runs abut, so the end of the last run is the total virtual length. The sector
			// count below is truncated by integer division.
			base.SetLength(lastRun.start + lastRun.GetSpan());
			base.SetSectorCount(GetLength() / SectorSize());
			((DiskReader)this).SetFormatName(Messages.alk());
			SetDescription(Messages.alL() + GetBlockCount() + Messages.all() + RecordError() + Messages.alM() + EndianConverter.FormatSize(GetLength()) + Messages.alm());
		}

		private readonly byte[] cache;
		private long cacheOffset;
		/// <summary>
		/// File position where the last read left the stream, or -1 when unknown. ReadVirtual skips
		/// its Seek when the next read starts here.
		/// </summary>
		private long streamPosition;

		/// <summary>
		/// Decodes the record at offset and returns the start of the following one in next.
		/// Example: header 0x00000005 gives flags 0 and length 5, data at offset+4, trailer at
		/// offset+10 after one pad byte, and next = offset+14. Marker headers return End, Zero or
		/// Skip. A Skip advances four bytes, or two for 0xFFFEFFFF, so records flagged 7 or 15 and
		/// zero-length records skip only their header.
		/// </summary>
		private ScanResult ScanRecord(long offset, long fileLength, out uint flags, out int length, out long dataOffset, out long next)
		{
			flags = 0;
			length = 0;
			dataOffset = 0;
			next = offset;

			uint header;
			if (offset >= fileLength || !Seek32(offset, out header))
			{
				return ScanResult.End;
			}
			next = offset + 4;

			if (header == 0xFFFFFFFF)
			{
				return ScanResult.End;
			}
			if (header == 0)
			{
				return ScanResult.Zero;
			}
			if (header == 0xFFFFFFFE)
			{
				return ScanResult.Skip;
			}
			if (header == 0xFFFEFFFF)
			{
				next = offset + 2;
				return ScanResult.Skip;
			}
			flags = header >> 28;
			if (flags == 7 || flags == 15)
			{
				return ScanResult.Skip;
			}
			length = (int)header & 0x0FFFFFFF;
			if (length == 0)
			{
				return ScanResult.Skip;
			}

			dataOffset = offset + 4;
			long trailerOffset = dataOffset + length + (length & 1);

			// A record whose trailer would pass the file end stops the scan as End rather than
			// Invalid.
			if (trailerOffset + 4 > fileLength)
			{
				return ScanResult.End;
			}

			uint trailer;
			if (!Seek32(trailerOffset, out trailer) || trailer != header)
			{
				return ScanResult.Invalid;
			}

			next = trailerOffset + 4;
			return ScanResult.Block;
		}

		/// <summary>
		/// Rejects the file when its first 64 bytes repeat one 32-bit value, when one of the first
		/// eight scanned headers fails its trailer check, or when those eight contain no block.
		/// Scanning stops early at End.
		/// </summary>
		private void VerifyHeader()
		{
			long filesize = DataStream.Length;
			if (IsUncommittedHeader())
			{
				throw new ApplicationException(Messages.QV());
			}
			long pos = 0;
			bool found = false;

			for (var i = 0; i < 8; ++i)
			{
				ScanResult status = ScanRecord(pos, filesize, out _, out _, out _, out var next);
				if (status == ScanResult.End)
				{
					break;
				}
				else if (status == ScanResult.Invalid)
				{
					throw new ApplicationException(Messages.QV());
				}
				if (status == ScanResult.Block)
				{
					found = true;
				}
				pos = next;
			}
			if (!found)
			{
				throw new ApplicationException(Messages.QV());
			}
		}

		private bool IsUncommittedHeader()
		{
			if (DataStream.Length < 64)
			{
				return false;
			}
			if (!Seek32(0, out var value))
			{
				return false;
			}
			for (long offset = 4; offset < 64; offset += 4)
			{
				if (!Seek32(offset, out var v) || v != value)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Only flag values 0 and 8 contribute data. A record extends the current run when it has
		/// the run's item size and its data begins exactly where expectedNext predicted. Otherwise
		/// the current run is closed and a new one starts at the accumulated virtual offset. An
		/// Invalid record is logged and ends the scan, and the runs found so far are kept.
		/// </summary>
		private BlockRun[] ParseFirstLevel()
		{
			long filesize = DataStream.Length;

			var result = new List<BlockRun>();

			long pos = 0;
			long virtualOffset = 0;

			long runDataOffset = 0;
			int runItemSize = 0;
			long runCount = 0;
			long runStart = 0;

			long expectedNext = -1;
			bool inSegment = false;

			while (result.Count < 4194304)
			{
				var status = ScanRecord(pos, filesize, out var flags, out var length, out var dataOffset, out var next);
				if (status == ScanResult.End)
				{
					break;
				}
				if (status == ScanResult.Invalid)
				{
					EndianConverter.Log(Messages.alN() + pos + Messages.aLH());
					break;
				}
				if (status == ScanResult.Zero)
				{
					if (inSegment)
					{
						SetRecordError(RecordError() + 1);
					}
					inSegment = false;
					pos = next;
				}
				else if (status == ScanResult.Skip)
				{
					pos = next;
				}
				else
				{
					pos = next;
					SetBlockCount(GetBlockCount() + 1);
					inSegment = true;
					if (flags == 0 || flags == 8)
					{
						if (runCount > 0 && length == runItemSize && dataOffset == expectedNext)
						{
							runCount++;
						}
						else
						{
							if (runCount > 0)
							{
								result.Add(new BlockRun(runStart, runDataOffset, runItemSize, runCount));
								virtualOffset += runItemSize * runCount;
							}
							runStart = virtualOffset;
							runDataOffset = dataOffset;
							runItemSize = length;
							runCount = 1;
						}
						// Data offset of a record placed directly after this one: this data plus
						// its pad byte, then this trailer and the next header, eight bytes in all.
						expectedNext = dataOffset + length + (length & 1) + 8;
					}
				}
			}

			if (result.Count >= 4194304)
			{
				EndianConverter.Log(Messages.aln() + 4194304 + Messages.alO());
			}

			if (runCount > 0)
			{
				result.Add(new BlockRun(runStart, runDataOffset, runItemSize, runCount));
			}

			if (inSegment)
			{
				SetRecordError(RecordError() + 1);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Reads a little-endian 32-bit value through the cache. It refills the cache from offset
		/// whenever the four bytes are not wholly inside the cached window, and returns false when
		/// a refill gets fewer than four bytes.
		/// </summary>
		private bool Seek32(long offset, out uint value)
		{
			value = 0;
			if (offset < cacheOffset || offset + 4 > cacheOffset + cacheLength)
			{
				DataStream.Seek(offset, SeekOrigin.Begin);
				cacheLength = DataStream.Read(cache, 0, cache.Length);
				cacheOffset = offset;
				streamPosition = offset + cacheLength;
				if (cacheLength < 4)
				{
					return false;
				}
			}
			value = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(cache, (int)(offset - cacheOffset)));
			return true;
		}

		protected override void ReadBlock(int count)
		{
			if (Cd < Ce || Cd + count > Ce + CF)
			{
				// The window start is rounded down to a multiple of SectorSize(), then kept between zero
				// and GetLength() - CF. When GetLength() is below CF, the final clamp to zero wins.
				Ce = BufferStartFor(CF);
				Ce /= SectorSize();
				Ce *= SectorSize();
				if (Ce < 0)
				{
					Ce = 0;
				}
				else if (Ce + CF > GetLength())
				{
					Ce = GetLength() - CF;
				}
				if (Ce < 0)
				{
					Ce = 0;
				}
				ReadVirtual(Ce, CH, 0, CF);
			}
		}

		/// <summary>
		/// Splits the request at item boundaries, because consecutive items are separated in the
		/// file by pad, trailer and header bytes. Example: itemSize 5 gives stride 14. Virtual
		/// offset start+12 is item 2, byte 2, so the file position is dataOffset+30 and at most 3
		/// bytes are read there. Offsets outside every run and short reads are zero-filled.
		/// </summary>
		private void ReadVirtual(long offset, byte[] buffer, int index, int count)
		{
			while (count > 0)
			{
				int runIndex = FindRun(offset);
				if (runIndex < 0)
				{
					Array.Clear(buffer, index, count);
					return;
				}
				BlockRun run = runs[runIndex];
				long offs_part = offset - run.start;
				long item = offs_part / run.itemSize;
				int offsetInItem = (int)(offs_part % run.itemSize);
				int read_size = run.itemSize - offsetInItem;
				if (read_size > count)
					read_size = count;
				long filePosition = run.dataOffset + item * run.GetStride() + offsetInItem;
				if (filePosition != streamPosition)
				{
					DataStream.Seek(filePosition, SeekOrigin.Begin);
				}
				int actualRead = 0;
				while (actualRead < read_size)
				{
					int bytesRead = DataStream.Read(buffer, index + actualRead, read_size - actualRead);
					if (bytesRead <= 0)
						break;
					actualRead += bytesRead;
				}
				streamPosition = filePosition + actualRead;
				if (actualRead < read_size)
				{
					Array.Clear(buffer, index + actualRead, read_size - actualRead);
				}
				offset += read_size;
				index += read_size;
				count -= read_size;
			}
		}

		/// <summary>
		/// Tries the cached run first, then binary-searches the virtual ranges. Returns -1 when no
		/// run holds offset.
		/// </summary>
		private int FindRun(long offset)
		{
			int last = lastRunIndex;
			if (last < runs.Length
				&& offset >= runs[last].start
				&& offset < runs[last].start + runs[last].GetSpan())
			{
				return last;
			}

			int left = 0, right = runs.Length - 1;
			while (left <= right)
			{
				int mid = left + (right - left) / 2;
				var entry = runs[mid];
				if (offset < entry.start)
				{
					right = mid - 1;
				}
				else if (offset >= entry.start + entry.GetSpan())
				{
					left = mid + 1;
				}
				else
				{
					lastRunIndex = mid;
					return mid;
				}
			}
			return -1; // Not found
		}

		protected override bool OpenFile()
		{
			// Reopening makes both the header cache and the recorded stream position stale.
			bool success = base.OpenFile();
			// Reset caches
			cacheOffset = -1;
			cacheLength = 0;
			streamPosition = -1;
			return success;
		}

		private readonly struct BlockRun
		{
			public readonly long start;
			public readonly long dataOffset;
			public readonly int itemSize;
			public readonly long itemCount;

			public BlockRun(long start, long dataOffset, int itemSize, long itemCount)
			{
				this.start = start;
				this.dataOffset = dataOffset;
				this.itemSize = itemSize;
				this.itemCount = itemCount;
			}

			/// <summary>
			/// Distance in the file between the data of consecutive items: the data, one pad byte
			/// when the size is odd, the trailer and the next header.
			/// </summary>
			public long GetStride() => itemSize + (itemSize & 1) + 8;

			public long GetSpan() => itemSize * itemCount;
		}

		private enum ScanResult : int
		{
			Block,

			Zero,

			Skip,

			End,

			Invalid,
		}
	}
}
