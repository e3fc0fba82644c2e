/*
 * Reads a volume laid out as a header area, a leading run of wide clusters, and then 512-byte
 * clusters, each holding a 12-byte header and 500 payload bytes, and exposes its directory tree
 * and entry contents. The constructor takes the geometry from the 512-byte header at the volume
 * offset, or uses fixed values, and then locates the root. ReadChain, ParseEntries and LoadEntries
 * turn cluster chains into parsed entries, and the tree and content methods consume those entries.
 * ScanVolume walks live directories breadth first, sweeps the clusters nothing claimed, and
 * recovers entries from slack and free runs, deduplicated by hash. Every read in this class goes
 * through ReadBytes, which serialises access under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using a;
using A;
using bf;
using e;

namespace Volumes
{
    public class FatVolume : ItemBase
    {
        /// <summary>
        /// Handlers for the completion event. LoadTree invokes them once, after the scan has
        /// finished or failed.
        /// </summary>
        private ItemBase.fa completed;

        /// <summary>
        /// Handlers for progress reports. LoadTree and ReportProgress invoke them.
        /// </summary>
        private ItemBase.fb progressChanged;

        /// <summary>
        /// Byte width of each cluster below SectorsPerCluster. It is set only in the constructor.
        /// </summary>
        private int fatBytes;

        /// <summary>
        /// Status text chosen by FindRoot. It records which strategy found the root, and
        /// WriteMetadata writes it.
        /// </summary>
        private string rootStatus;

        private global::G.m rootItem;

        public override void AddCompleted(ItemBase.fa handler)
        {
            // Lock-free subscription. The loop reads the current list and builds a combined list.
            // It retries when another thread replaced the field between the read and the exchange,
            // so a concurrent add is never lost.
            ItemBase.fa current = completed;
            ItemBase.fa previous;
            do
            {
                previous = current;
                ItemBase.fa combined = (ItemBase.fa)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref completed, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        public override void AddProgress(ItemBase.fb handler)
        {
            // Same retry loop as AddCompleted, applied to the progress handlers.
            ItemBase.fb current = progressChanged;
            ItemBase.fb previous;
            do
            {
                previous = current;
                ItemBase.fb combined = (ItemBase.fb)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressChanged, combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        public string OemName { get; }

        public string VolumeLabel { get; }

        public int SectorsPerCluster { get; }

        public int FatBytes => fatBytes;

        public int LastCluster { get; }

        public long HeaderBytes { get; }

        public S Root { get; }

        public q Index { get; private set; }

        public FatVolume(global::A.r device, long offset)
            : base(device, offset)
        {
            VolumeLabel = Strings.ad();
            rootStatus = Strings.ad();
            base.A(global::DiskDigger.PartitionType.PickR83);
            base.A(true);
            // The header is read before any geometry is known. A negative result from the
            // signature search rejects the device.
            byte[] header = new byte[512];
            ReadBytes(offset, header, 0, header.Length);
            if (ErrorLogger.A(header, Strings.YT(), 0, 0) < 0)
            {
                throw new ApplicationException(Strings.Yt());
            }
            // Bytes 8–15 hold the name. Trailing NULs and spaces are stripped.
            OemName = Encoding.ASCII.GetString(header, 8, 8).Trim('\0', ' ');
            aqs = OemName;
            int labelStart = ErrorLogger.A(header, Strings.YU(), 0, 0);
            if (labelStart >= 0)
            {
                int labelEnd = labelStart;
                // The label runs from the matched position up to the first byte outside printable
                // ASCII (32–126) or the end of the header.
                while (labelEnd < header.Length && header[labelEnd] >= 32 && header[labelEnd] < 127)
                {
                    labelEnd++;
                }
                VolumeLabel = Encoding.ASCII.GetString(header, labelStart, labelEnd - labelStart).Trim();
            }
            long firstSector = BitConverter.ToUInt32(header, 36);
            long dataSector = BitConverter.ToUInt32(header, 52);
            int frameSectors = BitConverter.ToUInt16(header, 80);
            int primaryClusters = BitConverter.ToUInt16(header, 82);
            long clusterLimit = BitConverter.ToUInt32(header, 84);
            // The header values are used only when they are consistent. The data sector must lie
            // after the first sector and fewer than 65536 sectors past it, and frameSectors must
            // be a positive multiple of primaryClusters. Example: first 2, data 131, frame 4096,
            // primary 1024 gives HeaderBytes 66048, SectorsPerCluster 1024 and fatBytes 4 × 512 =
            // 2048.
            if (dataSector > firstSector && dataSector - firstSector < 65536 && primaryClusters > 0 && frameSectors >= primaryClusters && frameSectors % primaryClusters == 0 && clusterLimit > primaryClusters)
            {
                HeaderBytes = (dataSector - firstSector) * 512;
                SectorsPerCluster = primaryClusters;
                fatBytes = frameSectors / primaryClusters * 512;
            }
            else
            {
                // Fixed geometry, used when the header is inconsistent. The cluster limit is
                // lifted to int.MaxValue, so the device size alone bounds LastCluster.
                HeaderBytes = 66048L;
                SectorsPerCluster = 1024;
                fatBytes = 2048;
                clusterLimit = 2147483647L;
            }
            // The whole 512-byte units left after subtracting base.F(), the header and the wide
            // leading clusters from device.e(). Zero or fewer means there is no room for data, so
            // the device is rejected.
            long remaining = (device.e() - base.F() - HeaderBytes - (long)SectorsPerCluster * (long)FatBytes) / 512;
            if (remaining <= 0)
            {
                throw new ApplicationException(Strings.Yt());
            }
            // Cluster numbers continue after the leading ones. Example: 1024 leading and remaining
            // 1000 give LastCluster = min(limit, 2023).
            LastCluster = (int)Math.Min(clusterLimit, SectorsPerCluster + remaining - 1);
            a(512);
            // FindRoot must run last, because it depends on HeaderBytes, SectorsPerCluster,
            // FatBytes and LastCluster through ClusterOffset and IsValidCluster.
            Root = FindRoot(out rootStatus);
            if (Root != null)
            {
                rootItem = new global::G.m(this, null, null, Root)
                {
                    aow = Strings.Yu(),
                    apj = Strings.ad()
                };
            }
        }

        /// <summary>
        /// Only clusters after the leading region count as chain clusters. Example: with 1024
        /// leading clusters, 1023 is rejected and 1024 is accepted.
        /// </summary>
        public bool IsValidCluster(long cluster)
        {
            return cluster >= SectorsPerCluster && cluster <= LastCluster;
        }

        /// <summary>
        /// Clusters below SectorsPerCluster are FatBytes wide, and later ones are 512 bytes.
        /// Example with the fixed geometry: cluster 5 is at base + 66048 + 10240, and cluster 1030
        /// is at base + 66048 + 1024 × 2048 + 6 × 512.
        /// </summary>
        public long ClusterOffset(long cluster)
        {
            if (cluster < SectorsPerCluster)
            {
                return base.F() + HeaderBytes + cluster * FatBytes;
            }
            return base.F() + HeaderBytes + (long)SectorsPerCluster * (long)FatBytes + (cluster - SectorsPerCluster) * 512;
        }

        private void ReadBytes(long position, byte[] buffer, int offset, int count)
        {
            // Both calls on f() run under a lock on the same object, so another thread cannot run
            // between them.
            lock (f())
            {
                f().B(position);
                f().A(buffer, offset, count);
            }
        }

        /// <summary>
        /// Follows NextCluster links and concatenates bytes 12–511 of each cluster. It stops at an
        /// invalid cluster, at a cluster already seen (which ends cycles), or after maxClusters
        /// clusters. Example: the chain 1030 → 1031 → 0 yields 1000 bytes, and fids receives 1030
        /// and 1031 in order.
        /// </summary>
        public byte[] ReadChain(int cluster, List<int> fids = null, int maxClusters = 65536)
        {
            using MemoryStream memoryStream = new MemoryStream();
            HashSet<int> visited = new HashSet<int>();
            byte[] sector = new byte[512];
            while (IsValidCluster(cluster) && visited.Count < maxClusters && visited.Add(cluster))
            {
                ReadBytes(ClusterOffset(cluster), sector, 0, sector.Length);
                fids?.Add(cluster);
                memoryStream.Write(sector, 12, 500);
                cluster = new EntryHeader(sector, 0).NextCluster;
            }
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Resolves the start cluster of one block through directory.A(block). When that cluster is
        /// invalid, brg is set and nothing is read. Otherwise bre holds the chain payload, brd the
        /// chain clusters, brf the entries, and B the parse end that ScanVolume uses to find slack.
        /// </summary>
        public p LoadEntries(S directory, int block)
        {
            p result = new p(block, directory.A(block));
            if (!IsValidCluster(result.a))
            {
                result.brg = Strings.YV();
                return result;
            }
            result.bre = ReadChain(result.a, result.brd, 65536);
            result.brf = ParseEntries(result.bre, result.brd, block, out result.B, out result.brg);
            return result;
        }

        /// <summary>
        /// Lazy: a block is read only when enumeration reaches it. A block with an invalid start
        /// contributes no entries.
        /// </summary>
        public IEnumerable<s> EnumerateEntries(S directory)
        {
            for (int block = 0; block < directory.bro; block++)
            {
                foreach (s entry in LoadEntries(directory, block).brf)
                {
                    yield return entry;
                }
            }
        }

        public s FindEntry(S directory, string name)
        {
            // Reads only the single block that s.A picks from the name and the block count. The
            // match is an exact ordinal comparison, and the result is null when no entry matches.
            return LoadEntries(directory, s.A(name, directory.bro)).brf.Find(entry => entry.brt == name);
        }

        /// <summary>
        /// Parses exactly four uppercase hex ASCII digits. Example: "00A3" gives 163. Lowercase
        /// letters or any other byte make it fail.
        /// </summary>
        private static bool TryParseHex(byte[] data, int offset, out int value)
        {
            value = 0;
            for (int i = 0; i < 4; i++)
            {
                int character = data[offset + i];
                int digit;
                if (character >= 48 && character <= 57)
                {
                    digit = character - 48;
                }
                else if (character >= 65 && character <= 70)
                {
                    digit = character - 65 + 10;
                }
                else
                {
                    return false;
                }
                value = (value << 4) | digit;
            }
            return true;
        }

        private static s ParseEntry(byte[] data, int start, int end)
        {
            // At most one trailing 255 is dropped, and then at most one 254, in that order. This
            // never cuts into the 4-character length prefix.
            int limit = end;
            if (limit > start + 4 && data[limit - 1] == 255)
            {
                limit--;
            }
            if (limit > start + 4 && data[limit - 1] == 254)
            {
                limit--;
            }
            List<string> fields = new List<string>();
            int fieldStart = start + 4;
            // Fields are split on byte 254. The first field is the name (brt) and the rest go to
            // bru. Example: "000A" 'A' 'B' FE 'x' FE FF yields name "AB" and one field "x". There
            // is always at least one field, because the text after the last separator is always
            // added.
            for (int i = fieldStart; i < limit; i++)
            {
                if (data[i] == 254)
                {
                    fields.Add(s.brs.GetString(data, fieldStart, i - fieldStart));
                    fieldStart = i + 1;
                }
            }
            fields.Add(s.brs.GetString(data, fieldStart, limit - fieldStart));
            s entry = new s();
            entry.brt = fields[0];
            entry.bru = fields.GetRange(1, fields.Count - 1).ToArray();
            // Callers overwrite brx with the declared length. The span is used only when
            // ParseEntry is called alone.
            entry.brx = end - start;
            return entry;
        }

        /// <summary>
        /// Maps an offset in the concatenated payload to a cluster and a byte position inside that
        /// 512-byte cluster. Example: offset 1234 gives block 2 and brw = 12 + 234 = 246. Offsets
        /// past the last cluster clamp to it.
        /// </summary>
        private static void SetEntryLocation(s entry, int offset, IReadOnlyList<int> clusters)
        {
            int block = Math.Min(offset / 500, clusters.Count - 1);
            entry.brv = clusters[block];
            entry.brw = 12 + offset - block * 500;
            entry.C = clusters[0];
            entry.c = offset;
        }

        private static List<s> ParseEntries(byte[] data, List<int> clusters, int block, out int end, out string error)
        {
            List<s> entries = new List<s>();
            error = null;
            int position = 0;
            while (true)
            {
                // Running out of data without a 255 terminator counts as an error only when the
                // data came from a real chain. An empty cluster list parses silently.
                if (position >= data.Length)
                {
                    if (clusters.Count > 0)
                    {
                        error = Strings.Yv();
                    }
                    break;
                }
                // A 255 byte ends the list. The position steps past it, so end points at the slack
                // that follows.
                if (data[position] == 255)
                {
                    position++;
                    break;
                }
                // Every entry starts with a 4-digit hex length of at least 6. Anything else stops
                // parsing and records the position as an error.
                if (position + 4 > data.Length || !TryParseHex(data, position, out int length) || length < 6)
                {
                    error = Strings.YW() + position.ToString(Strings.BO());
                    break;
                }
                int entryEnd = position + length;
                bool truncated = entryEnd > data.Length;
                // An entry that runs past the data is clipped, flagged in brz and kept. Parsing
                // then stops with an error, and end is set to the data length so no slack is
                // scanned.
                if (truncated)
                {
                    entryEnd = data.Length;
                }
                s entry = ParseEntry(data, position, entryEnd);
                entry.brx = length;
                entry.bry = block;
                entry.brz = truncated;
                SetEntryLocation(entry, position, clusters);
                entries.Add(entry);
                if (truncated)
                {
                    error = Strings.Yw() + entry.brt + Strings.YX();
                    position = data.Length;
                    break;
                }
                position = entryEnd;
            }
            end = position;
            return entries;
        }

        /// <summary>
        /// Scans for entries one byte at a time. A candidate needs a valid hex length of at least 7
        /// (four digits, a one-character name, then FE FF), must fit before end, and must pass
        /// IsPlausibleEntry. After a hit the scan skips the whole entry.
        /// </summary>
        private static List<(int Offset, int Length)> FindOrphanEntries(byte[] data, int start, int end)
        {
            List<(int, int)> found = new List<(int, int)>();
            int position = start;
            while (position + 7 <= end)
            {
                if (TryParseHex(data, position, out int length) && length >= 7 && position + length <= end && data[position + length - 1] == 255 && data[position + length - 2] == 254 && IsPlausibleEntry(data, position, length))
                {
                    found.Add((position, length));
                    position += length;
                }
                else
                {
                    position++;
                }
            }
            return found;
        }

        private static bool IsPlausibleEntry(byte[] data, int start, int length)
        {
            // Finds the first 254 from the name start up to, but not including, the final FE FF.
            // The name must be non-empty.
            int nameEnd = Array.IndexOf(data, (byte)254, start + 4, length - 6);
            if (nameEnd <= start + 4)
            {
                return false;
            }
            for (int i = start + 4; i < nameEnd; i++)
            {
                if (data[i] < 32 || data[i] > 126)
                {
                    return false;
                }
            }
            // Apart from the final byte, no 255 may appear after the name, so a candidate cannot
            // span an earlier terminator.
            return Array.IndexOf(data, (byte)255, nameEnd, start + length - 1 - nameEnd) < 0;
        }

        /// <summary>
        /// 64-bit FNV-1a over the given span. ScanVolume compares these hashes to drop recovered
        /// entries that duplicate live ones or each other.
        /// </summary>
        private static ulong ComputeHash(byte[] data, int start, int length)
        {
            ulong hash = 14695981039346656037uL;
            for (int i = start; i < start + length; i++)
            {
                hash ^= data[i];
                hash *= 1099511628211uL;
            }
            return hash;
        }

        public S CreateChild(S parent, s entry)
        {
            // No child is made below depth 3 or for entries with bsa set, which recovered entries
            // carry.
            if ((int)parent.brp >= 3 || entry.bsa)
            {
                return null;
            }
            if (!entry.A(out int start, out int count, out int step))
            {
                return null;
            }
            // The last cluster is computed in long, so a large count × step cannot wrap. Example:
            // start 2000, count 3, step 2 checks cluster 2004.
            if (!IsValidCluster(start) || !IsValidCluster(start + (long)(count - 1) * (long)step))
            {
                return null;
            }
            // When parent.a reports the start cluster, no child is created. Together with the
            // depth limit, this bounds how far the tree is built.
            if (parent.a(start))
            {
                return null;
            }
            return new S(entry.brt, start, count, step, parent.brp + 1, parent, entry);
        }

        private S FindRoot(out string status)
        {
            status = Strings.ad();
            try
            {
                // First strategy. It applies only when cluster 126 lies in the wide leading
                // region; there, 6 bytes at +74 give a 4-byte start and a 2-byte count.
                if (126 < SectorsPerCluster)
                {
                    byte[] pointer = new byte[6];
                    ReadBytes(ClusterOffset(126L) + 74L, pointer, 0, pointer.Length);
                    int start = (int)ErrorLogger.B(BitConverter.ToUInt32(pointer, 0));
                    int count = ErrorLogger.B(BitConverter.ToUInt16(pointer, 4));
                    if (IsValidRoot(start, count))
                    {
                        status = Strings.Yx();
                        return new S(Strings.Yu(), start, count, 1, R.A, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read or parse is logged, and the cluster scan below still runs.
                ErrorLogger.D(Strings.YY() + ex.Message);
            }
            try
            {
                byte[] pattern = s.brs.GetBytes(Strings.Yy());
                byte[] sector = new byte[512];
                // Second strategy. It searches at most 65537 clusters after the leading region for
                // the pattern in each cluster.
                int limit = (int)Math.Min((long)LastCluster, SectorsPerCluster + 65536L);
                for (int cluster = SectorsPerCluster; cluster <= limit; cluster++)
                {
                    ReadBytes(ClusterOffset(cluster), sector, 0, sector.Length);
                    if (ErrorLogger.A(sector, pattern, 12, 0) < 0)
                    {
                        continue;
                    }
                    List<int> clusters = new List<int>();
                    foreach (s entry in ParseEntries(ReadChain(cluster, clusters, 65536), clusters, 0, out int _, out string _))
                    {
                        // The candidate must name itself with the root name. Its range must put
                        // the scanned cluster exactly at the block s.A assigns that name, and the
                        // range must pass IsValidRoot.
                        if (entry.brt == Strings.Yu() && entry.A(out int start, out int count, out int _) && start + s.A(Strings.Yu(), count) == cluster && IsValidRoot(start, count))
                        {
                            status = Strings.YZ();
                            return new S(Strings.Yu(), start, count, 1, R.A, null, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.D(Strings.Yz() + ex.Message);
            }
            // A null result leaves Root null. ScanVolume then skips the directory walk and only
            // sweeps free clusters.
            return null;
        }

        private bool IsValidRoot(int start, int count)
        {
            // Both ends of the range must be valid chain clusters, and the count must be between 1
            // and 32767.
            if (!IsValidCluster(start) || count <= 0 || count >= 32768 || !IsValidCluster(start + count - 1))
            {
                return false;
            }
            S candidate = new S(Strings.Yu(), start, count, 1, R.A, null, null);
            s entry = FindEntry(candidate, Strings.Yu());
            // The candidate is accepted only if its own self-entry points back to the same start
            // and count. This rejects data that merely matches the pattern.
            return entry != null && entry.A(out int entryStart, out int entryCount, out int _) && entryStart == start && entryCount == count;
        }

        private bool TryGetChildRange(s entry, S container, out int start, out int count)
        {
            start = count = 0;
            // Same checks as CreateChild, but the range comes from the two-output form of entry.A
            // with no step, and parent.a is not consulted. A null container always fails.
            return container != null && (int)container.brp < 3 && !entry.bsa && entry.A(out start, out count) && IsValidCluster(start) && IsValidCluster((long)start + (long)count - 1L);
        }

        public long GetOffset(s entry, S container)
        {
            if (TryGetChildRange(entry, container, out int _, out int count))
            {
                // For ranges, returns the payload size: 500 bytes per cluster, so count 4 gives
                // 2000. Other entries use entry.B().
                return count * 500L;
            }
            return entry.B();
        }

        public void WriteContent(s entry, S container, Stream output, ulong maxLength)
        {
            byte[] data;
            if (TryGetChildRange(entry, container, out int start, out int count))
            {
                // The chain read is capped at the range's cluster count, so it cannot run past the
                // range.
                data = ReadChain(start, null, count);
                if (entry.a() == Strings.Fa())
                {
                    // For this entry kind, text is read up to the first 255, trailing 254
                    // separators are trimmed, and the fields are rejoined with Strings.EP(). This
                    // relies on s.brs decoding byte 254 as U+00FE.
                    int end = Array.IndexOf(data, (byte)255);
                    if (end < 0)
                    {
                        end = data.Length;
                    }
                    string[] parts = s.brs.GetString(data, 0, end).TrimEnd('\u00fe').Split('\u00fe');
                    data = s.brs.GetBytes(string.Join(Strings.EP(), parts));
                }
            }
            else
            {
                data = entry.b();
            }
            // Zero means no limit. A limit can only apply when it is below data.Length, so the int
            // cast cannot overflow.
            int length = ((maxLength > 0 && (ulong)data.Length > maxLength) ? ((int)maxLength) : data.Length);
            output.Write(data, 0, length);
        }

        public override long Length()
        {
            // Header, then the wide clusters, then 512 bytes per chain cluster. Example with the
            // fixed geometry and LastCluster 2023: 66048 + 2097152 + 1000 × 512.
            return HeaderBytes + (long)SectorsPerCluster * (long)FatBytes + (LastCluster - SectorsPerCluster + 1) * 512L;
        }

        public override void WriteMetadata(global::A.n writer)
        {
            base.WriteMetadata(writer);
            writer.A(Strings.Gg(), OemName);
            // The label line is written only when the label is non-empty.
            if (VolumeLabel.Length > 0)
            {
                writer.A(Strings.yA(), VolumeLabel);
            }
            writer.A(Strings.ya(), HeaderBytes, true);
            writer.A(Strings.yB(), (long)SectorsPerCluster, true);
            writer.A(Strings.yb(), (long)FatBytes, true);
            writer.A(Strings.yC(), 512L, true);
            writer.A(Strings.yc(), (long)(LastCluster - SectorsPerCluster + 1), true);
            writer.A(Strings.yD(), (long)LastCluster, true);
            // Root start, block count and the FindRoot status are written only when a root was
            // found. Otherwise a single fixed line is written.
            if (Root != null)
            {
                writer.A(Strings.yd(), (long)Root.brn, true);
                writer.A(Strings.yE(), (long)Root.bro, true);
                writer.A(Strings.ye(), rootStatus);
            }
            else
            {
                writer.A(Strings.yF(), Strings.yf());
            }
        }

        public override void LoadChildren(w item)
        {
            global::G.m node = (global::G.m)item;
            // Nodes without a directory are skipped, and so are nodes that already have children.
            // An empty child list counts as not loaded, so an empty directory is read again on
            // each call.
            if (node.bsb == null || (node.apg != null && node.apg.Count > 0))
            {
                return;
            }
            List<w> children = new List<w>();
            string path = BuildPath(node.bsb);
            foreach (s entry in EnumerateEntries(node.bsb))
            {
                // CreateChild gives null for plain entries, so only children with a range become
                // expandable.
                global::G.m child = new global::G.m(this, entry, node.bsb, CreateChild(node.bsb, entry))
                {
                    apj = path,
                    aph = node
                };
                children.Add(child);
            }
            // Directories come first, then nodes in ordinal order of aow within each group.
            children.Sort((x, y) =>
            {
                bool xIsDirectory = ((global::G.m)x).bsb != null;
                bool yIsDirectory = ((global::G.m)y).bsb != null;
                if (xIsDirectory == yIsDirectory)
                {
                    return string.CompareOrdinal(x.aow, y.aow);
                }
                return xIsDirectory ? -1 : 1;
            });
            node.apg = children;
        }

        public override bool HasChildren(w item)
        {
            // True for every node with a directory, even one that holds no entries.
            return ((global::G.m)item).bsb != null;
        }

        public override void WriteItemData(w item, Stream output, ulong maxLength)
        {
            global::G.m node = (global::G.m)item;
            if (node.bsb != null)
            {
                // For directory nodes, writes the raw chain payload from the start cluster,
                // limited to 65536 clusters.
                byte[] data = ReadChain(node.bsb.brn, null, 65536);
                int length = ((maxLength > 0 && (ulong)data.Length > maxLength) ? ((int)maxLength) : data.Length);
                output.Write(data, 0, length);
            }
            else if (node.A != null)
            {
                WriteContent(node.A, node.a, output, maxLength);
            }
        }

        public override string GetItemName(w item)
        {
            return item.apj;
        }

        public override long GetItemOffset(w item)
        {
            global::G.m node = (global::G.m)item;
            if (node.A != null)
            {
                // Entry nodes report the exact byte of the entry inside its cluster. Directory
                // nodes report their first cluster, and other nodes report the volume start.
                return ClusterOffset(node.A.brv) + node.A.brw;
            }
            if (node.bsb == null)
            {
                return base.F();
            }
            return ClusterOffset(node.bsb.brn);
        }

        public static string BuildPath(S directory)
        {
            StringBuilder stringBuilder = new StringBuilder();
            List<string> names = new List<string>();
            // Walks up through brq but stops before the node whose brq is null, so the root's own
            // name never appears. Names are emitted from the top down, each followed by
            // ErrorLogger.awh, and an empty name is replaced by Strings.cK(). Example: root → "a"
            // → "b" gives "a" sep "b" sep.
            for (S current = directory; current != null && current.brq != null; current = current.brq)
            {
                names.Add(current.brm);
            }
            for (int i = names.Count - 1; i >= 0; i--)
            {
                stringBuilder.Append(ErrorLogger.E((names[i].Length > 0) ? names[i] : Strings.cK())).Append(ErrorLogger.awh);
            }
            return stringBuilder.ToString();
        }

        public override void LoadTree()
        {
            progressChanged(Strings.ad(), 0.0, global::A.m.A);
            try
            {
                // base.h() runs before the scan, and AddLiveItem feeds live entries in as they are
                // found.
                base.h();
                ScanVolume(ReportProgress, AddLiveItem);
                if (Index != null)
                {
                    string prefix = Strings.yQ() + ErrorLogger.awh;
                    // Recovered items are labelled with a fixed prefix and their parent path, or a
                    // fixed suffix when the parent is unknown, and then added through F.
                    foreach (global::G.m item in Index.brk)
                    {
                        string suffix = ((item.a == null) ? (Strings.yq() + ErrorLogger.awh) : BuildPath(item.a));
                        item.apj = prefix + suffix;
                        F(item);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.D(Strings.yR() + ex.Message);
                ErrorLogger.D(ex.StackTrace);
            }
            // Completion and the final progress report run even when the scan threw, because
            // exceptions are caught above.
            completed(base.I());
            progressChanged(Strings.ad(), 100.0, global::A.m.b);
        }

        public q ScanVolume(Func<string, double, bool> progress = null, Action<s, S> onLiveItem = null)
        {
            // The index has one slot per cluster number, 0 through LastCluster. The leading wide
            // clusters are marked first.
            q index = new q(LastCluster + 1);
            for (int cluster = 0; cluster < SectorsPerCluster && cluster <= LastCluster; cluster++)
            {
                index.brj[cluster] = Q.a;
            }
            HashSet<ulong> liveHashes = new HashSet<ulong>();
            List<ClusterRun> orphans = new List<ClusterRun>();
            long totalClusters = LastCluster - SectorsPerCluster + 1;
            long visitedClusters = 0L;
            // Breadth-first walk of live directories. seenDirectories stops a start cluster from
            // being queued twice, which breaks loops.
            if (Root != null)
            {
                HashSet<int> seenDirectories = new HashSet<int>();
                Queue<S> pending = new Queue<S>();
                pending.Enqueue(Root);
                seenDirectories.Add(Root.brn);
                while (pending.Count > 0)
                {
                    S directory = pending.Dequeue();
                    int directoryIndex = index.brh.Count;
                    index.brh.Add(directory);
                    // The first phase reports 0–60% by chain clusters visited. Example: 300 of
                    // 1000 gives 18%. A false return from the callback cancels the scan, returns
                    // null and leaves Index unchanged.
                    if (progress != null && base.i() && !progress(Strings.yr() + ((directory.A().Length > 0) ? directory.A() : directory.brm), Math.Min(visitedClusters * 60.0 / totalClusters, 60.0)))
                    {
                        return null;
                    }
                    for (int block = 0; block < directory.bro; block++)
                    {
                        p entries = LoadEntries(directory, block);
                        visitedClusters += entries.brd.Count;
                        for (int i = 0; i < entries.brd.Count; i++)
                        {
                            // Chain clusters with a position below directory.B are tagged Q.B, and
                            // later ones Q.b.
                            index.A(entries.brd[i], directoryIndex, (i < directory.B) ? Q.B : Q.b);
                        }
                        foreach (s entry in entries.brf)
                        {
                            index.brl++;
                            // The hash covers the entry's declared length, clipped to the buffer.
                            // This lets orphan copies of live entries be recognised later.
                            liveHashes.Add(ComputeHash(entries.bre, entry.c, Math.Min(entry.brx, entries.bre.Length - entry.c)));
                            onLiveItem?.Invoke(entry, directory);
                            S child = CreateChild(directory, entry);
                            if (child != null && seenDirectories.Add(child.brn))
                            {
                                pending.Enqueue(child);
                            }
                            if (TryGetChildRange(entry, directory, out int start, out int count))
                            {
                                // Every cluster of a child's range is recorded against the parent
                                // directory.
                                for (int cluster = start; cluster < start + count; cluster++)
                                {
                                    index.A(cluster, directoryIndex, Q.C);
                                }
                            }
                        }
                        // Slack after the terminator is searched only when the block parsed
                        // without error. The cluster array is allocated only on the first hit and
                        // shared by every orphan from that block.
                        if (entries.brg == null && entries.B < entries.bre.Length)
                        {
                            int[] clusters = null;
                            foreach ((int offset, int length) in FindOrphanEntries(entries.bre, entries.B, entries.bre.Length))
                            {
                                if (clusters == null)
                                {
                                    clusters = entries.brd.ToArray();
                                }
                                orphans.Add(new ClusterRun(ComputeHash(entries.bre, offset, length), directoryIndex, block, offset, length, clusters));
                            }
                        }
                    }
                }
            }
            byte[] buffer = new byte[65536];
            MemoryStream pendingData = new MemoryStream();
            List<int> pendingClusters = new List<int>();
            int expectedNext = -1;
            // Second phase. It reads 128 clusters (65536 bytes) per batch and reports 60–100%.
            for (long first = SectorsPerCluster; first <= LastCluster; first += 128)
            {
                int batch = (int)Math.Min(128L, LastCluster - first + 1L);
                if (progress != null && base.i() && !progress(Strings.yS(), 60.0 + (first - SectorsPerCluster) * 40.0 / totalClusters))
                {
                    return null;
                }
                ReadBytes(ClusterOffset(first), buffer, 0, batch * 512);
                for (int j = 0; j < batch; j++)
                {
                    int cluster = (int)first + j;
                    // A cluster with a non-negative bri value ends the current run and is not
                    // treated as free.
                    if (index.bri[cluster] >= 0)
                    {
                        FlushPending();
                        expectedNext = -1;
                        continue;
                    }
                    if (cluster != expectedNext)
                    {
                        FlushPending();
                    }
                    pendingData.Write(buffer, j * 512 + 12, 500);
                    pendingClusters.Add(cluster);
                    // A run continues only while each header's NextCluster is exactly the next
                    // cluster number. Any other value flushes at the following cluster.
                    expectedNext = (new EntryHeader(buffer, j * 512).NextCluster == cluster + 1) ? cluster + 1 : -1;
                    index.a++;
                }
            }
            FlushPending();
            HashSet<ulong> recoveredHashes = new HashSet<ulong>();
            foreach (ClusterRun run in orphans)
            {
                // Orphans whose hash matches a live entry are skipped, and so are repeats of an
                // orphan already recovered.
                if (liveHashes.Contains(run.Hash) || !recoveredHashes.Add(run.Hash))
                {
                    continue;
                }
                try
                {
                    // Only the clusters spanned by the entry are re-read. Example: Offset 1234 and
                    // Size 30 give blocks 2..2, one cluster, with a local offset of 234.
                    int firstBlock = run.Offset / 500;
                    int lastBlock = Math.Min((run.Offset + run.Size - 1) / 500, run.Clusters.Length - 1);
                    int[] clusters = run.Clusters[firstBlock..(lastBlock + 1)];
                    byte[] data = ReadSectors(clusters);
                    int offset = run.Offset - firstBlock * 500;
                    s entry = ParseEntry(data, offset, offset + run.Size);
                    entry.brx = run.Size;
                    entry.bry = run.EntryIndex;
                    entry.bsa = true;
                    SetEntryLocation(entry, offset, clusters);
                    // Directory orphans keep the run's first cluster and whole-run offset.
                    // Free-space orphans use their own cluster.
                    entry.C = (run.EntryIndex >= 0) ? run.Clusters[0] : entry.brv;
                    entry.c = run.Offset;
                    S parent = (run.ParentIndex >= 0) ? index.brh[run.ParentIndex] : null;
                    index.brk.Add(new global::G.m(this, entry, parent, null));
                }
                catch (Exception ex)
                {
                    ErrorLogger.D(Strings.ys() + ex.Message);
                }
            }
            Index = index;
            return index;

            // Scans the accumulated run for entries and then clears it. GetBuffer can be longer
            // than the data, so the scan stops at Length.
            void FlushPending()
            {
                if (pendingClusters.Count == 0)
                {
                    return;
                }
                byte[] data = pendingData.GetBuffer();
                int[] clusters = null;
                foreach ((int offset, int length) in FindOrphanEntries(data, 0, (int)pendingData.Length))
                {
                    if (clusters == null)
                    {
                        clusters = pendingClusters.ToArray();
                    }
                    orphans.Add(new ClusterRun(ComputeHash(data, offset, length), -1, -1, offset, length, clusters));
                }
                pendingData.SetLength(0L);
                pendingClusters.Clear();
            }
        }

        private byte[] ReadSectors(int[] clusters)
        {
            // Concatenates bytes 12–511 of each listed cluster in order, matching ReadChain's
            // layout without following links.
            byte[] data = new byte[clusters.Length * 500];
            byte[] sector = new byte[512];
            for (int i = 0; i < clusters.Length; i++)
            {
                ReadBytes(ClusterOffset(clusters[i]), sector, 0, sector.Length);
                Array.Copy(sector, 12, data, i * 500, 500);
            }
            return data;
        }

        private bool ReportProgress(string message, double percent)
        {
            return progressChanged(message, percent, global::A.m.a);
        }

        private void AddLiveItem(s entry, S directory)
        {
            // Entries that form a child are not added here.
            if (CreateChild(directory, entry) != null)
            {
                return;
            }
            F(new global::G.m(this, entry, directory, null)
            {
                apj = BuildPath(directory)
            });
        }

        /// <summary>
        /// An orphan candidate. Offset is relative to the concatenated payload of Clusters.
        /// ParentIndex and EntryIndex are -1 for entries found in free runs.
        /// </summary>
        private readonly record struct ClusterRun(ulong Hash, int ParentIndex, int EntryIndex, int Offset, int Size, int[] Clusters);

        /// <summary>
        /// The 12-byte cluster header. Byte 0 is not read, byte 1 is Flags, bytes 2–5 and 6–9 are
        /// the next and previous cluster, and byte 10 is Count. Each value is read at a fixed
        /// offset from the start of the cluster.
        /// </summary>
        public class EntryHeader
        {
            public byte Flags;

            public int NextCluster;

            public int PreviousCluster;

            public byte Count;

            public EntryHeader(byte[] data, int offset)
            {
                int position = offset + 1;
                Flags = data[position++];
                NextCluster = (int)ErrorLogger.B(BitConverter.ToUInt32(data, position));
                position += 4;
                PreviousCluster = (int)ErrorLogger.B(BitConverter.ToUInt32(data, position));
                position += 4;
                Count = data[position++];
            }
        }
    }
}
