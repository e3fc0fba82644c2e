/*
 * Parses and decodes several on-disk binary structures: a compressed-file header whose payload
 * sits inline or in 64 KiB chunks behind a chunk table, a tree walker that gathers records by
 * parent id, and the block pointers, dnodes, bonus-buffer summaries, property lists and meta
 * object set read through ZfsVolume. MetaObjectSet reads one block from a BlockPointer, parses its
 * leading DnodeRecord and ObjectSetReference, then maps object ids to 512-byte dnode slots in the
 * blocks ZfsVolume returns for that dnode. Each DnodeRecord parses its own BlockPointers and keeps
 * a bonus buffer that ObjectSetHeader or DatasetSummary interpret. Multi-byte fields are read in
 * the byte order taken from the enclosing pointer or dnode.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Errors;
using App.Views;
using Compression;
using DiskDigger.FileSystem.Zfs;
using FormatReaders;
using Imaging;
using ViewModels;

namespace Imaging
{
    /// <summary>
    /// Holds the type and uncompressed size from a 16-byte header and turns the payload into plain
    /// bytes on an output stream. The payload is either inline after the header or held in a
    /// chunked fork that is read through a callback.
    /// </summary>
    public class CompressedStreamHeader
    {
        public readonly uint CompressionType;
        public readonly long UncompressedSize;

        private CompressedStreamHeader(uint type, long size)
        {
            CompressionType = type;
            UncompressedSize = size;
        }

        public static CompressedStreamHeader Parse(byte[] data)
        {
            // Needs the full 16-byte header: bytes 0-3 must equal the fixed magic, bytes 4-7 hold
            // the type and bytes 8-15 the size, all little-endian. Anything shorter, or with
            // another magic, yields null rather than an exception.
            if (data.Length < 16 || BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x636D7066u)
            {
                return null;
            }

            long size = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(8));
            // The size is read signed, so values with the top bit set come out negative and are
            // rejected here instead of producing a huge length later.
            if (size < 0)
            {
                return null;
            }
            return new CompressedStreamHeader(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)), size);
        }

        /// <summary>
        /// Even types (4, 8, 10, 12, 14) keep their payload in a separate fork; odd types carry it
        /// inline after the header.
        /// </summary>
        public bool UsesResourceFork => (CompressionType & 1u) == 0;
        /// <summary>
        /// Types 13 and 14 have a name but are not counted as compressed, so WriteDecompressed
        /// writes nothing for them.
        /// </summary>
        public bool IsCompressed => CompressionType is 3 or 4 or (>= 7 and <= 12);

        public string CompressionName => CompressionType switch
        {
            3 or 4 => Framework.Messages.fz(),
            7 or 8 => Framework.Messages.GA(),
            9 or 10 => Framework.Messages.bS(),
            11 or 12 => Framework.Messages.Ga(),
            13 or 14 => Framework.Messages.GB(),
            _ => Framework.Messages.Gb() + CompressionType.ToString(),
        };

        /// <summary>
        /// Reads count bytes at offset of the fork into buffer and returns how many were read;
        /// callers treat a smaller return as a short or failed read.
        /// </summary>
        public delegate int ReadChunkCallback(long offset, byte[] buffer, int count);

        /// <summary>
        /// A finalSize of zero means no limit. Otherwise output is cut to the smaller of finalSize
        /// and UncompressedSize, while the block layout still follows UncompressedSize.
        /// </summary>
        public void WriteDecompressed(byte[] data, ReadChunkCallback readResourceFork, long resourceForkLength, Stream outputStream, ulong finalSize)
        {
            // For UncompressedSize 150000 and finalSize 100000, length is 100000: the first block
            // writes 65536 bytes and the second only 34464 of its 65536.
            long length = finalSize > 0 ? Math.Min(UncompressedSize, (long)finalSize) : UncompressedSize;
            if (!IsCompressed || length <= 0)
            {
                return;
            }

            if (!UsesResourceFork)
            {
                // Inline payloads are decoded in one pass into a buffer capped at 16 MiB, so
                // nothing beyond that is written.
                var buffer = new byte[(int)Math.Min(UncompressedSize, 16 * 1024 * 1024)];
                var decoded = Decode(data.AsSpan(16), buffer);
                if (decoded < buffer.Length)
                {
                    EndianConverter.Log(Framework.Messages.GC() + CompressionName + Framework.Messages.Gc() + UncompressedSize + Framework.Messages.GD() + decoded);
                }
                // If the decoder stopped early, the tail of the buffer stays zero, since a new
                // array is zero-filled, and is still written.
                outputStream.Write(buffer, 0, (int)Math.Min(length, buffer.Length));
                return;
            }

            // Without a callback the table is empty, and every block below then comes out
            // zero-filled.
            ValueTuple<long, int>[] chunks = readResourceFork != null ? ReadChunkTable(readResourceFork, resourceForkLength) : Array.Empty<(long, int)>();

            var block = new byte[65536];
            // Grows once to 65537 bytes on the first chunk that does not fit, and is then reused
            // for every later chunk.
            var compressed = Array.Empty<byte>();

            long written = 0;
            int blockIndex = 0;
            while (written < length)
            {
                // Only the last block is short: with UncompressedSize 150000 the block sizes are
                // 65536, 65536 and 18928.
                var blockSize = (int)Math.Min(65536L, UncompressedSize - blockIndex * 65536L);
                var count = (int)Math.Min((long)blockSize, length - written);

                // When the output is a BoundedStream whose Remaining() is at least count, the block goes
                // to bounded.Skip(count) without being read or decoded, yet still counts as written.
                if (outputStream is BoundedStream bounded && bounded.Remaining() >= count)
                {
                    bounded.Skip((long)count);
                    written += count;
                }
                else
                {
                    var decoded = 0;
                    // A chunk is used only if the table has an entry for this block and its size
                    // is between 1 and 65537. Otherwise decoded stays 0 and the whole block is
                    // zero-filled below.
                    if (blockIndex < chunks.Length && chunks[blockIndex].Item2 > 0 && chunks[blockIndex].Item2 <= 65537)
                    {
                        if (compressed.Length < chunks[blockIndex].Item2)
                        {
                            compressed = new byte[65537];
                        }
                        var read = readResourceFork(chunks[blockIndex].Item1, compressed, chunks[blockIndex].Item2);
                        decoded = Decode(compressed.AsSpan(0, read), block.AsSpan(0, blockSize));
                    }
                    // Clearing the undecoded tail keeps bytes from the previous block out of this
                    // one, because block is reused; each block still writes exactly count bytes.
                    if (decoded < blockSize)
                    {
                        EndianConverter.Log(Framework.Messages.Gd() + blockIndex + Framework.Messages.GE() + CompressionName + Framework.Messages.Ge() + decoded + Framework.Messages.GF() + blockSize);
                        Array.Clear(block, decoded, blockSize - decoded);
                    }
                    outputStream.Write(block, 0, count);
                    written = written + count;
                }
                blockIndex = blockIndex + 1;
            }
        }

        /// <summary>
        /// Builds one (fork offset, compressed size) pair per 64 KiB block, using one of two
        /// layouts chosen by the type. A failed header read gives an empty table.
        /// </summary>
        private ValueTuple<long, int>[] ReadChunkTable(ReadChunkCallback readChunk, long forkLength)
        {
            // Rounds up, so 150000 bytes give 3 blocks. The upper bound keeps (blockCount + 1) *
            // 4, the size of the default table, at or under 1073741824 bytes.
            long blockCount = (UncompressedSize + 65536 - 1) / 65536;
            if (blockCount <= 0 || blockCount > 268435455)
            {
                return Array.Empty<(long, int)>();
            }

            var header = new byte[8];
            switch (CompressionType)
            {
                // Types 4 and 10 hold a big-endian data offset at fork byte 0 and a little-endian
                // entry count at data offset + 4, with the 8-byte entries right after it. Offsets
                // inside entries are relative to data offset + 4.
                case 4 or 10:
                    {
                        if (readChunk(0, header, 4) < 4)
                        {
                            return Array.Empty<(long, int)>();
                        }

                        var dataOffset = (long)BinaryPrimitives.ReadUInt32BigEndian(header);
                        if (readChunk(dataOffset + 4, header, 4) < 4)
                        {
                            return Array.Empty<(long, int)>();
                        }

                        // The entry count is capped at blockCount, so a corrupt count cannot
                        // allocate more than one entry per block.
                        var table = new byte[Math.Min((long)BinaryPrimitives.ReadUInt32LittleEndian(header), blockCount) * sizeof(ulong)];
                        // Sized from the bytes actually read, so a short read drops the trailing
                        // entries.
                        var entries = new (long, int)[readChunk(dataOffset + 8, table, table.Length) / sizeof(ulong)];
                        for (var i = 0; i < entries.Length; i++)
                        {
                            // With a data offset of 256 and an entry of (40, 900), the chunk is
                            // read from fork offset 300 for 900 bytes.
                            entries[i] = (dataOffset + 4 + BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 8)), (int)Math.Min(2147483647u, BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i * 8 + 4))));
                        }
                        return entries;
                    }

                // Other types store blockCount + 1 little-endian offsets from fork byte 0, and
                // block i spans from offset i to offset i + 1.
                default:
                    {
                        var offsets = new byte[(blockCount + 1) * 4];
                        var offsetCount = readChunk(0, offsets, offsets.Length) / 4;
                        // N offsets read give N - 1 entries; fewer than two give none.
                        var entries = new (long, int)[Math.Max(0, offsetCount - 1)];
                        for (var i = 0; i < entries.Length; i++)
                        {
                            var start = (long)BinaryPrimitives.ReadUInt32LittleEndian(offsets.AsSpan(i * 4));
                            var end = (long)BinaryPrimitives.ReadUInt32LittleEndian(offsets.AsSpan(i * 4 + 4));
                            // An end past the fork length, or not after the start, gives size 0,
                            // which WriteDecompressed treats as a missing chunk. Offsets 16, 1000
                            // and 2500 in a 3000-byte fork give (16, 984) and (1000, 1500).
                            entries[i] = (start, end > start && end <= forkLength ? (int)Math.Min(int.MaxValue, end - start) : 0);
                        }
                        return entries;
                    }
            }
        }

        /// <summary>
        /// Picks a decoder from the type and the first byte. When none applies, byte 0 is dropped
        /// and the rest is copied as stored data, up to the output length.
        /// </summary>
        private int Decode(ReadOnlySpan<byte> input, Span<byte> output)
        {
            if (input.Length == 0)
            {
                return 0;
            }

            if (CompressionType is 3 or 4)
            {
                // For types 3 and 4, a first byte whose low nibble is 0x0F marks stored data;
                // anything else is inflated.
                if ((input[0] & 0x0F) != 0x0F)
                {
                    return Inflate(input, output);
                }
            }
            else if (CompressionType is 7 or 8)
            {
                // For types 7 and 8, a first byte of 0x06 marks stored data; anything else goes to
                // LzvnDecoder.
                if (input[0] != 0x06)
                {
                    return LzvnDecoder.Decompress(input, output, 0, out _, out _);
                }
            }
            else if (CompressionType is 11 or 12)
            {
                // For types 11 and 12, only a first byte of 0x62 is passed to LzfseDecoder; any
                // other first byte is copied as stored data.
                if (input[0] == 0x62)
                {
                    return LzfseDecoder.Decompress(input, output, out _);
                }
            }
            // Types 9 and 10 have no decoder branch, so their input always takes this copy. For
            // example, 101 input bytes decoded into a 65536-byte block yield 100 bytes.
            var count = Math.Min(input.Length - 1, output.Length);
            input.Slice(1, count).CopyTo(output);
            return count;
        }

        /// <summary>
        /// Returns the number of bytes inflated before output fills or the stream ends. Invalid
        /// deflate data ends the loop quietly, keeping whatever was already produced.
        /// </summary>
        private static int Inflate(ReadOnlySpan<byte> input, Span<byte> output)
        {
            if (input.Length < 2)
            {
                return 0;
            }
            var total = 0;
            try
            {
                // Skips the two leading bytes that a zlib stream carries as its header, because
                // DeflateStream reads raw deflate data.
                using var stream = new DeflateStream(new MemoryStream(input.Slice(2).ToArray()), CompressionMode.Decompress);
                int read;
                // Reads repeatedly because a single Read may return fewer bytes than requested.
                while (total < output.Length && (read = stream.Read(output.Slice(total))) > 0)
                {
                    total += read;
                }
            }
            catch (InvalidDataException)
            {
            }
            return total;
        }
    }
}

namespace FormatReaders
{
    /// <summary>
    /// Base for readers of a node tree. Subclasses supply GetNode and RootNodeId, and
    /// CollectRecords walks from the root to gather the records whose entries match a parent id.
    /// </summary>
    public abstract class TreeWalker : VolumeBase
    {
        protected List<FolderItem> Records = new List<FolderItem>();

        protected TreeWalker(DiskReader reader, long offset) : base(reader, offset)
        {
        }

        protected void CollectRecords(uint parentId, List<FolderItem> results)
        {
            // Each call starts with a fresh visited set and depth, so nodes seen in an earlier
            // call are walked again.
            CollectRecords(parentId, results, RootNodeId(), new HashSet<int>(), 0);
        }

        private void CollectRecords(uint parentId, List<FolderItem> results, int nodeId, HashSet<int> visited, int depth)
        {
            // Past depth 64, or for a node already visited or failing to load, node is null and
            // nothing is added.
            var node = depth <= 64 ? TryGetNode(nodeId, visited) : null;

            if (node != null && node.GetNodeKind() == NodeKind.Index)
            {
                for (var i = 0; i < node.Entries.Length; i++)
                {
                    var entry = node.Entries[i];
                    if (entry == null || entry.ChildNodeId == 0)
                    {
                        continue;
                    }

                    // Stops at the first usable entry whose Depth exceeds parentId, so later
                    // entries of this index node are never examined.
                    if (entry.Depth > parentId)
                    {
                        return;
                    }
                    NodeEntry next = null;

                    // Looks ahead for the next entry that has a child, skipping null entries and
                    // entries whose ChildNodeId is 0.
                    for (var j = i + 1; j < node.Entries.Length && next == null; j++)
                    {
                        if (node.Entries[j] != null && node.Entries[j].ChildNodeId != 0)
                        {
                            next = node.Entries[j];
                        }
                    }

                    // Descends when this is the last usable entry, when the next one has a larger
                    // Depth, or when it has the same Depth and a non-empty Name. A next entry with
                    // a smaller Depth, or with equal Depth and an empty Name, skips this child.
                    if (next == null || next.Depth >= parentId && (next.Depth != parentId || next.Name.Length != 0))
                    {
                        CollectRecords(parentId, results, (int)entry.ChildNodeId, visited, depth + 1);
                    }
                }

                return;
            }

            if (node != null && node.GetNodeKind() == NodeKind.Leaf)
            {
                // In a leaf, each entry with Depth equal to parentId adds one record: the
                // secondary one when present, else the primary. Entries with neither add nothing.
                foreach (var entry in node.Entries)
                {
                    if (entry == null || entry.Depth != parentId)
                    {
                        continue;
                    }
                    if (entry.SecondaryRecord != null)
                    {
                        results.Add(entry.SecondaryRecord);
                    }
                    else if (entry.PrimaryRecord != null)
                    {
                        results.Add(entry.PrimaryRecord);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null, rather than throwing, for a node already in visited or one that GetNode
        /// fails on. visited is updated before loading, so a failing node is not retried within the
        /// same walk.
        /// </summary>
        private NodeBase TryGetNode(int nodeId, HashSet<int> visited)
        {
            // If we have already visited this object, don't revisit
            if (!visited.Add(nodeId))
            {
                return null;
            }

            try
            {
                return GetNode(nodeId);
            }
            catch (Exception e)
            {
                // errorCount is a field, so only the first 100 failures over this walker's
                // lifetime are logged; later ones are still swallowed.
                if (errorCount++ < 100)
                {
                    EndianConverter.Log(GetPartitionType().ToString() + Framework.Messages.aaX() + nodeId + Framework.Messages.BQ() + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// The path is the item's DefaultTitle alone, with no parent folders.
        /// </summary>
        public override string GetPath(FolderItem item)
        {
            return item.DefaultTitle;
        }

        private int errorCount = 0;
        public abstract NodeBase GetNode(int nodeId);

        protected abstract int RootNodeId();

        /// <summary>
        /// GetNodeKind decides whether CollectRecords treats Entries as children to descend into or
        /// as records to collect; other kinds are ignored.
        /// </summary>
        public abstract class NodeBase
        {
            public NodeEntry[] Entries;

            public abstract NodeKind GetNodeKind();
        }

        public class FileRecord : FolderItem
        {
            public long Size3;
            public int Offset;
            public int LinkCount;
            public uint Id;
            public uint ParentId;
            public int ChildCount;
            protected int Reserved = 0;

            public FileRecord(VolumeBase volume) : base(volume)
            {
            }
        }

        public class NodeEntry
        {
            public uint Depth;
            public uint ChildNodeId;
            public FileRecord PrimaryRecord;
            public FileRecord SecondaryRecord;
            public NodeKey Key;
            public string Name = Framework.Messages.aC();
        }

        public class NodeKey
        {
            public uint ParentId;
            public string KeyName;
        }

        public enum NodeKind
        {
            Leaf = -1,
            Index = 0,
            Header = 1,
            Map = 2
        }

        public struct NodeDescriptor
        {
            public short Kind;
            public short Height;
            public short RecordCount;
            public short Reserved;
        }

        public struct Range2
        {
            public short Start;
            public short Length;
        }
    }
}

namespace Imaging
{
    /// <summary>
    /// Decodes one 128-byte block pointer. It holds three 16-byte address entries, a properties
    /// word at byte 48, the birth value at byte 80 and the fill count at byte 88, or for embedded
    /// pointers a 112-byte inline payload.
    /// </summary>
    public class BlockPointer
    {
        public readonly DataVirtualAddress[] DataAddresses = new DataVirtualAddress[3];
        public readonly int LogicalSize;
        public readonly int PhysicalSize;
        public readonly CompressionType Compression;
        public readonly ObjectType ObjectKind;
        public readonly int Level;
        public ulong FillCount;
        public ulong BirthTxg;
        public readonly EndianConverter.Endianness ByteOrder;
        public readonly bool IsEmbedded;
        public readonly byte[] EmbeddedData;

        /// <summary>
        /// Size in bytes of the data this pointer references
        /// </summary>
        public int GetByteSize()
        {
            if (!IsEmbedded)
            {
                // Sizes are stored minus one in 512-byte units, so a LogicalSize of 255 means
                // 131072 bytes.
                return (LogicalSize + 1) * 512;
            }

            // Embedded sizes are counted in bytes, still stored minus one.
            return LogicalSize + 1;
        }

        /// <summary>
        /// Returns true when block pointer is empty
        /// </summary>
        public bool IsHole()
        {
            // Only the first address entry's allocated size is checked; embedded pointers are
            // never holes.
            return !IsEmbedded && DataAddresses[0].AllocatedSize == 0;
        }

        public BlockPointer(byte[] data, int index, EndianConverter.Endianness byteOrder)
        {
            var position = index;
            ulong word;

            // Read the DVA
            for (var i = 0; i < 3; i++)
            {
                word = EndianConverter.ReadUInt64(data, position, byteOrder);
                position += 8;
                // In the first word of each entry, bits 32-63 hold the vdev, bits 24-31 the grid
                // and bits 0-23 the allocated size.
                DataAddresses[i].Vdev = (long)((word >> 32) & 0xFFFFFFFF);
                DataAddresses[i].Grid = (int)((word >> 24) & 0xFF);
                DataAddresses[i].AllocatedSize = (int)(word & 0xFFFFFF);

                word = EndianConverter.ReadUInt64(data, position, byteOrder);
                position += 8;
                // In the second word, the top bit is the gang flag and the low 63 bits are the
                // offset.
                DataAddresses[i].IsGang = (word & 0x8000000000000000) != 0;
                DataAddresses[i].Offset = (long)(word & 0x7FFFFFFFFFFFFFFF);
            }

            word = EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;

            // Bit 39 of the properties word marks an embedded pointer, which changes how the size
            // bits below are read.
            IsEmbedded = ((word >> 32) & 0x80) != 0;

            if (IsEmbedded)
            {
                // For embedded pointers, the logical size is in bits 0-24 and the physical size in
                // bits 25-31.
                LogicalSize = (int)((word & 0x1FFFFFF));
                PhysicalSize = (int)((word >> 25) & 0x7F);
            }
            else
            {
                // Otherwise the two 16-bit sizes share the low 32 bits.
                LogicalSize = (int)((word & 0xFFFF));
                PhysicalSize = (int)((word >> 16) & 0xFFFF);
            }

            // Compression occupies bits 32-38, next to the embedded flag at bit 39. embeddedType
            // is bits 40-47, and only type 0 is unpacked below.
            Compression = (CompressionType)((int)((word >> 32) & 0x7F));
            var embeddedType = (int)((word >> 40) & 0xFF);

            ObjectKind = (ObjectType)((word >> 48) & 0xFF);

            // Level of indirection, 0 is direct block and nonzero is an indirect block
            Level = (int)((word >> 56) & 0x1F);

            // Endianness of the block
            ByteOrder = (word & 0x8000000000000000) != 0 ? EndianConverter.Endianness.LittleEndian : EndianConverter.Endianness.BigEndian;
            // Skips 24 bytes, from byte 56 to 80, so BirthTxg is read at byte 80 and FillCount at
            // 88 of the 128-byte pointer.
            position += 24;

            BirthTxg = EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;

            FillCount = EndianConverter.ReadUInt64(data, position, byteOrder);

            // FillCount was already read from bytes 88-95 above; for embedded pointers those bytes
            // are part of the payload.
            if (IsEmbedded && embeddedType == 0)
            {
                // The payload is the 128 bytes minus the properties word at byte 48 and the birth
                // word at byte 80: 48 + 24 + 40 = 112 bytes.
                EmbeddedData = new byte[112];

                position = index;
                var copied = 0;

                if (ByteOrder == EndianConverter.Endianness.LittleEndian)
                {
                    // Little-endian blocks are copied byte for byte from ranges 0-47, 56-79 and
                    // 88-127.
                    Array.Copy(data, position, EmbeddedData, copied, 48);
                    position += 56;
                    copied += 48;

                    Array.Copy(data, position, EmbeddedData, copied, 24);
                    position += 32;
                    copied += 24;

                    Array.Copy(data, position, EmbeddedData, copied, 40);
                    return;
                }

                // Other blocks are read word by word in the pointer's own ByteOrder, skipping
                // words 6 and 10. Each word is written back with BitConverter, which uses the
                // host's byte order, so 14 words fill the 112 bytes.
                for (var i = 0; i < 16; i++)
                {
                    if (i == 6 || i == 10)
                    {
                        position += 8;
                    }
                    else
                    {
                        var value = EndianConverter.ReadUInt64(data, position, ByteOrder);
                        position += 8;
                        BitConverter.GetBytes(value).CopyTo(EmbeddedData, copied);
                        copied += 8;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the address on disk of the data this pointer represents
        /// </summary>
        public long GetOffset(int index = 0)
        {
            // Offset counts 512-byte units and is shifted by 9, so an Offset of 16 gives 4194304 +
            // 8192 = 4202496.
            return 4194304 + (DataAddresses[index].Offset << 9);
        }
    }
}

namespace Imaging
{
    /// <summary>
    /// Reads sixteen 8-byte words from a dnode's bonus buffer, then a block pointer at byte 128, so
    /// BonusData needs at least 256 bytes.
    /// </summary>
    public class ObjectSetHeader
    {
        public long Type;
        public long Flags;
        public long Guid;
        public long CreateTxg;
        public long Reserved1;
        public long Reserved2;
        public DateTime CreatedAt;
        public long Version;
        public long Options;
        public long Capacity;
        public long Used;
        public long Quota;
        public long Reservation;
        public long Compression;
        public long Checksum;
        public bool Encrypted;
        public BlockPointer RootBlock;
        public ObjectSetHeader(DnodeRecord dnode)
        {
            var data = dnode.BonusData;
            var byteOrder = dnode.ByteOrder;
            var position = 0;
            Type = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Flags = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Guid = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            CreateTxg = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Reserved1 = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Reserved2 = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            var millis = EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            CreatedAt = ZfsVolume.FromUnixTime(millis);
            Version = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Options = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Capacity = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Used = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Quota = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Reservation = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Compression = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Checksum = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            // Any nonzero word counts as encrypted.
            Encrypted = EndianConverter.ReadUInt64(data, position, byteOrder) != 0;
            position += 8;
            RootBlock = new BlockPointer(data, position, byteOrder);
        }
    }
}

namespace Imaging
{
    /// <summary>
    /// Reads eleven 8-byte words, 88 bytes in all, from the start of a dnode's bonus buffer. The
    /// on-disk order (time, flags, size, refs, used and so on) differs from the field declaration
    /// order.
    /// </summary>
    public class DatasetSummary
    {
        public long Flags;
        public long Refs;
        public long Available;
        public long Snapshots;
        public long Guid;
        public DateTime CreatedAt;
        public long Size;
        public long Used;
        public long Clones;
        public long LastTxg;
        public long Reserved;
        public DatasetSummary(DnodeRecord dnode)
        {
            var data = dnode.BonusData;
            var byteOrder = dnode.ByteOrder;
            int position = 0;
            var millis = EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            CreatedAt = ZfsVolume.FromUnixTime(millis);
            Flags = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Size = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Refs = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Used = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Available = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Clones = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Snapshots = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            LastTxg = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Guid = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Reserved = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
        }
    }
}

namespace Imaging
{
    /// <summary>
    /// Parses a dnode at index: a 64-byte fixed header, up to its stated number of 128-byte block
    /// pointers, then the bonus buffer. Length records how many bytes were consumed.
    /// </summary>
    public class DnodeRecord
    {
        public ObjectType ObjectKind;
        public int IndirectBlockShift;
        public int IndirectionLevels;
        public ObjectType BonusKind;
        public CompressionType Compression;
        public int Flags;
        public int DataBlockSectors;
        public int ExtraSlots;
        public EndianConverter.Endianness ByteOrder;
        public byte[] BonusData;
        public int Length;
        public long CachedOffset = -1;
        public long MaxBlockId;
        public long UsedBytes;
        public List<BlockPointer> BlockPointers = new List<BlockPointer>();
        public DnodeRecord(byte[] data, int index, EndianConverter.Endianness byteOrder)
        {
            ByteOrder = byteOrder;
            int position = index;
            // Header bytes 0-7 are single-byte fields except byte 5, which is skipped. Two 16-bit
            // sizes follow at bytes 8 and 10, the extra slot count at byte 12, and two 8-byte
            // words from byte 16.
            ObjectKind = (ObjectType)data[position++];
            IndirectBlockShift = data[position++];
            IndirectionLevels = data[position++];
            int pointerCount = data[position++];
            BonusKind = (ObjectType)data[position++];
            position += 1;
            Compression = (CompressionType)data[position++];
            Flags = data[position++];
            DataBlockSectors = EndianConverter.ReadUInt16(data, position, byteOrder);
            position += 2;
            int bonusLength = EndianConverter.ReadUInt16(data, position, byteOrder);
            position += 2;
            ExtraSlots = data[position++];
            position += 3;
            MaxBlockId = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            UsedBytes = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            // Skips four words so that block pointers start at byte 64 of the dnode.
            position += sizeof(ulong) * 4;

            // If the DNODE_FLAG_USED_BYTES flag is not set then the used
            // bytes count contains the number of blocks
            if ((Flags & 0x00000001) == 0)
            {
                UsedBytes *= 512;
            }

            // The pointer count is clamped to the whole 128-byte pointers left in data, so a
            // corrupt count cannot read past the buffer.
            pointerCount = Math.Min(pointerCount, (data.Length - position) / 128);
            for (var i = 0; i < pointerCount; i++)
            {
                BlockPointers.Add(new BlockPointer(data, position, byteOrder));
                position += 128;
            }

            // The bonus length is clamped the same way. With one pointer in a 512-byte buffer at
            // index 0, the bonus starts at 192 and can be at most 320 bytes.
            bonusLength = Math.Clamp(bonusLength, 0, data.Length - position);
            BonusData = new byte[bonusLength];

            Array.Copy(data, position, BonusData, 0, bonusLength);

            position += bonusLength;
            // Length is header plus pointers plus bonus, not the full slot size.
            Length = position - index;
        }

        /// <summary>
        /// Data block size in bytes
        /// </summary>
        public int DataBlockSize()
        {
            // A DataBlockSectors of 32 gives 16384 bytes.
            return DataBlockSectors * 512;
        }
    }
}

namespace Imaging
{
    /// <summary>
    /// Parses a list of named, typed values from big-endian, 4-byte-aligned records, nesting lists
    /// of type 19 up to 32 levels deep, and replays them into a PropertyWriter.
    /// </summary>
    public class PropertyList
    {
        public List<PropertyEntry> Entries = new List<PropertyEntry>();
        public int Version;
        public PropertyList(Stream stream, bool hasEnvelope, int depth = 0)
        {
            var header = new byte[4096];
            var buffer = new byte[65536];

            if (hasEnvelope)
            {
                // With an envelope, a leading 4-byte value is kept as Version; nested lists have
                // no envelope.
                stream.ReadExactly(header, 0, sizeof(int));
                Version = (int)EndianConverter.Swap(BitConverter.ToUInt32(header, 0));
            }

            stream.ReadExactly(header, 0, sizeof(long));

            // Skip context word
            EndianConverter.Swap(BitConverter.ToUInt64(header, 4));

            // Pairs are read until the stream ends or a header fails the checks below. Reading
            // Position and Length requires a seekable stream.
            while (stream.Position < stream.Length)
            {
                stream.ReadExactly(header, 0, sizeof(ulong));

                // Total XDR encoded length in bytes of pair
                var encodedSize = (int)EndianConverter.Swap(BitConverter.ToUInt32(header, 0));

                var decodedSize = (int)EndianConverter.Swap(BitConverter.ToUInt32(header, 4));
                // A zero or negative size ends the list, as do sizes over 65536, which would not
                // fit buffer.
                if (encodedSize <= 0 || decodedSize <= 0 || encodedSize > 65536 || decodedSize > 65536)
                {
                    break;
                }

                // The 8-byte size header counts toward encodedSize, so only the remainder is read.
                // Positions below are relative to the end of that header.
                stream.ReadExactly(buffer, 0, encodedSize - sizeof(ulong));

                var position = 0;

                // Name length word
                var nameLength = (int)EndianConverter.Swap(BitConverter.ToUInt32(buffer, position));
                position += sizeof(int);
                if (nameLength <= 0 || nameLength > 65536)
                {
                    break;
                }

                // Name
                var nvName = Encoding.ASCII.GetString(buffer, position, nameLength);
                position += nameLength;
                // Pads the name to a multiple of 4: a 5-byte name moves position from 9 to 12, and
                // an 8-byte name adds nothing.
                position = position + (4 - (nameLength % 4)) % 4;

                // Type
                var type = (int)EndianConverter.Swap(BitConverter.ToUInt32(buffer, position));
                position += sizeof(int);

                // Number of elements
                EndianConverter.Swap(BitConverter.ToUInt32(buffer, position));
                position += sizeof(int);

                // Value
                object nvValue = null;
                switch (type)
                {
                    case 8:
                        // Type 8 values whose name contains the Framework.Messages.GK() text stay
                        // unsigned; all other type 8 values are stored as long.
                        if (nvName.Contains(Framework.Messages.GK()))
                        {
                            nvValue = EndianConverter.Swap(BitConverter.ToUInt64(buffer, position));
                        }
                        else
                        {
                            nvValue = (long)EndianConverter.Swap(BitConverter.ToUInt64(buffer, position));
                        }

                        position += sizeof(long);
                        break;
                    case 9:
                        // Value length word
                        var valueLength = (int)EndianConverter.Swap(BitConverter.ToUInt32(buffer, position));
                        position += sizeof(int);

                        // Value
                        nvValue = Encoding.ASCII.GetString(buffer, position, valueLength);
                        position += valueLength;
                        break;
                    case 19:
                        // Beyond depth 32, a nested list is not parsed, and its value becomes the
                        // placeholder set below.
                        if (depth < 32)
                        {
                            // The nested list reads the rest of this pair's buffer, starting after
                            // the element count, without an envelope.
                            using var memoryStream = new MemoryStream(buffer, position, encodedSize - position);
                            nvValue = new PropertyList(memoryStream, hasEnvelope: false, depth + 1);
                        }
                        break;
                }

                // Unknown types and skipped nested lists get Framework.Messages.aC() instead of
                // null, so WriteEntries can call ToString on every value.
                Entries.Add(new PropertyEntry
                {
                    Name = nvName,
                    Value = nvValue ?? Framework.Messages.aC()
                });
            }
        }

        public void WriteEntries(PropertyWriter writer)
        {
            foreach (var entry in Entries)
            {
                // A nested list is written under its own name between two marker entries, with its
                // entries in between, recursively.
                if (entry.Value is PropertyList)
                {
                    writer.Add(entry.Name, Framework.Messages.Gk());
                    ((PropertyList)entry.Value).WriteEntries(writer);
                    writer.Add(entry.Name, Framework.Messages.GL());
                }
                else
                {
                    writer.Add(entry.Name, entry.Value.ToString());
                }
            }
        }
    }
}

namespace Imaging
{
    public class PropertyEntry
    {
        public string Name;
        public object Value;
    }
}

namespace Imaging
{
    /// <summary>
    /// Reads the object-set block a pointer refers to and gives access to the dnodes stored in the
    /// data blocks of its leading meta dnode.
    /// </summary>
    public class MetaObjectSet
    {
        public readonly long Txg;
        private readonly DnodeRecord metaDnode;
        private readonly ZfsVolume volume;
        private readonly ObjectSetReference reference;
        public MetaObjectSet(ZfsVolume volume, BlockPointer pointer)
        {
            this.volume = volume;
            var data = volume.ReadBlockData(pointer, true);
            // 712 bytes is 512 for the meta dnode, 192 for the ObjectSetReference and 8 for Txg.
            if (data.Length < 712)
            {
                throw new Exception(Framework.Messages.Gl());
            }

            var index = 0;
            metaDnode = new DnodeRecord(data, index, pointer.ByteOrder);
            index += 512;
            reference = new ObjectSetReference(data, index, pointer.ByteOrder);
            index += 192;
            Txg = (long)EndianConverter.ReadUInt64(data, index, pointer.ByteOrder);
            // Checked after parsing, so DnodeRecord and ObjectSetReference are built even for a
            // block that is then rejected.
            if (metaDnode.ObjectKind != ObjectType.DMU_OT_DNODE)
            {
                throw new Exception(Framework.Messages.GM());
            }
        }

        /// <summary>
        /// Number of dnodes in this dnode container
        /// </summary>
        public long ObjectCount()
        {
            // Each dnode slot is 512 bytes. A 16384-byte block holds 32 slots, so a MaxBlockId of
            // 3 gives 128 objects.
            long size = metaDnode.DataBlockSize();
            if (size <= 0)
            {
                return 0;
            }

            return (metaDnode.MaxBlockId + 1) * (size / 512);
        }

        public DnodeRecord GetDnode(long id)
        {
            var size = metaDnode.DataBlockSize();
            // A block size under 512 would give zero dnodes per block and a division by zero
            // below, so it returns null instead.
            if (id < 0 || size < 512 || id >= ObjectCount())
            {
                return null;
            }

            // Number of dnodes in each block
            var perBlock = size / 512;
            // ReadNodeData returns the data block and the pointer it came from; pointer is used
            // only for CachedOffset.
            var data = volume.ReadNodeData(metaDnode, id / perBlock, out var pointer);
            // For id 70 with 32 dnodes per block, block 2 is read and the slot starts at 6 * 512 =
            // 3072.
            var offset = (int)(id % perBlock) * 512;
            if (data == null || offset + 512 > data.Length)
            {
                return null;
            }

            var dnode = new DnodeRecord(data, offset, metaDnode.ByteOrder);
            // Unused slots of kind DMU_OT_NONE are reported as null, like invalid ids.
            if (dnode.ObjectKind == ObjectType.DMU_OT_NONE)
            {
                return null;
            }

            if (pointer != null && pointer.EmbeddedData == null)
            {
                // The slot offset is added only when pointer.Compression is CompressionType.Off;
                // otherwise the offset is the block start. Embedded pointers leave CachedOffset at
                // -1.
                dnode.CachedOffset = pointer.GetOffset(0) + ((pointer.Compression == CompressionType.Off) ? offset : 0);
            }

            return dnode;
        }
    }
}

namespace Imaging
{
    /// <summary>
    /// Two 8-byte words followed by a 128-byte block pointer, so 144 bytes are read from index.
    /// </summary>
    public class ObjectSetReference
    {
        public long Checksum;
        public long Fill;
        public BlockPointer Pointer;
        public ObjectSetReference(byte[] data, int index, EndianConverter.Endianness byteOrder)
        {
            var position = index;
            Checksum = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Fill = (long)EndianConverter.ReadUInt64(data, position, byteOrder);
            position += 8;
            Pointer = new BlockPointer(data, position, byteOrder);
        }
    }
}
