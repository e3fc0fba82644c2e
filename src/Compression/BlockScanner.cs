/*
 * Indexes file-system records from raw blocks that a caller feeds in, then answers queries about
 * them. ScanBlock sorts each block by the type fields at offsets 24 and 28. Tree blocks are
 * re-read, checksum-checked and walked, and their entries go into separate dictionaries where a
 * higher transaction id replaces an older record. Map blocks only vote for a base offset, so
 * SelectBestBlock must run after scanning to set LastOffset and Threshold.
 */
using System.Text;
using App.Errors;
using App.Headers;
using App.Views;
using ApfsFormat;
using DiskDigger.FileSystem.Apfs;
using Framework;
using Imaging;
using ViewModels;
using ApfsRecovery;
using BTreeNode2 = App.Views.BTreeNode2;

namespace Compression;

internal class BlockScanner
{
    /// <summary>
    /// Every read, alignment test and offset computation assumes 4096-byte blocks.
    /// </summary>
    private const int BlockSize = 4096;

    private readonly DiskReader _stream;
    private readonly long _containerStart;
    private readonly long _containerLength;

    /// <summary>
    /// Stays -1, with Threshold at 0, until SelectBestBlock finds a vote.
    /// </summary>
    public long LastOffset { get; private set; } = -1;
    public int Threshold { get; private set; }
    public int ObjectCount { get; private set; }
    public int InodeCount { get; private set; }
    public int NameCount { get; private set; }
    public int ExtentCount { get; private set; }
    public int MapBlockCount { get; private set; }
    public int ReadCount { get; private set; }
    public bool HasRecords => InodeCount > 0 || NameCount > 0;

    /// <summary>
    /// Keyed by inode id; each map keeps only the highest transaction id seen for its key.
    /// </summary>
    private readonly Dictionary<ulong, InodeRecord2> _inodes = new();
    private readonly Dictionary<ulong, NamedBlock> _names = new();
    /// <summary>
    /// Extent runs per owner id, keyed again by logical offset.
    /// </summary>
    private readonly Dictionary<ulong, Dictionary<ulong, ExtentRun>> _dataRuns = new();
    private readonly Dictionary<ulong, XattrValue> _packedInlineData = new();
    private readonly Dictionary<ulong, XattrValue> _packedCompression = new();
    private readonly HashSet<long> _scannedLeaves = new();
    private readonly Dictionary<long, int> _leafScore = new();

    public BlockScanner(DiskReader stream, long containerStart, long containerLength)
    {
        _stream = stream; _containerStart = containerStart; _containerLength = containerLength;
    }

    public void ScanBlock(long offset, byte[] block, int read)
    {
        // The header reads below end at byte 40, and the whole block must lie inside the
        // container: with start 0 and length 8192, only offsets 0 and 4096 pass.
        if (read < 40 || offset + BlockSize > _containerStart + _containerLength) return;
        var type = (BlockType)ReadUInt16(block, 24);
        var subtype = (BlockType)ReadUInt16(block, 28);
        // Tree candidates are walked from a fresh, checksum-checked copy read from disk; map
        // candidates only vote.
        if (IsRootNode(type, subtype, block))
        {
            MapBlockCount++;
            if (ReadFromDisk(offset) is { } root) ScanLeaf(offset, root);
        }
        else if (IsLeafCandidate(type, subtype))
        {
            MapBlockCount++;
            if (ReadFromDisk(offset) is { } leaf) TryScanLeaf(offset, leaf);
        }
    }

    private static bool IsRootNode(BlockType type, BlockType subtype, byte[] b)
    {
        if ((type != BlockType.BTree && type != BlockType.BTreeNode) || subtype != BlockType.FSTree) return false;
        // Accepts when the 16-bit value at 34 is zero or bit 0x2 of the value at 32 is set, and
        // the 32-bit value at 36 is nonzero.
        var nk = ReadUInt16(b, 32); var tl = ReadUInt16(b, 34); var root = ReadUInt32(b, 36);
        return (tl == 0 || (nk & 0x2)!=0) && root != 0;
    }

    private static bool IsLeafCandidate(BlockType type, BlockType subtype) =>
        type == BlockType.OMap || type == BlockType.CheckpointMap
        || ((type == BlockType.BTree || type == BlockType.BTreeNode) && subtype == BlockType.OMap);

    private byte[]? ReadFromDisk(long offset)
    {
        // The lock keeps one block's seek and read together on the shared reader; ReadCount rises
        // even when the checksum fails, and any exception yields null.
        try { var fresh = new byte[BlockSize]; lock(_stream) { _stream.Seek(offset); _stream.Read(fresh, 0, BlockSize); } ReadCount++; return App.Views.ObjectHeader.VerifyChecksum(fresh,0,BlockSize)? fresh : null; } catch {}
        return null;
    }

    private void TryScanLeaf(long offset, byte[] block)
    {
        var oid = ReadUInt64(block,8);
        // Works out where block zero would be: a block at 65536 with oid 10 votes for 65536 -
        // 40960 = 24576.
        long test = offset - (long)oid * BlockSize;
        // Only block-aligned candidates at or after the container start count.
        if (test < 0 || test < _containerStart || test % BlockSize != 0) return;
        _leafScore.TryGetValue(test, out var old);
        _leafScore[test] = old + 1;
    }

    private void ScanLeaf(long offset, byte[] block)
    {
        // Add returns false for an offset already walked, so each block is indexed once.
        if (!_scannedLeaves.Add(offset)) return;
        var node = new BTreeNode2(offset / BlockSize, block, 0);
        bool isRoot = (node.Flags3 & 1) != 0;
        // The node's transaction id at offset 16 becomes the version of every record taken from
        // it.
        ulong xid = ReadUInt64(block, 16);
        ObjectCount++;
        ApfsParser.VisitBTreeEntries(block, BlockSize, node, isRoot, (data, keyOffset, keyLength, valueOffset, valueLength) =>
        {
            // The id and entry type come from the first 8 key bytes, so shorter keys are skipped.
            if (keyLength < 8) return;
            ulong id = ApfsParser.ReadObjectId(data, keyOffset);
            switch (ApfsParser.ReadEntryType(data, keyOffset))
            {
                case EntryType.INode:
                    IndexInode(data, valueOffset, valueLength, id, xid, offset + valueOffset);
                    break;
                case EntryType.XAttr:
                    IndexXAttr(data, keyOffset, keyLength, valueOffset, valueLength, id, xid);
                    break;
                case EntryType.DRec:
                    IndexName(data, keyOffset, keyLength, valueOffset, valueLength, id, xid);
                    break;
                case EntryType.Extent:
                    IndexExtent(data, keyOffset, keyLength, valueOffset, valueLength, id, xid);
                    break;
            }
        });
    }

    private void IndexInode(byte[] data, int valueOffset, int valueLength, ulong id, ulong xid, long blockOffset)
    {
        // Values under 92 bytes are skipped before any field is read.
        if (valueLength < 92) return;
        // A newer record wins and a tie keeps the first: with a stored xid of 7, another 7 is
        // ignored and an 8 replaces it.
        if (_inodes.TryGetValue(id, out var existing) && existing.Xid >= xid) return;
        ulong size = ApfsParser.ReadFileSize(data, valueOffset, valueLength);
        if (size > 4398046511104ul) return;
        _inodes[id] = new InodeRecord2
        {
            Id = id,
            Xid = xid,
            ParentId = ReadUInt64(data, valueOffset),
            OwnerId = ReadUInt64(data, valueOffset + 8),
            CreatedTime = ApfsVolume.ToDateTime(ReadUInt64(data, valueOffset + 16)),
            ModifiedTime = ApfsVolume.ToDateTime(ReadUInt64(data, valueOffset + 24)),
            AccessedTime = ApfsVolume.ToDateTime(ReadUInt64(data, valueOffset + 40)),
            Mode = ReadUInt16(data, valueOffset + 80),
            Flags = ReadUInt32(data, valueOffset + 68),
            Size = size,
            BlockOffset = blockOffset,
            Name = ApfsParser.ReadFileNameValue(data, valueOffset, valueLength)
        };
        // Counts stores, so a replacement counts again; NameCount and ExtentCount work the same
        // way.
        InodeCount++;
    }

    private void IndexXAttr(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong id, ulong xid)
    {
        // The name starts 10 bytes into the key; a length of 1 or less leaves at most a
        // terminator.
        int nameLength = keyLength - 10;
        if (nameLength <= 1 || valueLength < 4) return;
        string name = Encoding.UTF8.GetString(data, keyOffset + 10, nameLength).TrimEnd('\0');
        var target = name == Messages.CompressionAttributeName() ? _packedInlineData
            : name == Messages.ForkAttributeName() ? _packedCompression : null;
        if (target == null || (target.TryGetValue(id, out var existing) && existing.Xid >= xid)) return;
        // Value layout: 16-bit flags, 16-bit payload length, then the payload, which must fit
        // after the 4-byte header.
        ushort flags = ReadUInt16(data, valueOffset);
        int length = ReadUInt16(data, valueOffset + 2);
        int start = valueOffset + 4;
        if (length > valueLength - 4) return;
        var value = new XattrValue { Xid = xid };
        // With flag bit 1 set, the payload holds a 64-bit stream id and a 64-bit size capped at
        // 2^42; otherwise the payload bytes are copied inline.
        if ((flags & 1) != 0)
        {
            if (length < 16) return;
            value.StreamId = ReadUInt64(data, start);
            value.ValueSize = (long)Math.Min(4398046511104ul, ReadUInt64(data, start + 8));
        }
        else
        {
            value.Data = data[start..(start + length)];
        }
        target[id] = value;
    }

    public (XattrValue, XattrValue?)? GetXattrs(InodeRecord2 inode)
    {
        // Returns null unless inode flag 0x20 is set and a primary entry exists; the second value
        // may be null.
        if ((inode.Flags & 32u) == 0 || !_packedInlineData.TryGetValue(inode.Id, out var primary)) return null;
        _packedCompression.TryGetValue(inode.Id, out var secondary);
        return (primary, secondary);
    }

    public List<ExtentRun> GetExtentsById(ulong id)
    {
        if (!_dataRuns.TryGetValue(id, out var runs)) return new List<ExtentRun>();
        var list = new List<ExtentRun>(runs.Values);
        list.Sort((x, y) => x.LogicalOffset.CompareTo(y.LogicalOffset));
        return list;
    }

    private void IndexName(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong parentId, ulong xid)
    {
        if (valueLength < 18) return;
        // The first 8 value bytes give the target id; zero targets and blank names are dropped.
        ulong fileId = ReadUInt64(data, valueOffset);
        if (fileId == 0) return;
        string name = ApfsParser.ReadName(data, keyOffset, keyLength, true);
        if (string.IsNullOrWhiteSpace(name)) return;
        if (_names.TryGetValue(fileId, out var existing) && existing.Generation >= xid) return;
        // ObjectId holds the directory id from the key and ParentId holds the target id; the
        // parent lookups below read ObjectId.
        _names[fileId] = new NamedBlock { ObjectId = parentId, ParentId = fileId, Label = name, Generation = xid };
        NameCount++;
    }

    private void IndexExtent(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength, ulong id, ulong xid)
    {
        if (keyLength < 16 || valueLength < 16) return;
        ulong logical = ReadUInt64(data, keyOffset + 8);
        // Masking off the top 8 bits of the first value word leaves a 56-bit length.
        long length = (long)ReadUInt64(data, valueOffset) & 0x00FFFFFFFFFFFFFFL;
        long physical = (long)ReadUInt64(data, valueOffset + 8);
        // Rejects a nonpositive physical block or length, and lengths over 2^42.
        if (physical <= 0 || length <= 0 || length > 4398046511104L) return;
        if (!_dataRuns.TryGetValue(id, out var runs))
        {
            runs = new Dictionary<ulong, ExtentRun>();
            _dataRuns[id] = runs;
        }
        if (runs.TryGetValue(logical, out var existing) && existing.Xid >= xid) return;
        runs[logical] = new ExtentRun { LogicalOffset = logical, PhysicalBlock = physical, Length = length, Xid = xid };
        ExtentCount++;
    }

    public void SelectBestBlock()
    {
        // Ties keep whichever offset comes first in the enumeration, and because Threshold
        // persists, a later call moves only on a strictly larger count.
        foreach (var pair in _leafScore)
        {
            if (pair.Value > Threshold)
            {
                Threshold = pair.Value;
                LastOffset = pair.Key;
            }
        }
    }

    public IEnumerable<InodeRecord2> Inodes => _inodes.Values;

    public List<ExtentRun> GetExtents(InodeRecord2 inode)
    {
        // Uses the runs stored under the owner id when there are any, and otherwise those under
        // the inode id.
        if (!_dataRuns.TryGetValue(inode.OwnerId, out var runs) && !_dataRuns.TryGetValue(inode.Id, out runs)) return new List<ExtentRun>();
        var list = new List<ExtentRun>(runs.Values);
        list.Sort((x, y) => x.LogicalOffset.CompareTo(y.LogicalOffset));
        return list;
    }

    public string BuildPath(InodeRecord2 inode)
    {
        var parts = new List<string>();
        ulong current = GetParentOf(inode);
        var visited = new HashSet<ulong> { inode.Id };
        // Stops at id 0, which GetParentId returns for unknown ids, at id 2, or when an id
        // repeats.
        while (current != 0 && current != 2 && visited.Add(current))
        {
            string name = GetName(current);
            if (name.Length == 0)
            {
                parts.Add(Messages.UnknownFolder());
                break;
            }
            parts.Add(name);
            ulong next = GetParentId(current);
            if (next == current) break;
            current = next;
        }
        // Parts are gathered leaf-first and then reversed, and each is followed by the separator:
        // a parent 20 named Docs under id 2 gives Docs plus a separator, and parent 0 or 2 gives
        // an empty string.
        parts.Reverse();
        var sb = new StringBuilder();
        foreach (string part in parts) sb.Append(part).Append(EndianConverter.PathSeparator);
        return sb.ToString();
    }

    public string GetName(ulong id)
    {
        // Prefers a non-empty directory-entry label, then the inode's own name, then the
        // placeholder.
        if (_names.TryGetValue(id, out var named) && named.Label.Length > 0) return named.Label;
        if (_inodes.TryGetValue(id, out var inode)) return inode.Name;
        return Messages.Unnamed();
    }

    private ulong GetParentId(ulong id)
    {
        if (_names.TryGetValue(id, out var named)) return named.ObjectId;
        if (!_inodes.TryGetValue(id, out var inode)) return 0;
        return inode.ParentId;
    }

    public ulong GetParentOf(InodeRecord2 inode)
    {
        if (_names.TryGetValue(inode.Id, out var named)) return named.ObjectId;
        return inode.ParentId;
    }

    /// <summary>
    /// BitConverter reads in host order and throws when offset plus width runs past the array end;
    /// EndianConverter then handles the result.
    /// </summary>
    private static ushort ReadUInt16(byte[] data, int offset) => EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset));
    private static uint ReadUInt32(byte[] data, int offset) => EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
    private static ulong ReadUInt64(byte[] data, int offset) => EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset));
}
