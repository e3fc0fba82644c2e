/*
 * Recovers file metadata from a raw partition by scanning for file records, index records, journal
 * records and boot sectors at offsets a caller hands in, then rebuilds a directory tree from what
 * was found. Each scan method reads one region under a lock on the shared reader, parses it, and
 * appends to Entries, Contents and a set of private tables such as MFT candidates, cluster-size
 * votes and fragment lists. Complete then picks the most consistent volume layout, numbers the
 * records that lacked a number and joins data runs split across extension records. Complete runs
 * once and must follow all scanning. BuildNodeTree calls Complete, merges the journal entries,
 * keeps one best entry per record number and sequence, and links entries under their parents.
 * GetPath and GetEntries then use the stored tree.
 */
using App.Errors;
using Imaging;
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Headers
{
	public class MftScanner
	{
		/// <summary>
		/// Every entry found by any scan: file-record entries, slack and index finds, and, after
		/// BuildNodeTree, the journal entries too. Duplicates for one record are kept here and
		/// resolved later.
		/// </summary>
		public readonly List<EntryMetadata> Entries = new List<EntryMetadata>();

		/// <summary>
		/// Data location of each file, keyed by record number in the low 48 bits and sequence in
		/// the top 16. For example, record 42 with sequence 3 gives 0x000300000000002A. A chunk
		/// with a higher log sequence replaces an older one for the same key.
		/// </summary>
		public readonly Dictionary<long, StreamChunk> Contents = new Dictionary<long, StreamChunk>();

		/// <summary>
		/// Shared by all scan methods; each locks on it so a seek and its read are not interleaved
		/// with another scan.
		/// </summary>
		private readonly DiskReader reader;

		private readonly long partitionOffset;

		private readonly long partitionLength;

		private bool runMapLocated;
		private bool analyzed;
		/// <summary>
		/// Runs of the chosen MFT candidate, set by SelectMftRunMap and used by
		/// ResolveDeferredEntries to turn a disk offset into a record number; null when no
		/// candidate matched.
		/// </summary>
		private List<DataRun> mftRuns;
		private Dictionary<long, CatalogNode> nodes;
		private Dictionary<long, EntryMetadata> bestEntries;
		/// <summary>
		/// Reused 64 KiB read buffer for file and index records, allocated on first use.
		/// </summary>
		private byte[] recordBuffer;
		private byte[] usnBuffer;
		/// <summary>
		/// End offset of the furthest journal region parsed so far; ScanRegion skips any region
		/// starting before it.
		/// </summary>
		private long usnScannedUpTo;
		private bool usnEntriesMerged;

		/// <summary>
		/// Offset, record number (-1 when the header had none) and size of each base file record
		/// seen; used to score layouts and to look up record sizes.
		/// </summary>
		private readonly List<(long Offset, long RecordNumber, int RecordSize)> mftRecordLocations = new List<(long, long, int)>();

		/// <summary>
		/// File records that look like the MFT's own record, each with the run list of its unnamed
		/// data attribute.
		/// </summary>
		private readonly List<(long Offset, int RecordSize, List<DataRun> Runs)> mftCandidates = new List<(long, int, List<DataRun>)>();

		/// <summary>
		/// First cluster of each record that looks like the MFT mirror, tried as an alternative
		/// anchor when deriving a volume start.
		/// </summary>
		private readonly HashSet<long> mirrorStartClusters = new HashSet<long>();

		/// <summary>
		/// Cluster size implied by each non-resident attribute, with a count of how many attributes
		/// agree on it.
		/// </summary>
		private readonly Dictionary<long, int> clusterSizeVotes = new Dictionary<long, int>();

		/// <summary>
		/// Boot sectors that passed the signature and geometry checks, together with the MFT
		/// cluster they name.
		/// </summary>
		private readonly List<(long Offset, int BytesPerSector, int ClusterSize, long TotalSectors, long MftCluster)> bootSectors = new List<(long, int, int, long, long)>();

		/// <summary>
		/// Data fragments of base records that carry an attribute list, keyed like Contents, so
		/// MergeAttributeListFragments can add the fragments held in extension records.
		/// </summary>
		private readonly Dictionary<long, List<MftRecord>> attributeListFragments = new Dictionary<long, List<MftRecord>>();

		/// <summary>
		/// Data fragments found in extension records, keyed by base record number alone. Sequence
		/// holds the top 16 bits of the base reference stored in the extension record.
		/// </summary>
		private readonly Dictionary<long, List<(int Sequence, MftRecord Record)>> extensionFragments = new Dictionary<long, List<(int, MftRecord)>>();

		/// <summary>
		/// Entries from records whose header had no record number; they wait here until the MFT
		/// layout is known.
		/// </summary>
		private readonly List<(EntryMetadata Entry, long Offset, StreamChunk Contents, List<MftRecord> Fragments)> deferredEntries = new List<(EntryMetadata, long, StreamChunk, List<MftRecord>)>();

		private string status = Framework.Messages.InitialStatus();

		/// <summary>
		/// One entry per record key, built from journal records and merged into Entries once by
		/// BuildNodeTree.
		/// </summary>
		private readonly Dictionary<long, EntryMetadata> usnEntries = new Dictionary<long, EntryMetadata>();

		/// <summary>
		/// Highest update sequence number applied to each journal entry, so that older journal
		/// records do not overwrite newer names.
		/// </summary>
		private readonly Dictionary<long, long> usnLatest = new Dictionary<long, long>();

		/// <summary>
		/// Index records parsed with at least one accepted entry.
		/// </summary>
		public int ValidCount { get; private set; }

		/// <summary>
		/// Index records rejected by a check or by an exception.
		/// </summary>
		public int FailedCount { get; private set; }

		/// <summary>
		/// Entries from file records, deferred ones included. ResolveDeferredEntries undoes the
		/// early count before AddEntry counts them again.
		/// </summary>
		public int EntryCount { get; private set; }

		/// <summary>
		/// Entries recovered from index-record slack.
		/// </summary>
		public int FragmentCount { get; private set; }

		/// <summary>
		/// Entries recovered from file-record slack.
		/// </summary>
		public int FoundCount { get; private set; }

		/// <summary>
		/// Journal records whose name passed IsValidFileName. Each record adds one, so several
		/// records for one file are each counted.
		/// </summary>
		public int NamedCount { get; private set; }

		public int NamedEntryCount => usnEntries.Count;

		/// <summary>
		/// Cluster size in bytes. It stays 4096 unless SelectMftRunMap finds a layout, a boot
		/// sector or a winning vote.
		/// </summary>
		public int BlockSize { get; private set; } = 4096;

		/// <summary>
		/// Byte offset of the volume start that cluster numbers are measured from; it starts at the
		/// partition offset.
		/// </summary>
		public long BaseOffset { get; private set; }

		private bool RunMapLocated
		{
			set { runMapLocated = value; }
		}

		private string Status
		{
			set { status = value; }
		}

		/// <summary>
		/// Scans are confined to the range from partitionOffset to partitionOffset +
		/// partitionLength. Nothing is read until a scan method is called.
		/// </summary>
		public MftScanner(DiskReader reader, long partitionOffset, long partitionLength)
		{
			this.reader = reader;
			this.partitionOffset = partitionOffset;
			this.partitionLength = partitionLength;
			BaseOffset = partitionOffset;
		}

		/// <summary>
		/// Reads up to 64 KiB at an absolute byte offset and parses it as an index record when the
		/// four signature bytes match. Nothing is recorded when fewer than 512 bytes remain in the
		/// partition or the signature differs.
		/// </summary>
		public void ScanIndexAt(long offset)
		{
			if (recordBuffer == null)
			{
				recordBuffer = new byte[65536];
			}
			int length;
			lock (reader)
			{
				// Bytes left to the partition end cap the read. For example, an offset 40 KiB
				// before the end reads only 40 KiB.
				long remaining = partitionOffset + partitionLength - offset;
				length = (int)Math.Min(65536L, remaining);
				if (length < 512)
				{
					return;
				}
				reader.Seek(offset);
				reader.Read(recordBuffer, 0, length);
				if (recordBuffer[0] != 73 || recordBuffer[1] != 78 || recordBuffer[2] != 68 || recordBuffer[3] != 88)
				{
					return;
				}
				// Parsing stays inside the lock because recordBuffer is shared by both record
				// scanners.
				ParseIndexRecord(recordBuffer, 0, length, offset);
			}
		}

		/// <summary>
		/// Works like ScanIndexAt but reads up to 8 KiB, needs 1024 bytes left in the partition,
		/// and hands a matching buffer to ParseFileRecord.
		/// </summary>
		public void ScanFileRecordAt(long offset)
		{
			if (recordBuffer == null)
			{
				recordBuffer = new byte[65536];
			}
			int length;
			lock (reader)
			{
				long remaining = partitionOffset + partitionLength - offset;
				length = (int)Math.Min(8192L, remaining);
				if (length < 1024)
				{
					return;
				}
				reader.Seek(offset);
				reader.Read(recordBuffer, 0, length);
				if (recordBuffer[0] != 70 || recordBuffer[1] != 73 || recordBuffer[2] != 76 || recordBuffer[3] != 69)
				{
					return;
				}
				ParseFileRecord(recordBuffer, 0, length, offset);
			}
		}

		/// <summary>
		/// Validates one file record, applies its update-sequence fixups and walks its attributes.
		/// Base records become entries (or deferred entries) and feed layout detection; extension
		/// records only contribute data fragments. Any exception drops the record silently.
		/// </summary>
		private void ParseFileRecord(byte[] buffer, int offset, int size, long absoluteOffset)
		{
			try
			{
				int usaOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 4));
				int usaCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 6));
				if (usaCount < 2 || usaOffset < 42 || usaOffset >= 8192)
				{
					return;
				}
				// The first array slot holds the sequence value and each later slot covers one
				// 512-byte sector. So usaCount 3 gives 1024 bytes and usaCount 9 gives 4096.
				int recordSize = (usaCount - 1) * 512;
				if (recordSize < 1024 || recordSize > 8192)
				{
					return;
				}
				if (offset + recordSize > size)
				{
					return;
				}
				if (usaOffset + usaCount * 2 > recordSize)
				{
					return;
				}
				// Works on a copy so the fixups do not alter the shared read buffer.
				byte[] record = new byte[recordSize];
				Array.Copy(buffer, offset, record, 0, recordSize);
				ushort sequenceValue = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, usaOffset));
				// Each sector must end with the sequence value, and those two bytes are then
				// restored from the array. A mismatch marks a torn or foreign record and drops it.
				for (int i = 0; i < usaCount - 1; i++)
				{
					int sectorEnd = 512 * (i + 1) - 2;
					if (sectorEnd + 2 > recordSize)
					{
						return;
					}
					if (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, sectorEnd)) != sequenceValue)
					{
						return;
					}
					record[sectorEnd] = record[usaOffset + 2 + i * 2];
					record[sectorEnd + 1] = record[usaOffset + 2 + i * 2 + 1];
				}
				long logSequence = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(record, 8));
				int sequence = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, 16));
				int firstAttribute = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, 20));
				ushort flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, 22));
				long baseReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(record, 32));
				// The record number is read only when the update-sequence array starts at 48 or
				// later, leaving room for it at 44. Otherwise it stays -1 and the entry is
				// deferred.
				long recordNumber = ((usaOffset >= 48) ? EndianConverter.FromLittleEndian(BitConverter.ToUInt32(record, 44)) : (-1L));
				bool isDirectory = (flags & 2) != 0;
				if (firstAttribute < 42 || firstAttribute >= recordSize)
				{
					return;
				}
				int usedSize = (int)Math.Min(EndianConverter.FromLittleEndian(BitConverter.ToUInt32(record, 24)), (uint)recordSize);
				EntryMetadata bestName = null;
				int bestNameScore = -1;
				bool hasStandardInformation = false;
				long created = 0L;
				long modified = 0L;
				long accessed = 0L;
				byte[] residentData = null;
				List<MftRecord> dataFragments = new List<MftRecord>();
				bool dataFlagged = false;
				bool hasAttributeList = false;
				int attributeOffset = firstAttribute;
				int attributeCount = 0;
				// At most 256 attributes are read, and the walk ends at the first attribute that
				// fails to parse or is invalid.
				while (attributeOffset + 8 <= usedSize && attributeCount++ < 256)
				{
					MftRecord attribute;
					try
					{
						attribute = new MftRecord(record, attributeOffset, usedSize, null);
					}
					catch
					{
						break;
					}
					if (attribute == null || !attribute.IsValid)
					{
						break;
					}
					// A non-resident attribute starting at VCN 0 whose runs cover exactly LastVcn
					// + 1 clusters votes for AllocatedSize / clusters as the cluster size. For
					// example, 81920 bytes over 20 clusters votes 4096.
					if (attribute.IsNonResident && attribute.Runs != null && attribute.StartVcn == 0L && !attribute.RunListCorrupt)
					{
						long clusters = 0L;
						foreach (DataRun run in attribute.Runs)
						{
							clusters += run.Length;
						}
						if (clusters > 0 && clusters == attribute.LastVcn + 1 && attribute.AllocatedSize > 0 && attribute.AllocatedSize % clusters == 0L && IsValidClusterSize(attribute.AllocatedSize / clusters))
						{
							long clusterSize = attribute.AllocatedSize / clusters;
							lock (clusterSizeVotes)
							{
								clusterSizeVotes[clusterSize] = clusterSizeVotes.GetValueOrDefault(clusterSize) + 1;
							}
						}
					}
					// Standard-information times later override the file-name times; bytes 16 to
					// 23 of the value are not read.
					if (attribute.RecordType == AttributeType.StandardInformation && attribute.Data != null && attribute.Data.Length >= 32)
					{
						created = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(attribute.Data, 0));
						modified = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(attribute.Data, 8));
						accessed = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(attribute.Data, 24));
						hasStandardInformation = true;
					}
					else if (attribute.RecordType == AttributeType.AttributeList)
					{
						hasAttributeList = true;
					}
					else if (attribute.RecordType == AttributeType.FileName && attribute.Data != null && attribute.Data.Length >= 66)
					{
						// A record may hold several file names. The one whose namespace scores
						// highest in ScoreNamespace wins, and the first one wins a tie.
						EntryMetadata candidate = ParseFileNameAttribute(attribute.Data, 0, attribute.Data.Length, absoluteOffset);
						if (candidate != null && ScoreNamespace(candidate) > bestNameScore)
						{
							bestName = candidate;
							bestNameScore = ScoreNamespace(candidate);
						}
					}
					else if (attribute.RecordType == AttributeType.Data && string.IsNullOrEmpty(attribute.Name))
					{
						if ((attribute.Flags & AttributeFlags.Compressed) != 0)
						{
							dataFlagged = true;
						}
						else if (attribute.Data != null)
						{
							residentData = attribute.Data;
						}
						else if (attribute.Runs != null && attribute.Runs.Count > 0)
						{
							dataFragments.Add(attribute);
						}
					}
					// UsedSize is taken as the attribute's length to step to the next attribute.
					attributeOffset += (int)attribute.UsedSize;
				}
				// A nonzero base reference marks an extension record. Its data fragments go to
				// extensionFragments, and it produces no entry of its own.
				long baseRecord = baseReference & 0xFFFFFFFFFFFFL;
				if (baseRecord != 0L)
				{
					if (!dataFlagged && dataFragments.Count > 0)
					{
						lock (extensionFragments)
						{
							if (!extensionFragments.TryGetValue(baseRecord, out List<(int Sequence, MftRecord Record)> list))
							{
								list = new List<(int, MftRecord)>();
								extensionFragments[baseRecord] = list;
							}
							foreach (MftRecord fragment in dataFragments)
							{
								// The top 16 bits of the base reference are kept so
								// MergeAttributeListFragments can match them against the base
								// record's sequence.
								list.Add(((int)(baseReference >>> 48), fragment));
							}
						}
					}
					return;
				}
				// Only base records are recorded as locations, so layout scoring counts base
				// records only.
				lock (mftRecordLocations)
				{
					mftRecordLocations.Add((absoluteOffset, recordNumber, recordSize));
				}
				MftRecord firstFragment = dataFragments.Find((MftRecord p) => p.StartVcn == 0L);
				if (firstFragment != null && firstFragment.Runs[0].Lcn > 0L)
				{
					// Parent record 5 is taken as the root directory. A record with no number is
					// matched by name only when it sits there.
					bool inRoot = bestName != null && bestName.PackedSize == 5L;
					// Record 0, or an unnumbered root entry with the MFT name, becomes an MFT
					// candidate. Record 1, or the mirror name, adds the mirror's first cluster
					// instead.
					if (recordNumber == 0L || (recordNumber < 0L && inRoot && bestName.Name == Framework.Messages.MftName()))
					{
						lock (mftCandidates)
						{
							mftCandidates.Add((absoluteOffset, recordSize, firstFragment.Runs));
						}
					}
					else if (recordNumber == 1L || (recordNumber < 0L && inRoot && bestName.Name == Framework.Messages.MftMirrorName()))
					{
						lock (mirrorStartClusters)
						{
							mirrorStartClusters.Add(firstFragment.Runs[0].Lcn);
						}
					}
				}
				// Records with no usable file name give no entry, although they have already added
				// votes, candidates and locations.
				if (bestName == null)
				{
					return;
				}
				// The size comes from the resident value, else from the VCN-0 fragment's real
				// size, else from the size stored in the file name. Out-of-range sizes become 0.
				// For example, 300 bytes of resident data gives 300.
				long streamSize = ((residentData != null) ? residentData.Length : ((firstFragment != null) ? firstFragment.RealSize : (-1L)));
				long dataSize = ((streamSize >= 0L) ? streamSize : bestName.Offset);
				if (dataSize < 0L || dataSize > partitionLength)
				{
					dataSize = 0L;
				}
				// Size holds the record number, Level the sequence, Length the record's disk
				// offset and Id its log sequence. The remaining fields come from the chosen file
				// name, with bit 0x10000000 added for directories.
				EntryMetadata entry = new EntryMetadata
				{
					Size = recordNumber,
					Level = sequence,
					PackedSize = bestName.PackedSize,
					Crc = bestName.Crc,
					Name = bestName.Name,
					Method = bestName.Method,
					Offset = dataSize,
					Checksum = bestName.Checksum,
					Attributes = bestName.Attributes | (uint)(isDirectory ? 0x10000000 : 0),
					CreatedAt = (hasStandardInformation ? EndianConverter.FromFileTime(created) : bestName.CreatedAt),
					ModifiedAt = (hasStandardInformation ? EndianConverter.FromFileTime(modified) : bestName.ModifiedAt),
					AccessedAt = (hasStandardInformation ? EndianConverter.FromFileTime(accessed) : bestName.AccessedAt),
					Length = absoluteOffset,
					Id = logSequence
				};
				StreamChunk chunk = null;
				// Directories and compressed streams get no chunk. An attribute list alone still
				// yields a chunk so that extension fragments can be merged into it later.
				if (!isDirectory && !dataFlagged && (residentData != null || dataFragments.Count > 0 || hasAttributeList))
				{
					// Cursor holds the data size and BestScore the initialized size (long.MaxValue
					// for resident data). Attempts holds the fragment's ClusterSize when
					// HasClusterFlags is true, Pending the record offset, and Budget the log
					// sequence AddEntry compares.
					chunk = new StreamChunk
					{
						Buffer = residentData,
						Blocks = ((residentData != null) ? null : BuildRunList(dataFragments)),
						Cursor = dataSize,
						BestScore = ((residentData == null && firstFragment != null) ? firstFragment.InitializedSize : long.MaxValue),
						Attempts = ((residentData == null && firstFragment != null && firstFragment.HasClusterFlags()) ? firstFragment.ClusterSize : 0),
						Pending = absoluteOffset,
						Budget = logSequence
					};
				}
				// Without a record number the key is not yet known, so the entry waits for
				// ResolveDeferredEntries, and its slack is not scanned.
				if (recordNumber < 0L)
				{
					lock (deferredEntries)
					{
						deferredEntries.Add((entry, absoluteOffset, chunk, hasAttributeList ? dataFragments : null));
					}
					EntryCount++;
					return;
				}
				AddEntry(entry, chunk, hasAttributeList ? dataFragments : null);
				// Bytes between the used size and the record end may still hold old file-name
				// attributes.
				if (usedSize >= firstAttribute && usedSize < recordSize)
				{
					ScanSlackFileNames(record, usedSize, recordSize, absoluteOffset, recordNumber, sequence, bestName);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Adds the entry and, when it has data, stores its chunk under the record key. A chunk is
		/// replaced only by one with a higher Budget, and the attribute-list fragment list follows
		/// whichever chunk is kept.
		/// </summary>
		private void AddEntry(EntryMetadata entry, StreamChunk contents, List<MftRecord> fragments)
		{
			lock (Entries)
			{
				Entries.Add(entry);
				EntryCount++;
				long key = entry.Size | ((long)(entry.Level & 0xFFFF) << 48);
				if (contents == null)
				{
					return;
				}
				// A chunk with no resident bytes, no runs and no attribute-list fragments has
				// nothing to read and is not stored.
				if (contents.Buffer == null && (contents.Blocks == null || contents.Blocks.Count <= 0) && fragments == null)
				{
					return;
				}
				if (!Contents.TryGetValue(key, out StreamChunk existing) || contents.Budget > existing.Budget)
				{
					Contents[key] = contents;
					if (fragments != null)
					{
						attributeListFragments[key] = fragments;
					}
					else
					{
						// Removing stale fragments stops a newer chunk without an attribute list
						// from being rebuilt from an older record's fragments.
						attributeListFragments.Remove(key);
					}
				}
			}
		}

		// Builds a VCN-ordered run list from the data attribute fragments; gaps become sparse runs (Lcn = -1).
		private static List<DataRun> BuildRunList(List<MftRecord> fragments)
		{
			// Returns null rather than an empty list, so chunks built from no fragments have
			// Blocks null.
			if (fragments.Count == 0)
			{
				return null;
			}
			// Sorts the caller's list in place.
			fragments.Sort((MftRecord u, MftRecord w) => u.StartVcn.CompareTo(w.StartVcn));
			List<DataRun> list = new List<DataRun>();
			long nextVcn = 0L;
			foreach (MftRecord fragment in fragments)
			{
				// A fragment starting before the covered range overlaps one already added and is
				// dropped.
				if (fragment.StartVcn < nextVcn)
				{
					continue;
				}
				// For example, a 10-cluster fragment at VCN 0 followed by one at VCN 16 inserts a
				// sparse run of 6 clusters.
				if (fragment.StartVcn > nextVcn)
				{
					list.Add(new DataRun
					{
						Length = fragment.StartVcn - nextVcn,
						Lcn = -1L
					});
				}
				long clusters = 0L;
				foreach (DataRun run in fragment.Runs)
				{
					list.Add(run);
					clusters += run.Length;
				}
				// nextVcn is computed from this fragment's own run lengths, not from its LastVcn.
				nextVcn = fragment.StartVcn + clusters;
			}
			return list;
		}

		/// <summary>
		/// Steps through the unused tail in 8-byte strides, looking for a header whose first dword
		/// is 48 and whose bytes 8 and 9 are zero. It then parses that header's value as a file
		/// name.
		/// </summary>
		private void ScanSlackFileNames(byte[] buffer, int start, int size, long absoluteOffset, long recordNumber, int sequence, EntryMetadata current)
		{
			for (int i = start; i + 24 + 66 <= size; i += 8)
			{
				if (EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i)) != 48 || buffer[i + 8] != 0 || buffer[i + 9] != 0)
				{
					continue;
				}
				int valueLength = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i + 16));
				int valueOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i + 20));
				// The value must be at least the 66-byte fixed part and must end within the
				// record.
				if (valueLength >= 66 && valueOffset >= 24 && i + valueOffset + valueLength <= size)
				{
					EntryMetadata entry = ParseFileNameAttribute(buffer, i + valueOffset, valueLength, absoluteOffset);
					// Sizes larger than the partition are treated as noise.
					if (entry != null && entry.Offset >= 0 && entry.Offset <= partitionLength && entry.Checksum >= 0 && entry.Checksum <= partitionLength)
					{
						// Jumps over the parsed value. With the loop's own +8, valueOffset 24 and
						// valueLength 90 move i forward by 112.
						i += 8 * ((valueOffset + valueLength) / 8) - 8;
						// A name with the same creation time as the chosen live name is taken as a
						// copy of it and ignored.
						if (!(entry.CreatedAt == current.CreatedAt))
						{
							entry.Size = recordNumber;
							// The find gets IsEncrypted and the previous sequence number. This
							// gives it a different key from the live entry and a lower ScoreEntry.
							entry.Level = ((sequence > 0) ? (sequence - 1) : 0);
							entry.IsEncrypted = true;
							Entries.Add(entry);
							FoundCount++;
						}
					}
				}
			}
		}

		/// <summary>
		/// Accepts a sector only when the signature bytes at 3 to 6 and at 510 to 511 match. It
		/// then keeps the sector's geometry and MFT cluster for SelectMftRunMap.
		/// </summary>
		public void RecordBootSector(long fileStartSector, byte[] firstSectorData, int maxSize)
		{
			if (maxSize < 512 || firstSectorData[3] != 78 || firstSectorData[4] != 84 || firstSectorData[5] != 70 || firstSectorData[6] != 83 || firstSectorData[510] != 85 || firstSectorData[511] != 170)
			{
				return;
			}
			int bytesPerSector = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(firstSectorData, 11));
			int sectorsPerCluster = firstSectorData[13];
			// Values above 128 encode a power of two: 244 gives 1 << 12 = 4096 sectors per
			// cluster.
			sectorsPerCluster = ((sectorsPerCluster <= 128) ? sectorsPerCluster : (1 << 256 - sectorsPerCluster));
			long totalSectors = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(firstSectorData, 40));
			long mftCluster = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(firstSectorData, 48));
			// The sector size must be a power of two from 512 to 4096, and the cluster size must
			// pass IsValidClusterSize.
			if (bytesPerSector < 512 || bytesPerSector > 4096 || (bytesPerSector & (bytesPerSector - 1)) != 0 || !IsValidClusterSize((long)bytesPerSector * (long)sectorsPerCluster) || totalSectors <= 0)
			{
				return;
			}
			lock (bootSectors)
			{
				bootSectors.Add((fileStartSector, bytesPerSector, bytesPerSector * sectorsPerCluster, totalSectors, mftCluster));
			}
		}

		/// <summary>
		/// Runs the three post-scan steps once; later calls return at once, so scans made after it
		/// are not analysed. The order matters: deferred entries need the run map, and merging
		/// needs the fragment lists that AddEntry fills while resolving.
		/// </summary>
		public void Complete()
		{
			if (analyzed)
			{
				return;
			}
			analyzed = true;
			SelectMftRunMap();
			ResolveDeferredEntries();
			MergeAttributeListFragments();
		}

		/// <summary>
		/// Tries each MFT candidate against every volume layout it can derive. It keeps the layout
		/// under which the most seen records fall on whole-record slots of the candidate's first
		/// run.
		/// </summary>
		private void SelectMftRunMap()
		{
			long votedClusterSize = 0L;
			int votes = 0;
			// The most-voted cluster size wins; on a tie, the one met first in enumeration stays.
			foreach (KeyValuePair<long, int> vote in clusterSizeVotes)
			{
				if (vote.Value <= votes)
				{
					continue;
				}
				votedClusterSize = vote.Key;
				votes = vote.Value;
			}
			long bestStart = -1L;
			long bestClusterSize = 0L;
			int bestMatches = 0;
			List<DataRun> bestRuns = null;
			foreach (var (candidateOffset, recordSize, runs) in mftCandidates)
			{
				long mftCluster = runs[0].Lcn;
				List<(long ClusterSize, long VolumeStart)> layouts = new List<(long, long)>();
				foreach (var (bootOffset, bytesPerSector, clusterSize, totalSectors, bootMftCluster) in bootSectors)
				{
					// A boot sector naming the candidate's first cluster gives two possible
					// starts: the sector's own offset, and that offset minus the volume size,
					// which fits a copy at the volume end.
					if (bootMftCluster == mftCluster)
					{
						layouts.Add((clusterSize, bootOffset));
						layouts.Add((clusterSize, bootOffset - totalSectors * bytesPerSector));
					}
				}
				if (votedClusterSize > 0)
				{
					// The start is the candidate offset minus its first cluster times the voted
					// cluster size. For example, cluster 4 with 4096-byte clusters and a candidate
					// at 1,064,960 gives a start of 1,048,576.
					layouts.Add((votedClusterSize, candidateOffset - mftCluster * votedClusterSize));
					// Also tries each layout in which the candidate sits at a mirror cluster.
					foreach (long mirrorCluster in mirrorStartClusters)
					{
						layouts.Add((votedClusterSize, candidateOffset - mirrorCluster * votedClusterSize));
					}
				}
				foreach (var (layoutClusterSize, volumeStart) in layouts)
				{
					// Starts before the partition or off a 512-byte boundary are skipped.
					if (volumeStart < partitionOffset || volumeStart % 512 != 0L)
					{
						continue;
					}
					long mftStart = volumeStart + mftCluster * layoutClusterSize;
					// Only the first run's extent is checked. Replacing the best needs strictly
					// more matches, so the earliest layout wins ties.
					int matches = CountRecordsInRange(mftStart, runs[0].Length * layoutClusterSize, recordSize);
					if (matches > bestMatches)
					{
						bestMatches = matches;
						bestStart = volumeStart;
						bestClusterSize = layoutClusterSize;
						bestRuns = runs;
					}
				}
			}
			// Summary of candidate, mirror and boot-sector counts, the votes and the best score.
			Status = $"{Framework.Messages.RunMapSummaryPrefix()}{mftCandidates.Count}{Framework.Messages.RunMapSummaryMirrors()}{mirrorStartClusters.Count}{Framework.Messages.RunMapSummaryBootSectors()}{bootSectors.Count}{Framework.Messages.RunMapSummarySeparator()}{Framework.Messages.RunMapSummaryClusterSizes()}{string.Join(Framework.Messages.ListSeparator(), clusterSizeVotes)}{Framework.Messages.RunMapSummaryScore()}{bestMatches}";
			if (bestStart >= 0)
			{
				BlockSize = (int)bestClusterSize;
				BaseOffset = bestStart;
				RunMapLocated = true;
				mftRuns = bestRuns;
			}
			else
			{
				// When nothing matched, the first boot sector sets the cluster size and base,
				// never below the partition offset. Failing that, only the voted cluster size is
				// applied and BaseOffset stays put.
				if (bootSectors.Count > 0)
				{
					var boot = bootSectors[0];
					BlockSize = boot.ClusterSize;
					BaseOffset = (boot.Offset >= partitionOffset) ? boot.Offset : partitionOffset;
					return;
				}
				if (votedClusterSize > 0)
				{
					BlockSize = (int)votedClusterSize;
				}
			}
		}

		/// <summary>
		/// Gives each deferred entry a record number from its position in the chosen MFT runs, or a
		/// synthetic number from 0x7FFF00000000 upward when that fails, then adds it.
		/// </summary>
		private void ResolveDeferredEntries()
		{
			long nextSyntheticNumber = 0x7FFF00000000L;
			foreach (var (entry, offset, contents, fragments) in deferredEntries)
			{
				long recordNumber = -1L;
				if (mftRuns != null)
				{
					int recordSize = GetRecordSize(offset);
					long mftPosition = 0L;
					// mftPosition sums the bytes of all runs, sparse ones included, as the
					// position in the MFT stream. For example, a first run at cluster 100 of 8
					// clusters with 4096-byte clusters, holding a record 2048 bytes in, gives
					// record 2 with 1024-byte records.
					foreach (DataRun run in mftRuns)
					{
						long runBytes = run.Length * BlockSize;
						long runStart = BaseOffset + run.Lcn * BlockSize;
						if (run.Lcn >= 0 && offset >= runStart && offset < runStart + runBytes)
						{
							long position = mftPosition + (offset - runStart);
							// A record not on a record boundary is left unnumbered.
							if (position % recordSize != 0)
							{
								break;
							}
							recordNumber = position / recordSize;
							break;
						}
						mftPosition += runBytes;
					}
				}
				entry.Size = ((recordNumber >= 0) ? recordNumber : (nextSyntheticNumber++));
				// Cancels the count made when the entry was deferred, since AddEntry counts it
				// again.
				EntryCount--;
				AddEntry(entry, contents, fragments);
			}
			deferredEntries.Clear();
		}

		/// <summary>
		/// Linear search of recorded locations; returns 1024 when the offset was not recorded.
		/// </summary>
		private int GetRecordSize(long offset)
		{
			foreach (var (recordOffset, _, recordSize) in mftRecordLocations)
			{
				if (recordOffset == offset)
				{
					return recordSize;
				}
			}
			return 1024;
		}

		/// <summary>
		/// For each base record with an attribute list and a stored chunk, adds the extension
		/// fragments for the same base record number and rebuilds the chunk's runs and sizes.
		/// </summary>
		private void MergeAttributeListFragments()
		{
			foreach (var (key, list) in attributeListFragments)
			{
				long baseRecord = key & 0xFFFFFFFFFFFFL;
				int sequence = (int)(key >>> 48);
				if (!extensionFragments.TryGetValue(baseRecord, out var extensions) || !Contents.TryGetValue(key, out var chunk))
				{
					continue;
				}
				// A copy, so extension fragments are not added to the stored list.
				List<MftRecord> fragments = new List<MftRecord>(list);
				foreach (var (extensionSequence, fragment) in extensions)
				{
					// An extension fragment is accepted when its stored base sequence is 0, equal
					// to the base record's sequence, or one below it.
					if (extensionSequence == 0 || extensionSequence == sequence || extensionSequence + 1 == sequence)
					{
						fragments.Add(fragment);
					}
				}
				chunk.Blocks = BuildRunList(fragments);
				// Sizes are refreshed only when some fragment starts at VCN 0.
				MftRecord first = fragments.Find((MftRecord v) => v.StartVcn == 0L);
				if (first != null)
				{
					chunk.Cursor = first.RealSize;
					chunk.BestScore = first.InitializedSize;
					if (first.HasClusterFlags())
					{
						chunk.Attempts = first.ClusterSize;
					}
				}
			}
		}

		/// <summary>
		/// Accepts a power of two from 512 bytes to 2 MiB.
		/// </summary>
		private static bool IsValidClusterSize(long n)
		{
			if (n >= 512 && n <= 2097152 && (n & (n - 1)) == 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reports whether any 8-byte-aligned position within the first size bytes starts a journal
		/// record header that TryParseUsnRecordHeader accepts.
		/// </summary>
		public static bool ContainsFileHeader(byte[] buffer, int size)
		{
			for (int i = 0; i + 60 <= size; i += 8)
			{
				if (TryParseUsnRecordHeader(buffer, i, size, out var _, out var _))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks a journal record header for versions 2 and 3 only, returning its length and name
		/// offset. Every failed check returns false with both outputs set to 0.
		/// </summary>
		private static bool TryParseUsnRecordHeader(byte[] buffer, int position, int size, out int recordLength, out int nameOffset)
		{
			recordLength = 0; nameOffset = 0;
			if (position < 0 || position + 60 > size)
			{
				return false;
			}
			int length = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, position));
			// The length must be 64 to 1024 bytes and a multiple of 8.
			if (length < 64 || length > 1024 || (length & 7) != 0)
			{
				return false;
			}
			if (position + length > size)
			{
				return false;
			}
			int majorVersion = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, position + 4));
			// The 16-bit field after the major version must be zero.
			if (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, position + 6)) != 0)
			{
				return false;
			}
			int expectedNameOffset;
			int nameLengthAt;
			int nameOffsetAt;
			int reasonAt;
			int attributesAt;
			// Version 2 puts the name at 60. Version 3 uses 128-bit references and puts the name
			// at 76, so it also needs 76 bytes in the buffer.
			if (majorVersion == 2)
			{
				expectedNameOffset = 60;
				nameLengthAt = position + 56;
				nameOffsetAt = position + 58;
				reasonAt = position + 40;
				attributesAt = position + 52;
			}
			else
			{
				if (majorVersion != 3)
				{
					return false;
				}
				if (position + 76 > size)
				{
					return false;
				}
				expectedNameOffset = 76;
				nameLengthAt = position + 72;
				nameOffsetAt = position + 74;
				reasonAt = position + 56;
				attributesAt = position + 68;
			}
			int nameLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, nameLengthAt));
			int actualNameOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, nameOffsetAt));
			// The stored name offset must equal the fixed one for its version.
			if (actualNameOffset != expectedNameOffset)
			{
				return false;
			}
			if (nameLength < 2 || (nameLength & 1) != 0 || actualNameOffset + nameLength > length)
			{
				return false;
			}
			uint reason = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, reasonAt));
			// The reason must be nonzero with bits 0x7E000000 clear, and the attributes must have
			// none of their top nine bits set. These checks reject random data.
			if (reason == 0 || (reason & 0x7E000000u) != 0)
			{
				return false;
			}
			if ((EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, attributesAt)) & 0xFF800000u) != 0)
			{
				return false;
			}
			recordLength = length;
			nameOffset = expectedNameOffset;
			return true;
		}

		/// <summary>
		/// Reads up to 1 MiB at an offset and finds the first place where three journal records
		/// follow each other. It then parses records from there until one fails to validate.
		/// </summary>
		public void ScanRegion(long offset)
		{
			lock (usnEntries)
			{
				// Regions starting before the furthest parsed end are skipped.
				if (offset < usnScannedUpTo)
				{
					return;
				}
			}
			if (usnBuffer == null)
			{
				usnBuffer = new byte[1048576];
			}
			int length;
			int position;
			lock (reader)
			{
				long remaining = partitionOffset + partitionLength - offset;
				if (remaining < 60)
				{
					return;
				}
				length = (int)Math.Min(1048576L, remaining);
				reader.Seek(offset);
				reader.Read(usnBuffer, 0, length);
				int start = -1;
				// Requiring three chained headers cuts false starts on data that looks like a
				// single header.
				for (int i = 0; i + 60 <= length; i += 8)
				{
					if (CountConsecutiveUsnRecords(usnBuffer, i, length) >= 3)
					{
						start = i;
						break;
					}
				}
				if (start < 0)
				{
					return;
				}
				position = start;
				int count = 0;
				// At most one million records are parsed per region.
				while (position + 60 <= length && count++ < 1000000)
				{
					if (!TryParseUsnRecordHeader(usnBuffer, position, length, out var recordLength, out var nameOffset))
					{
						break;
					}
					int version = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(usnBuffer, position + 4));
					ParseUsnRecord(usnBuffer, position, version, nameOffset, recordLength, offset + position);
					position += recordLength;
				}
			}
			lock (usnEntries)
			{
				// position is where parsing stopped, so later regions must begin at or after it.
				long end = offset + position;
				if (end > usnScannedUpTo)
				{
					usnScannedUpTo = end;
				}
			}
		}

		/// <summary>
		/// Follows record lengths from position and counts valid headers, stopping at 3.
		/// </summary>
		private static int CountConsecutiveUsnRecords(byte[] buffer, int position, int size)
		{
			int count = 0;
			int i = position;
			while (i + 60 <= size && count < 3)
			{
				if (!TryParseUsnRecordHeader(buffer, i, size, out var recordLength, out var _))
				{
					break;
				}
				count++;
				i += recordLength;
			}
			return count;
		}

		/// <summary>
		/// Folds one journal record into the entry for its record key; any exception drops the
		/// record.
		/// </summary>
		private void ParseUsnRecord(byte[] buffer, int position, int version, int nameOffset, int recordLength, long absoluteOffset)
		{
			try
			{
				long fileReference;
				long parentReference;
				long usn;
				int timestampAt;
				int reasonAt;
				int attributesAt;
				int nameLengthAt;
				if (version == 2)
				{
					fileReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 8));
					parentReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 16));
					usn = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 24));
					timestampAt = position + 32;
					reasonAt = position + 40;
					attributesAt = position + 52;
					nameLengthAt = position + 56;
				}
				else
				{
					// Versions other than 2 reach here only as 3, so this branch uses the version
					// 3 offsets and reads the low 8 bytes of each 128-bit reference.
					fileReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 8));
					parentReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 24));
					usn = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 40));
					timestampAt = position + 48;
					reasonAt = position + 56;
					attributesAt = position + 68;
					nameLengthAt = position + 72;
				}
				long recordNumber = fileReference & 0xFFFFFFFFFFFFL;
				int sequence = (int)(fileReference >>> 48);
				// Record numbers 0 through 5 are skipped.
				if (recordNumber <= 5)
				{
					return;
				}
				int nameLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, nameLengthAt));
				if (nameOffset + nameLength > recordLength)
				{
					return;
				}
				string name = Encoding.Unicode.GetString(buffer, position + nameOffset, nameLength);
				if (!IsValidFileName(name))
				{
					return;
				}
				uint reason = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, reasonAt));
				uint attributes = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, attributesAt));
				long timestamp = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, timestampAt));
				NamedCount++;
				long key = recordNumber | ((long)(sequence & 0xFFFF) << 48);
				lock (usnEntries)
				{
					usnLatest.TryGetValue(key, out long latestUsn);
					// A new key starts as a deleted entry with zero sizes, and latestUsn is set to
					// long.MinValue so the first record always fills it.
					if (!usnEntries.TryGetValue(key, out EntryMetadata entry))
					{
						entry = new EntryMetadata
						{
							IsDeleted = true,
							Size = recordNumber,
							Level = sequence,
							Length = absoluteOffset,
							Offset = 0L,
							Checksum = 0L
						};
						usnEntries[key] = entry;
						latestUsn = long.MinValue;
					}
					// Reason bits from every record of the file are ORed together, in whatever
					// order the records arrive.
					entry.Version |= reason;
					// Name, parent, attributes and times come from the record with the highest
					// USN; an equal USN read later overwrites.
					if (usn >= latestUsn)
					{
						usnLatest[key] = usn;
						entry.Name = name;
						// Method 1 gets the top namespace score in ScoreNamespace, but IsDeleted
						// keeps these entries below file-record entries.
						entry.Method = 1;
						entry.PackedSize = parentReference & 0xFFFFFFFFFFFFL;
						entry.Crc = (int)(parentReference >>> 48);
						// Attribute 0x10 also sets 0x10000000, the same bit ParseFileRecord adds
						// for directories.
						entry.Attributes = attributes | (uint)(((attributes & 0x10) != 0) ? 0x10000000 : 0);
						// One timestamp fills all three times.
						DateTime dateTime = EndianConverter.FromFileTime(timestamp);
						entry.CreatedAt = dateTime;
						entry.ModifiedAt = dateTime;
						entry.AccessedAt = dateTime;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Validates an index record like ParseFileRecord does, reads its entries as file names,
		/// then scans the slack after them. Success adds to ValidCount; any rejection or exception
		/// adds to FailedCount.
		/// </summary>
		private void ParseIndexRecord(byte[] buffer, int offset, int size, long absoluteOffset)
		{
			try
			{
				int usaOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 4));
				int usaCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 6));
				if (usaCount < 2 || usaOffset < 24 || usaOffset >= 65536)
				{
					FailedCount++;
					return;
				}
				// Same sizing rule as file records: usaCount 9 gives 4096 bytes and 129 gives
				// 65536.
				int recordSize = (usaCount - 1) * 512;
				if (recordSize < 512 || recordSize > 65536)
				{
					FailedCount++;
					return;
				}
				if (offset + recordSize > size)
				{
					FailedCount++;
					return;
				}
				if (usaOffset + usaCount * 2 > recordSize)
				{
					FailedCount++;
					return;
				}
				byte[] record = new byte[recordSize];
				Array.Copy(buffer, offset, record, 0, recordSize);
				ushort sequenceValue = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, usaOffset));
				for (int i = 0; i < usaCount - 1; i++)
				{
					int sectorEnd = 512 * (i + 1) - 2;
					if (sectorEnd + 2 > recordSize)
					{
						FailedCount++;
						return;
					}
					if (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, sectorEnd)) != sequenceValue)
					{
						FailedCount++;
						return;
					}
					record[sectorEnd] = record[usaOffset + 2 + i * 2];
					record[sectorEnd + 1] = record[usaOffset + 2 + i * 2 + 1];
				}
				// The three header values are relative to byte 24, so entriesOffset 40 puts the
				// first entry at 64.
				long entriesOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(record, 24));
				long entriesEnd = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(record, 28));
				long allocatedEnd = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(record, 32));
				if (entriesOffset < 16L || entriesEnd < entriesOffset || entriesEnd > allocatedEnd || 24 + allocatedEnd > recordSize)
				{
					FailedCount++;
					return;
				}
				int firstEntry = 24 + (int)entriesOffset;
				int usedEnd = 24 + (int)entriesEnd;
				List<EntryMetadata> list = new List<EntryMetadata>();
				int position = firstEntry;
				int count = 0;
				while (position + 16 <= usedEnd && count++ < 100000)
				{
					long reference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(record, position));
					int entryLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, position + 8));
					int keyLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, position + 10));
					// Stops at an entry with flag bit 2 set, at a too-short entry, or at one
					// running past the used area.
					if ((EndianConverter.FromLittleEndian(BitConverter.ToUInt16(record, position + 12)) & 2) != 0 || entryLength < 16 || position + entryLength > usedEnd)
					{
						break;
					}
					long recordNumber = reference & 0xFFFFFFFFFFFFL;
					int sequence = (int)(reference >>> 48);
					// Keys shorter than the 66-byte fixed file-name part, and records 0 through 5,
					// are skipped.
					if (keyLength >= 66 && recordNumber > 5 && position + 16 + keyLength <= usedEnd)
					{
						EntryMetadata entry = ParseFileNameAttribute(record, position + 16, keyLength, absoluteOffset);
						if (entry != null && entry.Offset >= 0 && entry.Offset <= partitionLength && entry.Checksum >= 0 && entry.Checksum <= partitionLength)
						{
							entry.Size = recordNumber;
							entry.Level = sequence;
							list.Add(entry);
						}
					}
					position += entryLength;
				}
				// A record with no accepted entry counts as failed, and its slack is not scanned.
				if (list.Count == 0)
				{
					FailedCount++;
					return;
				}
				int allocatedLimit = 24 + (int)allocatedEnd;
				ScanIndexSlack(record, usedEnd, allocatedLimit, absoluteOffset, list);
				ValidCount++;
				Entries.AddRange(list);
			}
			catch
			{
				FailedCount++;
			}
		}

		/// <summary>
		/// Looks through the bytes between the used end and the allocated end in 8-byte steps for
		/// leftover index entries. It adds those whose record key is not among the live entries and
		/// marks them with IsEncrypted.
		/// </summary>
		private void ScanIndexSlack(byte[] buffer, int start, int size, long absoluteOffset, List<EntryMetadata> items)
		{
			HashSet<long> hashSet = new HashSet<long>();
			foreach (EntryMetadata item in items)
			{
				hashSet.Add(item.Size | ((long)(item.Level & 0xFFFF) << 48));
			}
			for (int i = start; i + 16 + 66 <= size; i += 8)
			{
				long reference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, i));
				int keyLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i + 10));
				if (keyLength < 66 || i + 16 + keyLength > size)
				{
					continue;
				}
				long recordNumber = reference & 0xFFFFFFFFFFFFL;
				if (recordNumber <= 5)
				{
					continue;
				}
				EntryMetadata entry = ParseFileNameAttribute(buffer, i + 16, keyLength, absoluteOffset);
				if (entry == null || entry.Offset < 0 || entry.Offset > partitionLength || entry.Checksum < 0 || entry.Checksum > partitionLength)
				{
					continue;
				}
				int sequence = (int)(reference >>> 48);
				if (hashSet.Contains(recordNumber | ((long)(sequence & 0xFFFF) << 48)))
				{
					continue;
				}
				entry.Size = recordNumber;
				entry.Level = sequence;
				entry.IsEncrypted = true;
				items.Add(entry);
				FragmentCount++;
				// Skips past the parsed key. With the loop's +8, keyLength 90 advances i by 104.
				i += 8 * ((16 + keyLength) / 8) - 8;
			}
		}

		/// <summary>
		/// Reads a file-name value: parent reference, times at 8, 16 and 32, allocated and real
		/// size, attributes, then a UTF-16 name of nameLength characters at 66. Returns null for an
		/// empty name, a namespace above 3, a name past range, a name IsValidFileName rejects, or
		/// any read past the buffer.
		/// </summary>
		private static EntryMetadata ParseFileNameAttribute(byte[] buffer, int position, int range, long absoluteOffset)
		{
			try
			{
				long parentReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position));
				long created = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 8));
				long modified = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 16));
				long accessed = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 32));
				long allocatedSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 40));
				long realSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, position + 48));
				uint attributes = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, position + 56));
				byte nameLength = buffer[position + 64];
				byte nameSpace = buffer[position + 65];
				if (nameLength == 0 || nameSpace > 3)
				{
					return null;
				}
				if (66 + nameLength * 2 > range)
				{
					return null;
				}
				string text = Encoding.Unicode.GetString(buffer, position + 66, nameLength * 2);
				if (!IsValidFileName(text))
				{
					return null;
				}
				// PackedSize and Crc hold the parent record and sequence, Method the namespace,
				// Offset the real size, Checksum the allocated size, and Length the disk offset
				// where the value was found.
				return new EntryMetadata
				{
					PackedSize = parentReference & 0xFFFFFFFFFFFFL,
					Crc = (int)(parentReference >>> 48),
					Name = text,
					Method = nameSpace,
					Offset = realSize,
					Checksum = allocatedSize,
					Attributes = attributes,
					CreatedAt = EndianConverter.FromFileTime(created),
					ModifiedAt = EndianConverter.FromFileTime(modified),
					AccessedAt = EndianConverter.FromFileTime(accessed),
					Length = absoluteOffset
				};
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Rejects empty names, control characters below space, and the characters / \ : * ? " &lt;
		/// &gt; |.
		/// </summary>
		private static bool IsValidFileName(string name)
		{
			if (name.Length == 0)
			{
				return false;
			}
			string text = name;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c < ' ')
				{
					return false;
				}
				switch (c)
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

		public CatalogNode BuildNodeTree()
		{
			Complete();
			// Journal entries are merged only once, so repeated calls do not add them twice.
			if (!usnEntriesMerged)
			{
				usnEntriesMerged = true;
				foreach (EntryMetadata usnEntry in usnEntries.Values)
				{
					Entries.Add(usnEntry);
				}
			}
			Dictionary<long, EntryMetadata> best = new Dictionary<long, EntryMetadata>();
			// One entry is kept per record key. The higher ScoreEntry wins, and a tie goes to the
			// larger Id, which holds the log sequence for file-record entries.
			foreach (EntryMetadata entry in Entries)
			{
				long key = GetRecordKey(entry);
				if (!best.TryGetValue(key, out var existing))
				{
					best[key] = entry;
					continue;
				}
				int score = ScoreEntry(entry);
				int existingScore = ScoreEntry(existing);
				if (score > existingScore || (score == existingScore && entry.Id > existing.Id))
				{
					best[key] = entry;
				}
			}
			Dictionary<long, CatalogNode> nodeTable = new Dictionary<long, CatalogNode>();
			// Nodes are made for every key and for its parent key, so a parent known only by
			// reference becomes a node without Metadata.
			CatalogNode GetOrCreateNode(long key)
			{
				if (!nodeTable.TryGetValue(key, out var node))
				{
					node = new CatalogNode
					{
						Id = key & 0xFFFFFFFFFFFFL,
						Depth = (int)(key >>> 48)
					};
					nodeTable[key] = node;
				}
				return node;
			}
			foreach (var (key, value) in best)
			{
				CatalogNode node = GetOrCreateNode(key);
				node.Metadata = value;
				GetOrCreateNode(GetParentKey(value));
			}
			// The returned root is a fresh node; any table node with record number 5 is left out
			// of the tree.
			CatalogNode root = new CatalogNode
			{
				Id = 5L
			};
			CatalogNode orphans = new CatalogNode
			{
				Id = -1L
			};
			foreach (CatalogNode node in nodeTable.Values)
			{
				if (node.Id == 5)
				{
					continue;
				}
				// Parent record 5 is matched whatever the parent sequence.
				if (node.Metadata != null && node.Metadata.PackedSize == 5)
				{
					node.Parent = root;
					root.Children.Add(node);
				}
				else if (node.Metadata != null && nodeTable.TryGetValue(GetParentKey(node.Metadata), out var parent) && parent != node)
				{
					node.Parent = parent;
					parent.Children.Add(node);
				}
				else
				{
					node.Parent = orphans;
					orphans.Children.Add(node);
				}
			}
			// A node with children keeps its Metadata only when HasExtendedFlag is true for it.
			foreach (CatalogNode node in nodeTable.Values)
			{
				if (node.Children.Count > 0 && node.Metadata != null && !node.Metadata.HasExtendedFlag())
				{
					node.Metadata = null;
				}
			}
			if (orphans.Children.Count > 0)
			{
				root.Children.Add(orphans);
			}
			// Stored for GetPath and GetEntries.
			nodes = nodeTable;
			bestEntries = best;
			return root;
		}

		private static long GetRecordKey(EntryMetadata entry)
		{
			return entry.Size | ((long)(entry.Level & 0xFFFF) << 48);
		}

		private static long GetParentKey(EntryMetadata entry)
		{
			return entry.PackedSize | ((long)(entry.Crc & 0xFFFF) << 48);
		}

		/// <summary>
		/// Before BuildNodeTree this returns all raw entries with duplicates; after it, one best
		/// entry per record key.
		/// </summary>
		public IEnumerable<EntryMetadata> GetEntries()
		{
			if (bestEntries == null)
			{
				return Entries;
			}
			return bestEntries.Values;
		}

		/// <summary>
		/// Returns the path of the folder holding the entry, not including the entry's own name.
		/// That is the separator alone for parent 5, the parent node's path when the tree has it,
		/// or else the orphan folder under the separator.
		/// </summary>
		public string GetPath(EntryMetadata entry)
		{
			if (entry.PackedSize == 5L)
			{
				return EndianConverter.PathSeparator.ToString();
			}
			if (nodes != null && nodes.TryGetValue(GetParentKey(entry), out var parent))
			{
				return BuildPath(parent);
			}
			char separator = EndianConverter.PathSeparator;
			return separator + Framework.Messages.OrphanFolderName();
		}

		// Higher is better: regular records, then slack finds, then journal entries; ties broken by name namespace.
		private static int ScoreEntry(EntryMetadata entry)
		{
			// For example, a live entry with namespace 1 scores 11, a slack find 7, and a journal
			// entry 3. IsDeleted is checked before IsEncrypted.
			return (entry.IsDeleted ? 0 : (entry.IsEncrypted ? 4 : 8)) + ScoreNamespace(entry);
		}

		/// <summary>
		/// Method 1 scores 3, 3 scores 2, 0 scores 1, and any other value 0.
		/// </summary>
		private static int ScoreNamespace(EntryMetadata entry)
		{
			return entry.Method switch
			{
				1 => 3, 
				3 => 2, 
				0 => 1, 
				_ => 0, 
			};
		}

		/// <summary>
		/// Walks parents up to a node with Id 5 or null, collecting names (the orphan folder name
		/// for Id -1), then reverses them. A node a under the root with child b yields separator,
		/// a, separator, b. The walk stops after 256 steps, so a parent cycle ends.
		/// </summary>
		public string BuildPath(CatalogNode start)
		{
			List<string> list = new List<string>();
			CatalogNode node = start;
			int depth = 0;
			while (node != null && node.Id != 5 && depth++ < 256)
			{
				if (node.Id == -1L)
				{
					list.Add(Framework.Messages.OrphanFolderName());
				}
				else
				{
					list.Add(node.ResolveName());
				}
				node = node.Parent;
			}
			list.Reverse();
			char separator = EndianConverter.PathSeparator;
			return separator + string.Join(separator.ToString(), list);
		}

		/// <summary>
		/// Counts recorded base records of the same size that lie in the range from start to start
		/// + size on a record boundary and whose number is unknown or equals their slot. For
		/// example, a record 3072 bytes in with 1024-byte records must be record 3 or unnumbered.
		/// </summary>
		private int CountRecordsInRange(long start, long size, int recordSize)
		{
			int count = 0;
			foreach (var (offset, recordNumber, locationRecordSize) in mftRecordLocations)
			{
				long relative = offset - start;
				if (locationRecordSize == recordSize && relative >= 0 && relative < size && relative % recordSize == 0L && (recordNumber < 0 || recordNumber == relative / recordSize))
				{
					count++;
				}
			}
			return count;
		}
	}
}
