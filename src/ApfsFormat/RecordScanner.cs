/*
 * Scans raw partition bytes for exFAT directory entry sets, each a file entry followed by a
 * stream-extension entry and file-name entries, checks each set against its checksum, and keeps
 * the parsed records keyed by absolute disk offset. ScanBuffer is fed one buffer at a time, and a
 * set cut off at a buffer's end is read again from disk through the shared reader. InferLayout
 * then estimates the cluster size and cluster-heap offset by lining up directories' first clusters
 * with the offsets where sets were found. BuildDirectoryTree uses that layout to give each record
 * a parent directory cluster and to link TreeNodes, which BuildPath climbs to form paths, so these
 * three calls must come in that order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Errors;
using FormatReaders;
using Imaging;

namespace ApfsFormat
{
    public class RecordScanner
    {
        private readonly DiskReader reader;
        private readonly long partitionOffset;
        private readonly long partitionSize;
        /// <summary>
        /// Key is the absolute offset of a set's first entry. Only the first successful parse at an
        /// offset is kept.
        /// </summary>
        private readonly Dictionary<long, EntryMetadata> records = new Dictionary<long, EntryMetadata>();
        /// <summary>
        /// Offsets where a 0x81 entry with second byte 0 or 1 is directly followed by a 0x82 entry,
        /// which in exFAT are the allocation-bitmap and up-case-table entries of the root
        /// directory. AssignImpliedByChainEntries gives the cluster holding one to the root.
        /// </summary>
        private readonly List<long> rootMarkers = new List<long>();
        private int layoutMatches;
        /// <summary>
        /// Stays null until BuildDirectoryTree runs. GetOrCreateDirNode dereferences it without a
        /// check.
        /// </summary>
        private Dictionary<long, TreeNode>? nodes;
        /// <summary>
        /// Holds the largest possible set, a primary plus 18 secondaries, 19 × 32 = 608 bytes. It
        /// is allocated on first use and then reused.
        /// </summary>
        private byte[]? straddleBuffer;
        public IEnumerable<EntryMetadata> Records => records.Values;
        public int RecordCount => records.Count;
        public long HitCount { get; private set; }
        /// <summary>
        /// Counts only sets that ran past a buffer's end and were read again from disk. HitCount
        /// counts every set that passed the quick check.
        /// </summary>
        public long CandidateCount { get; private set; }
        public int ClusterSize { get; private set; }
        public long HeapOffset { get; private set; }
        public bool HasClusterMap { get; private set; }
        /// <summary>
        /// Incremented by ClaimFatRangeOwnership for each set rebuilt across two clusters that are
        /// not next to each other.
        /// </summary>
        public int RecoveredCount { get; private set; }
        public RecordScanner(DiskReader reader, long partitionOffset, long partitionSize)
        {
            this.reader = reader;
            this.partitionOffset = partitionOffset;
            this.partitionSize = partitionSize;
        }
        public void ScanBuffer(long startOffset, byte[] data, int length)
        {
            // Entries are tested only at 32-byte steps from the buffer start, so offsets line up
            // with entry boundaries only when startOffset is itself a multiple of 32.
            for (int i = 0; i + 32 <= length; i += 32)
            {
                // The i + 64 test keeps the read of the following entry inside the buffer.
                if (data[i] == 0x81 && data[i + 1] <= 1 && i + 64 <= length && data[i + 32] == 0x82)
                {
                    rootMarkers.Add(startOffset + i);
                }

                if (IsMainBootSetPrimary(data, i, length))
                {
                    HitCount++;
                    // Set size is the primary plus its secondaries. A secondary count of 2 gives
                    // 96 bytes.
                    int setLength = (1 + data[i + 1]) * 32;
                    if (i + setLength <= length)
                    {
                        ParseBootSet(data, i, length - i, startOffset + i);
                    }
                    else
                    {
                        // The set runs past this buffer, so it is read whole from disk instead.
                        TryParseStraddledBootSet(startOffset + i);
                    }
                }
            }
        }
        /// <summary>
        /// A cheap pre-filter run at every 32-byte slot. 0x85 is an in-use file entry and 0x05 the
        /// same entry with its in-use bit cleared. Checks on the stream and name entries are made
        /// only when those entries fall inside the buffer, so a primary in the last slots passes on
        /// its own checks and is fully tested later.
        /// </summary>
        private static bool IsMainBootSetPrimary(byte[] data, int offset, int length)
        {
            byte entryType = data[offset];
            if (entryType != 0x85 && entryType != 0x05)
            {
                return false;
            }
            int secondaryCount = data[offset + 1];
            // A set needs at least one stream and one name entry. Eighteen is one stream plus 17
            // name entries of 15 characters each, which covers the 255-character limit.
            if (secondaryCount < 2 || secondaryCount > 18)
            {
                return false;
            }
            // The mask leaves bits 0x01, 0x02, 0x04, 0x10 and 0x20 (read-only, hidden, system,
            // directory and archive), so a set with any other attribute bit is rejected.
            int attributes = (data[offset + 4] | (data[offset + 5] << 8)) & 0xFFC8;
            if (attributes != 0)
            {
                return false;
            }
            int streamOffset = offset + 32;
            if (streamOffset + 32 <= length)
            {
                byte streamType = data[streamOffset];
                if (streamType != 0xC0 && streamType != 0x40)
                {
                    return false;
                }
                // Only the two low flag bits may be set, and a zero name-length byte rejects the
                // set.
                if ((data[streamOffset + 1] & 0xFC) != 0)
                {
                    return false;
                }
                if (data[streamOffset + 3] == 0)
                {
                    return false;
                }
            }
            int nameOffset = streamOffset + 32;
            if (nameOffset + 32 <= length)
            {
                byte nameType = data[nameOffset];
                if (nameType != 0xC1 && nameType != 0x41)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads up to 608 bytes at the set's offset, stopping at the partition end. Fewer than 96
        /// bytes cannot hold the smallest set, so the method returns without reading.
        /// </summary>
        private void TryParseStraddledBootSet(long bootSetOffset)
        {
            if (straddleBuffer == null)
            {
                straddleBuffer = new byte[32 * 19];
            }
            if (records.ContainsKey(bootSetOffset))
            {
                return;
            }
            long remaining;
            int count;
            // Seek and Read happen under one lock on the reader, so other code that locks it
            // cannot move the position between the two calls.
            lock (reader)
            {
                remaining = partitionOffset + partitionSize - bootSetOffset;
                count = (int)Math.Min((long)straddleBuffer.Length, remaining);
                if (count < 32 * 3)
                {
                    return;
                }
                reader.Seek(bootSetOffset);
                reader.Read(straddleBuffer, 0, count);
            }
            CandidateCount++;
            ParseBootSet(straddleBuffer, 0, count, bootSetOffset);
        }
        private void ParseBootSet(byte[] data, int offset, int length, long recordOffset)
        {
            if (records.ContainsKey(recordOffset))
            {
                return;
            }
            EntryMetadata? entry = TryParseBootSet(data, offset, length, recordOffset);
            if (entry != null)
            {
                records[recordOffset] = entry;
            }
        }
        /// <summary>
        /// Parses one entry set into EntryMetadata, or returns null when any check fails. Any
        /// exception, such as an index past the array end, is also turned into null.
        /// </summary>
        private static EntryMetadata? TryParseBootSet(byte[] data, int offsetInData, int availableLength, long absoluteRecordOffset)
        {
            try
            {
                // A cleared 0x80 bit on the primary marks a deleted set. For example, 0x05 gives
                // true.
                bool wasDeleted = (data[offsetInData] & 0x80) == 0;
                int secondaryCount = data[offsetInData + 1];
                if (secondaryCount < 2 || secondaryCount > 18)
                {
                    return null;
                }
                int setLength = (1 + secondaryCount) * 32;
                if (setLength > availableLength)
                {
                    return null;
                }
                byte[] buffer = new byte[setLength];
                Array.Copy(data, offsetInData, buffer, 0, setLength);
                ushort storedChecksum = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, 2));
                // Sets the in-use bit on every entry of the copy before hashing, so a deleted set
                // is hashed with the bytes it had when it was in use. Because of this, a 0x40
                // stream entry passes the 0xC0 test that follows.
                for (int i = 0; i <= secondaryCount; i++)
                {
                    buffer[i * 32] = (byte)(buffer[i * 32] | 0x80u);
                }
                if (ComputeSetChecksum(buffer, secondaryCount + 1) != storedChecksum)
                {
                    return null;
                }
                if (buffer[32] != 0xC0)
                {
                    return null;
                }
                uint attributes = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, 4));
                uint created = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 8));
                uint modified = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 12));
                uint accessed = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 16));
                byte createdFraction = buffer[20];
                byte modifiedFraction = buffer[21];
                int streamOffset = 32;
                byte streamFlags = buffer[streamOffset + 1];
                int nameLength = buffer[streamOffset + 3];
                long startCluster = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, streamOffset + 20));
                // A stored length of 2^63 or more turns negative in the cast and is rejected
                // below.
                long dataLength = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, streamOffset + 24));
                if (nameLength <= 0 || nameLength > 255)
                {
                    return null;
                }
                if (dataLength < 0)
                {
                    return null;
                }
                StringBuilder stringBuilder = new StringBuilder();
                // Each 0xC1 name entry adds 15 UTF-16 characters starting at its byte 2.
                // Secondaries of any other type are skipped.
                for (int j = 2; j <= secondaryCount; j++)
                {
                    int entryOffset = j * 32;
                    if (buffer[entryOffset] == 193)
                    {
                        stringBuilder.Append(Encoding.Unicode.GetString(buffer, entryOffset + 2, 30));
                    }
                }
                string name = stringBuilder.ToString();
                // Cut to the stored name length first, then at the first NUL character if one is
                // left.
                if (name.Length > nameLength)
                {
                    name = name.Substring(0, nameLength);
                }
                int terminator = name.IndexOf('\0');
                if (terminator >= 0)
                {
                    name = name.Substring(0, terminator);
                }
                if (name.Length == 0 || !IsValidFsName(name))
                {
                    return null;
                }
                // Fields are reused here. Size holds the set's absolute offset, Attributes its
                // length in bytes, AllocatedSize the first data cluster, and IsDirectory attribute
                // bit 0x10. Each 32-bit timestamp is split into its high and low 16-bit halves.
                return new EntryMetadata
                {
                    Size = absoluteRecordOffset,
                    Attributes = setLength,
                    Name = name,
                    IsDirectory = (attributes & 0x10u) != 0,
                    IsDeleted = wasDeleted,
                    AllocatedSize = startCluster,
                    DataSize = dataLength,
                    IsContiguous = (streamFlags & 2) != 0,
                    CreatedTime = ZipDirectoryBase.ParseDosDateTime((ushort)(created >> 16), (ushort)(created & 0xFFFFu), createdFraction),
                    ModifiedTime = ZipDirectoryBase.ParseDosDateTime((ushort)(modified >> 16), (ushort)(modified & 0xFFFFu), modifiedFraction),
                    AccessedTime = ZipDirectoryBase.ParseDosDateTime((ushort)(accessed >> 16), (ushort)(accessed & 0xFFFFu), 0)
                };
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Runs the exFAT set checksum over entryCount × 32 bytes. For each byte it rotates the
        /// 16-bit value right by one bit and adds the byte, and the cast drops any carry past 16
        /// bits. Bytes 2 and 3, where the checksum is stored, are left out. For example, 0x0003
        /// followed by byte 0x10 becomes 0x8001 + 0x10 = 0x8011.
        /// </summary>
        private static ushort ComputeSetChecksum(byte[] set, int entryCount)
        {
            ushort checksum = 0;
            int byteCount = entryCount * 32;
            for (int i = 0; i < byteCount; i++)
            {
                if (i != 2 && i != 3)
                {
                    checksum = (ushort)(((checksum & 1) != 0 ? 32768u : 0u) + (checksum >> 1) + set[i]);
                }
            }
            return checksum;
        }
        /// <summary>
        /// Rejects characters below a space and / \ : * ? " &lt; &gt; |. In the switch, continue
        /// goes on to the next character, while each break leaves the switch and reaches return
        /// false.
        /// </summary>
        private static bool IsValidFsName(string name)
        {
            foreach (char c in name)
            {
                if (c < ' ')
                {
                    return false;
                }
                switch (c)
                {
                    default:
                        if (c != ':' && c != '*' && c != '?' && c != '"' && c != '<' && c != '>' && c != '|')
                        {
                            continue;
                        }
                        break;
                    case '/':
                    case '\\':
                        break;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Tests each candidate cluster size and, for a few anchor directories, each 512-aligned
        /// record offset as the start of the anchor's first cluster. Each guess yields a heap
        /// offset, scored by how many sampled directories then also start at a 512-aligned record
        /// offset. If no guess reaches 2 matches, ClusterSize and HeapOffset stay 0 and
        /// HasClusterMap stays false.
        /// </summary>
        public void InferLayout()
        {
            HashSet<long> alignedOffsets = new HashSet<long>();
            foreach (EntryMetadata record in records.Values)
            {
                // Only sets that begin a sector can begin a directory cluster, so only these
                // offsets can be matched.
                if (record.Size % 512 == 0)
                {
                    alignedOffsets.Add(record.Size);
                }
            }
            List<EntryMetadata> directories = new List<EntryMetadata>();
            foreach (EntryMetadata record in records.Values)
            {
                // Clusters 0 and 1 lie outside the heap, whose numbering starts at 2.
                if (record.IsDirectory && record.AllocatedSize >= 2L)
                {
                    directories.Add(record);
                }
            }
            if (directories.Count < 2 || alignedOffsets.Count == 0)
            {
                return;
            }
            directories.Sort((x, y) => x.AllocatedSize.CompareTo(y.AllocatedSize));
            List<long> sortedOffsets = new List<long>(alignedOffsets);
            sortedOffsets.Sort();
            List<EntryMetadata> samples = new List<EntryMetadata>();
            // Samples every step-th directory. For example, 1000 directories give step 3 and 334
            // samples.
            int step = Math.Max(1, directories.Count / 256);
            for (int i = 0; i < directories.Count; i += step)
            {
                samples.Add(directories[i]);
            }
            int bestMatches = 0;
            int bestViolations = int.MaxValue;
            long bestClusterSize = 0L;
            long bestHeapOffset = 0L;
            foreach (long clusterSize in ClusterSizeCandidates)
            {
                bool aligned = true;
                foreach (EntryMetadata directory in directories)
                {
                    // Directory data fills whole clusters, so a candidate size is dropped if any
                    // directory size is not a multiple of it.
                    if (directory.DataSize > 0 && directory.DataSize % clusterSize != 0)
                    {
                        aligned = false;
                        break;
                    }
                }
                if (!aligned)
                {
                    continue;
                }
                HashSet<long> triedOffsets = new HashSet<long>();
                for (int j = 0; j < Math.Min(4, samples.Count); j++)
                {
                    // Up to four anchors, spaced samples.Count / 4 apart in cluster order.
                    long anchorCluster = samples[j * Math.Max(1, samples.Count / 4)].AllocatedSize;
                    foreach (long offset in sortedOffsets)
                    {
                        // Example: a set at 0x500000, anchor cluster 10 and 4096-byte clusters
                        // give heap 0x500000 − 8 × 4096 = 0x4F8000.
                        long heapOffset = offset - (anchorCluster - 2) * clusterSize;
                        if (heapOffset < partitionOffset || heapOffset % 512 != 0 || !triedOffsets.Add(heapOffset))
                        {
                            continue;
                        }
                        int matches = 0;
                        foreach (EntryMetadata sample in samples)
                        {
                            if (alignedOffsets.Contains(heapOffset + (sample.AllocatedSize - 2) * clusterSize))
                            {
                                matches++;
                            }
                        }
                        // More matches always win. On equal matches, a guess wins only with fewer
                        // violations, and on a full tie the earlier, smaller cluster size is kept.
                        if (matches >= 2 && matches >= bestMatches)
                        {
                            int violations = CountClusterHeapViolations(directories, clusterSize, heapOffset);
                            if (matches > bestMatches || violations < bestViolations)
                            {
                                bestMatches = matches;
                                bestViolations = violations;
                                bestClusterSize = clusterSize;
                                bestHeapOffset = heapOffset;
                            }
                        }
                    }
                }
            }
            if (bestMatches >= 2)
            {
                ClusterSize = (int)bestClusterSize;
                HeapOffset = bestHeapOffset;
                layoutMatches = bestMatches;
                HasClusterMap = true;
            }
        }
        /// <summary>
        /// Scores a layout guess by counting file records whose first data byte would land inside
        /// some directory's span under it. Each span runs from the directory's start for its size,
        /// or for at least one cluster. Records are taken in dictionary order, and the scan stops
        /// after 2001 files.
        /// </summary>
        private int CountClusterHeapViolations(List<EntryMetadata> entries, long candidateClusterSize, long candidateHeapOffset)
        {
            List<(long Start, long End)> ranges = new List<(long Start, long End)>();
            foreach (EntryMetadata entry in entries)
            {
                long start = candidateHeapOffset + (entry.AllocatedSize - 2) * candidateClusterSize;
                long end = start + Math.Max(candidateClusterSize, entry.DataSize);
                ranges.Add((start, end));
            }
            ranges.Sort((x, y) => x.Start.CompareTo(y.Start));
            int violations = 0;
            int checkedCount = 0;
            foreach (EntryMetadata record in records.Values)
            {
                if (record.IsDirectory || record.AllocatedSize < 2 || record.DataSize <= 0)
                {
                    continue;
                }
                if (checkedCount++ > 2000)
                {
                    break;
                }
                long position = candidateHeapOffset + (record.AllocatedSize - 2) * candidateClusterSize;
                int low = 0;
                int high = ranges.Count - 1;
                // Binary search over ranges sorted by Start. A file counts at most once.
                while (low <= high)
                {
                    int middle = (low + high) / 2;
                    if (position < ranges[middle].Start)
                    {
                        high = middle - 1;
                        continue;
                    }
                    if (position >= ranges[middle].End)
                    {
                        low = middle + 1;
                        continue;
                    }
                    violations++;
                    break;
                }
            }
            return violations;
        }
        /// <summary>
        /// Heap cluster numbering starts at 2. With heap 0x4F8000 and 4096-byte clusters, cluster
        /// 10 maps to 0x500000. Before a layout is found both values are 0, so every cluster maps
        /// to 0.
        /// </summary>
        public long ClusterToOffset(long cluster)
        {
            return HeapOffset + (cluster - 2) * ClusterSize;
        }
        /// <summary>
        /// Node 0 is the root. Without a cluster map, only the root exists and no record's
        /// FirstCluster is changed.
        /// </summary>
        public void BuildDirectoryTree()
        {
            nodes = new Dictionary<long, TreeNode>();
            TreeNode rootNode = GetOrCreateDirNode(0L);
            rootNode.ExplicitName = Framework.Messages.RootFolder;
            if (!HasClusterMap)
            {
                return;
            }
            HashSet<long> usedClusters = new HashSet<long>();
            List<long> sortedOffsets = new List<long>(records.Keys);
            sortedOffsets.Sort();
            foreach (EntryMetadata record in records.Values)
            {
                if (record.AllocatedSize >= 2)
                {
                    // Marks data clusters as if each file were contiguous. A 10000-byte file on
                    // 4096-byte clusters covers 3 clusters, and a zero size still covers 1. Each
                    // record is capped at 65536 clusters and the whole set at 16,777,216.
                    long clusterCount = Math.Min(Math.Max(1L, (record.DataSize + ClusterSize - 1) / ClusterSize), 65536L);
                    long cluster = record.AllocatedSize;
                    while (cluster < record.AllocatedSize + clusterCount && usedClusters.Count < 16777216)
                    {
                        usedClusters.Add(cluster);
                        cluster++;
                    }
                }
            }
            HashSet<long> directoryClusters = new HashSet<long>();
            foreach (EntryMetadata record in records.Values)
            {
                if (record.IsDirectory && record.AllocatedSize >= 2)
                {
                    directoryClusters.Add(record.AllocatedSize);
                }
            }
            List<(long Start, long End, long DirCluster)> ranges = new List<(long Start, long End, long DirCluster)>();
            // Loops over a copy because ClaimFatRangeOwnership adds records during the loop, and
            // changing a Dictionary while enumerating its Values throws.
            foreach (EntryMetadata directory in new List<EntryMetadata>(records.Values))
            {
                if (!directory.IsDirectory || directory.AllocatedSize < 2)
                {
                    continue;
                }
                long dirStart = ClusterToOffset(directory.AllocatedSize);
                long dirLength = ((directory.DataSize > 0) ? directory.DataSize : ClusterSize);
                // A fragmented directory larger than one cluster has its later clusters guessed.
                // From the previous cluster, the walk steps past clusters used by other data or by
                // directory starts, and past up to 64 free clusters holding no scanned set. It
                // stops on the first free cluster that holds one, and the chain ends if the
                // cluster where the walk stopped starts a directory or holds no set.
                if (directory.IsContiguous || dirLength <= ClusterSize)
                {
                    ranges.Add((dirStart, dirStart + dirLength, directory.AllocatedSize));
                }
                else
                {
                    long clusterCount = (dirLength + ClusterSize - 1) / ClusterSize;
                    long cluster = directory.AllocatedSize;
                    ranges.Add((dirStart, dirStart + ClusterSize, directory.AllocatedSize));
                    for (long n = 1L; n < clusterCount; n++)
                    {
                        long previousCluster = cluster;
                        long steps = 0L;
                        long skipped = 0L;
                        cluster++;
                        while (steps++ < 65536)
                        {
                            long clusterStart = ClusterToOffset(cluster);
                            if (!usedClusters.Contains(cluster) && !directoryClusters.Contains(cluster) && (RangeOverlapsBootScan(sortedOffsets, clusterStart, clusterStart + ClusterSize) || ++skipped > 64))
                            {
                                break;
                            }
                            cluster++;
                        }
                        long nextStart = ClusterToOffset(cluster);
                        if (directoryClusters.Contains(cluster) || !RangeOverlapsBootScan(sortedOffsets, nextStart, nextStart + ClusterSize))
                        {
                            break;
                        }
                        ranges.Add((nextStart, nextStart + ClusterSize, directory.AllocatedSize));
                        usedClusters.Add(cluster);
                        // A gap means the directory jumped to a distant cluster, so a set split
                        // across the gap may need rebuilding from both sides.
                        if (cluster != previousCluster + 1)
                        {
                            ClaimFatRangeOwnership(previousCluster, cluster, directory.AllocatedSize);
                        }
                    }
                }
                TreeNode dirNode = GetOrCreateDirNode(directory.AllocatedSize);
                // The first directory record seen for a cluster names its node.
                if (dirNode.ExplicitName == null)
                {
                    dirNode.ExplicitName = directory.Name;
                }
            }
            ranges.Sort((x, y) => x.Start.CompareTo(y.Start));
            foreach (EntryMetadata record in records.Values)
            {
                // Size holds the record's own offset, so the owner is the directory whose byte
                // range contains it. A missing owner (-1) overwrites only a value that is already
                // negative, which keeps owners set by ClaimFatRangeOwnership.
                long owner = ownerByCluster(ranges, record.Size);
                if (owner >= 0 || record.FirstCluster < 0)
                {
                    record.FirstCluster = owner;
                }
            }
            AssignImpliedByChainEntries(ranges);
            foreach (EntryMetadata record in records.Values)
            {
                if (record.IsDirectory && record.AllocatedSize >= 2)
                {
                    // A directory's parent is the directory containing its record, or the root
                    // when none is known. LinkNodes keeps the first parent and refuses self-links.
                    LinkNodes(GetOrCreateDirNode(record.AllocatedSize), GetOrCreateDirNode((record.FirstCluster < 0) ? 0 : record.FirstCluster));
                }
            }
            foreach (EntryMetadata record in records.Values)
            {
                // Directory nodes still without a parent, such as unnamed cluster owners, are hung
                // under the root.
                if (record.FirstCluster >= 2)
                {
                    LinkNodes(GetOrCreateDirNode(record.FirstCluster), rootNode);
                }
            }
        }
        /// <summary>
        /// Gives owners to records no directory range covers, grouping them by the heap cluster
        /// that holds them. The SortedDictionary visits clusters in ascending order, so the result
        /// for cluster n − 1 is ready when n is handled. Otherwise the cluster becomes its own
        /// owner, and so a run of such clusters collapses to the first one's number.
        /// </summary>
        private void AssignImpliedByChainEntries(List<(long Start, long End, long DirCluster)> ranges)
        {
            SortedDictionary<long, List<EntryMetadata>> orphansByCluster = new SortedDictionary<long, List<EntryMetadata>>();
            foreach (EntryMetadata record in records.Values)
            {
                if (record.FirstCluster < 0 && record.Size >= HeapOffset)
                {
                    // Example: heap 0x4F8000, 4096-byte clusters, record at 0x500040 gives 0x8040
                    // / 4096 = 8, so cluster 10.
                    long cluster = (record.Size - HeapOffset) / ClusterSize + 2;
                    if (!orphansByCluster.TryGetValue(cluster, out var orphans))
                    {
                        orphans = new List<EntryMetadata>();
                        orphansByCluster[cluster] = orphans;
                    }
                    orphans.Add(record);
                }
            }
            if (orphansByCluster.Count == 0)
            {
                return;
            }
            HashSet<long> rootClusters = new HashSet<long>();
            foreach (long marker in rootMarkers)
            {
                if (marker >= HeapOffset)
                {
                    rootClusters.Add((marker - HeapOffset) / ClusterSize + 2);
                }
            }
            Dictionary<long, long> ownerOfCluster = new Dictionary<long, long>();
            foreach (var (cluster, orphans) in orphansByCluster)
            {
                long owner = cluster;
                if (rootClusters.Contains(cluster))
                {
                    owner = 0L;
                }
                else if (WalkClusterChainBackward(ClusterToOffset(cluster)))
                {
                    long previousOwner = ownerOfCluster.TryGetValue(cluster - 1, out var knownOwner) ? knownOwner : ownerByCluster(ranges, ClusterToOffset(cluster - 1));
                    if (previousOwner >= 0)
                    {
                        owner = previousOwner;
                    }
                }
                ownerOfCluster[cluster] = owner;
                foreach (EntryMetadata orphan in orphans)
                {
                    orphan.FirstCluster = owner;
                }
            }
        }
        /// <summary>
        /// Checks the 18 slots before clusterStart, from 32 to 576 bytes back, for a recorded set
        /// whose length (Attributes) reaches past clusterStart. Rebuilt sets have length 0, so they
        /// never count.
        /// </summary>
        private bool WalkClusterChainBackward(long clusterStart)
        {
            long position = clusterStart - 32;
            while (position > clusterStart - 608)
            {
                if (records.TryGetValue(position, out var record) && position + record.Attributes > clusterStart)
                {
                    return true;
                }
                position -= 32;
            }
            return false;
        }
        /// <summary>
        /// Puts the last 608 bytes of the preceding cluster next to the first 608 of the cluster
        /// the directory jumped to. A set split across the gap then reads as one run of bytes.
        /// Cluster sizes below 608, such as 512, are skipped, and a failed read adds nothing.
        /// </summary>
        private void ClaimFatRangeOwnership(long precedingCluster, long destinationCluster, long ownerCluster)
        {
            int span = 608;
            if (span > ClusterSize)
            {
                return;
            }
            byte[] buffer = new byte[2 * span];
            long tailStart = ClusterToOffset(precedingCluster) + ClusterSize - span;
            try
            {
                lock (reader)
                {
                    reader.Seek(tailStart);
                    reader.Read(buffer, 0, span);
                    reader.Seek(ClusterToOffset(destinationCluster));
                    reader.Read(buffer, span, span);
                }
            }
            catch
            {
                return;
            }
            for (int i = 0; i < span; i += 32)
            {
                long recordOffset = tailStart + i;
                // Only sets that would overrun the tail are tried. For example, slot 576 with 2
                // secondaries ends at 672, past 608.
                if (!records.ContainsKey(recordOffset) && (buffer[i] == 133 || buffer[i] == 5) && i + (1 + buffer[i + 1]) * 32 > span && TryParseBootSet(buffer, i, buffer.Length - i, recordOffset) is EntryMetadata entry)
                {
                    // Length 0 because the bytes are not contiguous on disk, which also keeps
                    // WalkClusterChainBackward from counting the set.
                    entry.Attributes = 0;
                    entry.FirstCluster = ownerCluster;
                    records[recordOffset] = entry;
                    RecoveredCount++;
                }
            }
        }
        /// <summary>
        /// Given ascending set offsets, tells whether any set starts inside [rangeStart, rangeEnd).
        /// BinarySearch returns the complement of the insertion point on a miss, so index becomes
        /// the first offset ≥ rangeStart.
        /// </summary>
        private static bool RangeOverlapsBootScan(List<long> sortedBootSetOffsets, long rangeStart, long rangeEnd)
        {
            int index = sortedBootSetOffsets.BinarySearch(rangeStart);
            if (index < 0)
            {
                index = ~index;
            }
            if (index < sortedBootSetOffsets.Count)
            {
                return sortedBootSetOffsets[index] < rangeEnd;
            }
            return false;
        }
        /// <summary>
        /// Binary search over ranges sorted by Start. It returns the directory cluster of a range
        /// containing location, or -1 when none does.
        /// </summary>
        private static long ownerByCluster(List<(long Start, long End, long DirCluster)> ranges, long location)
        {
            int low = 0;
            int high = ranges.Count - 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                if (location < ranges[middle].Start)
                {
                    high = middle - 1;
                    continue;
                }
                if (location >= ranges[middle].End)
                {
                    low = middle + 1;
                    continue;
                }
                return ranges[middle].DirCluster;
            }
            return -1L;
        }
        /// <summary>
        /// Cluster numbers below 2, or unknown ones, give just the separator. Otherwise names are
        /// gathered up to the root, which is itself left out. The 128-step cap ends the walk even
        /// if parent links loop.
        /// </summary>
        public string BuildPath(long cluster)
        {
            List<string> names = new List<string>();
            if (cluster >= 2 && nodes != null && nodes.TryGetValue(cluster, out var node))
            {
                int depth = 0;
                TreeNode? current = node;
                while (current != null && current.Id != 0 && depth++ < 128)
                {
                    names.Add(current.GetDisplayName());
                    current = current.Parent;
                }
            }
            names.Reverse();
            char separator = EndianConverter.PathSeparator;
            return $"{separator}{string.Join(separator.ToString(), names)}";
        }
        /// <summary>
        /// Fourteen powers of two from 512 bytes to 4 MiB, tried in ascending order.
        /// </summary>
        private static readonly long[] ClusterSizeCandidates = new long[14]
        {
            512L, 1024L, 2048L, 4096L, 8192L, 16384L, 32768L, 65536L, 131072L, 262144L,
            524288L, 1048576L, 2097152L, 4194304L
        };
        private TreeNode GetOrCreateDirNode(long cluster)
        {
            if (!nodes!.TryGetValue(cluster, out var node))
            {
                node = new TreeNode
                {
                    Id = cluster
                };
                nodes[cluster] = node;
            }
            return node;
        }
        internal static void LinkNodes(TreeNode child, TreeNode parent)
        {
            if (child != parent && child.Parent == null)
            {
                child.Parent = parent;
                parent.Children.Add(child);
            }
        }
    }
}
