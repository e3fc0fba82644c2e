/*
 * Presents a set of numbered segment files as one seekable stream of sectors. The constructor
 * checks the first file's 32-byte header, finds the sibling segments by number, and walks each
 * segment's chain of 64-byte section descriptors. From those sections it collects metadata,
 * hashes, error counts and sector tables, then derives the sector size, chunk size and total
 * length. Reads pass through ReadBlock and ReadData, which split a byte range into fixed-size
 * chunks. GetChunk serves each chunk from a least-recently-used cache, and LoadChunk fills it from
 * the chunk's 16-byte table entry by a repeated pattern, by decompression or by a plain copy.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using App.Errors;
using Compression;
using DiskDigger.LRU;
using FileFormats;
using Imaging;
using Messages = Framework.Messages;

namespace App.Views
{
	public class EvfImageStream : BufferedFileReader
	{
		/// <summary>
		/// One segment file. Its Stream is opened lazily by ReadSegment, and a Position of -1 means
		/// the stream's position is unknown, so the next read must seek.
		/// </summary>
		private sealed class EvfSegment
		{
			public readonly string Path;

			public readonly int SegmentNumber;

			public readonly long Size;

			/// <summary>
			/// Holds the ushort at header offset 10; BuildDescription treats a value of 2 as bzip2
			/// compression.
			/// </summary>
			public readonly ushort Kind;

			public Stream Stream;

			public long Position = -1L;

			/// <summary>
			/// Set by Initialize when it meets a type 15 section; EnumerateSegments stops after a
			/// segment flagged this way.
			/// </summary>
			public bool IsFinal;

			public EvfSegment(string path, int segmentNumber, long size, ushort kind)
			{
				Path = path;
				SegmentNumber = segmentNumber;
				Size = size;
				Kind = kind;
			}
		}

		/// <summary>
		/// One parsed 64-byte descriptor. DataOffset and DataSize locate the data stored just
		/// before the descriptor, and FileSize is the descriptor's own offset, which ReadSections
		/// uses to merge and order descriptors.
		/// </summary>
		private readonly struct SectionDescriptor
		{
			public readonly uint Type;

			public readonly uint Flags;

			public readonly long DataOffset;

			public readonly long DataSize;

			public readonly long ReservedSize;

			public readonly long FileSize;

			public SectionDescriptor(uint type, uint flags, long dataOffset, long dataSize, long reservedSize, long fileSize)
			{
				Type = type;
				Flags = flags;
				DataOffset = dataOffset;
				DataSize = dataSize;
				ReservedSize = reservedSize;
				FileSize = fileSize;
			}
		}

		/// <summary>
		/// Chunk numbers covered by one sector table, from StartOffset up to but not including
		/// EndOffset(). The table's 16-byte entries start at EntriesOffset in Segment.
		/// </summary>
		private readonly struct ChunkRange
		{
			public readonly long StartOffset;

			public readonly long EntryCount;

			public readonly long EntriesOffset;

			public readonly EvfSegment Segment;

			public long EndOffset()
			{
				return StartOffset + EntryCount;
			}

			public ChunkRange(long startOffset, long entryCount, long entriesOffset, EvfSegment segment)
			{
				StartOffset = startOffset;
				EntryCount = entryCount;
				EntriesOffset = entriesOffset;
				Segment = segment;
			}
		}

		/// <summary>
		/// A cached chunk. It keeps its chunk number so that GetChunk can also drop the entry from
		/// the index when evicting it.
		/// </summary>
		private class CacheEntry
		{
			private readonly long offset;

			private readonly byte[] data;

			public long Offset()
			{
				return offset;
			}

			public byte[] Data()
			{
				return data;
			}

			public CacheEntry(long offset, byte[] data)
			{
				this.offset = offset;
				this.data = data;
			}
		}

		/// <summary>
		/// ReadFileHeader compares the first bytes of every segment header against this value.
		/// </summary>
		private static readonly byte[] Signature = new byte[8] { 69, 86, 70, 50, 13, 10, 129, 0 };

		private readonly List<EvfSegment> segments = new List<EvfSegment>();

		private ChunkRange[] chunkRanges = Array.Empty<ChunkRange>();

		/// <summary>
		/// Running maximum of EndOffset() over chunkRanges sorted by start. FindChunkRange stops
		/// its backward walk once no earlier range can reach the chunk.
		/// </summary>
		private long[] rangeEndMax = Array.Empty<long>();

		/// <summary>
		/// Blocks of up to 1024 table entries, keyed by ReadTableEntry on range index and block
		/// number.
		/// </summary>
		private readonly LRUCache<long, byte[]> tableCache = new LRUCache<long, byte[]>(256);

		/// <summary>
		/// This index and chunkCacheOrder form the chunk LRU cache. The most recently used entry is
		/// first in the order list, and both structures must be updated together.
		/// </summary>
		private readonly Dictionary<long, LinkedListNode<CacheEntry>> chunkCacheIndex = new Dictionary<long, LinkedListNode<CacheEntry>>();

		private readonly LinkedList<CacheEntry> chunkCacheOrder = new LinkedList<CacheEntry>();

		private readonly Bzip2Decoder bzip2Decoder = new Bzip2Decoder();

		/// <summary>
		/// Grows to the largest compressed read so far and is reused for every compressed chunk.
		/// </summary>
		private byte[] compressedBuffer = Array.Empty<byte>();

		/// <summary>
		/// Scratch buffer shared by ReadSectionDescriptor, ReadSectorTable and the error-count read
		/// in Initialize, so its contents are valid only until the next of those calls.
		/// </summary>
		private readonly byte[] sectionBuffer = new byte[64];

		private readonly byte[] tableEntry = new byte[16];

		private int chunkSize;

		private long chunkCount;

		private int maxCachedChunks;

		/// <summary>
		/// Counts every call to LogRateLimited, so only the first 100 messages are logged.
		/// </summary>
		private int warningCount;

		public EvfImageStream(string path, int sectorSize)
			: base(path, sectorSize)
		{
			// If setup fails, the base stream and any segment streams opened so far are closed
			// before the exception propagates.
			try
			{
				Initialize(path, sectorSize);
			}
			catch
			{
				this.CloseStream();
				throw;
			}
		}

		private void Initialize(string path, int sectorSize)
		{
			if (!ReadFileHeader(DataStream, out var primarySegment, out var setIdentifier, out var compression))
			{
				throw new ApplicationException(Messages.InvalidEvfImage());
			}
			Dictionary<string, string> deviceInfo = new Dictionary<string, string>();
			Dictionary<string, string> caseData = new Dictionary<string, string>();
			List<ChunkRange> ranges = new List<ChunkRange>();
			bool encrypted = false;
			long errorCount = 0L;
			string md5 = Messages.Empty();
			string sha1 = Messages.Empty();
			// EnumerateSegments is lazy. Each segment's sections are read, and IsFinal set, before
			// the enumerator resumes and checks that flag.
			foreach (EvfSegment segment in this.EnumerateSegments(path, primarySegment, setIdentifier))
			{
				segments.Add(segment);
				foreach (SectionDescriptor section in this.ReadSections(segment))
				{
					// A set bit 2 in any section's flags marks the image as encrypted, just as a
					// type 11 section does.
					if ((section.Flags & 2) != 0)
					{
						encrypted = true;
					}
					switch (section.Type)
					{
					// Only the first type 1 and the first type 2 sections are parsed; later copies
					// in other segments are ignored.
					case 1u:
						if (deviceInfo.Count == 0)
						{
							this.ReadMetadata(segment, section, deviceInfo);
						}
						break;
					case 2u:
						if (caseData.Count == 0)
						{
							this.ReadMetadata(segment, section, caseData);
						}
						break;
					case 4u:
						this.ReadSectorTable(segment, section, ranges);
						break;
					case 5u:
						// Error counts from every type 5 section are added together.
						if (section.DataSize >= 4 && ReadSegment(segment, section.DataOffset, sectionBuffer, 0, 4) == 4)
						{
							errorCount += BinaryPrimitives.ReadUInt32LittleEndian(sectionBuffer);
						}
						break;
					case 8u:
						md5 = ReadHash(segment, section, 16);
						break;
					case 9u:
						sha1 = ReadHash(segment, section, 20);
						break;
					case 11u:
						encrypted = true;
						break;
					case 15u:
						segment.IsFinal = true;
						break;
					}
				}
			}
			if (encrypted)
			{
				throw new CacheException(Messages.EncryptedEvfNotSupported());
			}
			// An image is rejected only when it has no sector tables and no metadata of either
			// kind.
			if (ranges.Count == 0 && deviceInfo.Count == 0 && caseData.Count == 0)
			{
				throw new ApplicationException(Messages.InvalidEvfImage());
			}
			long maxChunk = 0L;
			foreach (ChunkRange range in ranges)
			{
				maxChunk = Math.Max(maxChunk, range.EndOffset());
			}
			// The header value wins over the caller's sector size. The caller's value is used only
			// when the header value is absent or unparsable, and 512 is used when the caller's
			// value is not positive.
			long bytesPerSector = GetLong(deviceInfo, Messages.KeyBytesPerSector(), (sectorSize > 0) ? sectorSize : 512);
			SetSectorCount(GetLong(deviceInfo, Messages.KeySectorCount(), 0L));
			long sectorsPerChunk = GetLong(caseData, Messages.KeySectorsPerChunk(), 0L);
			// Without a stored value, the number of sectors per chunk is estimated from the sector
			// count over the highest chunk number and rounded up to a power of two. For example,
			// 1,000,000 sectors over 7000 chunks gives 143, which becomes 256.
			if (sectorsPerChunk <= 0)
			{
				sectorsPerChunk = 64L;
				if (SectorCount() > 0 && maxChunk > 0 && SectorCount() / maxChunk < 65536)
				{
					sectorsPerChunk = (long)BitOperations.RoundUpToPowerOf2((ulong)((SectorCount() + maxChunk - 1) / maxChunk));
				}
			}
			// Sectors are limited to 65536 bytes and a chunk to 67108864 bytes, so chunkSize fits
			// an int.
			if (bytesPerSector <= 0 || bytesPerSector > 65536 || sectorsPerChunk > 67108864 / bytesPerSector)
			{
				throw new ApplicationException(Messages.InvalidEvfImage());
			}
			SetSectorSize((int)bytesPerSector);
			chunkSize = (int)(sectorsPerChunk * SectorSize());
			// Without a sector count, it is derived from the stored chunk count, or else from the
			// highest chunk number. The product is set to zero on overflow, which the next check
			// then rejects.
			if (SectorCount() <= 0)
			{
				long chunks = GetLong(caseData, Messages.KeyChunkCount(), 0L);
				if (chunks <= 0)
				{
					chunks = maxChunk;
				}
				SetSectorCount((chunks <= long.MaxValue / chunkSize) ? (chunks * sectorsPerChunk) : 0);
			}
			if (SectorCount() <= 0 || SectorCount() > long.MaxValue / SectorSize())
			{
				throw new ApplicationException(Messages.InvalidEvfImage());
			}
			SetLength(SectorCount() * SectorSize());
			chunkCount = (SectorCount() + sectorsPerChunk - 1) / sectorsPerChunk;
			// Sorting by start is needed for the binary search in FindChunkRange, and for the
			// sweep in CountMissingChunks.
			ranges.Sort((ChunkRange first, ChunkRange second) => first.StartOffset.CompareTo(second.StartOffset));
			chunkRanges = ranges.ToArray();
			rangeEndMax = new long[chunkRanges.Length];
			for (int i = 0; i < chunkRanges.Length; i++)
			{
				rangeEndMax[i] = Math.Max(chunkRanges[i].EndOffset(), (i > 0) ? rangeEndMax[i - 1] : 0);
			}
			// About 64 MB of chunk data, but never fewer than 16 chunks. A 32768-byte chunk gives
			// 1953 entries.
			maxCachedChunks = Math.Max(64000000 / chunkSize, 16);
			string text = deviceInfo.GetValueOrDefault(Messages.KeyDeviceDescription(), Messages.Empty()).Trim();
			SetFormatName(Messages.EvfFormatName() + ((text.Length > 0) ? (Messages.OpenParenthesis() + text + Messages.CloseParenthesis()) : Messages.Empty()));
			SetDescription(BuildDescription(caseData, CountMissingChunks(), errorCount, md5, sha1));
		}

		/// <summary>
		/// The 32-byte header holds the signature, a byte at offset 8 that must be 2, a ushort at
		/// offset 10 that must be at most 2, a uint segment number at offset 12 that must be
		/// positive, and a 16-byte set identifier at offsets 16 to 31.
		/// </summary>
		private static bool ReadFileHeader(Stream stream, out int segmentNumber, out byte[] setIdentifier, out ushort compression)
		{
			segmentNumber = 0;
			setIdentifier = Array.Empty<byte>();
			compression = 0;
			byte[] header = new byte[32];
			stream.Seek(0L, SeekOrigin.Begin);
			if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length || !header.AsSpan(0, Signature.Length).SequenceEqual(Signature) || header[8] != 2)
			{
				return false;
			}
			compression = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10));
			segmentNumber = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12));
			setIdentifier = header[16..32];
			return compression <= 2 && segmentNumber > 0;
		}

		/// <summary>
		/// Numbers 1 to 99 give the prefix plus two digits. Higher numbers give a letter prefix,
		/// then a character with code 120 plus the quotient, then two letters A to Z. For example,
		/// 100 gives code 120 followed by "AA", and 2127 gives code 122 followed by "ZZ". Numbers
		/// outside 1 to 2127 return null.
		/// </summary>
		internal static string SegmentExtension(int number)
		{
			if (number < 1 || number > 2127)
			{
				return null;
			}
			if (number <= 99)
			{
				return Messages.SegmentExtensionPrefix() + number.ToString(Messages.TwoDigitFormat());
			}
			int rest = number - 100;
			char last = (char)(65 + rest % 26);
			rest /= 26;
			char middle = (char)(65 + rest % 26);
			rest /= 26;
			return Messages.SegmentLetterPrefix() + (char)(120 + rest) + middle + last;
		}

		private IEnumerable<EvfSegment> EnumerateSegments(string path, int primarySegment, byte[] setIdentifier)
		{
			// Sibling names reuse the primary file's directory and base name. The generated
			// extension is lowercased only when the primary's extension is entirely lowercase.
			string basePath = Path.Combine(Path.GetDirectoryName(path) ?? Messages.Empty(), Path.GetFileNameWithoutExtension(path));
			string extension = Path.GetExtension(path).TrimStart('.');
			bool lowerCase = extension.Length > 0 && extension == extension.ToLowerInvariant();
			int misses = 0;
			for (int number = 1; number <= 2127; number++)
			{
				string segmentPath;
				if (number == primarySegment)
				{
					segmentPath = path;
				}
				else
				{
					string segmentExtension = SegmentExtension(number);
					if (segmentExtension == null)
					{
						yield break;
					}
					segmentPath = basePath + Messages.Dot() + (lowerCase ? segmentExtension.ToLowerInvariant() : segmentExtension);
				}
				EvfSegment segment = null;
				if (File.Exists(segmentPath))
				{
					segment = OpenSegment(segmentPath, number, setIdentifier);
				}
				// Gaps up to and including the primary's number are skipped freely. After it, 16
				// consecutive missing or invalid segments end the search.
				if (segment == null)
				{
					if (number <= primarySegment)
					{
						continue;
					}
					misses++;
					if (misses < 16)
					{
						continue;
					}
					yield break;
				}
				misses = 0;
				yield return segment;
				if (segment.IsFinal)
				{
					yield break;
				}
			}
		}

		/// <summary>
		/// Returns a descriptor only when the header is valid and the stored number matches. The
		/// file is closed again here; ReadSegment reopens it on first use.
		/// </summary>
		private static EvfSegment OpenSegment(string path, int expectedNumber, byte[] setIdentifier)
		{
			try
			{
				using FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				if (!ReadFileHeader(fileStream, out var segmentNumber, out var identifier, out var kind))
				{
					EndianConverter.Log(Messages.SegmentFile() + path + Messages.NotValidSegmentSuffix());
					return null;
				}
				// Set identifiers are compared only when both are non-zero, so a zero identifier
				// on either side matches any set.
				bool identifierEmpty = !identifier.AsSpan().ContainsAnyExcept((byte)0);
				bool expectedEmpty = !setIdentifier.AsSpan().ContainsAnyExcept((byte)0);
				if (segmentNumber != expectedNumber || (!identifierEmpty && !expectedEmpty && !identifier.AsSpan().SequenceEqual(setIdentifier)))
				{
					EndianConverter.Log(Messages.SegmentFile() + path + Messages.HasSegmentNumber() + segmentNumber + Messages.ExpectedNumber() + expectedNumber + Messages.Dot());
					return null;
				}
				return new EvfSegment(path, segmentNumber, fileStream.Length, kind);
			}
			catch (Exception e)
			{
				EndianConverter.Log(Messages.CannotOpenSegment() + path + Messages.ColonSpace() + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Follows each descriptor's previous-offset link backward from the last 64 bytes of the
		/// segment, and a link of 0 ends the chain cleanly. If the chain breaks, it scans forward
		/// instead and adds any chain descriptors the scan missed, matching them by descriptor
		/// offset, before sorting by that offset.
		/// </summary>
		private List<SectionDescriptor> ReadSections(EvfSegment segment)
		{
			List<SectionDescriptor> list = new List<SectionDescriptor>();
			for (long offset = segment.Size - 64; offset >= 32; )
			{
				if (!this.ReadSectionDescriptor(segment, offset, out var section, out var previous))
				{
					break;
				}
				list.Add(section);
				if (previous == 0)
				{
					list.Reverse();
					return list;
				}
				// Links must strictly decrease, or a corrupt chain could loop forever.
				if (previous >= offset)
				{
					break;
				}
				offset = previous;
			}
			list.Reverse();
			EndianConverter.Log(Messages.SectionChainBrokenIn() + segment.Path + Messages.ScanningForSections());
			List<SectionDescriptor> scanned = this.ScanForSections(segment);
			HashSet<long> hashSet = new HashSet<long>();
			foreach (SectionDescriptor item in scanned)
			{
				hashSet.Add(item.FileSize);
			}
			foreach (SectionDescriptor item2 in list)
			{
				if (!hashSet.Contains(item2.FileSize))
				{
					scanned.Add(item2);
				}
			}
			scanned.Sort((SectionDescriptor first, SectionDescriptor second) => first.FileSize.CompareTo(second.FileSize));
			return scanned;
		}

		/// <summary>
		/// Finds descriptors by searching for their 8-byte previous-offset field, starting with 0
		/// for the first section. Each descriptor that is found supplies the value to search for
		/// next, and the checksum in ParseSectionDescriptor rejects false matches.
		/// </summary>
		private List<SectionDescriptor> ScanForSections(EvfSegment segment)
		{
			List<SectionDescriptor> list = new List<SectionDescriptor>();
			byte[] buffer = new byte[4194368];
			byte[] pattern = new byte[8];
			long previousOffset = 0L;
			long position = 32L;
			while (position + 64 <= segment.Size)
			{
				int read = ReadSegment(segment, position, buffer, 0, buffer.Length);
				if (read < 64)
				{
					break;
				}
				BinaryPrimitives.WriteInt64LittleEndian(pattern, previousOffset);
				int i = 8;
				int found = -1;
				while (i + 8 <= read)
				{
					int index = buffer.AsSpan(i, read - i).IndexOf<byte>(pattern);
					if (index < 0)
					{
						break;
					}
					// The link field sits 8 bytes into a descriptor, so the candidate descriptor
					// begins 8 bytes before the match.
					int start = i + index - 8;
					uint type = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(start));
					if (start + 64 <= read && type != 0 && type <= 255 && ParseSectionDescriptor(buffer.AsSpan(start, 64), position + start, out var section, out var previous))
					{
						list.Add(section);
						found = start;
						break;
					}
					i += index + 1;
				}
				if (found >= 0)
				{
					previousOffset = position + found;
					position = previousOffset + 64;
					continue;
				}
				if (read < buffer.Length)
				{
					break;
				}
				// Windows overlap by 64 bytes, so a descriptor that straddles a window boundary is
				// still seen whole in the next window.
				position += read - 64;
			}
			return list;
		}

		private bool ReadSectionDescriptor(EvfSegment segment, long offset, out SectionDescriptor section, out long previous)
		{
			section = default(SectionDescriptor);
			previous = 0L;
			if (ReadSegment(segment, offset, sectionBuffer, 0, 64) != 64)
			{
				return false;
			}
			return ParseSectionDescriptor(sectionBuffer, offset, out section, out previous);
		}

		/// <summary>
		/// The descriptor holds a type at offset 0, flags at 4, the previous descriptor's offset at
		/// 8, the data size at 16 and the reserved size at 28. An Adler-32 checksum of bytes 0 to
		/// 59 is stored at offset 60.
		/// </summary>
		private static bool ParseSectionDescriptor(ReadOnlySpan<byte> data, long offset, out SectionDescriptor section, out long previous)
		{
			section = default(SectionDescriptor);
			previous = (long)BinaryPrimitives.ReadUInt64LittleEndian(data[8..]);
			if (Adler32(data[..60]) != BinaryPrimitives.ReadUInt32LittleEndian(data[60..]))
			{
				return false;
			}
			if (previous < 0 || (previous != 0 && (previous < 32 || previous >= offset)))
			{
				return false;
			}
			// Data starts right after the previous descriptor, or after the 32-byte header for the
			// first section. With previous at 1000 and this descriptor at 5000, the data starts at
			// 1064 and its size is clamped to at most 3936.
			long dataOffset = ((previous == 0) ? 32 : (previous + 64));
			long dataSize = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(data[16..]), (ulong)Math.Max(offset - dataOffset, 0L));
			long reservedSize = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(data[28..]), dataSize);
			section = new SectionDescriptor(BinaryPrimitives.ReadUInt32LittleEndian(data), BinaryPrimitives.ReadUInt32LittleEndian(data[4..]), dataOffset, dataSize, reservedSize, offset);
			return true;
		}

		/// <summary>
		/// The table header holds the first chunk number at offset 0 and an entry count at offset
		/// 8, with an Adler-32 checksum of the first 16 bytes at offset 16. The entries start 32
		/// bytes into the data.
		/// </summary>
		private void ReadSectorTable(EvfSegment segment, SectionDescriptor section, List<ChunkRange> ranges)
		{
			if (section.DataSize < 32 || ReadSegment(segment, section.DataOffset, sectionBuffer, 0, 20) != 20)
			{
				return;
			}
			long firstChunk = (long)BinaryPrimitives.ReadUInt64LittleEndian(sectionBuffer);
			long entryCount = BinaryPrimitives.ReadUInt32LittleEndian(sectionBuffer.AsSpan(8));
			if (Adler32(sectionBuffer.AsSpan(0, 16)) != BinaryPrimitives.ReadUInt32LittleEndian(sectionBuffer.AsSpan(16)))
			{
				EndianConverter.Log(Messages.BadTableChecksumAt() + section.DataOffset + Messages.InSegment() + segment.Path + Messages.Dot());
				return;
			}
			// The stored count is clamped to the number of 16-byte entries that fit in the
			// section.
			entryCount = Math.Min(entryCount, (section.DataSize - 32) / 16);
			if (firstChunk >= 0 && entryCount > 0 && firstChunk <= long.MaxValue - entryCount)
			{
				ranges.Add(new ChunkRange(firstChunk, entryCount, section.DataOffset + 32, segment));
			}
		}

		/// <summary>
		/// Returns the bytes as lowercase hex, or an empty string when the section is too short or
		/// the read falls short.
		/// </summary>
		private string ReadHash(EvfSegment segment, SectionDescriptor section, int length)
		{
			byte[] array = new byte[length];
			if (section.DataSize < length || ReadSegment(segment, section.DataOffset, array, 0, length) != length)
			{
				return Messages.Empty();
			}
			return Convert.ToHexStringLower(array);
		}

		private void ReadMetadata(EvfSegment segment, SectionDescriptor section, Dictionary<string, string> values)
		{
			// Metadata is capped at 1 MiB, and the reserved tail of the section is excluded.
			int length = (int)Math.Min(section.DataSize - section.ReservedSize, 1048576L);
			if (length <= 0)
			{
				return;
			}
			byte[] raw = new byte[length];
			length = ReadSegment(segment, section.DataOffset, raw, 0, length);
			byte[] data = raw;
			int dataLength = length;
			// Data without a UTF-16 byte order mark is treated as compressed. If decompression
			// yields nothing, the raw bytes are decoded instead.
			if (length < 2 || (raw[0] != byte.MaxValue || raw[1] != 254) && (raw[0] != 254 || raw[1] != byte.MaxValue))
			{
				data = new byte[1048576];
				dataLength = DecompressData(raw, length, data, data.Length, out var _);
				if (dataLength <= 0)
				{
					data = raw;
					dataLength = length;
				}
			}
			string text;
			if (dataLength >= 2 && data[0] == 254 && data[1] == byte.MaxValue)
			{
				text = Encoding.BigEndianUnicode.GetString(data, 2, dataLength - 2);
			}
			else
			{
				bool hasBom = dataLength >= 2 && data[0] == byte.MaxValue && data[1] == 254;
				text = Encoding.Unicode.GetString(data, hasBom ? 2 : 0, dataLength - (hasBom ? 2 : 0));
			}
			string[] lines = text.Replace(Messages.CarriageReturn(), Messages.Empty()).Split('\n');
			// The line after the header line holds tab-separated keys, and the line after that
			// holds the matching values. Extra keys or extra values without a partner are dropped.
			int headerIndex = Array.IndexOf(lines, Messages.MetadataHeader());
			if (headerIndex >= 0 && headerIndex + 2 < lines.Length)
			{
				string[] keys = lines[headerIndex + 1].Split('\t');
				string[] entries = lines[headerIndex + 2].Split('\t');
				for (int i = 0; i < keys.Length && i < entries.Length; i++)
				{
					// Control characters 1, 2 and 3 in values stand for newline, carriage return
					// and tab.
					values[keys[i]] = entries[i].Replace('\u0001', '\n').Replace('\u0002', '\r').Replace('\u0003', '\t');
				}
			}
		}

		/// <summary>
		/// NumberStyles.None accepts digits only, so a signed or otherwise malformed value falls
		/// back to the default.
		/// </summary>
		private static long GetLong(Dictionary<string, string> values, string key, long defaultValue)
		{
			if (values.TryGetValue(key, out var text) && long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var result))
			{
				return result;
			}
			return defaultValue;
		}

		/// <summary>
		/// Sweeps the sorted ranges while tracking the furthest end already counted, so overlapping
		/// ranges count once. For example, ranges 0 to 10 and 5 to 20 with chunkCount 25 cover 20
		/// chunks, which leaves 5 missing.
		/// </summary>
		private long CountMissingChunks()
		{
			long covered = 0L;
			long coveredEnd = 0L;
			ChunkRange[] array = chunkRanges;
			foreach (ChunkRange range in array)
			{
				long start = Math.Max(range.StartOffset, coveredEnd);
				long end = Math.Min(range.EndOffset(), chunkCount);
				if (end > start)
				{
					covered += end - start;
				}
				coveredEnd = Math.Max(coveredEnd, end);
			}
			return chunkCount - covered;
		}

		private string BuildDescription(Dictionary<string, string> caseData, long missingChunks, long errorCount, string md5, string sha1)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(Messages.EvfSummaryPrefix()).Append(segments.Count).Append(Messages.SegmentsSuffix());
			// Compression is reported as bzip2 when any segment's header kind is 2.
			bool bzip2 = segments.Exists((EvfSegment segment) => segment.Kind == 2);
			stringBuilder.Append(bzip2 ? Messages.Bzip2CompressedSuffix() : Messages.Dot());
			List<string> items = new List<string>();
			void AddField(string label, string key)
			{
				string text = caseData.GetValueOrDefault(key, Messages.Empty()).Trim();
				if (text.Length > 0)
				{
					items.Add(label + Messages.ColonSpace() + text);
				}
			}
			AddField(Messages.CaseNumberLabel(), Messages.KeyCaseNumber());
			AddField(Messages.EvidenceNumberLabel(), Messages.KeyEvidenceNumber());
			AddField(Messages.ExaminerLabel(), Messages.KeyExaminer());
			AddField(Messages.NotesLabel(), Messages.KeyNotes());
			long acquired = GetLong(caseData, Messages.KeyAcquisitionDate(), 0L);
			// Only positive timestamps below the upper bound are formatted; others are silently
			// omitted.
			if (acquired > 0 && acquired < 253402300800L)
			{
				items.Add(Messages.AcquiredPrefix() + DateTimeOffset.FromUnixTimeSeconds(acquired).UtcDateTime.ToString(Messages.AcquisitionDateFormat(), CultureInfo.InvariantCulture) + Messages.UtcSuffix());
			}
			// An MD5 value is shown in preference to SHA-1; SHA-1 appears only when MD5 is empty.
			if (md5.Length > 0)
			{
				items.Add(Messages.Md5Prefix() + md5);
			}
			else if (sha1.Length > 0)
			{
				items.Add(Messages.Sha1Prefix() + sha1);
			}
			if (items.Count > 0)
			{
				stringBuilder.Append(' ').Append(string.Join(Messages.ListSeparator(), items)).Append('.');
			}
			if (missingChunks > 0)
			{
				// Integer division. A nonzero share that rounds to 0 percent is reported as less
				// than one percent, and a total loss gets its own wording.
				long percent = missingChunks * 100 / chunkCount;
				string text = ((missingChunks == chunkCount) ? Messages.AllText() : ((percent == 0L) ? Messages.LessThanOnePercent() : (percent + Messages.PercentSign())));
				stringBuilder.Append(Messages.MissingChunksPrefix()).Append(text).Append(Messages.MissingChunksSuffix());
			}
			if (errorCount > 0)
			{
				stringBuilder.Append(Messages.ErrorCountPrefix()).Append(errorCount).Append(Messages.AcquisitionErrorsSuffix());
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// When a reload is needed, the value from BufferStartFor is rounded down to a multiple of
		/// SectorSize and clamped so that it is not negative and, with the window added, not past
		/// GetLength(). For example, with 512-byte sectors 1300 becomes 1024.
		/// </summary>
		protected override void ReadBlock(int count)
		{
			if (Cd < Ce || Cd + count > Ce + CF)
			{
				Ce = this.BufferStartFor(CF);
				Ce /= SectorSize();
				Ce *= SectorSize();
				if (Ce < 0)
				{
					Ce = 0L;
				}
				else if (Ce + CF > GetLength())
				{
					Ce = GetLength() - CF;
				}
				if (Ce < 0)
				{
					Ce = 0L;
				}
				ReadData(Ce, CH, 0, CF);
			}
		}

		/// <summary>
		/// Splits a read at chunk boundaries, and zero-fills anything past the end. With 32768-byte
		/// chunks, reading 30000 bytes at 40000 copies 25536 bytes from chunk 1 at offset 7232,
		/// then 4464 bytes from chunk 2.
		/// </summary>
		private void ReadData(long position, byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				if (position >= GetLength())
				{
					Array.Clear(buffer, offset, count);
					break;
				}
				long chunk = position / chunkSize;
				int chunkOffset = (int)(position % chunkSize);
				int length = (int)Math.Min(Math.Min(count, chunkSize - chunkOffset), GetLength() - position);
				Array.Copy(GetChunk(chunk), chunkOffset, buffer, offset, length);
				position += length;
				offset += length;
				count -= length;
			}
		}

		/// <summary>
		/// The returned array belongs to the cache and may be refilled by a later call, so callers
		/// copy from it at once.
		/// </summary>
		private byte[] GetChunk(long chunk)
		{
			if (chunkCacheIndex.TryGetValue(chunk, out var node))
			{
				chunkCacheOrder.Remove(node);
				chunkCacheOrder.AddFirst(node);
				return node.Value.Data();
			}
			byte[] data;
			// When the cache is full, the least recently used entry is evicted and its array is
			// reused for the new chunk.
			if (chunkCacheIndex.Count >= maxCachedChunks)
			{
				LinkedListNode<CacheEntry> last = chunkCacheOrder.Last;
				chunkCacheOrder.RemoveLast();
				chunkCacheIndex.Remove(last.Value.Offset());
				data = last.Value.Data();
			}
			else
			{
				data = new byte[chunkSize];
			}
			LoadChunk(chunk, data);
			chunkCacheIndex[chunk] = chunkCacheOrder.AddFirst(new CacheEntry(chunk, data));
			return data;
		}

		/// <summary>
		/// Each table entry holds a ulong data offset, a uint stored size and uint flags. Any bytes
		/// not filled, including those of a chunk no table covers, end up as zeros.
		/// </summary>
		private void LoadChunk(long chunk, byte[] data)
		{
			int filled = 0;
			int rangeIndex = FindChunkRange(chunk);
			if (rangeIndex >= 0 && ReadTableEntry(rangeIndex, chunk - chunkRanges[rangeIndex].StartOffset, tableEntry))
			{
				byte[] entry = tableEntry;
				EvfSegment segment = chunkRanges[rangeIndex].Segment;
				ulong dataOffset = BinaryPrimitives.ReadUInt64LittleEndian(entry);
				uint storedSize = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(8));
				uint flags = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(12));
				// With flags 1 and 4 both set, the chunk is the entry's first 8 bytes repeated.
				if ((flags & 1) != 0 && (flags & 4) != 0)
				{
					int i;
					for (i = 0; i < data.Length; i++)
					{
						data[i] = entry[i & 7];
					}
					filled = i;
				}
				else if ((flags & 1) != 0)
				{
					// The compressed read is capped at one and a half chunks plus 4096 bytes.
					int compressedSize = (int)Math.Min(storedSize, (long)chunkSize + (chunkSize >> 1) + 4096);
					if (compressedBuffer.Length < compressedSize)
					{
						compressedBuffer = new byte[compressedSize];
					}
					compressedSize = ((dataOffset <= long.MaxValue) ? ReadSegment(segment, (long)dataOffset, compressedBuffer, 0, compressedSize) : 0);
					filled = DecompressData(compressedBuffer, compressedSize, data, data.Length, out var corrupt);
					// The last chunk may legitimately be shorter than chunkSize, so only the bytes
					// up to GetLength() are expected.
					if (corrupt || filled < Math.Min(data.Length, GetLength() - chunk * chunkSize))
					{
						LogRateLimited(Messages.ChunkPrefix() + chunk + Messages.InSegmentPrefix() + segment.Path + Messages.CorruptChunkSuffix());
					}
				}
				else
				{
					// With flag 2, the last 4 stored bytes are left out of the copy.
					long length = ((((flags & 2) != 0 && storedSize >= 4) ? (storedSize - 4) : ((long)storedSize)));
					length = Math.Min(length, data.Length);
					filled = ((dataOffset <= long.MaxValue) ? ReadSegment(segment, (long)dataOffset, data, 0, (int)length) : 0);
				}
			}
			if (filled < data.Length)
			{
				Array.Clear(data, filled, data.Length - filled);
			}
		}

		private void LogRateLimited(string message)
		{
			if (warningCount++ < 100)
			{
				EndianConverter.Log(message);
			}
		}

		/// <summary>
		/// A binary search finds the first range that starts after the chunk. The loop then walks
		/// backward while rangeEndMax shows an earlier range could still contain it, and returns
		/// the highest-index match or -1.
		/// </summary>
		private int FindChunkRange(long chunk)
		{
			int low = 0;
			int high = chunkRanges.Length;
			while (low < high)
			{
				int middle = low + (high - low) / 2;
				if (chunkRanges[middle].StartOffset <= chunk)
				{
					low = middle + 1;
				}
				else
				{
					high = middle;
				}
			}
			for (int i = low - 1; i >= 0 && rangeEndMax[i] > chunk; i--)
			{
				if (chunk < chunkRanges[i].EndOffset())
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Entries are loaded in blocks of 1024 (16384 bytes). A short read keeps only whole
		/// entries, is cached as is, and makes later lookups past its end return false.
		/// </summary>
		private bool ReadTableEntry(int rangeIndex, long entryIndex, byte[] entry)
		{
			ChunkRange range = chunkRanges[rangeIndex];
			long block = entryIndex / 1024;
			// The range index in the high 32 bits and the block number in the low bits make each
			// key distinct.
			long key = ((long)rangeIndex << 32) | block;
			byte[] table = tableCache.Get(key);
			if (table == null)
			{
				table = new byte[(int)Math.Min(1024L, range.EntryCount - block * 1024) * 16];
				int read = ReadSegment(range.Segment, range.EntriesOffset + block * 1024 * 16, table, 0, table.Length);
				if (read < table.Length)
				{
					Array.Resize(ref table, read - read % 16);
				}
				tableCache.Add(key, table);
			}
			int position = (int)(entryIndex % 1024) * 16;
			if (position + 16 > table.Length)
			{
				return false;
			}
			Array.Copy(table, position, entry, 0, 16);
			return true;
		}

		private int DecompressData(byte[] source, int sourceLength, byte[] destination, int destinationLength, out bool corrupt)
		{
			corrupt = false;
			if (sourceLength <= 0)
			{
				return 0;
			}
			if (Bzip2Decoder.IsBzip2Header(source, 0, sourceLength))
			{
				int level = bzip2Decoder.Level;
				int written = bzip2Decoder.Decompress(source, 0, sourceLength, destination, 0, destinationLength);
				// A decode is treated as corrupt when the decoder's Level changes across the
				// call.
				corrupt = bzip2Decoder.Level != level;
				return written;
			}
			// Uses the zlib check on the first two bytes: compression method 8 and a 16-bit value
			// divisible by 31. Anything else is read as raw deflate.
			bool zlib = sourceLength >= 2 && (source[0] & 0x0F) == 8 && ((source[0] << 8) | source[1]) % 31 == 0;
			int total = 0;
			try
			{
				using (MemoryStream stream = new MemoryStream(source, 0, sourceLength, writable: false))
				{
					using (Stream inflater = (zlib ? ((Stream)new ZLibStream(stream, CompressionMode.Decompress)) : ((Stream)new DeflateStream(stream, CompressionMode.Decompress))))
					{
						while (total < destinationLength)
						{
							int read = inflater.Read(destination, total, destinationLength - total);
							if (read <= 0)
							{
								break;
							}
							total += read;
						}
						// If inflation still yields data after the destination is full, the output
						// was larger than expected and is flagged as corrupt.
						if (total == destinationLength)
						{
							Span<byte> buffer = stackalloc byte[1];
							corrupt = inflater.Read(buffer) > 0;
						}
					}
				}
			}
			catch (InvalidDataException)
			{
				// Malformed compressed data also counts as corrupt, and the bytes produced before
				// the failure are still returned.
				corrupt = true;
			}
			return total;
		}

		/// <summary>
		/// Skips the seek when the read continues exactly where the last one ended. On an
		/// IOException it returns 0 and forgets the position, so the next read seeks again.
		/// </summary>
		private int ReadSegment(EvfSegment segment, long position, byte[] buffer, int offset, int count)
		{
			try
			{
				if (segment.Stream == null)
				{
					segment.Stream = new FileStream(segment.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					segment.Position = -1L;
				}
				if (position != segment.Position)
				{
					segment.Stream.Seek(position, SeekOrigin.Begin);
				}
				int read = segment.Stream.ReadAtLeast(buffer.AsSpan(offset, count), count, throwOnEndOfStream: false);
				segment.Position = position + read;
				return read;
			}
			catch (IOException ex)
			{
				LogRateLimited(Messages.ReadErrorIn() + segment.Path + Messages.ColonSpace() + ex.Message);
				segment.Position = -1L;
				return 0;
			}
		}

		/// <summary>
		/// Standard Adler-32. Sums are reduced modulo 65521 after at most 5552 bytes, which keeps
		/// them from overflowing a uint.
		/// </summary>
		private static uint Adler32(ReadOnlySpan<byte> data)
		{
			uint a = 1u;
			uint b = 0u;
			while (data.Length > 0)
			{
				int length = Math.Min(data.Length, 5552);
				ReadOnlySpan<byte> block = data[..length];
				for (int i = 0; i < block.Length; i++)
				{
					a += block[i];
					b += a;
				}
				a %= 65521;
				b %= 65521;
				data = data[length..];
			}
			return (b << 16) | a;
		}

		private void CloseSegments()
		{
			foreach (EvfSegment segment in segments)
			{
				EndianConverter.DisposeQuietly(segment.Stream);
				segment.Stream = null;
			}
		}

		/// <summary>
		/// Closes the base stream first, then every segment stream; a segment reopens only if
		/// ReadSegment is called again.
		/// </summary>
		public override void CloseStream()
		{
			base.CloseStream();
			CloseSegments();
		}
	}
}
