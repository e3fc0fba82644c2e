/*
 * Rebuilds a FAT32 directory layout from directory clusters found in raw sectors. RecordEntry
 * keeps each sector that begins with '.' and '..' entries, keyed by its own cluster number.
 * DetectLayout then infers the cluster size and data-area start from how offsets grow with cluster
 * numbers, falling back to root-level directories. RecoverAll reads each known directory, plus any
 * directory area just before the data start, first marking the clusters that entries claim and
 * then parsing entries into files. BuildTree links directories so GetPath can name a file's
 * parent; ClusterToOffset and RecoverAll rely on DetectLayout having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Errors;
using FormatReaders;
using Framework;
using Imaging;
using ViewModels;

namespace ApfsFormat
{
	/// <summary>
	/// Collects FAT32 directory records found in raw volume data, infers the cluster size and
	/// the start of the data area from them, and rebuilds the directory tree and file paths.
	/// </summary>
	public class FatScanner
	{
		/// <summary>
		/// Number of distinct directory clusters recorded so far.
		/// </summary>
		public int EntryCount() => entries.Count;

		/// <summary>
		/// Filled by ParseDirectory during RecoverAll; holds directories and deleted entries as
		/// well as files.
		/// </summary>
		public readonly List<FoundFile> files = new List<FoundFile>();

		private readonly DiskReader reader;
		private readonly long volumeStart, volumeLength;
		/// <summary>
		/// Keyed by the cluster from the '.' entry; the first sector seen for a cluster wins and
		/// later ones are ignored.
		/// </summary>
		private readonly Dictionary<long, FatEntry> entries = new Dictionary<long, FatEntry>();
		/// <summary>
		/// Clusters claimed by recorded directories or by directory entries; ScanDirectory steps
		/// over them when following a directory past its first cluster, and growth stops at
		/// 16777216 entries.
		/// </summary>
		private readonly HashSet<long> usedClusters = new HashSet<long>();

		/// <summary>
		/// Null until BuildTree runs, in which case GetPath falls back to a placeholder segment.
		/// </summary>
		private Dictionary<long, DirNode> nodes;
		public int ClusterSize() => clusterSize;

		public int Stride() => stride;

		private void SetStride(int value) => stride = value;

		private void SetClusterSize(int value) => clusterSize = value;

		/// <summary>
		/// stride counts entries parsed after a directory's end marker.
		/// </summary>
		private int clusterSize, stride;
		public long DataStart() => dataStart;

		private void SetDataStart(long value) => dataStart = value;

		public bool IsReady() => ready;

		private void SetReady(bool value) => ready = value;

		private void SetLeadingDataFound(bool value) => leadingDataFound = value;

		private long dataStart;
		/// <summary>
		/// leadingDataFound is set by RecoverAll when a directory area is found just before the
		/// data start.
		/// </summary>
		bool ready, leadingDataFound;

		public FatScanner(DiskReader reader, long start, long length)
		{
			this.reader = reader;
			volumeStart = start;
			volumeLength = length;
		}

		/// <summary>
		/// Keeps a sector only if it holds at least two 32-byte entries, the first named '.' and
		/// the second '..', both flagged as directories. Clusters 0 and 1 are not data clusters, so
		/// such sectors are dropped; the '..' cluster is 0 when the parent is the root.
		/// </summary>
		public void RecordEntry(long offset, byte[] data, int count)
		{
			if (count < 64) return;
			if (!IsDotEntry(data, 0, 1) || !IsDotEntry(data, 32, 2)) return;

			long cluster = ReadCluster(data, 0), parent = ReadCluster(data, 32);
			if (cluster < 2) return;
			if (!entries.ContainsKey(cluster)) entries[cluster] = new FatEntry { Offset = offset, ClusterIndex = cluster, ParentCluster = parent };
		}

		/// <summary>
		/// Requires the directory bit (16) set and every bit of 200 clear, then an 11-byte short
		/// name of exactly `dots` periods followed by spaces, e.g. '.' and ten spaces.
		/// </summary>
		private static bool IsDotEntry(byte[] data, int offset, int dots)
		{
			byte attributes = data[offset + 11];
			if ((attributes & 16) == 0 || (attributes & 200) != 0) return false;
			for (int i = 0; i < dots; i++)
				if (data[offset + i] != '.')
					return false;
			for (int i = dots; i < 11; i++)
				if (data[offset + i] != ' ')
					return false;
			return true;
		}

		/// <summary>
		/// Joins the high word at +20 and the low word at +26 of a 32-byte entry and keeps the 28
		/// bits FAT32 uses; e.g. high 1, low 2 gives 65538.
		/// </summary>
		private static long ReadCluster(byte[] data, int offset)
		{
			long high = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 20));
			long low = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 26));
			return (high << 16 | low) & 268435455L;
		}

		const long MaxDirectoryBytes = 2097152;
		const int EntrySize = 32;

		/// <summary>
		/// Sorts directories by cluster and, for each pair at most 11 apart in that order, divides
		/// the offset gap by the cluster gap; e.g. clusters 10 and 14 lying 16384 bytes apart give
		/// 4096. The most frequent power-of-two size wins, then the data start each entry implies
		/// (offset minus (cluster−2)·size) is voted on. A start before the volume cancels the
		/// result; with fewer than two agreeing pairs the root-based search is tried, and with no
		/// result the layout stays unset.
		/// </summary>
		public void DetectLayout()
		{
			var list = new List<FatEntry>(entries.Values);
			if (list.Count == 0) return;
			list.Sort((x, y) => x.ClusterIndex.CompareTo(y.ClusterIndex));

			long bestSize = 0, bestStart = 0;
			int max = 0;
			var dict = new Dictionary<long, int>();
			for (int j = 0; j < list.Count; j++)
				for (int k = j + 1; k < Math.Min(j + 12, list.Count); k++)
				{
					long r = list[k].ClusterIndex - list[j].ClusterIndex, t = list[k].Offset - list[j].Offset;
					// Pairs with no forward gap, or whose byte gap is not a whole multiple of the
					// cluster gap, cannot show one cluster size.
					if (r <= 0 || t <= 0 || t % r != 0) continue;
					long l = t / r;
					if (!IsValidClusterSize(l)) continue;
					dict.TryGetValue(l, out int m);
					dict[l] = m + 1;
				}
			foreach (var kvp in dict)
				if (kvp.Value > max)
				{
					max = kvp.Value;
					bestSize = kvp.Key;
				}
			if (max > 0)
			{
				var dict2 = new Dictionary<long, int>();
				foreach (var v in list)
				{
					long d = v.Offset - (v.ClusterIndex - 2) * bestSize;
					dict2.TryGetValue(d, out int x);
					dict2[d] = x + 1;
				}
				int best2 = -1;
				foreach (var kvp in dict2)
					if (kvp.Value > best2)
					{
						best2 = kvp.Value;
						bestStart = kvp.Key;
					}

				if (bestStart < volumeStart) max = 0;
			}

			if (max < 2 && TryLocateFromRoots(list, out long p, out long q))
			{
				bestSize = p;
				bestStart = q;
				max = 2;
			}

			if (max == 0) return;
			SetClusterSize((int)bestSize);
			SetDataStart(bestStart);
			SetReady(true);
		}

		/// <summary>
		/// Tries up to 16 root-level directories (parent cluster 0) against each power-of-two size
		/// from 512 to 65536. The first pass accepts a size when the implied data start is inside
		/// the volume and the cluster there (cluster 2) holds a directory entry pointing at that
		/// directory's cluster. The second pass, for starts past the volume start, finds a
		/// directory area right before the data start and checks up to 2 MiB of it for such an
		/// entry.
		/// </summary>
		private bool TryLocateFromRoots(List<FatEntry> list, out long size, out long start)
		{
			size = 0;
			start = 0;
			var roots = list.FindAll(x => x.ParentCluster == 0);
			if (roots.Count > 16) roots.RemoveRange(16, roots.Count - 16);

			foreach (var r in roots)
				for (long k = 512; k <= 65536; k *= 2)
				{
					long b = r.Offset - (r.ClusterIndex - 2) * k;
					if (b < volumeStart || b + k > volumeStart + volumeLength) continue;
					if (!ContainsEntryFor(b, (int)k, r.ClusterIndex)) continue;
					size = k;
					start = b;
					return true;
				}

			foreach (var r in roots)
				for (long k = 512; k <= 65536; k *= 2)
				{
					long candidate = r.Offset - (r.ClusterIndex - 2) * k;
					if (!(candidate > volumeStart) || !TryFindLeadingDirectory(candidate, out long leading)) continue;
					long len = Math.Min(candidate - leading, MaxDirectoryBytes);
					if (!ContainsEntryFor(leading, (int)len, r.ClusterIndex)) continue;
					size = k;
					start = candidate;
					return true;
				}

			return false;
		}

		/// <summary>
		/// Reads count bytes at offset and returns true if any in-use, non-dot, non-long-name
		/// directory entry points at cluster and passes IsValidDirectoryEntry; a read failure gives
		/// false.
		/// </summary>
		private bool ContainsEntryFor(long offset, int count, long cluster)
		{
			var buf = new byte[count];
			lock (reader)
			{
				try
				{
					reader.Seek(offset);
					reader.Read(buf, 0, buf.Length);
				}
				catch
				{
					return false;
				}
			}

			for (int i = 0; i + EntrySize <= buf.Length; i += EntrySize)
			{
				byte attributes = buf[i + 11];
				if (buf[i] == 0 || buf[i] == 46) continue;
				if ((attributes & 0x3F) == 15) continue;
				if ((attributes & 16) == 0) continue;
				if (ReadCluster(buf, i) != cluster) continue;
				if (FatVolume2.IsValidDirectoryEntry(buf, i, true, true, 268435455L, 0L)) return true;
			}

			return false;
		}

		/// <summary>
		/// e.g. 4096 passes, while 3072 fails because 3072 &amp; 3071 is not zero.
		/// </summary>
		private static bool IsValidClusterSize(long size) => size >= 512 && size <= 65536 && (size & (size - 1)) == 0;

		/// <summary>
		/// e.g. data start 1048576 and 4096-byte clusters put cluster 5 at 1048576 + 3·4096 =
		/// 1060864.
		/// </summary>
		public long ClusterToOffset(long cluster) => DataStart() + (cluster - 2) * ClusterSize();

		/// <summary>
		/// Highest cluster number that fits in the volume once the layout is known; before that,
		/// the FAT32 28-bit limit.
		/// </summary>
		private long MaxCluster() => !IsReady() ? 268435455L : (volumeStart + volumeLength - DataStart()) / ClusterSize() + 1;

		/// <summary>
		/// Two passes over every recorded directory: the light pass reads only its first cluster
		/// and adds what its entries claim to usedClusters, then the full pass follows and parses
		/// it. Marking everything first stops the full pass from taking another file's cluster as a
		/// directory continuation. A directory area right before the data start is parsed with
		/// parent 0; if neither it nor cluster 2 was recorded, cluster 2 is scanned as the root.
		/// </summary>
		public void RecoverAll()
		{
			if (!IsReady()) return;
			byte[] recovered = null;
			if (TryFindLeadingDirectory(DataStart(), out var start))
			{
				SetLeadingDataFound(true);
				recovered = new byte[DataStart() - start];
				lock (reader)
				{
					reader.Seek(start);
					reader.Read(recovered, 0, recovered.Length);
				}
			}

			bool startMissing = recovered == null && !entries.ContainsKey(2);
			foreach (var r in entries.Values)
			{
				usedClusters.Add(r.ClusterIndex);
				ScanDirectory(r.ClusterIndex, r.ClusterIndex, true);
			}

			if (recovered != null) MarkUsedClusters(recovered);
			if (startMissing)
			{
				usedClusters.Add(2);
				ScanDirectory(2, 0, true);
			}

			foreach (var r in entries.Values) ScanDirectory(r.ClusterIndex, r.ClusterIndex, false);
			if (recovered != null) ParseDirectory(recovered, 0);
			if (startMissing) ScanDirectory(2, 0, false);
		}

		/// <summary>
		/// Walks back in 512-byte sectors from end, at most 4096 sectors and not below volumeStart.
		/// Before any directory block is found, up to 64 all-zero sectors are skipped; after one is
		/// found, a zero sector ends the walk, and a non-directory sector ends it in either case.
		/// start becomes the lowest sector of the directory run, or stays -1.
		/// </summary>
		private bool TryFindLeadingDirectory(long end, out long start)
		{
			start = -1;
			var buf = new byte[512];
			bool found = false;
			int gap = 0;
			long pos = end - buf.Length;
			for (int i = 0; i < 4096 && pos >= volumeStart; i++, pos -= buf.Length)
			{
				lock (reader)
				{
					reader.Seek(pos);
					reader.Read(buf, 0, buf.Length);
				}

				int allZero = 1;
				foreach (var value in buf)
					if (value != 0)
					{
						allZero = 0;
						break;
					}

				if (allZero != 0)
				{
					if (found) break;
					if (++gap > 64) break;
					continue;
				}

				if (!IsDirectoryBlock(buf, false)) break;
				found = true;
				start = pos;
			}

			return (start >= 0);
		}

		/// <summary>
		/// A block counts when every entry up to the first 0 byte passes IsValidDirectoryEntry and
		/// there is at least one; a block that is not a directory's first must not start with '.',
		/// so another directory's '.' entry ends the run.
		/// </summary>
		private bool IsDirectoryBlock(byte[] data, bool first)
		{
			if (!first && data[0] == '.') return false;
			int count = 0;
			for (int i = 0; i + EntrySize <= data.Length; i += EntrySize)
			{
				if (data[i] == 0) break;
				if (!FatVolume2.IsValidDirectoryEntry(data, i, true, true, MaxCluster(), volumeLength)) return false;
				count++;
			}

			return count > 0;
		}

		/// <summary>
		/// Reads one cluster when lightScan, otherwise up to 2 MiB worth (e.g. 512 clusters of
		/// 4096). After each cluster it moves to the next cluster not in usedClusters, stepping
		/// over at most 65536 claimed ones. Reading stops at the volume edge, a read failure, a
		/// cluster that is itself a recorded directory, a non-directory block or an end marker; a
		/// first cluster that is not a directory block is dropped unparsed.
		/// </summary>
		private void ScanDirectory(long firstCluster, long parent, bool lightScan = false)
		{
			int perCluster = lightScan ? 1 : Math.Max(1, (int)(MaxDirectoryBytes / ClusterSize()));
			var buf = new byte[ClusterSize()];
			using var stream = new MemoryStream();
			long cluster = firstCluster;
			for (int i = 0; i < perCluster; i++)
			{
				long pos = ClusterToOffset(cluster);
				if (pos < volumeStart || pos + ClusterSize() > volumeStart + volumeLength) break;
				try
				{
					lock (reader)
					{
						reader.Seek(pos);
						reader.Read(buf, 0, buf.Length);
					}
				}
				catch
				{
					break;
				}

				if (i == 0)
				{
					if (!IsDirectoryBlock(buf, true)) return;
				}
				else if (entries.ContainsKey(cluster) || !IsDirectoryBlock(buf, false))
				{
					break;
				}

				stream.Write(buf, 0, buf.Length);
				if (MarkUsedClusters(buf)) break;

				long guard = 0;
				cluster++;
				while (usedClusters.Contains(cluster) && guard++ < 65536) cluster++;
			}

			if (!lightScan) ParseDirectory(stream.ToArray(), parent);
		}

		/// <summary>
		/// Claims each non-dot, non-long-name entry's run: size rounded up to whole clusters, at
		/// least 1 and at most 65536; e.g. 10000 bytes with 4096-byte clusters claims 3. Returns
		/// true when a 0 end marker was seen so the caller reads no further clusters; entries after
		/// it are still marked.
		/// </summary>
		private bool MarkUsedClusters(byte[] data)
		{
			bool end = false;
			for (int i = 0; i + EntrySize <= data.Length; i += EntrySize)
			{
				if (data[i] == 0)
				{
					end = true;
				}
				else if (data[i] != '.' && (data[i + 11] & 63) != 15)
				{
					long s = ReadCluster(data, i);
					if (s < 2) continue;
					long len = Math.Min(Math.Max(1, (BitConverter.ToUInt32(data, i + 28) + ClusterSize() - 1) / ClusterSize()), 65536);
					for (long j = s; j < s + len && usedClusters.Count < 16777216; j++) usedClusters.Add(j);
				}
			}

			return end;
		}

		/// <summary>
		/// Remembers where a run of long-name entries began so the next short entry gets that long
		/// name; an invalid entry or end marker drops the pending run. Entries after the first end
		/// marker are still parsed but flagged orphan and deleted, and counted in stride.
		/// </summary>
		private void ParseDirectory(byte[] data, long parent)
		{
			bool end = false;
			int pending = -1;
			for (int i = 0; i + EntrySize <= data.Length; i += EntrySize)
			{
				if (data[i] == 0)
				{
					end = true;
					pending = -1;
					continue;
				}

				if (!FatVolume2.IsValidDirectoryEntry(data, i, true, true, MaxCluster(), volumeLength))
				{
					pending = -1;
					continue;
				}

				byte attributes = data[i + 11];
				if ((attributes & 0x3F) == 15)
				{
					if (pending < 0) pending = i;
					continue;
				}

				FoundFile file = ParseEntry(data, i, parent, pending);
				pending = -1;
				if (file == null) continue;
				if (end)
				{
					file.IsOrphan = true;
					file.IsDeleted = true;
					int count = Stride();
					SetStride(count + 1);
				}

				files.Add(file);
			}
		}

		/// <summary>
		/// Returns null for volume labels (bit 8 without the directory bit), dot entries and names
		/// with control or path characters. The long name is used when readable and valid, else the
		/// short name; a first byte 0xE5 marks the entry deleted. The byte at +13 is passed along
		/// with the creation date and time.
		/// </summary>
		private static FoundFile ParseEntry(byte[] data, int offset, long parent, int longNameStart)
		{
			byte attributes = data[offset + 11];
			bool sk = data[offset] == 0xE5;
			if ((attributes & 8) != 0 && (attributes & 16) == 0) return null;
			if (data[offset] == '.') return null;
			string k = FatVolume2.ReadLongName(data, longNameStart, offset, out int v, out bool _), j = FatVolume2.BuildShortName(data, offset, v, false, data[offset + 12]);
			string s = (k != null && IsValidName(k)) ? k : j;
			if (s.Length == 0 || !IsValidName(s)) return null;
			ushort createTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 14));
			ushort createDate = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 16));
			ushort accessDate = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 18));
			ushort writeTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 22));
			ushort writeDate = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 24));
			return new FoundFile
			{
				Name = s, IsDirectory = (attributes & 16) != 0, IsDeleted = sk, FirstCluster = ReadCluster(data, offset),
				Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 28)), ParentOffset = parent,
				Created = ZipDirectoryBase.ParseDosDateTime(createDate, createTime, data[offset + 13]),
				Modified = ZipDirectoryBase.ParseDosDateTime(writeDate, writeTime, 0),
				Accessed = ZipDirectoryBase.ParseDosDateTime(accessDate, 0, 0)
			};
		}

		private static bool IsValidName(string name)
		{
			foreach (char ch in name)
			{
				if (ch < ' ') return false;
				switch (ch)
				{
					case '/':
					case '\\':
					case ':':
					case '*':
					case '?':
					case '"':
					case '<':
					case '>':
					case '|':
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Makes node 0 the named root and links each recorded directory to its '..' cluster. Then
		/// each parsed directory entry names its node if still unnamed, and a node without a parent
		/// is attached under the directory it was listed in; self-links are skipped.
		/// </summary>
		public void BuildTree()
		{
			nodes = new Dictionary<long, DirNode>();
			GetNode(0).DirName = Messages.aC();
			foreach (var r in entries.Values)
			{
				var child = GetNode(r.ClusterIndex);
				var parent = GetNode(r.ParentCluster);
				if (ReferenceEquals(child, parent)) continue;
				child.Parent = parent;
				parent.Children.Add(child);
			}

			foreach (var file in files)
			{
				if (!file.IsDirectory || file.FirstCluster < 2) continue;
				var parent = GetNode(file.FirstCluster);
				if (parent.DirName == null) parent.DirName = file.Name;
				if (parent.Parent != null) continue;
				var grand = GetNode(file.ParentOffset);
				if (ReferenceEquals(parent, grand)) continue;
				parent.Parent = grand;
				grand.Children.Add(parent);
			}
		}

		/// <summary>
		/// Climbs parents up to the root, at most 128 levels, then reverses; a cluster without a
		/// node gives one placeholder segment, and cluster 0 gives only the separator.
		/// </summary>
		public string GetPath(long cluster)
		{
			var parts = new List<string>();
			if (nodes != null && nodes.TryGetValue(cluster, out var node))
			{
				int hops = 0;
				for (var n = node; n != null && n.Cluster != 0 && hops++ < 128; n = n.Parent)
					parts.Add(n.DisplayName());
			}
			else if (cluster != 0) parts.Add(Messages.hX() + cluster + Messages.hx());

			parts.Reverse();
			char sep = EndianConverter.PathSeparator;
			return sep + string.Join(sep.ToString(), parts);
		}

		/// <summary>
		/// Creates the node on first request, so every cluster maps to exactly one node.
		/// </summary>
		private DirNode GetNode(long cluster)
		{
			if (!nodes.TryGetValue(cluster, out var n))
			{
				n = new DirNode { Cluster = cluster };
				nodes[cluster] = n;
			}

			return n;
		}
	}
}
