/*
 * Parses fixed-layout little-endian records from byte arrays into structs and classes, and builds
 * a map from logical to physical addresses. Node bytes go through BTreeNode2.Parse, which reads
 * the 101-byte NodeHeader and then reads either 25-byte IndexEntry records with their value bytes
 * or 33-byte LeafEntry child pointers, depending on Level. ExtentMap is filled either from a flat
 * run of key-plus-ExtentHeader records (Load) or by walking nodes through a caller-supplied reader
 * (LoadNodeTree), and Translate then answers address lookups. The superblock, directory,
 * extended-record and timestamp readers are standalone decoders, and LruCache keeps a bounded set
 * of byte arrays keyed by number.
 */
using System;

using System.Collections.Generic;

using Framework;

using Imaging;

namespace ApfsFormat
{

    /// <summary>
    /// Seventeen-byte key: an 8-byte object id, a 1-byte type and an 8-byte offset, in that order
    /// both on disk and in comparison priority.
    /// </summary>
    public struct ApfsKey
    {
        public long ObjectId;
        public ItemType2 KeyType;
        public long Offset;

        /// <summary>
        /// Orders by ObjectId, then KeyType, then Offset, and compares the 64-bit fields as
        /// unsigned, so an ObjectId of -1 (all bits set) sorts after 5 rather than before it.
        /// Returns negative, zero or positive, as CompareTo does.
        /// </summary>
        public int CompareKeys(ApfsKey other)
        {
            if (this.ObjectId != other.ObjectId) {
                return ((ulong)this.ObjectId).CompareTo((ulong)other.ObjectId);
            }
            if (this.KeyType != other.KeyType) {
                return ((byte)this.KeyType).CompareTo((byte)other.KeyType);
            }
            return ((ulong)this.Offset).CompareTo((ulong)other.Offset);
        }

        /// <summary>
        /// Reads 17 bytes starting at offset, so the caller must ensure offset + 17 &lt;=
        /// bytes.Length or BitConverter throws.
        /// </summary>
        public static ApfsKey Read(byte[] bytes, int offset = 0)
        {
            return new ApfsKey {
                ObjectId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset)),
                KeyType = (ItemType2)bytes[offset + 8],
                Offset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 9))
            };
        }
    }

    /// <summary>
    /// 101-byte header at the start of every node buffer: 32 checksum + 16 uuid + 8 + 8 + 16 salt +
    /// 8 + 8 + 4 count + 1 level. BTreeNode2.Parse relies on this total as the start of its entry
    /// array.
    /// </summary>
    public struct NodeHeader
    {
        public byte[] Checksum;
        public Guid Uuid;
        public long Generation;
        public long Version;
        public byte[] Salt;
        public long BlockAddress;
        public long Timestamp;
        public uint EntryCount;
        public byte Level;

        public static NodeHeader Read(byte[] bytes, int offset = 0)
        {
            NodeHeader header = default(NodeHeader);
            int position = offset;
            // Checksum and Salt are copied into new arrays, so later writes to the source buffer
            // do not change the header.
            header.Checksum = new byte[32];
            Array.Copy(bytes, position, header.Checksum, 0, 32);
            position += 32;
            header.Uuid = EndianConverter.ReadGuid(bytes, position);
            position += 16;
            header.Generation = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, position));
            position += 8;
            header.Version = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, position));
            position += 8;
            header.Salt = new byte[16];
            Array.Copy(bytes, position, header.Salt, 0, 16);
            position += 16;
            header.BlockAddress = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, position));
            position += 8;
            header.Timestamp = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, position));
            position += 8;
            header.EntryCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, position));
            position += 4;
            // Level is the last byte read, at offset + 100, and zero marks a leaf in
            // BTreeNode2.IsLeaf.
            header.Level = bytes[position];
            return header;
        }
    }

    /// <summary>
    /// Thirty-three-byte child pointer used in non-leaf nodes: the key, then an 8-byte child
    /// address at +17 and an 8-byte length at +25. LoadNodeTree passes ValueOffset to its node
    /// reader.
    /// </summary>
    public struct LeafEntry
    {
        public ApfsKey Key;
        public long ValueOffset;
        public long ValueLength;

        public static LeafEntry Read(byte[] bytes, int offset)
        {
            return new LeafEntry {
                Key = ApfsKey.Read(bytes, offset),
                ValueOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 17)),
                ValueLength = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 25))
            };
        }
    }

    /// <summary>
    /// Twenty-five-byte leaf record: the key, then a 4-byte value offset and a 4-byte value length.
    /// BTreeNode2.Parse fills Data and FileOffset later, and FileOffset stays -1 when the node's
    /// position in the file is unknown.
    /// </summary>
    public class IndexEntry
    {
        public ApfsKey Key;
        public uint ValueOffset;
        public uint ValueLength;
        public byte[] Data;
        public long FileOffset = -1L;

        public static IndexEntry Read(byte[] bytes, int offset)
        {
            return new IndexEntry {
                Key = ApfsKey.Read(bytes, offset),
                ValueOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, offset + 17)),
                ValueLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, offset + 21)),
                Data = null
            };
        }
    }

    /// <summary>
    /// After Parse only one list is set: Records for leaves (Level 0) and LeafEntries for higher
    /// levels, while the other stays null.
    /// </summary>
    public class BTreeNode2
    {
        public NodeHeader Header;
        public List<LeafEntry> LeafEntries;
        public List<IndexEntry> Records;

        public bool IsLeaf => this.Header.Level == 0;

        /// <summary>
        /// Scans linearly for an exact match on all three key parts. Returns null for a non-leaf
        /// node or when nothing matches, and returns the first match if keys repeat.
        /// </summary>
        public IndexEntry FindRecord(ApfsKey key)
        {
            if (!this.IsLeaf) {
                return null;
            }
            foreach (IndexEntry item in this.Records) {
                if (item.Key.ObjectId == key.ObjectId && item.Key.KeyType == key.KeyType && item.Key.Offset == key.Offset) {
                    return item;
                }
            }
            return null;
        }

        public static BTreeNode2 Parse(byte[] bytes, long nodeFileOffset = -1L)
        {
            BTreeNode2 node = new BTreeNode2();
            node.Header = NodeHeader.Read(bytes);
            // Entries start right after the 101-byte header.
            int offset = 101;
            if (node.IsLeaf) {
                node.Records = new List<IndexEntry>();
                for (int i = 0; i < node.Header.EntryCount; i++) {
                    IndexEntry record = IndexEntry.Read(bytes, offset);
                    if (record.ValueLength > 0u) {
                        // ValueOffset counts from the end of the header. A value offset of 200
                        // puts the data at byte 301 of the node buffer, and with nodeFileOffset
                        // 8192 the record's FileOffset becomes 8493.
                        int dataStart = (int)record.ValueOffset + 101;
                        // The int plus uint sum is computed as a long, so a huge ValueLength
                        // cannot wrap around and pass the bounds test.
                        if (dataStart >= 0 && dataStart + record.ValueLength <= bytes.Length) {
                            record.Data = new byte[record.ValueLength];
                            Array.Copy(bytes, dataStart, record.Data, 0, record.ValueLength);
                            if (nodeFileOffset >= 0) {
                                record.FileOffset = nodeFileOffset + dataStart;
                            }
                        } else {
                            // An out-of-range value is logged and replaced by an empty array
                            // instead of throwing, so one bad record does not lose the rest of the
                            // node.
                            EndianConverter.Log(Messages.ji() + i.ToString() + Messages.jJ() + dataStart.ToString() + Messages.jj());
                            record.Data = Array.Empty<byte>();
                        }
                    } else {
                        record.Data = Array.Empty<byte>();
                    }
                    node.Records.Add(record);
                    // The entry stride is fixed at 25 bytes, because value bytes live elsewhere in
                    // the buffer and do not move the cursor.
                    offset += 25;
                }
            } else {
                node.LeafEntries = new List<LeafEntry>();
                for (int j = 0; j < node.Header.EntryCount; j++) {
                    LeafEntry item = LeafEntry.Read(bytes, offset);
                    node.LeafEntries.Add(item);
                    // Child pointers are 33 bytes each.
                    offset += 33;
                }
            }
            return node;
        }
    }

    /// <summary>
    /// A 48-byte header followed by EntryCount entries of 32 bytes each. Fields are read with
    /// BitConverter in the machine's byte order, without the EndianConverter step the other readers
    /// here use.
    /// </summary>
    public struct ExtentHeader
    {
        public long Length;
        public long Address;
        public long Checksum;
        public long Flags;
        public int Version;
        public int Alignment;
        public int Padding;
        public short EntryCount;
        public short Reserved;
        public ExtentEntry[] Entries;

        public static ExtentHeader Read(byte[] bytes, int off = 0)
        {
            ExtentHeader header = new ExtentHeader {
                Length = BitConverter.ToInt64(bytes, off),
                Address = BitConverter.ToInt64(bytes, off + 8),
                Checksum = BitConverter.ToInt64(bytes, off + 16),
                Flags = BitConverter.ToInt64(bytes, off + 24),
                Version = BitConverter.ToInt32(bytes, off + 32),
                Alignment = BitConverter.ToInt32(bytes, off + 36),
                Padding = BitConverter.ToInt32(bytes, off + 40),
                EntryCount = BitConverter.ToInt16(bytes, off + 44),
                Reserved = BitConverter.ToInt16(bytes, off + 46)
            };
            off += 48;
            // A negative EntryCount gives an empty array, and callers that use Entries[0] check
            // for that first.
            header.Entries = new ExtentEntry[Math.Max((int)header.EntryCount, 0)];
            for (int i = 0; i < header.Entries.Length; i++) {
                header.Entries[i] = ExtentEntry.Read(bytes, off);
                off += 32;
            }
            return header;
        }
    }

    /// <summary>
    /// 32 bytes: address, length, then a 16-byte digest copied into its own array.
    /// </summary>
    public struct ExtentEntry
    {
        public long Address;
        public long Length;
        public byte[] Digest;

        public static ExtentEntry Read(byte[] bytes, int off)
        {
            ExtentEntry result = new ExtentEntry {
                Address = BitConverter.ToInt64(bytes, off),
                Length = BitConverter.ToInt64(bytes, off + 8),
                Digest = new byte[16]
            };
            Array.Copy(bytes, off + 16, result.Digest, 0, 16);
            return result;
        }
    }

    /// <summary>
    /// One mapping stored in ExtentMap, built by AddRange. StartAddress and EndAddress bound the
    /// half-open logical range [start, end).
    /// </summary>
    public class ExtentRange
    {
        public long StartAddress;
        public long EndAddress;
        public long PhysicalStart;
        public long LogicalLength;
        public long Checksum;
        public int EntryCount;
        public ExtentEntry[] Entries;
    }

    public class ExtentMap
    {
        /// <summary>
        /// Keyed by logical start address. SortedList keeps the keys ascending, which Translate's
        /// binary search depends on.
        /// </summary>
        private readonly SortedList<long, ExtentRange> ranges = new SortedList<long, ExtentRange>();

        /// <summary>
        /// Reads back-to-back records, each a 17-byte key followed by an ExtentHeader and its
        /// entries. Stops at the first record whose key type is not ChunkItem or whose entries
        /// would run past validLength. With stripeCount 2 a record takes 17 + 48 + 64 = 129 bytes.
        /// </summary>
        public void Load(byte[] bytes, int validLength)
        {
            // Clamping stops an oversized or negative length from the caller from causing reads
            // past the array.
            validLength = Math.Clamp(validLength, 0, bytes.Length);
            int i = 0;
            // Another record is tried only if at least a key and a bare header (65 bytes) remain.
            while (i + 17 + 48 <= validLength) {
                ApfsKey key = ApfsKey.Read(bytes, i);
                i += 17;
                EndianConverter.Log(Messages.jK() + key.ObjectId.ToString(Messages.Bu()) + Messages.jk() + key.KeyType + Messages.jL() + key.Offset.ToString(Messages.Bu()));
                if (key.KeyType != ItemType2.ChunkItem) {
                    break;
                }
                // Reads the header's EntryCount field (byte 44 of the header) before parsing, so
                // the full record length can be bounds-checked first. A count below 1 would also
                // leave AddRange without an Entries[0].
                int stripeCount = BitConverter.ToInt16(bytes, i + 44);
                if (stripeCount < 1 || i + 48 + stripeCount * 32 > validLength) {
                    EndianConverter.Log(Messages.jl());
                    break;
                }
                ExtentHeader header = ExtentHeader.Read(bytes, i);
                i += 48 + stripeCount * 32;
                AddRange(key.Offset, header);
                EndianConverter.Log(Messages.jM() + key.Offset.ToString(Messages.Bu()) + Messages.jm() + header.Entries[0].Length.ToString(Messages.Bu()) + Messages.jN() + header.Length.ToString(Messages.Bu()));
            }
            EndianConverter.Log(Messages.jn() + ranges.Count.ToString() + Messages.jO());
        }

        /// <summary>
        /// Walks depth-first from node: leaves contribute their ChunkItem records, and inner nodes
        /// load each child through readNode. visited holds child addresses already requested, so an
        /// address seen twice is read only once. A child is entered only when its Level is strictly
        /// below the parent's, which limits the depth to the root's Level even if pointers loop.
        /// </summary>
        public void LoadNodeTree(BTreeNode2 node, Func<long, BTreeNode2> readNode, HashSet<long> visited = null)
        {
            if (visited == null) {
                visited = new HashSet<long>();
            }
            if (node.IsLeaf) {
                foreach (IndexEntry item in node.Records) {
                    // 48 bytes is the smallest ExtentHeader, and the Entries check below guards
                    // AddRange's use of Entries[0].
                    if (item.Key.KeyType == ItemType2.ChunkItem && item.Data != null && item.Data.Length >= 48) {
                        try {
                            ExtentHeader header = ExtentHeader.Read(item.Data);
                            if (header.Entries.Length == 0) {
                                EndianConverter.Log(Messages.jo());
                                continue;
                            }
                            AddRange(item.Key.Offset, header);
                        } catch (Exception ex) {
                            EndianConverter.Log(Messages.jP() + ex.Message);
                        }
                    }
                }
                return;
            }
            foreach (LeafEntry item2 in node.LeafEntries) {
                // HashSet.Add returns false for an address already seen, which skips the read
                // entirely.
                if (visited.Add(item2.ValueOffset)) {
                    BTreeNode2 child = readNode(item2.ValueOffset);
                    // A null child, or a child at the same or a higher level, is dropped without
                    // recursing.
                    if (child != null && child.Header.Level < node.Header.Level) {
                        LoadNodeTree(child, readNode, visited);
                    }
                }
            }
        }

        /// <summary>
        /// Indexer assignment replaces any range already stored at the same start, so the last
        /// record for a start address wins. PhysicalStart is taken from the first entry's Length
        /// field.
        /// </summary>
        private void AddRange(long chunkTreeLogical, ExtentHeader value)
        {
            ranges[chunkTreeLogical] = new ExtentRange {
                StartAddress = chunkTreeLogical,
                EndAddress = chunkTreeLogical + value.Length,
                LogicalLength = value.Length,
                PhysicalStart = value.Entries[0].Length,
                Checksum = value.Checksum,
                EntryCount = value.EntryCount,
                Entries = value.Entries
            };
        }

        /// <summary>
        /// Finds by binary search the range with the greatest start at or below logicalAddr, then
        /// maps linearly within it. Example: with ranges starting at 0 (length 4096, PhysicalStart
        /// 8192) and at 10000, address 100 gives 8192 + 100 = 8292. Address 5000 falls past the
        /// first range's end of 4096 and gives -1, and a negative address finds no start and gives
        /// -1.
        /// </summary>
        public long Translate(long logicalAddr)
        {
            IList<long> keys = ranges.Keys;
            int low = 0;
            int high = keys.Count - 1;
            int found = -1;
            while (low <= high) {
                int mid = (low + high) / 2;
                // On a hit the search keeps looking to the right for a larger qualifying start, so
                // found ends at the last key <= logicalAddr.
                if (keys[mid] <= logicalAddr) {
                    found = mid;
                    low = mid + 1;
                } else {
                    high = mid - 1;
                }
            }
            if (found < 0) {
                return -1L;
            }
            ExtentRange range = ranges.Values[found];
            // Gaps between ranges are not mapped, because EndAddress is exclusive.
            if (logicalAddr >= range.EndAddress) {
                return -1L;
            }
            return range.PhysicalStart + (logicalAddr - range.StartAddress);
        }

        public int RangeCount => ranges.Count;
    }

    /// <summary>
    /// Fixed layout: key at 0, child id at 17, flags at 25, name length at 27, kind byte at 29 and
    /// a UTF-8 name from 30. The buffer needs at least 30 bytes or BitConverter or the indexing
    /// throws.
    /// </summary>
    public struct DirectoryRecord
    {
        public ApfsKey Key;
        public long ChildId;
        public short Flags;
        public short NameLength;
        public Level Kind;
        public string Name;

        public static DirectoryRecord Read(byte[] data)
        {
            int offset = 0;
            DirectoryRecord record = new DirectoryRecord {
                Key = ApfsKey.Read(data, offset),
                ChildId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 17)),
                Flags = (short)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 25)),
                NameLength = (short)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 27)),
                Kind = (Level)data[offset + 29]
            };
            // A zero or negative length, or a name that runs past the buffer, gives the fallback
            // string instead of an exception. For example, NameLength 10 needs data.Length >= 40.
            if (record.NameLength > 0 && offset + 30 + record.NameLength <= data.Length) {
                record.Name = System.Text.Encoding.UTF8.GetString(data, offset + 30, record.NameLength);
            } else {
                record.Name = Messages.aC();
            }
            return record;
        }
    }

    /// <summary>
    /// 160-byte block: five 8-byte fields, four 4-byte fields and three 8-byte ids fill bytes 0 to
    /// 79. Four counters run to byte 112, then four 12-byte timestamps run to byte 160.
    /// VolumeSuperblock reads this same layout at the start of its buffer.
    /// </summary>
    public struct ContainerSuperblock2
    {
        public long ObjectId;
        public long TransactionId;
        public long ContainerSize;
        public long NextObjectId;
        public long CheckpointArea;
        public int BlockSize;
        public int MaxVolumes;
        public int VolumeCount;
        public int Flags;
        public long SpacemanId;
        public long OmapId;
        public long ReaperId;
        public long[] Counters;
        public Timestamp CreatedAt;
        public Timestamp ModifiedAt;
        public Timestamp MountedAt;
        public Timestamp UnmountedAt;

        /// <summary>
        /// Tests bit 15 of Flags.
        /// </summary>
        public readonly bool HasExtraFlag => (this.Flags & 0x8000) != 0;

        public static ContainerSuperblock2 Read(byte[] data)
        {
            int offset = 0;
            ContainerSuperblock2 result = default(ContainerSuperblock2);
            result.ObjectId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset));
            result.TransactionId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 8));
            result.ContainerSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 16));
            result.NextObjectId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 24));
            result.CheckpointArea = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 32));
            result.BlockSize = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 40));
            result.MaxVolumes = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 44));
            result.VolumeCount = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 48));
            result.Flags = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 52));
            result.SpacemanId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 56));
            result.OmapId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 64));
            result.ReaperId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 72));
            result.Counters = new long[4]
            {
                (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 80)),
                (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 88)),
                (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 96)),
                (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 104))
            };
            result.CreatedAt = Timestamp.Read(data, offset + 112);
            result.ModifiedAt = Timestamp.Read(data, offset + 124);
            result.MountedAt = Timestamp.Read(data, offset + 136);
            result.UnmountedAt = Timestamp.Read(data, offset + 148);
            return result;
        }
    }

    /// <summary>
    /// 12 bytes: 8-byte seconds, then 4-byte nanoseconds, counted from the Unix epoch in UTC.
    /// </summary>
    public struct Timestamp
    {
        public long Seconds;
        public int Nanoseconds;

        public static Timestamp Read(byte[] data, int off)
        {
            return new Timestamp {
                Seconds = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, off)),
                Nanoseconds = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, off + 8))
            };
        }

        /// <summary>
        /// Converts to UTC, truncating nanoseconds to 100-ns ticks, so 1,550 ns adds 15 ticks.
        /// Seconds outside DateTime's range make AddSeconds throw, and the catch then returns the
        /// epoch itself.
        /// </summary>
        public readonly DateTime ToDateTime()
        {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try {
                DateTime t = epoch.AddSeconds(Seconds);
                return t.AddTicks(Nanoseconds / 100);
            } catch {
                return epoch;
            }
        }
    }

    /// <summary>
    /// A 21-byte fixed part (two ids, type, flags, reserved, storage byte), followed either by
    /// inline bytes or by four 8-byte values, depending on Storage.
    /// </summary>
    public struct ExtendedRecord
    {
        public long ObjectId;
        public long ParentId;
        public byte Type;
        public byte Flags;
        public short Reserved;
        public byte Storage;
        public long Size;
        public long Allocated;
        public long Created;
        public long Modified;
        public long Changed;
        public byte[] InlineData;

        public readonly bool IsInline => this.Storage == 0;

        public readonly bool IsIndirect => this.Storage == 1;

        public static ExtendedRecord Read(byte[] bytes)
        {
            int offset = 0;
            ExtendedRecord result = new ExtendedRecord {
                ObjectId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset)),
                ParentId = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 8)),
                Type = bytes[offset + 16],
                Flags = bytes[offset + 17],
                Reserved = (short)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, offset + 18)),
                Storage = bytes[offset + 20]
            };
            // Storage 0 copies everything after byte 21 as InlineData. A 30-byte buffer gives 9
            // bytes, a buffer of 21 bytes or fewer gives an empty array, and the numeric fields
            // stay zero.
            if (result.IsInline) {
                result.InlineData = new byte[Math.Max(bytes.Length - (offset + 21), 0)];
                Array.Copy(bytes, offset + 21, result.InlineData, 0, result.InlineData.Length);
            } else {
                // Any Storage other than 0 takes this branch, which needs a buffer of at least 53
                // bytes.
                result.Size = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 21));
                result.Allocated = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 29));
                result.Created = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 37));
                result.Modified = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 45));
            }
            return result;
        }
    }

    /// <summary>
    /// A 160-byte container-style prefix, then volume fields from byte 160. The header part needs
    /// 239 bytes, and the identity, counts and timestamps are read only when the buffer holds at
    /// least 439.
    /// </summary>
    public struct VolumeSuperblock
    {
        public ContainerSuperblock2 Container;
        public long ReadOnlyFeatures;
        public long Features;
        public long Mounts;
        public long IncompatFeatures;
        public long ReservedBlocks;
        public long Flags;
        public int RootTreeType;
        public ApfsKey RootKey;
        public byte Role;
        public byte Reserved;
        public long Encryption;
        public byte[] VolumeUuid;
        public byte[] ChangeUuid;
        public byte[] Salt;
        public long FileCount;
        public long DirectoryCount;
        public long SymlinkCount;
        public long OtherCount;
        public Timestamp CreatedTime;
        public Timestamp ModifiedTime;
        public Timestamp UnmountTime;
        public Timestamp BackupTime;

        /// <summary>
        /// Tests bit 0 of Flags.
        /// </summary>
        public readonly bool IsRestricted => ((ulong)this.Flags & 1uL) != 0;

        public static VolumeSuperblock Read(byte[] bytes)
        {
            // Byte 238 (offset 160 + 78, the Reserved byte) is the last byte read before the
            // second length check.
            if (bytes.Length < 239) {
                throw new Exception(Messages.jp());
            }
            int offset = 0;
            ContainerSuperblock2 container = ContainerSuperblock2.Read(bytes);
            offset += 160;
            VolumeSuperblock result = new VolumeSuperblock {
                Container = container,
                Features = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset)),
                ReadOnlyFeatures = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 8)),
                IncompatFeatures = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 16)),
                Mounts = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 32)),
                ReservedBlocks = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 40)),
                Flags = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 48)),
                RootTreeType = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, offset + 56)),
                RootKey = ApfsKey.Read(bytes, offset + 60),
                Role = bytes[offset + 77],
                Reserved = bytes[offset + 78],
                VolumeUuid = new byte[16],
                ChangeUuid = new byte[16],
                Salt = new byte[16]
            };
            // A shorter buffer returns with Encryption, the counts and the timestamps at zero and
            // all three 16-byte arrays zero-filled.
            if (bytes.Length < 439) {
                return result;
            }
            result.Encryption = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 79));
            Array.Copy(bytes, offset + 87, result.VolumeUuid, 0, 16);
            Array.Copy(bytes, offset + 103, result.ChangeUuid, 0, 16);
            Array.Copy(bytes, offset + 119, result.Salt, 0, 16);
            result.FileCount = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 135));
            result.DirectoryCount = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 143));
            result.SymlinkCount = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 151));
            result.OtherCount = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(bytes, offset + 159));
            result.CreatedTime = Timestamp.Read(bytes, offset + 167);
            result.ModifiedTime = Timestamp.Read(bytes, offset + 179);
            result.UnmountTime = Timestamp.Read(bytes, offset + 191);
            result.BackupTime = Timestamp.Read(bytes, offset + 203);
            return result;
        }
    }

}

namespace DiskDigger.FileSystem.Apfs
{

    /// <summary>
    /// Records starts as an empty list so callers can append without a null check, and Offset
    /// starts at -1.
    /// </summary>
    internal class FileEntry2 : ViewModels.FolderItem
    {
        public ulong Id;
        public ulong Size5;
        public DiskDigger.FileSystem.Apfs.ItemType Kind4;
        public ulong ParentId;
        public Imaging.CompressedStreamHeader Node;
        public List<ApfsFormat.Offsets> Records = new List<ApfsFormat.Offsets>();
        public long Offset = -1L;
    }

}

namespace ApfsFormat
{

    internal class BlockBuffer
    {
        public byte[] Data;
        public ulong Id;
        public long Offset;
    }

    /// <summary>
    /// ExtentId starts at -1, unlike the other numeric fields, which start at zero.
    /// </summary>
    internal class InodeRecord
    {
        public ulong Id;
        public ulong ParentId;
        public ulong DataId;
        public long ExtentId = -1L;
        public long Size;
        public uint Flags;
        public uint LinkCount;
        public uint Mode;
        public ulong OwnerId;
        public ulong GroupId;
        public uint Owner;
        public uint Group;
        public ushort Permissions;
        public ulong Rdev;
        public DateTime CreatedAt;
        public DateTime ModifiedAt;
        public DateTime ChangedAt;
        public DateTime AccessedAt;
    }

    /// <summary>
    /// Bounded map from long keys to byte arrays with least-recently-used eviction. entries holds
    /// the values, order lists keys from oldest to newest use, and nodes points at each key's list
    /// node so a hit can move it to the end in constant time. All three must change together.
    /// </summary>
    internal class LruCache
    {
        private readonly int capacity;
        private readonly Dictionary<long, LinkedListNode<long>> nodes;
        private readonly LinkedList<long> order;
        private readonly Dictionary<long, byte[]> entries;

        public LruCache(int maxEntries)
        {
            this.capacity = maxEntries;
            this.nodes = new Dictionary<long, LinkedListNode<long>>();
            this.entries = new Dictionary<long, byte[]>();
            this.order = new LinkedList<long>();
        }

        public void Clear()
        {
            this.nodes.Clear();
            this.entries.Clear();
            this.order.Clear();
        }

        /// <summary>
        /// On a miss, generator runs once and its result is cached, even when it is null. If
        /// generator throws, nothing is cached.
        /// </summary>
        public byte[] GetOrAdd(long key, Func<long, byte[]> generator)
        {
            byte[] value;
            if (this.TryGet(key, out value)) {
                return value;
            }
            byte[] array = generator(key);
            this.Add(key, array);
            return array;
        }

        public bool TryGet(long key, out byte[] value)
        {
            if (this.entries.TryGetValue(key, out value)) {
                // A hit moves the key to the newest end, which protects it from the next eviction.
                this.order.Remove(this.nodes[key]);
                this.order.AddLast(this.nodes[key]);
                return true;
            }
            return false;
        }

        public void Add(long key, byte[] value)
        {
            // An existing key keeps its old value and its position, because Add never overwrites.
            if (this.entries.ContainsKey(key)) {
                return;
            }
            // Evicts only the single oldest key, so the count stays at capacity. With a capacity
            // of 0 or less, the first Add evicts nothing because the list is empty, and each later
            // Add evicts the previous key, leaving one entry.
            if (this.entries.Count >= this.capacity && this.order.First != null) {
                long oldest = this.order.First.Value;
                this.order.RemoveFirst();
                this.nodes.Remove(oldest);
                this.entries.Remove(oldest);
            }
            this.entries[key] = value;
            this.nodes[key] = this.order.AddLast(key);
        }
    }

    /// <summary>
    /// Immutable unsigned start and length. The constructor takes start first, although Length is
    /// declared first.
    /// </summary>
    internal readonly struct ByteRange
    {
        public readonly ulong Length;
        public readonly ulong Start;

        public ByteRange(ulong start, ulong length)
        {
            this.Start = start;
            this.Length = length;
        }
    }
}
