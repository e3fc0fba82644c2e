/*
 * Parses a volume header block and a key/value index stored in a node's data blocks. FileHeader
 * detects the byte order from the signature and reads fixed 8-byte fields after it.
 * RecordIndex.Load reads the node's first block and handles two forms. The compact form holds
 * fixed 64-byte entries. The other form holds a pointer table, either embedded or in separate
 * blocks, whose block numbers are queued without duplicates. Each queued leaf is split into
 * 24-byte BlockDescriptor chunks. Names and values are rebuilt by following chains of array
 * chunks, and each leaf's link to the next leaf is queued in turn.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using FormatReaders;

namespace Imaging;

/// <summary>
/// Root header block: signature, byte order, counters, timestamp and root block pointer.
/// </summary>
public class FileHeader
{
    /// <summary>
    /// Stays false when the signature matches in neither byte order; in that case the constructor
    /// returns early and the other fields keep their defaults.
    /// </summary>
    public bool IsValid { get; private set; }
    public EndianConverter.Endianness ByteOrder { get; private set; }

    /// <summary>
    /// Read at fixed steps after the signature: root offset at +8, total size at +16, block size at
    /// +24, seconds at +32, block pointer at +40. The declaration order differs from the read
    /// order.
    /// </summary>
    public long rootOffset;
    public long blockSize;
    public DateTime timestamp;
    public long totalSize;
    public BlockPointer body;

    public FileHeader(byte[] buffer, int offset)
    {
        IsValid = false;
        ByteOrder = EndianConverter.Endianness.LittleEndian;

        int off = offset;

        // Header signature 0x00BAB10C, stored in either byte order
        if (EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, off)) != 0x00BAB10CUL)
        {
            // Reached only when the little-endian read fails; the same raw value is byte-swapped
            // to test for big-endian storage.
            if (EndianConverter.Swap(BitConverter.ToUInt64(buffer, off)) != 0x00BAB10CUL)
                return;

            ByteOrder = EndianConverter.Endianness.BigEndian;
        }

        off += 8;

        rootOffset = (long)EndianConverter.ReadUInt64(buffer, off, ByteOrder);
        off += 8;

        totalSize = (long)EndianConverter.ReadUInt64(buffer, off, ByteOrder);
        off += 8;

        blockSize = (long)EndianConverter.ReadUInt64(buffer, off, ByteOrder);
        off += 8;

        ulong seconds = EndianConverter.ReadUInt64(buffer, off, ByteOrder);
        off += 8;
        timestamp = ZfsVolume.FromUnixTime(seconds);

        // Parsed with the detected order, so big-endian headers give big-endian pointers.
        body = new BlockPointer(buffer, off, ByteOrder);

        IsValid = true;
    }
}

public class IndexEntry
{
    public string Name = null!;
    public object Value = null!;
}

public class RecordIndex
{
    /// <summary>
    /// The block type constants are compared with the first 8 bytes of a block. The chunk constants
    /// are compared with the first byte of each chunk.
    /// </summary>
    internal const ulong MicroBlockType = 0x8000000000000003UL;
    internal const ulong HeaderBlockType = 0x8000000000000001UL;
    internal const ulong LeafBlockType = 0x8000000000000000UL;
    internal const ulong IndexMagic = 0x2F52AB2ABUL;
    internal const uint LeafMagic = 0x2AB1EAFU;
    internal const int EntryChunk = 252;
    internal const int ArrayChunk = 251;
    internal const int FreeChunk = 253;
    /// <summary>
    /// One chunk is 1 type byte, 21 data bytes and a 2-byte next index, which totals 24 bytes.
    /// </summary>
    internal const int ChunkSize = 24;
    internal const int ArrayChunkBytes = 21;

    public List<IndexEntry> Entries = new List<IndexEntry>();

    public RecordIndex()
    {
    }

    /// <summary>
    /// Bundles the node with the queue and the visited set. QueueBlock updates this state and
    /// Load's loop reads it.
    /// </summary>
    private struct LoadState
    {
        public DnodeRecord Source;
        public HashSet<long> Visited;
        public List<long> Pending;
    }

    /// <summary>
    /// Reads the index stored in the data blocks of the given node and returns all its entries.
    /// </summary>
    public static RecordIndex Load(ZfsVolume volume, DnodeRecord node)
    {
        var state = new LoadState { Source = node };
        var index = new RecordIndex();
        int blockSize = state.Source.DataBlockSize();
        if (blockSize < 512)
            throw new Exception(Framework.Messages.IndexBlockSizeTooSmall());

        byte[] firstBlock = volume.ReadNodeData(state.Source, 0L, out BlockPointer firstPointer);
        if (firstBlock == null || firstBlock.Length < 512)
            throw new Exception(Framework.Messages.IndexFirstBlockUnreadable());

        // A byte order from the first block's pointer takes precedence; otherwise the node's own
        // order is used.
        EndianConverter.Endianness byteOrder = firstPointer != null ? firstPointer.ByteOrder : state.Source.ByteOrder;

        ulong blockType = EndianConverter.ReadUInt64(firstBlock, 0, byteOrder);

        // Compact form: fixed 64-byte entries following the header
        if (blockType == MicroBlockType)
        {
            // Entries sit every 64 bytes from offset 64. The value is at the entry start and the
            // name is at +14, up to 50 bytes; empty names are skipped. A 512-byte block gives 7
            // slots, at offsets 64 through 448.
            for (int offset = 64; offset + 64 <= firstBlock.Length; offset += 64)
            {
                long value = (long)EndianConverter.ReadUInt64(firstBlock, offset, byteOrder);
                string name = ReadString(firstBlock, offset + 14, 50);
                if (name.Length > 0)
                    index.Entries.Add(new IndexEntry { Name = name, Value = value });
            }
            return index;
        }

        if (blockType != HeaderBlockType)
            throw new Exception(Framework.Messages.IndexHeaderTypeInvalid());

        if (EndianConverter.ReadUInt64(firstBlock, 8, byteOrder) != IndexMagic)
            throw new Exception(Framework.Messages.IndexMagicInvalid());

        // The size must be a power of two because shifts are derived from it, and the block must
        // be fully present.
        if (!BitOperations.IsPow2(blockSize) || firstBlock.Length < blockSize)
            throw new Exception(Framework.Messages.IndexBlockSizeInvalid());

        // For example, a block size of 16384 gives a shift of 14.
        int blockShift = BitOperations.Log2((uint)blockSize);
        long tableStart = (long)EndianConverter.ReadUInt64(firstBlock, 16, byteOrder);
        long tableBlocks = (long)EndianConverter.ReadUInt64(firstBlock, 24, byteOrder);
        int tableShift = (int)Math.Min(EndianConverter.ReadUInt64(firstBlock, 32, byteOrder), 63UL);

        state.Pending = new List<long>();
        state.Visited = new HashSet<long>();

        if (tableStart == 0)
        {
            // Pointer table embedded in the second half of the header block
            if (tableShift > blockShift - 4)
                throw new Exception(Framework.Messages.IndexEmbeddedTableTooLarge());

            for (int n = 0; n < 1 << tableShift; n++)
                QueueBlock((long)EndianConverter.ReadUInt64(firstBlock, blockSize / 2 + n * 8, byteOrder), ref state);
        }
        else
        {
            // The entry count is capped at 2^40. With 16384-byte blocks (2048 entries per block),
            // a table shift of 12 needs at least 2 table blocks. The last table block must also
            // not exceed the node's highest block.
            long tableEntries = 1L << Math.Min(tableShift, 40);
            int entriesPerBlock = blockSize / 8;

            if (tableBlocks < 1 || tableBlocks * entriesPerBlock < tableEntries ||
                tableStart + tableBlocks - 1 > state.Source.MaxBlockId)
                throw new Exception(Framework.Messages.IndexPointerTableInvalid());

            for (long i = 0; i < tableBlocks; i++)
            {
                byte[] tableBlock = volume.ReadNodeData(state.Source, tableStart + i, out BlockPointer tablePointer);
                // An unreadable table block is skipped without an error, so its leaves are simply
                // not queued.
                if (tableBlock != null)
                {
                    EndianConverter.Endianness tableOrder = tablePointer != null ? tablePointer.ByteOrder : byteOrder;
                    for (int n = 0; n < entriesPerBlock && i * entriesPerBlock + n < tableEntries && (n + 1) * 8 <= tableBlock.Length; n++)
                        QueueBlock((long)EndianConverter.ReadUInt64(tableBlock, n * 8, tableOrder), ref state);
                }
            }
        }

        // Pending grows while this loop runs, because each leaf's next link is appended. Count is
        // re-read on each pass, so whole chains are followed. Visited stops a cycle from being
        // read twice.
        for (int n = 0; n < state.Pending.Count; n++)
        {
            try
            {
                byte[] leafBlock = volume.ReadNodeData(state.Source, state.Pending[n], out BlockPointer leafPointer);
                if (leafBlock == null || leafBlock.Length < blockSize)
                    throw new Exception(Framework.Messages.IndexBlockUnreadable());

                // Read the leaf and follow its link to the next leaf
                QueueBlock(ReadLeafBlock(index.Entries, leafBlock, blockShift, leafPointer != null ? leafPointer.ByteOrder : byteOrder), ref state);
            }
            catch (Exception x)
            {
                EndianConverter.Log(Framework.Messages.IndexBlockErrorPrefix() + state.Pending[n].ToString() + Framework.Messages.IndexBlockErrorSeparator() + x.Message);
            }
        }

        return index;
    }

    /// <summary>
    /// Queues a block for reading, once, if it lies within the node.
    /// </summary>
    private static void QueueBlock(long blockNumber, ref LoadState state)
    {
        // Rejects zero and negative numbers, so a next link of 0 ends a chain. Also rejects blocks
        // past the node's end and blocks already seen; HashSet.Add returns false for those.
        if (blockNumber > 0 && blockNumber <= state.Source.MaxBlockId && state.Visited.Add(blockNumber))
            state.Pending.Add(blockNumber);
    }

    /// <summary>
    /// Checks the leaf type and magic before any entry is added. Returns the next-leaf block number
    /// read from offset 8.
    /// </summary>
    private static long ReadLeafBlock(List<IndexEntry> entries, byte[] buffer, int blockShift, EndianConverter.Endianness byteOrder)
    {
        if (EndianConverter.ReadUInt64(buffer, 0, byteOrder) != LeafBlockType)
            throw new Exception(Framework.Messages.LeafTypeInvalid());

        long nextBlockNumber = (long)EndianConverter.ReadUInt64(buffer, 8, byteOrder);

        if (EndianConverter.ReadUInt32(buffer, 24, byteOrder) != LeafMagic)
            throw new Exception(Framework.Messages.LeafMagicInvalid());

        int blockSize = 1 << blockShift;
        // The chunk area follows a 48-byte header and 2 bytes per 32 bytes of block. For a shift
        // of 14 this is 48 + 1024 = 1072, leaving (16384 - 1072) / 24 = 638 chunks.
        int chunksOffset = 48 + 2 * (1 << (blockShift - 5));
        int chunksCount = (blockSize - chunksOffset) / ChunkSize;

        var chunks = new BlockDescriptor[chunksCount];
        for (int n = 0; n < chunksCount; n++)
            chunks[n] = new BlockDescriptor(buffer, chunksOffset + n * ChunkSize, byteOrder);

        // Only entry chunks start an entry; array chunks are reached only through the chains named
        // by an entry.
        foreach (var chunk in chunks)
        {
            if (chunk.RecordType != EntryChunk)
                continue;

            string name = ReadString(ReadChunkArray(chunks, buffer, chunk.NameStart, chunk.NameLength), 0, int.MaxValue);
            // The byte count is the value length times the element size.
            byte[] value = ReadChunkArray(chunks, buffer, chunk.ValueStart, chunk.ValueLength * chunk.ElementSize);

            var entry = new IndexEntry { Name = name };
            // Any 8-byte value becomes a big-endian integer regardless of the leaf's byte order.
            // For example, 1 element of 8 bytes and 8 elements of 1 byte both qualify. Other
            // lengths stay as raw bytes.
            if (value.Length == 8)
                entry.Value = (long)EndianConverter.ReadUInt64(value, 0, EndianConverter.Endianness.BigEndian);
            else
                entry.Value = value;
            entries.Add(entry);
        }

        return nextBlockNumber;
    }

    /// <summary>
    /// Follows NextIndex links and takes up to 21 bytes per chunk. A count of 50 copies 21 + 21 + 8
    /// bytes across 3 chunks. The k bound caps the walk at the chunk count, so a looping chain
    /// ends. A broken link is logged and yields a truncated array.
    /// </summary>
    private static byte[] ReadChunkArray(BlockDescriptor[] chunks, byte[] buffer, int firstIndex, int count)
    {
        // A negative count yields an empty array.
        var result = new byte[Math.Max(count, 0)];
        int length = 0;
        int index = firstIndex;

        for (int k = 0; length < result.Length && k < chunks.Length; k++)
        {
            if (index < 0 || index >= chunks.Length || chunks[index].RecordType != ArrayChunk)
            {
                EndianConverter.Log(Framework.Messages.LeafChunkChainInvalid());
                break;
            }

            var chunk = chunks[index];
            int part = Math.Min(result.Length - length, ArrayChunkBytes);
            Array.Copy(buffer, chunk.DataOffset, result, length, part);
            length += part;
            index = chunk.NextIndex;
        }

        if (length != result.Length)
            return result[..length];

        return result;
    }

    /// <summary>
    /// Stops at a zero byte, the end of the buffer or maxLength, whichever comes first, and decodes
    /// the bytes as UTF-8.
    /// </summary>
    private static string ReadString(byte[] buffer, int offset, int maxLength)
    {
        int length = 0;
        while (offset + length < buffer.Length && length < maxLength && buffer[offset + length] != 0)
            length++;
        return Encoding.UTF8.GetString(buffer, offset, length);
    }
}


public class BlockDescriptor
{
    public int RecordType;
    public int ElementSize;
    public int NextIndex;
    public int NameStart;
    public int NameLength;
    public int ValueStart;
    public int ValueLength;
    public int DataOffset;

    /// <summary>
    /// Entry chunks read, in order: element size, next index, name start, name length, value start
    /// and value length. Array and free chunks keep their 21 data bytes at +1 and the next index at
    /// +22. Unknown types are logged and keep zeroed fields, so they match no chunk type later.
    /// </summary>
    public BlockDescriptor(byte[] buffer, int offset, EndianConverter.Endianness byteOrder)
    {
        int off = offset;
        RecordType = buffer[off++];

        if (RecordType == RecordIndex.EntryChunk)
        {
            ElementSize = buffer[off++];
            NextIndex = EndianConverter.ReadUInt16(buffer, off, byteOrder);
            off += 2;
            NameStart = EndianConverter.ReadUInt16(buffer, off, byteOrder);
            off += 2;
            NameLength = EndianConverter.ReadUInt16(buffer, off, byteOrder);
            off += 2;
            ValueStart = EndianConverter.ReadUInt16(buffer, off, byteOrder);
            off += 2;
            ValueLength = EndianConverter.ReadUInt16(buffer, off, byteOrder);
            off += 2;
        }
        else if (RecordType == RecordIndex.ArrayChunk || RecordType == RecordIndex.FreeChunk)
        {
            // Only the offset is kept; ReadChunkArray copies the bytes from the leaf buffer later.
            DataOffset = off;
            off += RecordIndex.ArrayChunkBytes;
            NextIndex = EndianConverter.ReadUInt16(buffer, off, byteOrder);
        }
        else
        {
            EndianConverter.Log(Framework.Messages.LeafChunkTypeUnknown() + RecordType.ToString());
        }
    }
}
