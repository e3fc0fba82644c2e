/*
 * Reads a volume whose first 512-byte sector carries a signature, then a frame area of wide
 * clusters, then 512-byte data sectors, and presents its records as a browsable folder tree plus a
 * set of recovered items. Each data sector starts with a 12-byte EntryHeader and holds 500 payload
 * bytes. ReadChain follows header links to join those payloads, ParseEntries splits the joined
 * bytes into length-prefixed records, and FindEntry uses FileEntry.Hash to pick which block of a
 * folder to read. The constructor works out the geometry and then locates the root. LoadChildren
 * and ExtractEntry serve the tree lazily, while ScanVolume walks every folder breadth-first and
 * then sweeps the unclaimed sectors for leftover records. Both handlers must be added before
 * ScanVolume, which calls them directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Errors;
using App.Views;
using DiskDigger;
using Imaging;
using ViewModels;
using FileEntry = Imaging.FileEntry;
using Messages = Framework.Messages;

namespace FormatReaders;

public class FatVolume : VolumeBase
{
    /// <summary>
    /// Folders at depth 3 or deeper get no child folders from CreateChild and no sector-backed
    /// content from TryGetChildRange. The root is depth 0, so at most four folder levels are
    /// opened.
    /// </summary>
    private const int MaxFolderDepth = 3;

    /// <summary>
    /// Multicast delegate built up by AddCompletedHandler. ScanVolume invokes it once with
    /// GetResults() after every scan, including a scan whose work threw.
    /// </summary>
    private CompletedHandler completedHandler;

    /// <summary>
    /// Invoked for the start, running and finish stages. In the running stage its bool result,
    /// passed back through ReportProgress, tells BuildIndex whether to carry on; false cancels the
    /// scan.
    /// </summary>
    private ProgressHandler progressHandler;

    /// <summary>The label text found in the header; the OEM name is the volume's VolumeLabel.</summary>
    private readonly string label;

    /// <summary>How many frame clusters come first, each firstRegionStride bytes wide.</summary>
    private readonly int firstRegionCount;

    /// <summary>
    /// Width in bytes of each frame cluster, taken from the header as frameSectors /
    /// primaryClusters * 512. For example, 2048 frame sectors over 512 clusters gives 4 * 512 =
    /// 2048 bytes.
    /// </summary>
    private readonly int firstRegionStride;

    /// <summary>
    /// Highest addressable cluster number, inclusive. It is bounded both by the header's cluster
    /// limit and by how many whole sectors the disk still holds after the frame area.
    /// </summary>
    private readonly int lastCluster;

    /// <summary>The bytes between the volume's start and its first frame cluster.</summary>
    private readonly long regionOffset;

    /// <summary>
    /// Root found by FindRoot, or null. When it is null, BuildIndex skips the folder walk and only
    /// sweeps sectors.
    /// </summary>
    private readonly FolderNode rootFolder;

    /// <summary>
    /// Tells which FindRoot strategy succeeded. WriteProperties shows it only when rootFolder is
    /// set.
    /// </summary>
    private readonly string rootStatus;

    /// <summary>
    /// Result of the last BuildIndex run that finished. ScanVolume reads its Items instead of using
    /// BuildIndex's return value.
    /// </summary>
    private ScanState scanIndex;

    /// <summary>
    /// Appends without a lock. It combines the delegate with a snapshot of the field, and
    /// CompareExchange stores the combination only if the field still holds that snapshot.
    /// Otherwise the loop retries with the newer value, so handlers added at the same time from
    /// several threads are all kept.
    /// </summary>
    public override void AddCompletedHandler(CompletedHandler handler)
    {
        CompletedHandler current = completedHandler;
        CompletedHandler previous;
        do
        {
            previous = current;
            CompletedHandler combined = (CompletedHandler)Delegate.Combine(previous, handler);
            // CompareExchange returns the value the field held before the attempt. The store
            // happened exactly when that value is the snapshot taken in this pass.
            current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Uses the same compare-and-retry append as AddCompletedHandler, applied to the progress
    /// delegate.
    /// </summary>
    public override void AddProgressHandler(ProgressHandler handler)
    {
        ProgressHandler current = progressHandler;
        ProgressHandler previous;
        do
        {
            previous = current;
            ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Throws ApplicationException when the first sector lacks the signature, so Detect can take
    /// a throw as "not this format".
    /// </summary>
    public FatVolume(DiskReader reader, long offset)
        : base(reader, offset)
    {
        // These readonly fields get defaults first. label is replaced only when the label marker
        // is found, and rootStatus is replaced by FindRoot's out parameter at the end of the
        // constructor.
        label = Messages.EmptyText();
        rootStatus = Messages.EmptyText();
        SetPartitionType(PartitionType.PickR83);
        SetHasFileSystem(true);
        byte[] header = new byte[512];
        // The whole header is one 512-byte sector, and every field offset read below lies inside
        // it.
        ReadBytes(offset, header, 0, header.Length);
        // A negative IndexOf result is taken to mean the signature is absent, and the volume is
        // rejected.
        if (EndianConverter.IndexOf(header, Messages.PickSignature(), 0, 0) < 0)
        {
            throw new ApplicationException(Messages.NotPickVolume());
        }
        // Bytes 8 to 15 are decoded as ASCII, with NUL and space padding trimmed from both ends.
        VolumeLabel = Encoding.ASCII.GetString(header, 8, 8).Trim('\0', ' ');
        // Starting at the marker itself, the label takes the run of printable ASCII bytes (32 to
        // 126). The run stops at the first control or high byte, or at the header's end, and is
        // then trimmed of spaces.
        int labelStart = EndianConverter.IndexOf(header, Messages.PickLabelMarker(), 0, 0);
        if (labelStart >= 0)
        {
            int labelEnd = labelStart;
            while (labelEnd < header.Length && header[labelEnd] >= 32 && header[labelEnd] < 127)
            {
                labelEnd++;
            }
            label = Encoding.ASCII.GetString(header, labelStart, labelEnd - labelStart).Trim();
        }
        // These header fields are read with BitConverter, whereas sector headers and the root
        // pointer go through EndianConverter.Swap.
        long firstSector = BitConverter.ToUInt32(header, 36);
        long dataSector = BitConverter.ToUInt32(header, 52);
        int frameSectors = BitConverter.ToUInt16(header, 80);
        int primaryClusters = BitConverter.ToUInt16(header, 82);
        long clusterLimit = BitConverter.ToUInt32(header, 84);
        // The header geometry is used only if the data area starts after the first sector and less
        // than 65536 sectors from it, there is at least one frame cluster, the frame sectors split
        // evenly among those clusters, and the cluster limit exceeds the frame count. For example,
        // firstSector 32 and dataSector 160 give regionOffset 128 * 512 = 65536.
        if (dataSector > firstSector && dataSector - firstSector < 65536 && primaryClusters > 0 && frameSectors >= primaryClusters && frameSectors % primaryClusters == 0 && clusterLimit > primaryClusters)
        {
            regionOffset = (dataSector - firstSector) * 512;
            firstRegionCount = primaryClusters;
            firstRegionStride = frameSectors / primaryClusters * 512;
        }
        else
        {
            // When the header geometry fails those checks, fixed fallback values are used instead.
            // The cluster limit is raised to int.MaxValue, so only the disk length bounds
            // lastCluster.
            regionOffset = 66048L;
            firstRegionCount = 1024;
            firstRegionStride = 2048;
            clusterLimit = 2147483647L;
        }
        // Counts the whole sectors left after the header and frame areas. With 2,000,000 bytes
        // from the start, regionOffset 65536 and 512 frames of 2048 bytes, this gives 885,888 /
        // 512 = 1730 sectors. lastCluster is then min(limit, 512 + 1730 - 1) = 2241. A zero or
        // negative count rejects the volume.
        long remaining = (reader.GetLength() - GetStartOffset() - regionOffset - (long)firstRegionCount * (long)firstRegionStride) / 512;
        if (remaining <= 0)
        {
            throw new ApplicationException(Messages.NotPickVolume());
        }
        // Cluster numbers below firstRegionCount address frame clusters, so the data sectors
        // are numbered from firstRegionCount up to lastCluster.
        lastCluster = (int)Math.Min(clusterLimit, firstRegionCount + remaining - 1);
        // The base class is told the cluster size is 512 even though frame clusters are wider.
        // ClusterOffset handles the two widths itself.
        SetClusterSize(512);
        // FindRoot reads through ClusterOffset and IsValidCluster, so it must run only after every
        // geometry field above is set.
        rootFolder = FindRoot(out rootStatus);
    }

    /// <summary>
    /// Only data sectors count as valid; frame clusters and anything past lastCluster fail. That
    /// check is what ends ReadChain walks and rejects bad pointers and ranges.
    /// </summary>
    public bool IsValidCluster(long cluster)
    {
        return cluster >= firstRegionCount && cluster <= lastCluster;
    }

    /// <summary>
    /// Clusters below firstRegionCount are firstRegionStride bytes wide. Higher clusters are
    /// 512-byte sectors placed after the frame area.
    /// </summary>
    public long ClusterOffset(long cluster)
    {
        // With regionOffset 65536, 512 frames and stride 2048, cluster 126 lies 65536 + 126 * 2048
        // = 323,584 bytes past the start. Cluster 600 lies 65536 + 1,048,576 + 88 * 512 =
        // 1,159,168 bytes past the start.
        if (cluster < firstRegionCount)
        {
            return GetStartOffset() + regionOffset + cluster * firstRegionStride;
        }
        return GetStartOffset() + regionOffset + (long)firstRegionCount * (long)firstRegionStride + (cluster - firstRegionCount) * 512;
    }

    private void ReadBytes(long position, byte[] buffer, int offset, int count)
    {
        // Locking the shared reader keeps each Seek and its Read together against other callers
        // that lock the same reader object.
        lock (GetReader())
        {
            GetReader().Seek(position);
            GetReader().Read(buffer, offset, count);
        }
    }

    /// <summary>
    /// Joins the 500 payload bytes of each sector in the chain, so the result length is always a
    /// multiple of 500, and empty when the first cluster is invalid. The walk stops at an invalid
    /// next cluster, at a cluster already visited (which ends a loop), or at maxClusters. The
    /// optional list receives the clusters in the order read, which ParseEntries and
    /// SetEntryLocation use to map payload offsets back to sectors.
    /// </summary>
    public byte[] ReadChain(int cluster, List<int> clusters = null, int maxClusters = 65536)
    {
        using MemoryStream memoryStream = new MemoryStream();
        HashSet<int> visited = new HashSet<int>();
        byte[] sector = new byte[512];
        // The maxClusters test runs before visited.Add, so hitting the limit neither reads nor
        // records another cluster.
        while (IsValidCluster(cluster) && visited.Count < maxClusters && visited.Add(cluster))
        {
            ReadBytes(ClusterOffset(cluster), sector, 0, sector.Length);
            clusters?.Add(cluster);
            memoryStream.Write(sector, 12, 500);
            // The next cluster comes from this sector's 12-byte header, which is why the payload
            // copy above starts at byte 12.
            cluster = new EntryHeader(sector, 0).NextCluster;
        }
        return memoryStream.ToArray();
    }

    public DirectoryBlock LoadEntries(FolderNode directory, int block)
    {
        // directory.GetOffset(block) gives the block's first cluster. If that cluster is invalid,
        // the block is returned with only an error message and no data.
        DirectoryBlock result = new DirectoryBlock(block, directory.GetOffset(block));
        if (!IsValidCluster(result.Cluster))
        {
            result.Error = Messages.PickBlockOutsideVolume();
            return result;
        }
        result.Data = ReadChain(result.Cluster, result.Clusters, 65536);
        // The cluster list filled by ReadChain lets each entry record the sector it sits in. End
        // receives the payload offset where parsing stopped, which BuildIndex uses to search the
        // slack after it.
        result.Entries = ParseEntries(result.Data, result.Clusters, block, out result.End, out result.Error);
        return result;
    }

    /// <summary>
    /// Yields lazily, block by block in order. Each block is read from disk again every time the
    /// sequence is enumerated.
    /// </summary>
    public IEnumerable<FileEntry> EnumerateEntries(FolderNode directory)
    {
        for (int block = 0; block < directory.Count; block++)
        {
            foreach (FileEntry entry in LoadEntries(directory, block).Entries)
            {
                yield return entry;
            }
        }
    }

    public FileEntry FindEntry(FolderNode directory, string name)
    {
        // Only the single block chosen by FileEntry.Hash(name, Count) is read, and the name must
        // match exactly. Find yields null when no entry in that block matches.
        return LoadEntries(directory, FileEntry.Hash(name, directory.Count)).Entries.Find(entry => entry.Name == name);
    }

    /// <summary>
    /// Reads four ASCII characters as uppercase hex, most significant digit first. For example,
    /// "01A4" gives 0x01A4 = 420. Lowercase letters or any other byte make the parse fail.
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

    /// <summary>
    /// A record is a 4-character hex length followed by fields separated by byte 254, usually
    /// ending in 254 255. For example, "000A" A B 254 X 254 255 yields Name "AB" and Tokens ["X"].
    /// The trailing 255 and then 254 are stripped so no empty last field appears, and the limit
    /// &gt; start + 4 guards keep the length prefix from being stripped.
    /// </summary>
    private static FileEntry ParseEntry(byte[] data, int start, int end)
    {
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
        for (int i = fieldStart; i < limit; i++)
        {
            if (data[i] == 254)
            {
                fields.Add(FileEntry.TextEncoding.GetString(data, fieldStart, i - fieldStart));
                fieldStart = i + 1;
            }
        }
        fields.Add(FileEntry.TextEncoding.GetString(data, fieldStart, limit - fieldStart));
        FileEntry entry = new FileEntry();
        entry.Name = fields[0];
        entry.Tokens = fields.GetRange(1, fields.Count - 1).ToArray();
        // Length here is the byte span actually parsed. Callers overwrite it with the declared
        // record length.
        entry.Length = end - start;
        return entry;
    }

    /// <summary>
    /// Turns a payload offset into a sector and a byte position within it. With offset 1234 and
    /// clusters [900, 905, 910], block 2 gives Sector 910 and EndSector 12 + 1234 - 1000 = 246, the
    /// byte inside the sector counting its header. The block index is clamped to the last cluster,
    /// and the list must hold at least one cluster.
    /// </summary>
    private static void SetEntryLocation(FileEntry entry, int offset, IReadOnlyList<int> clusters)
    {
        int block = Math.Min(offset / 500, clusters.Count - 1);
        entry.Sector = clusters[block];
        entry.EndSector = 12 + offset - block * 500;
        entry.Origin = clusters[0];
        entry.Start = offset;
    }

    /// <summary>
    /// Walks records from offset 0. It stops at a 255 terminator, at a length prefix that is not
    /// four uppercase hex digits or is below 6, or at the end of the data. Running out of data
    /// without a terminator counts as an error only when clusters were actually read. A record
    /// running past the data is kept with HasSlice set and ends the walk.
    /// </summary>
    private static List<FileEntry> ParseEntries(byte[] data, List<int> clusters, int block, out int end, out string error)
    {
        List<FileEntry> entries = new List<FileEntry>();
        error = null;
        int position = 0;
        while (true)
        {
            if (position >= data.Length)
            {
                if (clusters.Count > 0)
                {
                    error = Messages.PickMissingTerminator();
                }
                break;
            }
            if (data[position] == 255)
            {
                // The terminator is consumed, so End points just past it and the slack search in
                // BuildIndex starts after it.
                position++;
                break;
            }
            // The minimum length of 6 guarantees progress. A length of 0 would leave position
            // unchanged and loop forever.
            if (position + 4 > data.Length || !TryParseHex(data, position, out int length) || length < 6)
            {
                error = Messages.PickBadRecordAt() + position.ToString(Messages.PickOffsetFormat());
                break;
            }
            int entryEnd = position + length;
            bool truncated = entryEnd > data.Length;
            if (truncated)
            {
                entryEnd = data.Length;
            }
            FileEntry entry = ParseEntry(data, position, entryEnd);
            // The declared length is kept even when the record was cut short, so Length can exceed
            // the bytes actually present.
            entry.Length = length;
            entry.ParentIndex = block;
            entry.HasSlice = truncated;
            SetEntryLocation(entry, position, clusters);
            entries.Add(entry);
            if (truncated)
            {
                error = Messages.PickRecordTruncated() + entry.Name + Messages.PickRecordTruncatedEnd();
                // Setting position to data.Length makes End equal the data length, so BuildIndex
                // runs no slack search for this block.
                position = data.Length;
                break;
            }
            position = entryEnd;
        }
        end = position;
        return entries;
    }

    /// <summary>
    /// Slides over the range looking for whole records: a hex length of at least 7 that fits the
    /// range, ends in 254 255 and passes IsPlausibleEntry. On a hit the scan jumps past the record;
    /// otherwise it moves one byte. The returned offsets are relative to data, not to start.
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

    /// <summary>
    /// Requires a non-empty printable-ASCII name ended by 254 within the first length - 6 bytes
    /// after the prefix, and no 255 between that 254 and the final byte. For "000A" A B 254 X 254
    /// 255, the search covers bytes 4 to 7 and finds 254 at byte 6. The nameEnd &lt;= start + 4
    /// test rejects both a missing 254 (-1) and an empty name.
    /// </summary>
    private static bool IsPlausibleEntry(byte[] data, int start, int length)
    {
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
        return Array.IndexOf(data, (byte)255, nameEnd, start + length - 1 - nameEnd) < 0;
    }

    /// <summary>
    /// Uses 64-bit FNV-1a over the range. Equal hashes are treated as the same record bytes, both
    /// to drop orphans that duplicate a live record and to drop repeated orphans.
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

    /// <summary>
    /// Opens a child folder only for a non-logical entry under the depth limit whose extended
    /// geometry puts both its first and last block start on data sectors. For start 2000, count 4,
    /// step 3, the last is 2000 + 3 * 3 = 2009, computed in long. Starts that parent.ChainContains
    /// reports are refused.
    /// </summary>
    public FolderNode CreateChild(FolderNode parent, FileEntry entry)
    {
        if (parent.Depth >= MaxFolderDepth || entry.IsLogical)
        {
            return null;
        }
        if (!entry.TryGetExtendedGeometry(out int start, out int count, out int step))
        {
            return null;
        }
        if (!IsValidCluster(start) || !IsValidCluster(start + (long)(count - 1) * (long)step))
        {
            return null;
        }
        if (parent.ChainContains(start))
        {
            return null;
        }
        return new FolderNode(entry.Name, start, count, step, parent.Depth + 1, parent, entry);
    }

    /// <summary>
    /// First tries the root pointer, a 4-byte start and 2-byte count read through
    /// EndianConverter.Swap. If that fails, it scans up to 65537 data sectors for one whose payload
    /// holds the search pattern. Exceptions in either strategy are logged and the next step
    /// continues. The method returns null when both fail.
    /// </summary>
    private FolderNode FindRoot(out string status)
    {
        status = Messages.EmptyText();
        try
        {
            // The fixed root pointer sits at byte 74 of cluster 126. That cluster is only
            // inside the fixed frame area when firstRegionCount is above 126.
            if (126 < firstRegionCount)
            {
                byte[] pointer = new byte[6];
                // The six pointer bytes are read at a fixed place in a frame cluster, where
                // ClusterOffset uses firstRegionStride-wide clusters.
                ReadBytes(ClusterOffset(126L) + 74L, pointer, 0, pointer.Length);
                int start = (int)EndianConverter.Swap(BitConverter.ToUInt32(pointer, 0));
                int count = EndianConverter.Swap(BitConverter.ToUInt16(pointer, 4));
                if (IsValidRoot(start, count))
                {
                    status = Messages.PickRootFromPointer();
                    return new FolderNode(Messages.PickRootName(), start, count, 1, 0, null, null);
                }
            }
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.PickRootPointerError() + ex.Message);
        }
        try
        {
            byte[] pattern = FileEntry.TextEncoding.GetBytes(Messages.PickRootSearchPattern());
            byte[] sector = new byte[512];
            int limit = (int)Math.Min((long)lastCluster, firstRegionCount + 65536L);
            for (int cluster = firstRegionCount; cluster <= limit; cluster++)
            {
                ReadBytes(ClusterOffset(cluster), sector, 0, sector.Length);
                // The search starts at byte 12 so the sector header is never matched.
                if (EndianConverter.IndexOf(sector, pattern, 12, 0) < 0)
                {
                    continue;
                }
                List<int> clusters = new List<int>();
                foreach (FileEntry entry in ParseEntries(ReadChain(cluster, clusters, 65536), clusters, 0, out int _, out string _))
                {
                    // The found sector counts only if the root's self-entry places it exactly at
                    // start + Hash(root name, count), the block where FindEntry would look for
                    // that entry. IsValidRoot must also accept the geometry.
                    if (entry.Name == Messages.PickRootName() && entry.TryGetExtendedGeometry(out int start, out int count, out int _) && start + FileEntry.Hash(Messages.PickRootName(), count) == cluster && IsValidRoot(start, count))
                    {
                        status = Messages.PickRootFound();
                        return new FolderNode(Messages.PickRootName(), start, count, 1, 0, null, null);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.PickRootSearchError() + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Checks that count is between 1 and 32767 and that both ends are data sectors. It then reads
    /// the candidate's own root-named entry through FindEntry, which must report the same start and
    /// count. This self-reference rejects stray bytes that only happen to look like a pointer.
    /// </summary>
    private bool IsValidRoot(int start, int count)
    {
        if (!IsValidCluster(start) || count <= 0 || count >= 32768 || !IsValidCluster(start + count - 1))
        {
            return false;
        }
        FolderNode candidate = new FolderNode(Messages.PickRootName(), start, count, 1, 0, null, null);
        FileEntry entry = FindEntry(candidate, Messages.PickRootName());
        return entry != null && entry.TryGetExtendedGeometry(out int entryStart, out int entryCount, out int _) && entryStart == start && entryCount == count;
    }

    private bool TryGetChildRange(FileEntry entry, FolderNode container, out int start, out int count)
    {
        start = count = 0;
        // Both outputs are zeroed first, so a failed check leaves 0, 0. The last sector start +
        // count - 1 is computed in long so a large count cannot wrap.
        return container != null && container.Depth < MaxFolderDepth && !entry.IsLogical && entry.TryGetGeometry(out start, out count) && IsValidCluster(start) && IsValidCluster((long)start + (long)count - 1L);
    }

    /// <summary>
    /// Sector-backed entries report count * 500, the full payload capacity, even if the content
    /// ends earlier. Other entries report their text length.
    /// </summary>
    public long GetFileSize(FileEntry entry, FolderNode container)
    {
        if (TryGetChildRange(entry, container, out int _, out int count))
        {
            return count * 500L;
        }
        return entry.GetTextLength();
    }

    /// <summary>
    /// Sector-backed content is read with ReadChain from start, following header links for at most
    /// count sectors. For the attribute-list tag, the data is cut at the first 255, trailing 254s
    /// are dropped, and the fields are rejoined with FieldSeparator. Other entries write their own
    /// bytes.
    /// </summary>
    public void WriteContent(FileEntry entry, FolderNode container, Stream output, ulong maxLength)
    {
        byte[] data;
        if (TryGetChildRange(entry, container, out int start, out int count))
        {
            data = ReadChain(start, null, count);
            if (entry.GetTag() == Messages.PickAttributeListTag())
            {
                int end = Array.IndexOf(data, (byte)255);
                if (end < 0)
                {
                    end = data.Length;
                }
                string[] parts = FileEntry.TextEncoding.GetString(data, 0, end).TrimEnd('\u00fe').Split('\u00fe');
                data = FileEntry.TextEncoding.GetBytes(string.Join(Messages.FieldSeparator(), parts));
            }
        }
        else
        {
            data = entry.GetBytes();
        }
        // A maxLength of 0 means no limit. When it applies it is below data.Length, so the int
        // cast cannot overflow.
        int length = ((maxLength > 0 && (ulong)data.Length > maxLength) ? ((int)maxLength) : data.Length);
        output.Write(data, 0, length);
    }

    /// <summary>
    /// Adds the header area, the frame area and the data sectors through lastCluster. With the
    /// earlier numbers this is 65536 + 1,048,576 + 1730 * 512 = 1,999,872 bytes.
    /// </summary>
    public override long GetVolumeSize()
    {
        return regionOffset + (long)firstRegionCount * (long)firstRegionStride + (lastCluster - firstRegionCount + 1) * 512L;
    }

    public override void WriteProperties(PropertyWriter writer)
    {
        base.WriteProperties(writer);
        writer.Add(Messages.PickOemNameLabel(), VolumeLabel);
        if (label.Length > 0)
        {
            writer.Add(Messages.PickVolumeLabelLabel(), label);
        }
        writer.Add(Messages.PickHeaderBytesLabel(), regionOffset, true);
        writer.Add(Messages.PickFrameClustersLabel(), (long)firstRegionCount, true);
        writer.Add(Messages.PickFrameBytesLabel(), (long)firstRegionStride, true);
        writer.Add(Messages.PickSectorBytesLabel(), 512L, true);
        writer.Add(Messages.PickDataSectorsLabel(), (long)(lastCluster - firstRegionCount + 1), true);
        writer.Add(Messages.PickLastSectorLabel(), (long)lastCluster, true);
        // Root start, count and how the root was found appear only when FindRoot succeeded;
        // otherwise a single not-found line is written.
        if (rootFolder != null)
        {
            writer.Add(Messages.PickRootStartLabel(), (long)rootFolder.Start, true);
            writer.Add(Messages.PickRootCountLabel(), (long)rootFolder.Count, true);
            writer.Add(Messages.PickRootStatusLabel(), rootStatus);
        }
        else
        {
            writer.Add(Messages.PickRootLabel(), Messages.PickRootNotFound());
        }
    }

    public override void LoadChildren(FolderItem item)
    {
        TreeItem node = (TreeItem)item;
        // Items without a folder and folders already filled are left alone. A folder with no
        // entries is read again on every call because its child list stays empty.
        if (node.Group == null || (node.Children != null && node.Children.Count > 0))
        {
            return;
        }
        List<FolderItem> children = new List<FolderItem>();
        string path = BuildPath(node.Group);
        foreach (FileEntry entry in EnumerateEntries(node.Group))
        {
            // CreateChild decides whether each child is itself a folder (non-null) or a file.
            // Every child shares the parent's path as its DefaultTitle.
            TreeItem child = new TreeItem(this, entry, node.Group, CreateChild(node.Group, entry))
            {
                DefaultTitle = path,
                Parent = node
            };
            children.Add(child);
        }
        // Folders sort before files, and ties sort by ordinal caption.
        children.Sort((x, y) =>
        {
            bool xIsDirectory = ((TreeItem)x).Group != null;
            bool yIsDirectory = ((TreeItem)y).Group != null;
            if (xIsDirectory == yIsDirectory)
            {
                return string.CompareOrdinal(x.Caption, y.Caption);
            }
            return xIsDirectory ? -1 : 1;
        });
        node.Children = children;
    }

    public override bool IsDirectory(FolderItem item)
    {
        // An item is a directory exactly when its TreeItem carries a FolderNode.
        return ((TreeItem)item).Group != null;
    }

    public override void ExtractEntry(FolderItem item, Stream output, ulong maxLength)
    {
        TreeItem node = (TreeItem)item;
        if (node.Group != null)
        {
            // For a folder, the raw payload chain from its start is written, up to 65536 sectors,
            // with the same 0-means-unlimited length rule as WriteContent.
            byte[] data = ReadChain(node.Group.Start, null, 65536);
            int length = ((maxLength > 0 && (ulong)data.Length > maxLength) ? ((int)maxLength) : data.Length);
            output.Write(data, 0, length);
        }
        else if (node.Entry != null)
        {
            // File content is resolved against the containing folder, which decides whether
            // TryGetChildRange applies.
            WriteContent(node.Entry, node.Folder, output, maxLength);
        }
    }

    public override string GetPath(FolderItem item)
    {
        // DefaultTitle is set by LoadChildren, AddLiveItem or ScanVolume.
        return item.DefaultTitle;
    }

    public override long GetEntryOffset(FolderItem item)
    {
        TreeItem node = (TreeItem)item;
        if (node.Entry != null)
        {
            // For an entry, this is the absolute byte of the record inside its sector; EndSector
            // already includes the 12-byte header. Otherwise it is the folder's first sector, or
            // the volume start for neither.
            return ClusterOffset(node.Entry.Sector) + node.Entry.EndSector;
        }
        if (node.Group == null)
        {
            return GetStartOffset();
        }
        return ClusterOffset(node.Group.Start);
    }

    public static string BuildPath(FolderNode directory)
    {
        StringBuilder stringBuilder = new StringBuilder();
        List<string> names = new List<string>();
        // Collects names up to but not including the parentless root, so the root's own path is
        // empty.
        for (FolderNode current = directory; current != null && current.Parent != null; current = current.Parent)
        {
            names.Add(current.Name);
        }
        // Names are appended root-first, each sanitised, with empty names replaced and each
        // followed by the separator. For example, root/A/B gives "A" separator "B" separator.
        for (int i = names.Count - 1; i >= 0; i--)
        {
            stringBuilder.Append(EndianConverter.SafeFileName((names[i].Length > 0) ? names[i] : Messages.UnnamedItem())).Append(EndianConverter.PathSeparator);
        }
        return stringBuilder.ToString();
    }

    public override void ScanVolume()
    {
        // The start is reported before the try, and completion and finish after it, so both
        // handlers are always called, even when the scan throws.
        progressHandler(Messages.EmptyText(), 0.0, ProgressStage.Started);
        try
        {
            ResetEntries();
            // While it walks folders, BuildIndex adds live files through AddLiveItem. Recovered
            // items are added afterwards from scanIndex.
            BuildIndex(ReportProgress, AddLiveItem);
            if (scanIndex != null)
            {
                string prefix = Messages.PickRecoveredFolder() + EndianConverter.PathSeparator;
                foreach (TreeItem item in scanIndex.Items)
                {
                    // Recovered records with a known folder go under that folder's path; the
                    // others go under the loose folder. Both are placed beneath the
                    // recovered-folder prefix.
                    string suffix = ((item.Folder == null) ? (Messages.PickLooseFolder() + EndianConverter.PathSeparator) : BuildPath(item.Folder));
                    item.DefaultTitle = prefix + suffix;
                    AddEntry(item);
                }
            }
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.PickScanError() + ex.Message);
            EndianConverter.Log(ex.StackTrace);
        }
        completedHandler(GetResults());
        progressHandler(Messages.EmptyText(), 100.0, ProgressStage.Finished);
    }

    /// <summary>
    /// Walks the folder tree from the root, then sweeps the sectors no folder claims for records
    /// left behind, which become recovered items.
    /// </summary>
    public ScanState BuildIndex(Func<string, double, bool> progress = null, Action<FileEntry, FolderNode> onLiveItem = null)
    {
        // Sized lastCluster + 1 so Marks and Owners are indexed directly by cluster number; frame
        // clusters are marked up front. The folder walk reports 0 to 60 percent and the sector
        // sweep 60 to 100 percent. Any false reply from progress returns null at once, without
        // storing scanIndex.
        ScanState index = new ScanState(lastCluster + 1);
        for (int cluster = 0; cluster < firstRegionCount && cluster <= lastCluster; cluster++)
        {
            index.Marks[cluster] = BlockMark.Frame;
        }
        HashSet<ulong> liveHashes = new HashSet<ulong>();
        List<ClusterRun> orphans = new List<ClusterRun>();
        long totalClusters = lastCluster - firstRegionCount + 1;
        long visitedClusters = 0L;
        if (rootFolder != null)
        {
            // Folders are keyed by start cluster, so a folder reachable from two entries is queued
            // and walked only once.
            HashSet<int> seenDirectories = new HashSet<int>();
            Queue<FolderNode> pending = new Queue<FolderNode>();
            pending.Enqueue(rootFolder);
            seenDirectories.Add(rootFolder.Start);
            while (pending.Count > 0)
            {
                FolderNode directory = pending.Dequeue();
                int directoryIndex = index.Folders.Count;
                index.Folders.Add(directory);
                // Walk progress is visited clusters * 60 / total. For example, 300 of 1730 gives
                // about 10.4 percent. Shared or reread sectors can push the count past the total,
                // hence the cap at 60.
                if (progress != null && IsReportingProgress() && !progress(Messages.PickScanningFolder() + ((directory.GetPath().Length > 0) ? directory.GetPath() : directory.Name), Math.Min(visitedClusters * 60.0 / totalClusters, 60.0)))
                {
                    return null;
                }
                for (int block = 0; block < directory.Count; block++)
                {
                    DirectoryBlock entries = LoadEntries(directory, block);
                    visitedClusters += entries.Clusters.Count;
                    for (int i = 0; i < entries.Clusters.Count; i++)
                    {
                        // The first Stride clusters of a block are tagged differently from
                        // overflow clusters.
                        index.Mark(entries.Clusters[i], directoryIndex, (i < directory.Stride) ? BlockMark.Primary : BlockMark.Overflow);
                    }
                    foreach (FileEntry entry in entries.Entries)
                    {
                        index.LiveCount++;
                        // The hash covers each live record's bytes, clipped to the data actually
                        // read when truncated, so orphans with identical bytes are later dropped.
                        liveHashes.Add(ComputeHash(entries.Data, entry.Start, Math.Min(entry.Length, entries.Data.Length - entry.Start)));
                        onLiveItem?.Invoke(entry, directory);
                        FolderNode child = CreateChild(directory, entry);
                        if (child != null && seenDirectories.Add(child.Start))
                        {
                            pending.Enqueue(child);
                        }
                        // A file's content sectors are marked too, so the sweep does not mistake
                        // file contents for leftover records.
                        if (TryGetChildRange(entry, directory, out int start, out int count))
                        {
                            for (int cluster = start; cluster < start + count; cluster++)
                            {
                                index.Mark(cluster, directoryIndex, BlockMark.Child);
                            }
                        }
                    }
                    // Bytes after the terminator in a cleanly parsed block may still hold older
                    // records. The cluster array is copied at most once per block and shared by
                    // every run found in it.
                    if (entries.Error == null && entries.End < entries.Data.Length)
                    {
                        int[] clusters = null;
                        foreach ((int offset, int length) in FindOrphanEntries(entries.Data, entries.End, entries.Data.Length))
                        {
                            if (clusters == null)
                            {
                                clusters = entries.Clusters.ToArray();
                            }
                            orphans.Add(new ClusterRun(ComputeHash(entries.Data, offset, length), directoryIndex, block, offset, length, clusters));
                        }
                    }
                }
            }
        }
        // The sweep reads 128 sectors at a time, and 128 * 512 fills the 65536-byte buffer.
        byte[] buffer = new byte[65536];
        MemoryStream pendingData = new MemoryStream();
        List<int> pendingClusters = new List<int>();
        int expectedNext = -1;
        for (long first = firstRegionCount; first <= lastCluster; first += 128)
        {
            int batch = (int)Math.Min(128L, lastCluster - first + 1L);
            if (progress != null && IsReportingProgress() && !progress(Messages.PickSweepingSectors(), 60.0 + (first - firstRegionCount) * 40.0 / totalClusters))
            {
                return null;
            }
            ReadBytes(ClusterOffset(first), buffer, 0, batch * 512);
            for (int j = 0; j < batch; j++)
            {
                int cluster = (int)first + j;
                // A sector owned by a folder ends the current run, and no run may continue across
                // it.
                if (index.Owners[cluster] >= 0)
                {
                    FlushPending();
                    expectedNext = -1;
                    continue;
                }
                // A run continues only when this sector is the one the previous unclaimed sector
                // linked to as next. expectedNext is set only when that link is numerically
                // adjacent, so the run stays in disk order.
                if (cluster != expectedNext)
                {
                    FlushPending();
                }
                pendingData.Write(buffer, j * 512 + 12, 500);
                pendingClusters.Add(cluster);
                expectedNext = (new EntryHeader(buffer, j * 512).NextCluster == cluster + 1) ? cluster + 1 : -1;
                index.FreeCount++;
            }
        }
        // Flushes the run that was still open when the sweep reached lastCluster.
        FlushPending();
        HashSet<ulong> recoveredHashes = new HashSet<ulong>();
        foreach (ClusterRun run in orphans)
        {
            // Slack orphans were added during the walk and sweep orphans after it, so for
            // duplicate bytes the slack copy wins.
            if (liveHashes.Contains(run.Hash) || !recoveredHashes.Add(run.Hash))
            {
                continue;
            }
            try
            {
                // Only the sectors the record spans are read again, because the run's buffers are
                // gone. For example, Offset 1234 and Size 400 give blocks 2 to 1633 / 500 = 3, and
                // the offset within those sectors is 234.
                int firstBlock = run.Offset / 500;
                int lastBlock = Math.Min((run.Offset + run.Size - 1) / 500, run.Clusters.Length - 1);
                int[] clusters = run.Clusters[firstBlock..(lastBlock + 1)];
                byte[] data = ReadSectors(clusters);
                int offset = run.Offset - firstBlock * 500;
                FileEntry entry = ParseEntry(data, offset, offset + run.Size);
                entry.Length = run.Size;
                entry.ParentIndex = run.EntryIndex;
                entry.IsLogical = true;
                SetEntryLocation(entry, offset, clusters);
                // Origin is the chain start for slack orphans, which have a block number, and the
                // record's own sector for sweep orphans. Start is reset to the offset in the
                // original run, not in the reread slice.
                entry.Origin = (run.EntryIndex >= 0) ? run.Clusters[0] : entry.Sector;
                entry.Start = run.Offset;
                // Sweep orphans have no folder index, so they get a null parent and ScanVolume
                // files them under the loose folder.
                FolderNode parent = (run.ParentIndex >= 0) ? index.Folders[run.ParentIndex] : null;
                index.Items.Add(new TreeItem(this, entry, parent, null));
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.PickOrphanError() + ex.Message);
            }
        }
        scanIndex = index;
        return index;

        // A local function that shares the run buffers and the orphan list with the sweep.
        // GetBuffer avoids a copy but may be longer than the data written, hence the explicit
        // pendingData.Length bound. Offsets found are relative to the run's joined payload,
        // matching the order of its cluster array.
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
        // Gives the same 500-bytes-per-sector layout as ReadChain, but for a fixed list of sectors
        // in the given order, without following links.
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
        // Adapts the progress handler to BuildIndex's callback shape; the handler's reply decides
        // whether scanning continues.
        return progressHandler(message, percent, ProgressStage.Running);
    }

    private void AddLiveItem(FileEntry entry, FolderNode directory)
    {
        // Entries that open a child folder are skipped here, so only files become flat result
        // items, each titled with its folder's path.
        if (CreateChild(directory, entry) != null)
        {
            return;
        }
        AddEntry(new TreeItem(this, entry, directory, null)
        {
            DefaultTitle = BuildPath(directory)
        });
    }

    /// <summary>
    /// Hash identifies the record bytes. ParentIndex is the folder's index in ScanState.Folders and
    /// EntryIndex the block number, both -1 for sweep orphans. Offset and Size locate the record in
    /// the run's joined payload, whose sectors Clusters lists in order.
    /// </summary>
    private readonly record struct ClusterRun(ulong Hash, int ParentIndex, int EntryIndex, int Offset, int Size, int[] Clusters);

    /// <summary>
    /// Parses the 12-byte header at the start of a sector. Byte 0 is skipped, byte 1 holds Flags,
    /// bytes 2 to 5 and 6 to 9 hold the next and previous clusters (each passed through
    /// EndianConverter.Swap), and byte 10 holds Count. Byte 11 is not read.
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
            NextCluster = (int)EndianConverter.Swap(BitConverter.ToUInt32(data, position));
            position += 4;
            PreviousCluster = (int)EndianConverter.Swap(BitConverter.ToUInt32(data, position));
            position += 4;
            Count = data[position++];
        }
    }
}
