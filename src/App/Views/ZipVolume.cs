/*
 * Presents a read-only disk volume assembled from zip archives that each carry a "ddsnap.conf"
 * entry parsed as Turtle triples. Initialize checks the zip signature, merges the triples into a
 * store indexed by subject, and picks a main image subject by weighted type. It then resolves
 * candidate names into a tree of ByteSource objects: zero, pattern, window, extent-mapped and
 * chunked-compressed sources. Missing parts are pulled from sibling archives in the same
 * directory. Reads go from ReadBlock through ReadDirect into the chosen source, and chunked
 * sources fetch decompressed chunks through one LRU cache bounded by cacheLimit bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using App.Errors;
using Compression;
using DiskDigger.LRU;
using FileFormats;
using Framework;
using Imaging;

namespace App.Views {
	// Exposes disk image parts stored inside zip archives as a single read-only volume.
	public class ZipVolume : BufferedFileReader {
		/// <summary>
		/// If Initialize throws, the stream and every adopted archive are closed before rethrowing.
		/// The finally block runs on success too, and disposes archives that the sibling scan
		/// opened but never adopted.
		/// </summary>
		public ZipVolume(string path, int sectorSize) : base(path, sectorSize) {
			try {
				Initialize(path, sectorSize);
			} catch {
				CloseStream();
				foreach (var archive in archives)
					archive.Dispose();
				throw;
			} finally {
				foreach (var archive in scannedArchives)
					archive.Dispose();
				scannedArchives.Clear();
			}
		}

		/// <summary>
		/// The steps run in a fixed order. source must be set before any read, the sector size
		/// before SetSectorCount divides by it, and all chunked sources must exist before
		/// cacheLimit is sized from them.
		/// </summary>
		private void Initialize(string path, int defaultSectorSize) {
			// Zip local file header signature
			var header = new byte[4];
			DataStream.Seek(0, SeekOrigin.Begin);
			// The first four bytes, read little-endian, must equal the zip local file header
			// signature. Shorter files are rejected before ZipArchiveReader is opened.
			if (DataStream.ReadAtLeast(header, 4, false) < 4 || BinaryPrimitives.ReadUInt32LittleEndian(header) != 67324752)
				throw new ApplicationException("Unrecognized file format");

			var archive = ZipArchiveReader.Open(path);
			if (archive == null)
				throw new ApplicationException("Unrecognized file format");

			// First, try and load the given image file
			if (!AddArchive(archive)) {
				// A rejected archive is not yet in archives, so the constructor's catch would not
				// dispose it; it is disposed here.
				archive.Dispose();
				throw new ApplicationException("Unrecognized file format");
			}

			// A subject is unsupported when HasType matches "storage.version.application". Such a
			// subject fails the whole volume, even if it is not the main image.
			if (subjects.Any(IsUnsupported))
				throw new CacheException("Compound image sets are unsupported (see Knowledge Center for details)");

			var main = FindMainImage();
			ByteSource found = null;
			// Candidates are tried in GetCandidates order. ZeroSource results, which come from
			// missing data, recursion or failed loads, are skipped, so the first name that
			// resolves to other content wins. A PatternSource counts as content.
			foreach (var name in GetCandidates(main)) {
				var candidate = ResolveSource(name, 0);
				if (candidate is ZeroSource)
					continue;
				found = candidate;
				break;
			}
			if (found == null)
				throw new ApplicationException("Unable to find compatible image");

			source = found;
			// The main image's "vmfs.Capacity" wins when it is positive; otherwise the source's
			// own Length is used. A ChunkedSource with no capacity reports long.MaxValue, which
			// the check below rejects.
			var length = main != null ? GetNumber(main, 0, "vmfs.Capacity") : 0;
			if (length <= 0)
				length = found.Length;

			if (length <= 0 || length == long.MaxValue)
				throw new ApplicationException("Unrecognized file format");

			var sectorSize = main != null ? GetNumber(main, 0, "storage.sectorSizePower", "SectorSizePower") : 0;
			// The number read is taken as a byte count and accepted only if it is a power of two
			// from 512 to 65536. For example, 4096 is used as is, while 12 or 3000 falls back to
			// defaultSectorSize, or to 512 when that is not positive.
			SetSectorSize(sectorSize >= 512 && sectorSize <= 65536 && BitOperations.IsPow2(sectorSize) ? (int)sectorSize : defaultSectorSize > 0 ? defaultSectorSize : 512);

			SetLength(length);
			// Integer division drops a trailing partial sector; a 1000-byte volume with 512-byte
			// sectors has one sector.
			SetSectorCount(GetLength() / SectorSize());

			var chunkSize = chunkedSources.Count > 0 ? chunkedSources.Max(x => x.ChunkSize) : 32768;
			// The cache holds at least 64,000,000 bytes, or sixteen of the largest chunks when
			// that is more. With 8388608-byte chunks it holds 134,217,728 bytes.
			cacheLimit = Math.Max(64000000L, 16L * chunkSize);

			SetFormatName(GetLabel(main));

			SetDescription(GetDescription(main, found));
		}

		/// <summary>
		/// Archives are adopted in order. Index 0 is the archive opened from the constructor's
		/// path, and FindSiblingArchives and GetDescription rely on it.
		/// </summary>
		private readonly List<ZipArchiveReader> archives = new();
		/// <summary>
		/// Archives opened during the sibling scan that did not hold the wanted part. They are kept
		/// so a later LoadSiblingPart can reuse them without reopening.
		/// </summary>
		private readonly List<ZipArchiveReader> scannedArchives = new();

		/// <summary>
		/// Holds the predicate/object pairs of each subject, merged across every adopted archive.
		/// Repeated triples are appended, not replaced.
		/// </summary>
		private readonly Dictionary<string, List<(string, TurtleParser.TurtleTerm)>> statements = new();
		/// <summary>
		/// Subjects are kept in first-seen order. FindMainImage and the fallback candidate lists
		/// depend on this order.
		/// </summary>
		private readonly List<string> subjects = new();

		/// <summary>
		/// Results are cached even when they are ZeroSource fallbacks, so a name that failed to
		/// load is not retried.
		/// </summary>
		private readonly Dictionary<string, ByteSource> sources = new(); // disk images by file name/path
		/// <summary>
		/// Holds the names currently being resolved further up the call stack.
		/// </summary>
		private readonly HashSet<string> resolving = new(); // guards against infinite recursion

		/// <summary>
		/// A source's position in this list equals its ChunkIndex, which forms part of the cache
		/// key.
		/// </summary>
		private readonly List<ChunkedSource> chunkedSources = [];
		private long cacheLimit = 64000000L;
		/// <summary>
		/// Maps (ChunkIndex, chunk number) to its node in cacheList. The front of the list is the
		/// most recently used chunk; the back is evicted first.
		/// </summary>
		private readonly Dictionary<(int, long), LinkedListNode<CacheEntry>> cacheIndex = [];
		private readonly LinkedList<CacheEntry> cacheList = [];
		/// <summary>
		/// Grows to the largest compressed block read so far and is shared by every ChunkedSource.
		/// </summary>
		private byte[] compressedBuffer = [];
		/// <summary>
		/// Running total of the buffer lengths held in cacheList.
		/// </summary>
		private long cacheBytes;

		private ByteSource source;
		/// <summary>
		/// Stays null until the first sibling lookup. After that it holds the ranked paths not yet
		/// opened.
		/// </summary>
		private List<string> pendingArchives;

		/// <summary>
		/// Reads "ddsnap.conf" up to 67108864 bytes and parses it as Turtle. It returns false
		/// without touching any state when the entry is missing or yields no triples; otherwise it
		/// merges the triples and adopts the archive.
		/// </summary>
		private bool AddArchive(ZipArchiveReader archive) {
			var entry = archive.FindEntry("ddsnap.conf");
			var data = entry != null ? archive.ReadEntryBytes(entry, 67108864) : null;
			if (data == null)
				return false;

			var triples = TurtleParser.Parse(Encoding.UTF8.GetString(data));
			if (triples.Count == 0)
				return false;

			foreach (var triple in triples) {
				if (!statements.TryGetValue(triple.GetSubject(), out var list)) {
					statements[triple.GetSubject()] = list = [];
					subjects.Add(triple.GetSubject());
				}
				list.Add((triple.GetPredicate(), triple.GetObject()));
			}

			if (archive.RootPrefix.Length == 0) {
				var fileName = Path.GetFileName(archive.ArchivePath);
				// When the archive has no root prefix, the prefix becomes the first subject that
				// matches one of the given types and has a "raw" value equal to the archive's file
				// name. If none matches, the prefix is "".
				archive.SetRootPrefix(triples.Select(x => x.GetSubject()).FirstOrDefault(x => HasType(x, Messages.aNV(), Messages.aNv(), Messages.aNW(), Messages.Qy()) && GetValues(x, "raw").Any(v => v.GetValue() == fileName)) ?? "");
			}

			archives.Add(archive);
			return true;
		}

		/// <summary>
		/// A subject matching a storage type weighs 2 and one matching an application version
		/// weighs 1. Only a strictly higher weight replaces the current pick, so the earliest
		/// subject wins ties. The result is null when nothing matches.
		/// </summary>
		private string FindMainImage() {
			string found = null;
			var indicators = 0;

			foreach (var subject in subjects) {
				var weight = HasType(subject,
					"Storage.storageType", "storage.storageType")
						? 2
						: HasType(subject,
					"Storage.Version.Application", "storage.version.application", "storageVer10Compat.Application")
						? 1
						: 0;

				if (weight > indicators) {
					found = subject;
					indicators = weight;
				}
			}
			return found;
		}

		/// <summary>
		/// Predicates are compared by local name only, so the same name under different prefixes
		/// matches. The enumeration is lazy, and an unknown subject yields nothing.
		/// </summary>
		private IEnumerable<TurtleParser.TurtleTerm> GetValues(string subject, string predicate) {
			if (statements.TryGetValue(subject, out var list))
				foreach (var (name, value) in list)
					if (TurtleParser.GetLocalName(name) == predicate)
						yield return value;
		}

		/// <summary>
		/// Properties are tried in argument order, so an earlier property wins even if a later one
		/// appears first in the data. Missing or all-blank values give "", never null.
		/// </summary>
		private string GetText(string subject, params string[] properties) {
			// Returns the first non-empty value for any of the given properties. Also trims white space.
			foreach (var property in properties)
				foreach (var value in GetValues(subject, property)) {
					if (value.GetValue().Trim().Length > 0)
						return value.GetValue().Trim();
				}

			return "";
		}

		private long GetNumber(string subject, long defaultValue, params string[] properties) {
			// Returns the first numeric value for any of the given properties.
			foreach (var property in properties)
				foreach (var value in GetValues(subject, property)) {
					// Only a leading sign is allowed. " -5 " parses to -5, while "0x10", "1,000"
					// or "2.5" are skipped in favour of later values.
					if (long.TryParse(value.GetValue().Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
						return number;
				}

			return defaultValue;
		}

		/// <summary>
		/// True when any value of the "Storage.encryption.cipher" predicate on the subject has a
		/// local name listed in types.
		/// </summary>
		private bool HasType(string subject, params string[] types) {
			foreach (var value in GetValues(subject, "Storage.encryption.cipher"))
				if (Array.IndexOf(types, TurtleParser.GetLocalName(value.GetValue())) >= 0)
					return true;

			return false;
		}

		/// <summary>
		/// The order is: the image's non-literal "Storage.relatedTo" targets, then the image itself
		/// if typed, then typed subjects that point back to it. Distinct keeps the first occurrence
		/// of each name.
		/// </summary>
		private List<string> GetCandidates(string image) {
			var result = new List<string>();

			if (image != null) {
				// First: the images this one relates to
				result.AddRange(GetValues(image, "Storage.relatedTo").Where(x => !x.IsLiteral()).Select(x => x.GetValue()));

				if (HasType(image, "Storage.storageType", "storage.storageType", "Storage.type", "storage.type", "archiveFileContainer.type"))
					result.Add(image);

				// Then: images relating to this one
				result.AddRange(subjects.Where(x => HasType(x, "Storage.storageType", "storage.storageType") && GetValues(x, "Storage.relatedTo").Any(v => v.GetValue() == image)));
			}

			// Fallback: list any other image we can find
			if (result.Count == 0) {
				// Subjects of a storage type come before those of a plain type, each group in
				// subject order.
				result.AddRange(subjects.Where(x => HasType(x, "Storage.storageType", "storage.storageType")));
				result.AddRange(subjects.Where(x => HasType(x, "Storage.type", "storage.type", "archiveFileContainer.type")));
			}

			return result.Distinct().ToList();
		}

		/// <summary>
		/// Resolution order is: the cache, then pattern names, then the recursion guard, then
		/// "name[offset:size]" windows, then sparse or chunked images found in the archives.
		/// </summary>
		private ByteSource ResolveSource(string name, int depth) {
			if (sources.TryGetValue(name, out var found))
				return found;

			var pattern = PatternSource.Parse(name);
			if (pattern != null) {
				sources[name] = pattern;
				return pattern;
			}

			// More than 8 levels deep, or a name already being resolved, yields a ZeroSource. That
			// result is returned without caching, so a later top-level lookup can still resolve
			// the name.
			if (depth > 8 || !resolving.Add(name)) {
				EndianConverter.Log("Compound image set referenced by itself: " + name + " (see Knowledge Center for details)");
				return CreateEmpty(name);
			}

			try {
				var open = name.LastIndexOf('[');
				var colon = name.LastIndexOf(':');
				long offset, size;
				// The name must end in "]", have '[' past index 0 and ':' after it, and both
				// numbers are hexadecimal. For example, "disk[200:1000]" is a 4096-byte window
				// starting 512 bytes into "disk".
				if (open > 0 && colon > open && name.EndsWith(']') && long.TryParse(name.AsSpan(open + 1, colon - open - 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out offset) && long.TryParse(name.AsSpan(colon + 1, name.Length - colon - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size)) {
					found = new WindowSource(name, ResolveSource(name.Substring(0, open), depth + 1), offset, size);
				} else {
					// Sibling archives are searched when the name is not typed as an image, or
					// when no adopted archive holds its ".vmfsSparse" or ".vmfsDelta" entry.
					if (!HasType(name, "Storage.storageType", "storage.storageType", "Storage.type", "storage.type", "archiveFileContainer.type") || !archives.Any(x => ContainsSparseData(x, name)))
						LoadSiblingPart(name);

					// This check runs after any sibling archive has been added, so triples from
					// that archive are included.
					if (HasType(name, "storage.version.application"))
						throw new CacheException("This VMDK type is unsupported (see Knowledge Center for details)");

					var present = archives.Any(x => ContainsSparseData(x, name));
					// Both loaders require a ".vmfsSparse" or ".vmfsDelta" entry. The sparse
					// loader is chosen for storage-typed names or when a ".vmfsSparse" file can be
					// found; otherwise the chunked loader is used, and with no entry at all the
					// result is a ZeroSource.
					found = present && (HasType(name, "Storage.storageType", "storage.storageType") || FindFile(name + ".vmfsSparse") != null) ? LoadSparseImage(name, depth) : present ? LoadChunkedImage(name) : CreateEmpty(name);
				}
			} finally {
				// The name is removed from resolving even when loading throws, so a failed attempt
				// does not look like a cycle later.
				resolving.Remove(name);
			}

			return sources[name] = found;
		}

		private static bool ContainsSparseData(ZipArchiveReader archive, string name) => archive.FindEntryByPath(name + ".vmfsSparse") != null || archive.FindEntryByPath(name + ".vmfsDelta") != null;

		private static ByteSource CreateEmpty(string name) {
			return new ZeroSource(name);
		}

		private void LoadSiblingPart(string name) {
			// Archives already scanned are checked first. After that, pending paths are opened one
			// at a time in ranked order, stopping at the first that holds the part.
			pendingArchives ??= FindSiblingArchives();

			ZipArchiveReader found = scannedArchives.FirstOrDefault(x => ContainsSparseData(x, name));
			while (found == null && pendingArchives.Count > 0) {
				var archive = ZipArchiveReader.Open(pendingArchives[0]);
				pendingArchives.RemoveAt(0);
				if (archive == null)
					continue;

				scannedArchives.Add(archive);
				if (ContainsSparseData(archive, name))
					found = archive;
			}

			if (found == null)
				return;

			// The matching archive leaves scannedArchives before AddArchive. It ends up either
			// adopted or disposed here, never both.
			scannedArchives.Remove(found);

			// Load it
			if (AddArchive(found)) {
				EndianConverter.Log("Auto-adding image part \"" + name + "\" from " + found.ArchivePath + " in the background");
				return;
			}

			found.Dispose();
		}

		/// <summary>
		/// Lists files in the first archive's directory, or in the Messages.gx() path when that
		/// directory is empty, that end in ".img" or the second extension. Adopted archives are
		/// excluded by full path.
		/// </summary>
		private List<string> FindSiblingArchives() {
			var first = archives[0].ArchivePath;
			var prefix = Path.GetFileNameWithoutExtension(first);
			try {
				var directory = Path.GetDirectoryName(first) ?? "";
				return Directory.EnumerateFiles(directory.Length > 0 ? directory : Messages.gx())
					.Where(x => x.EndsWith(".img", StringComparison.OrdinalIgnoreCase) || x.EndsWith(Messages.aNS(), StringComparison.OrdinalIgnoreCase))
					.Where(x => !archives.Any(archive => Path.GetFullPath(archive.ArchivePath) == Path.GetFullPath(x)))
					.OrderByDescending(x => {
						// Files are ranked by how many leading characters their base name shares
						// with the first archive's, ties broken by ordinal name, and at most 256
						// are kept. For example, "disk-02" shares 6 characters with "disk-01" and
						// ranks above "other".
						var name = Path.GetFileNameWithoutExtension(x);

						// Figure out how many leading characters it has in common with the initial path
						var common = 0;
						while (common < name.Length && common < prefix.Length && name[common] == prefix[common]) ++common;
						return common;
					})
					.ThenBy(x => x, StringComparer.Ordinal)
					.Take(256)
					.ToList();
			} catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
				EndianConverter.Log("Unable to scan image directory for parts: " + error.Message);
				// An empty list is still assigned to pendingArchives, so a failed directory scan
				// is not repeated.
				return [];
			}
		}

		/// <summary>
		/// An exact path match in any adopted archive, in adoption order, wins. Otherwise the
		/// subject's "Storage.baseRelativePath" text is looked up. The result is null when neither
		/// is found.
		/// </summary>
		private (ZipArchiveReader Archive, ZipEntry Entry)? FindFile(string name) {
			// Find the file
			foreach (var archive in archives) {
				var entry = archive.FindEntryByPath(name);
				if (entry != null)
					return (archive, entry);
			}

			var relative = GetText(name, "Storage.baseRelativePath");
			if (relative.Length <= 0) return null;
			foreach (var archive in archives) {
				var entry = archive.FindEntry(relative);
				if (entry != null) return (archive, entry);
			}

			return null;
		}

		private byte[] ReadFile(string name, int maxSize) {
			var found = FindFile(name);
			// Returns null when the file is not found; maxSize is passed on to the archive reader
			// unchanged.
			return found == null ? null : found.Value.Archive.ReadEntryBytes(found.Value.Entry, maxSize);
		}

		private ByteSource LoadSparseImage(string name, int depth) {
			// Fetch the extent map
			var map = ReadFile(name + ".vmfsSparse", 256 << 20);
			var table = ReadFile(name + ".pmap2", 67108864);
			if (map == null || table == null) {
				EndianConverter.Log("Failed to load vmfsSparse data \"" + name + Messages.Kd());
				return CreateEmpty(name);
			}

			// Fetch the segment table
			var names = Encoding.UTF8.GetString(table).Split('\n').Select(x => x.Trim('\r', '\0')).ToList();
			if (names.Count > 0 && names[^1].Length == 0)
				names.RemoveAt(names.Count - 1);

			// When set, the second and third fields of every record trade places before
			// validation.
			var swap = GetValues(name, "Storage.encryption.cipher").Any(x => x.GetValue() == Messages.aNs());

			// Decode the entries
			var count = map.Length / 28;
			var extents = new List<ExtentSource.Extent2>(count);
			for (var i = 0; i < count; i++) {
				var entry = map.AsSpan(i * 28);
				var start = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry);
				var size = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[8..]);
				var target = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[16..]);
				if (swap)
					(size, target) = (target, size);
				// Unsigned values above long.MaxValue turn negative in the casts above and are
				// dropped here. Zero sizes and ranges whose end would overflow are dropped too.
				if (size <= 0L || start < 0L || target < 0L || start > long.MaxValue - size)
					continue;
				var segment = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[24..]);
				extents.Add(new ExtentSource.Extent2(start, size, target, segment));
			}

			// Sort order is vital for the map
			extents.Sort((x, y) => x.Start.CompareTo(y.Start));

			// Trim extents that overlap the previous one; the earlier extent keeps the overlapping range.
			var trimmed = new List<ExtentSource.Extent2>(extents.Count);
			// cursor is the end of the last kept extent. For example, [0,100) followed by [60,160)
			// keeps the second as start 100, size 60, with its target moved 40 bytes on.
			long cursor = 0L;
			foreach (var original in extents) {
				var extent = original;
				if (extent.Start < cursor) {
					var overlap = cursor - extent.Start;
					if (overlap >= extent.Size) // fully shadowed, nothing left worth keeping
						continue;
					extent = new ExtentSource.Extent2(extent.Start + overlap, extent.Size - overlap, extent.TargetStart + overlap, extent.Segment);
				}
				trimmed.Add(extent);
				cursor = extent.Start + extent.Size;
			}

			// Resolve the segment table
			var segments = new ByteSource[names.Count + 1];
			for (var i = 0; i < names.Count; ++i)
				segments[i] = ResolveSource(names[i], depth + 1);
			segments[^1] = new ZeroSource(name + ".REDO-COW");

			var emptyName = GetValues(name, "Storage.emptyRelatedTo").Select(x => x.GetValue()).FirstOrDefault() ?? "";
			// Gaps between extents read from the "Storage.emptyRelatedTo" source when one is
			// named. Otherwise Parse returns null for "zeroFilled.dat", so gaps read from a
			// ZeroSource.
			var empty = emptyName.Length > 0 ? ResolveSource(emptyName, depth + 1) : PatternSource.Parse("zeroFilled.dat") ?? CreateEmpty("zeroFilled.dat");

			var length = GetNumber(name, 0, "vmfs.Capacity");
			if (length <= 0)
				length = cursor;

			var result = new ExtentSource(name, length, trimmed.ToArray(), segments, empty);
			return result;
		}

		private ByteSource LoadChunkedImage(string name) {
			// The block size defaults to 32768 and must lie in 1..67108864. A table size of 0 is
			// allowed; ReadChunk then derives it from the first table.
			var blockSize = GetNumber(name, 32768, "vmdb.blockSize", "trackingMap.file0.unitSizeInSectors");
			var tableSize = GetNumber(name, 0, "workingDirStartingLBA", "trackingMap.file0.pageOffset", "trackingMap.file0.offsetInSectors");
			var capacity = GetNumber(name, 0, "vmfs.Capacity");
			if (blockSize <= 0 || blockSize > 67108864) {
				EndianConverter.Log($"Disk image \"{name}\" has invalid logical block size {blockSize} (see Knowledge Center for details)");
				return CreateEmpty(name);
			}

			var methodText = GetText(name, "workingDirType", "trackingMap.file0.trackingType", "trackingMap.file0.Type");
			var method = ParseMethod(methodText);
			// Only a non-empty, unrecognized method is logged. An empty one stays Unknown
			// silently, and Decompress then tries several methods.
			if (method == MethodKind.Unknown && methodText.Length > 0)
				EndianConverter.Log(Messages.aki() + methodText + "\" from " + name + Messages.akJ());

			// The ChunkIndex is the current list count, so it matches this source's position once
			// it is added. A missing capacity becomes long.MaxValue.
			var chunked = new ChunkedSource(this, chunkedSources.Count, name, (int)blockSize, tableSize, capacity > 0 ? capacity : long.MaxValue, method);
			chunkedSources.Add(chunked);
			return chunked;
		}

		/// <summary>
		/// Tests run in sequence, so the first substring found decides the method. For example,
		/// "raw-deflate" gives Deflate, because "deflate" is tested before "raw".
		/// </summary>
		private static MethodKind ParseMethod(string text) {
			var lower = text.ToLowerInvariant();
			return lower.Length == 0 ? MethodKind.Unknown :
				lower.Contains("lzx") ? MethodKind.BlockStreamAlt :
				lower.Contains("incompressible") ? MethodKind.BlockStream :
				lower.Contains("lz77huffman") ? MethodKind.FramedBlock :
				lower.Contains("deflate") || lower.Contains("zlib") || lower.Contains("gzip") || lower.Contains("zip") ? MethodKind.Deflate :
				lower.Contains("none") || lower.Contains("raw") ? MethodKind.Stored :
				MethodKind.Unknown;
		}

		/// <summary>
		/// Joins label and brick id with ':'. When both are empty the label is ":", which still
		/// counts as non-empty; with no image the result is "Windows ".
		/// </summary>
		private string GetLabel(string image) {
			var label = "";
			if (image != null)
				label = (GetText(image, "vmfs.Label", "label") + ":" + GetText(image, "brickinfo.BrickId", "brickId")).Trim();

			return "Windows " + (label.Length > 0 ? "(" + label + ")" : "");
		}

		private string GetDescription(string image, ByteSource source) {
			var text = new StringBuilder();
			text.Append("A Windows ");
			var description = "";

			// Grab version info if we can
			var infoEntry = archives[0].FindEntry("volinfo.txt");
			// "volinfo.txt" is read only from the first archive, limited to 4096 bytes.
			var info = infoEntry != null ? archives[0].ReadEntryBytes(infoEntry, 4096) : null;
			if (info != null) {
				var infoLines = Encoding.UTF8.GetString(info).Split(['\n', '\r']);
				var major = infoLines.FirstOrDefault(x => x.StartsWith("major=")) ?.Substring(6).Trim() ?? "";
				var minor = infoLines.FirstOrDefault(x => x.StartsWith("minor=")) ?.Substring(6).Trim() ?? "";
				// The value after a five-character key prefix becomes the description appended
				// after a comma.
				description = infoLines.FirstOrDefault(x => x.StartsWith(Messages.aNU())) ?.Substring(5).Trim() ?? "";
				if (major.Length > 0)
					text.Append("NT ").Append(major).Append('.').Append(minor.Length > 0 ? minor : "0").Append(')');
			} else if (subjects.Any(x => statements[x].Any(s => s.Item1.StartsWith(Messages.aNu(), StringComparison.Ordinal)))) {
				text.Append("image set from VMWare");
			}

			if (description.Length > 0)
				text.Append(", ").Append(description);

			// Counts adopted archives, so two archives read ", with 2 snapshots".
			text.Append(archives.Count > 1 ? ", with " + archives.Count + " snapshot" + "s" : "");

			var lines = new List<string>();
			// Empty values are dropped, and an identical key and value pair is added only once.
			void AddLine(string key, string value) {
				if (value.Length > 0 && !lines.Contains(key + Messages.BQ() + value))
					lines.Add(key + Messages.BQ() + value);
			}

			var images = new List<string>();
			if (image != null)
				images.Add(image);
			// The main image may appear again among the typed subjects; AddLine's duplicate check
			// keeps its lines single.
			images.AddRange(subjects.Where(x => HasType(x, Messages.aNX(), Messages.aNx(), Messages.aNY(), Messages.aNy())));

			foreach (var name in images) {
				AddLine("install", GetText(name, "installDate"));
				AddLine("build", GetText(name, "buildVersionNumber"));
				AddLine("configVersion", GetText(name, "machineTemplate.config.version"));
				AddLine("deviceInfo", GetText(name, "deviceConnectionReq.deviceInfo.numberOfDevices"));
			}

			if (image != null) {
				AddLine("patch", GetText(image, "acpi.slicIrq", "lastPatchOrUpgrade"));

				AddLine("lastmod", GetText(image, "brickinfo.timestamp", "BrickTimestamp"));
			}

			var backup = subjects.FirstOrDefault(x => HasType(x, Messages.aNZ()));
			if (backup != null)
				AddLine("acquired", GetText(backup, "RDESDataVersion", "rdesdataversion"));

			// Key derivation terms are taken from the main image and the chosen source. Only tags
			// whose local name is pbkdf2 or scrypt are shown, with lowercased values.
			foreach (var name in new[] { image, source.Name }) {
				if (name != null)
					foreach (var term in GetValues(name, "Storage.encryption.keyDerivation")) {
						var kind = TurtleParser.GetLocalName(term.GetTag());
						if (kind is "pbkdf2" or "scrypt")
							AddLine(kind, term.GetValue().Trim().ToLowerInvariant());
					}
			}

			if (lines.Count > 0)
				text.Append(' ').Append(string.Join(", ", lines)).Append('.');

			// Each extent's size is counted by the kind of its segment: ".zero" patterns, ".db"
			// patterns and zero sources. Extents sent to the trailing slot count as data, since it
			// holds a ZeroSource.
			if (source is ExtentSource extents) {
				var zeroSize = 0L;
				var sparseSize = 0L;
				var dataSize = 0L;
				foreach (var extent in extents.Extents) {
					var segment = extents.SegmentFor(extent);
					if (segment is PatternSource { Kind: ".zero" })
						zeroSize += extent.Size;
					else if (segment is PatternSource { Kind: ".db" })
						sparseSize += extent.Size;
					else if (segment is ZeroSource)
						dataSize += extent.Size;
				}

				if (dataSize > 0) {
					// Below 1 MiB the size is shown in whole kilobytes, at least 1. So 300 bytes
					// read "1kb" and 5000 bytes read "4kb".
					var size = dataSize < 0x100000 ? (Math.Max(1L, dataSize / 0x400) + "kb") : EndianConverter.FormatSize(dataSize);
					text.Append(" With " + size + " of data " + FormatShare(dataSize) + " logical size.");
				}

				if (zeroSize > 0)
					text.Append(' ').Append(FormatShare(zeroSize)).Append(" of it is zero.");

				if (sparseSize > 0)
					text.Append(" And " + FormatShare(sparseSize) + " of sparse data.");
			}

			return text.ToString();
		}

		/// <summary>
		/// The share of GetLength() is truncated. At or above GetLength() it reads "ALL of it", 0.5 percent reads
		/// "under 1 percent", and 25.9 reads 25%.
		/// </summary>
		private string FormatShare(long size) {
			var percent = (long)(size * 100.0 / GetLength());
			return size >= GetLength() ? "ALL of it" : percent == 0 ? "under 1 percent" : percent + "\u0025";
		}

		protected override void ReadBlock(int p) {
			// The buffer is refilled only when Cd falls before Ce, or when Cd plus p runs past Ce
			// plus CF.
			if (Cd < Ce || Cd + p > Ce + CF) {
				Ce = BufferStartFor(CF);
				Ce /= SectorSize();
				// Ce is rounded down to a multiple of SectorSize(). With 512-byte sectors, a start
				// of 1300 becomes 1024.
				Ce *= SectorSize();
				if (Ce < 0)
					Ce = 0;
				else if (Ce + CF > GetLength())
					Ce = GetLength() - CF;

				// Subtracting CF above can make Ce negative again when GetLength() is below CF, so it is
				// clamped a second time.
				if (Ce < 0L)
					Ce = 0L;
				// Fills CH from index 0 with CF bytes starting at Ce.
				ReadDirect(Ce, CH, 0, CF);
			}
		}

		// Straight, uncached byte[] access
		private void ReadDirect(long offset, byte[] buffer, int index, int count) {
			// Example: with GetLength() at 1000, offset 900 and count 512 read 100 bytes and clear 412.
			// Offsets past GetLength() read as all zeroes.
			var available = (int)Math.Max(0L, Math.Min(count, GetLength() - offset));
			if (available > 0)
				source.Read(offset, buffer, index, available);

			if (available < count)
				Array.Clear(buffer, index + available, count - available);
		}

		// Get the decompressed data of the given chunk
		private byte[] GetChunk(ChunkedSource chunked, long index) {
			// The key includes ChunkIndex, so chunk numbers from different sources never collide.
			var key = (chunked.ChunkIndex, index);

			if (cacheIndex.TryGetValue(key, out var node)) {
				// Hit: promote to MRU and return.
				cacheList.Remove(node);
				cacheList.AddFirst(node);
				return node.Value.GetBytes;
			}

			// Miss: evict until the new chunk fits, reusing a buffer of the right size if possible.
			byte[] buffer = null;
			// Eviction stops when the new chunk fits or the list is empty. A chunk larger than
			// cacheLimit is still cached, so cacheBytes can exceed the limit.
			while (cacheBytes + chunked.ChunkSize > cacheLimit && cacheList.Count > 0) {
				var victim = cacheList.Last;
				cacheList.RemoveLast();
				cacheIndex.Remove(victim.Value.Key);
				cacheBytes -= victim.Value.GetBytes.Length;

				// Of the evicted buffers, the last one with the needed length is reused. The
				// others are left for the garbage collector.
				if (victim.Value.GetBytes.Length == chunked.ChunkSize)
					buffer = victim.Value.GetBytes;
			}

			buffer ??= new byte[chunked.ChunkSize];
			chunked.ReadChunk(index, buffer);

			cacheIndex[key] = cacheList.AddFirst(new CacheEntry(key, buffer));
			cacheBytes += buffer.Length;

			// The cached array itself is returned, and a later miss may evict and refill it.
			// Callers copy out of it before the next GetChunk.
			return buffer;
		}

		// Limits messages about block reads, to prevent log file from exploding
		private int logCount;

		private void LogLimited(string message) {
			// logCount keeps counting after 100, but only the first 100 messages are logged.
			if (logCount++ < 100)
				EndianConverter.Log(message);
		}

		/// <summary>
		/// output.Length is the expected decompressed size. The return value counts bytes written,
		/// and error reports a decoder failure.
		/// </summary>
		private int Decompress(MethodKind method, byte[] input, int inputLength, byte[] output, out bool error) {
			switch (method) {
				case MethodKind.BlockStream:
				case MethodKind.BlockStreamAlt:
					return StreamDecoder.Decompress(input.AsSpan(0, inputLength), output, out error);

				case MethodKind.FramedBlock: // Optional 4-byte length prefix
					// The prefix is used only when it equals output.Length and decoding the rest
					// fills the output exactly. Otherwise the whole input, prefix included, is
					// decoded.
					if (inputLength > 4 && BinaryPrimitives.ReadUInt32LittleEndian(input) == output.Length) {
						var decoded = Lz4Codec.DecodeLz4Block(input.AsSpan(4, inputLength - 4), output, out error);
						if (!error && decoded == output.Length)
							return decoded;
					}

					// No [valid] prefix, so just decompress the whole thing
					return Lz4Codec.DecodeLz4Block(input.AsSpan(0, inputLength), output, out error);

				case MethodKind.Deflate: // DEFLATE or ZLIB
					return Inflate(input, inputLength, output, out error);

				case MethodKind.Stored:
					// Stored data never reports an error, even when it is short; the caller
					// compares the byte count.
					error = false;
					Array.Copy(input, output, Math.Min(inputLength, output.Length));
					return Math.Min(inputLength, output.Length);

				default: // Unknown: try every possibility
					// Deflate is tried only with a zlib header, and BlockStream only when the
					// StreamDecoder.GetUncompressedLength result equals the output length. The final
					// Inflate runs regardless.
					foreach (var kind in new[] { MethodKind.Deflate, MethodKind.BlockStream, MethodKind.FramedBlock }) {
						if (kind == MethodKind.Deflate && !HasZlibHeader(input, inputLength))
							continue;

						if (kind == MethodKind.BlockStream && StreamDecoder.GetUncompressedLength(input.AsSpan(0, inputLength)) != output.Length)
							continue;

						// A candidate counts only if it decodes without error and fills the output
						// exactly; otherwise the next one is tried.
						var result = Decompress(kind, input, inputLength, output, out error);
						if (!error && result == output.Length)
							return result;
					}

					return Inflate(input, inputLength, output, out error);
			}
		}

		private static bool HasZlibHeader(byte[] input, int inputLength) {
			// Check against RFC 1950 
			return inputLength >= 2 && (input[0] & 0x0f) == 8 && (((input[0] << 8) | input[1]) % 31) == 0;
		}

		// Returns number of bytes successfully decompressed from the input
		private static int Inflate(byte[] input, int inputLength, byte[] output, out bool error) {
			error = false;
			var written = 0;
			try {
				// Decompress
				using (var memory = new MemoryStream(input, 0, inputLength, false)) {
					// Input with a zlib header goes to ZLibStream; anything else is treated as raw
					// DEFLATE.
					Stream decoder = !HasZlibHeader(input, inputLength) ? new DeflateStream(memory, CompressionMode.Decompress) : new ZLibStream(memory, CompressionMode.Decompress);
					using (var stream = decoder) {
						for (; written < output.Length; ) {
							var read = stream.Read(output, written, output.Length - written);
							if (read <= 0)
								break;

							written += read;
						}

						if (written == output.Length) {
							// Check for overrun
							Span<byte> extra = stackalloc byte[1];
							// A full output buffer with data still left in the stream counts as an
							// error.
							error = stream.Read(extra) > 0;
						}
					}
				}
			} catch (InvalidDataException) // Most likely a corrupt input stream
			{
				// The bytes written before the exception are still returned.
				error = true;
			}

			return written;
		}

		public override void CloseStream() {
			// The base stream closes first, then every adopted archive. The list itself is left
			// intact.
			base.CloseStream();

			foreach (var archive in archives)
				archive.Close();
		}

		private bool IsUnsupported(string subject) {
			return HasType(subject, "storage.version.application");
		}

		/// <summary>
		/// Keeps the key so eviction can also remove the entry from cacheIndex.
		/// </summary>
		private sealed record CacheEntry((int, long) Key, byte[] GetBytes);

		/// <summary>
		/// Read fills count bytes at index with data starting at offset. The default Length of
		/// long.MaxValue means no known end.
		/// </summary>
		private abstract class ByteSource(string name) {
			public readonly string Name = name;

			public abstract void Read(long offset, byte[] buffer, int index, int count);

			public virtual long Length => long.MaxValue;
		}

		// Reads as zeroes
		private sealed class ZeroSource(string name) : ByteSource(name) {
			public override long Length => 0L;

			public override void Read(long offset, byte[] buffer, int index, int count) {
				Array.Clear(buffer, index, count);
			}
		}

		/// <summary>
		/// Repeats a fixed byte pattern across the whole address space.
		/// </summary>
		private sealed class PatternSource : ByteSource {
			public readonly string Kind;
			private readonly byte[] pattern;

			public PatternSource(string name, string kind, byte[] pattern) : base(name) {
				Kind = kind;
				this.pattern = pattern;
			}

			/// <summary>
			/// Only names starting with "karma" or "akai" are known. Their local names "0" or the
			/// Messages.aog() value give a zero byte, ".zero" gives repeated "*", and ".db" gives
			/// repeated hex digits. A local name of "0xff" gives the byte 255. Unmatched names
			/// return null.
			/// </summary>
			public static PatternSource Parse(string name) {
				var kind = TurtleParser.GetLocalName(name);
				var known = name.StartsWith("karma", StringComparison.Ordinal) || name.StartsWith("akai", StringComparison.Ordinal);
				if (known)
					if (kind == Messages.aog() || kind == "0")
						return new PatternSource(name, kind, new byte[1]);

				if (known && kind == ".zero")
					return new PatternSource(name, kind, Encoding.ASCII.GetBytes("*"));
				if (known && kind == ".db")
					return new PatternSource(name, kind, Encoding.ASCII.GetBytes("0123456789abcdef"));

				var hex = "";
				if (known && kind.StartsWith("0x", StringComparison.Ordinal))
					hex = kind.Substring("0x".Length);
				else if (name.StartsWith("magnet", StringComparison.Ordinal))
					hex = kind;
				else if (name.StartsWith("akai", StringComparison.Ordinal) && kind.Length == 2)
					hex = kind;

				if (hex.Length == 2 && byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
					return new PatternSource(name, "0x", new byte[] { value });

				return null;
			}

			public override void Read(long offset, byte[] buffer, int index, int count) {
				// A one-byte pattern is filled in a single step, with no phase to track.
				if (pattern.Length == 1) {
					buffer.AsSpan(index, count).Fill(pattern[0]);
					return;
				}

				while (count > 0) {
					// The pattern phase restarts at every 1 MiB boundary. For a 16-byte pattern at
					// offset 1048570, copying starts at pattern index 10 for 6 bytes, then
					// restarts at index 0.
					var block = offset % 1048576L;
					var start = (int)(block % pattern.Length);
					var length = (int)Math.Min(count, Math.Min(pattern.Length - start, 1048576L - block));
					Array.Copy(pattern, start, buffer, index, length);
					offset += length;
					index += length;
					count -= length;
				}
			}
		}

		// Simple offset+size window in another source
		private sealed class WindowSource : ByteSource {
			private ByteSource source;
			private long offset;
			private long size;

			public WindowSource(string name, ByteSource source, long offset, long size) : base(name) {
				this.source = source;
				this.offset = offset;
				this.size = size;
			}

			public override long Length => size;

			public override void Read(long position, byte[] buffer, int index, int count) {
				// Bytes past the window size read as zero. With size 4096, position 4000 and count
				// 512, 96 bytes are read and 416 cleared.
				var available = (int)Math.Max(0L, Math.Min(count, size - position));
				if (available > 0)
					source.Read(offset + position, buffer, index, available);

				if (available < count)
					Array.Clear(buffer, index + available, count - available);
			}
		}

		/// <summary>
		/// Maps logical ranges to segment sources. It relies on Extents being sorted by Start and
		/// not overlapping, as LoadSparseImage produces them.
		/// </summary>
		private sealed class ExtentSource : ByteSource {
			public readonly Extent2[] Extents;
			private long length;
			private ByteSource[] segments;
			private ByteSource fallback;

			public ExtentSource(string name, long length, Extent2[] extents, ByteSource[] segments, ByteSource fallback) : base(name) {
				this.length = length;
				this.segments = segments;
				this.fallback = fallback;
				Extents = extents;
			}

			public override long Length => length;

			public ByteSource SegmentFor(Extent2 extent) {
				// Valid segment indexes run from 0 to segments.Length − 2. Any other index reads
				// from the last slot.
				return extent.Segment < 0 || extent.Segment >= segments.Length - 1 ? segments[^1] : segments[extent.Segment];
			}

			public override void Read(long offset, byte[] buffer, int index, int count) {
				// Find the last extent starting at or before the offset
				var low = 0;
				var high = Extents.Length;
				while (low < high) {
					var middle = low + (high - low) / 2;
					if (Extents[middle].Start <= offset)
						low = middle + 1;
					else
						high = middle;
				}
				// current is -1 when the offset lies before the first extent.
				var current = low - 1;

				while (count > 0) {
					int length;
					if (current >= 0 && offset < Extents[current].Start + Extents[current].Size) {
						var extent = Extents[current];
						length = (int)Math.Min(count, extent.Start + extent.Size - offset);
						// With an extent at Start 1000, Size 500 and TargetStart 8000, offset 1200
						// reads 300 bytes from segment offset 8200 before the loop moves on.
						SegmentFor(extent).Read(extent.TargetStart + (offset - extent.Start), buffer, index, length);
					} else {
						// Gap before the next extent: read from the fallback source
						var next = current + 1 < Extents.Length ? Extents[current + 1].Start : long.MaxValue;
						length = (int)Math.Min(count, next - offset);
						fallback.Read(offset, buffer, index, length);
					}
					offset += length;
					index += length;
					count -= length;

					// Because extents do not overlap, each step ends at or before the next Start.
					// A single advance keeps current in step.
					if (current + 1 < Extents.Length && offset >= Extents[current + 1].Start)
						++current;
				}
			}

			public readonly record struct Extent2(long Start, long Size, long TargetStart, int Segment);
		}

		/// <summary>
		/// Splits data into fixed-size chunks whose stored positions come from per-table block
		/// lists. Each table covers tableSize chunks.
		/// </summary>
		private sealed class ChunkedSource : ByteSource {
			private ZipVolume owner;
			private long length;
			private MethodKind method;
			public readonly int ChunkIndex;
			public readonly int ChunkSize;
			private long tableSize;
			/// <summary>
			/// Holds up to 64 loaded tables keyed by table number, including tables that failed to
			/// load.
			/// </summary>
			private readonly LRUCache<long, ChunkTable> tables;

			public ChunkedSource(ZipVolume owner, int chunkIndex, string name, int chunkSize, long tableSize, long length, MethodKind method) : base(name) {
				this.owner = owner;
				this.length = length;
				this.method = method;
				ChunkIndex = chunkIndex;
				ChunkSize = chunkSize;
				this.tableSize = tableSize;
				tables = new(64);
			}

			public override long Length => length;

			public override void Read(long offset, byte[] buffer, int index, int count) {
				while (count > 0) {
					// Reads at or past the logical length return zeroes and end the loop.
					if (offset >= length) { // this often happens at the end of the last block or the end of the logical disk
						Array.Clear(buffer, index, count);
						break;
					}

					var chunk = offset / ChunkSize;
					var within = (int)(offset % ChunkSize);
					// With ChunkSize 32768, offset 40000 and count 30000, this copies 25536 bytes
					// from chunk 1 at position 7232, then 4464 bytes from chunk 2.
					var part = (int)Math.Min(Math.Min(count, ChunkSize - within), length - offset);
					Array.Copy(owner.GetChunk(this, chunk), within, buffer, index, part);

					offset += part;
					index += part;
					count -= part;
				}
			}

			public void ReadChunk(long chunk, byte[] output) {
				var read = 0;
				if (tableSize <= 0)
					tableSize = Math.Max(GetTable(0).Offsets.Length, 1);

				var tableIndex = chunk / tableSize;
				// With tableSize 1024, chunk 3000 lies in table 2 at position 952.
				var position = chunk % tableSize;

				var table = GetTable(tableIndex);
				if (table.DataEntry != null && position < table.Offsets.Length) {
					var offset = table.Offsets[position];
					var size = table.Sizes[position];
					if (size == ChunkSize && method != MethodKind.BlockStreamAlt) {
						// Blocks stored at full size are taken as uncompressed
						read = Math.Max(0, table.Volume.ReadEntryData(table.DataEntry, offset, output, 0, size));
					} else if (size > 0 && size <= ChunkSize + (ChunkSize >> 1) + 4096) {
						if (owner.compressedBuffer.Length < size) owner.compressedBuffer = new byte[size];
						var stored = table.Volume.ReadEntryData(table.DataEntry, offset, owner.compressedBuffer, 0, size);
						if (stored > 0) {
							read = owner.Decompress(method, owner.compressedBuffer, stored, output, out var failed);

							// Consider if this really did decompress correctly (or was raw all along)
							if (read < output.Length && size == ChunkSize) {
								read = table.Volume.ReadEntryData(table.DataEntry, offset, output, 0, size);
							} else if (failed || read < Math.Min(output.Length, length - chunk * ChunkSize)) {
								owner.LogLimited("Decompression error: " + chunk + " from " + Name + " (see Knowledge Center for details)");
							}
						}
					} else {
						owner.LogLimited("Decompression error: " + chunk + " from " + Name + " - implausibly large block size " + size + " (see Knowledge Center for details)");
					}
				}

				if (read < output.Length) {
					// No more output, clear the rest. Could be from EOF, read error, unsupported decompression etc.
					Array.Clear(output, Math.Max(read, 0), output.Length - Math.Max(read, 0));
				}
			}

			/// <summary>
			/// Failed tables are cached like good ones, so a missing table is logged once while it
			/// stays in the cache.
			/// </summary>
			private ChunkTable GetTable(long index) {
				var table = tables.Get(index);
				if (table == null) {
					table = LoadTable(index);
					tables.Add(index, table);
				}
				return table;
			}

			private ChunkTable LoadTable(long index) {
				// Get the containing volume
				var tableName = Name + ".vmem" + index.ToString("D6", CultureInfo.InvariantCulture);
				var data = owner.FindFile(tableName);
				if (data == null) {
					owner.LogLimited("Image " + tableName + Messages.Kd());
					return new ChunkTable(null, null, [], []);
				}

				var archive = data.Value.Archive;
				// In start-offset mode, the entry's uncompressed size is the end of the last
				// block.
				var entryLength = data.Value.Entry.UncompressedSize;

				// Read the block table
				var blocks = owner.FindFile(tableName + ".vmm0");
				if (blocks != null) {
					// A ".vmm0" list takes precedence. It holds 12-byte records: a 64-bit offset
					// and a 32-bit size, both clamped to non-negative range.
					var bytes = blocks.Value.Archive.ReadEntryBytes(blocks.Value.Entry, 64 << 20) ?? [];
					var count = bytes.Length / 12;
					var offsets = new long[count];
					var sizes = new int[count];
					for (var i = 0; i < count; ++i) {
						offsets[i] = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(i * 12)), 0x7fff_ffff_ffff_ffffUL);
						sizes[i] = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i * 12 + 8)), 0x7fffffffL);
					}

					return new ChunkTable(archive, data.Value.Entry, offsets, sizes);
				}

				blocks = owner.FindFile(tableName + ".vmm");
				if (blocks != null) {
					var bytes = blocks.Value.Archive.ReadEntryBytes(blocks.Value.Entry, 64 << 20) ?? [];
					var count = bytes.Length / 4;

					var values = new long[count];
					for (var i = 0; i < count; i++)
						values[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i * 4));
					var offsets = new long[count];
					var sizes = new int[count];

					// A nonzero first entry means the table holds end offsets rather than start offsets.
					var endOffsets = count > 0 && values[0] != 0;
					// Values [100, 250, 400] read as end offsets give blocks [0,100), [100,250)
					// and [250,400). Values [0, 100, 250] read as start offsets give blocks whose
					// last one ends at the entry length.
					for (var i = 0; i < count; i++) {
						var start = endOffsets ? (i > 0 ? values[i - 1] : 0L) : values[i];
						var end = endOffsets ? values[i] : (i + 1 < count ? values[i + 1] : entryLength);
						offsets[i] = start;
						// A negative span becomes size 0, and anything above int.MaxValue is
						// capped.
						sizes[i] = (int)Math.Clamp(end - start, 0L, 0x7FFF_FFFFL);
					}

					return new ChunkTable(archive, data.Value.Entry, offsets, sizes);
				}

				owner.LogLimited("Failed to read block table " + tableName + Messages.Kd());
				return new ChunkTable(null, null, [], []);
			}

			/// <summary>
			/// Missing tables have a null archive and entry with empty arrays, and ReadChunk then
			/// zero-fills those chunks.
			/// </summary>
			private sealed class ChunkTable {
				public readonly ZipArchiveReader Volume;
				public readonly ZipEntry DataEntry;
				public readonly long[] Offsets;
				public readonly int[] Sizes;

				public ChunkTable(ZipArchiveReader volume, ZipEntry data, long[] offsets, int[] sizes) {
					Volume = volume;
					DataEntry = data;
					Offsets = offsets;
					Sizes = sizes;
				}
			}
		}

		/// <summary>
		/// ParseMethod chooses the value; Unknown makes Decompress try several decoders in turn.
		/// </summary>
		private enum MethodKind {
			Unknown,
			Stored,
			BlockStream,
			BlockStreamAlt,
			FramedBlock,
			Deflate,
		}
	}
}
