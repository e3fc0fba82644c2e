/*
 * Reads APFS on-disk objects from a caller-supplied byte buffer into plain fields and lists those
 * fields through a PropertyWriter. ObjectHeader decodes the common header at a given offset.
 * SpaceManagerHeader and ContainerSuperblock2 run that base constructor first, then read their own
 * fields with a running cursor that starts 32 bytes past the same offset. VerifyChecksum is a
 * separate static check over a raw block, and no constructor here calls it. WriteFields chains
 * from base to derived, so header values always come first. ContainerSuperblock2 can stop partway,
 * and its IsParsed flag tells WriteFields whether its arrays and tail fields exist.
 */
using System;

namespace App.Views {
    // Ref: https://github.com/libyal/libfsapfs/blob/main/documentation/Apple%20File%20System%20(APFS).asciidoc#31-object_header
    public class ObjectHeader : ViewModels.FolderItem {
        /// <summary>
        /// Holds the off argument unchanged. The constructor never uses it to locate data, which is
        /// found through offset instead.
        /// </summary>
        public long Address;
        public ulong ObjectId;
        public ulong Checksum;
        public ulong TransactionId;
        /// <summary>
        /// The 16-bit value is cast straight to the enum, so a type number with no named member is
        /// still stored and prints as a number through ToString.
        /// </summary>
        public ApfsFormat.BlockType ObjectType;
        public ushort Flags;
        public ApfsFormat.BlockType ObjectSubtype;

        /// <summary>
        /// Reads 30 bytes from data[offset] onward: three 64-bit words, then three 16-bit words.
        /// BitConverter throws if the buffer ends before offset + 30. The buffer is not kept, so
        /// the object does not depend on it afterwards. Derived classes still start their own
        /// fields at offset + 32.
        /// </summary>
        public ObjectHeader(long off, byte[] data, int offset) {
            this.Address = off;
            int o = offset;
            // Checksum comes first on disk, before ObjectId, even though the fields are declared
            // in a different order.
            this.Checksum = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ObjectId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.TransactionId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            ObjectType = (ApfsFormat.BlockType)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, o));
            o += 2;
            Flags = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, o));
            o += 2;
            this.ObjectSubtype = (ApfsFormat.BlockType)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, o));
            o += 2;
        }

        /// <summary>
        /// Works on the raw bytes at offset, not on the Checksum field. It returns false instead of
        /// throwing when length is under 32 or not a multiple of 4, when offset is negative, or
        /// when the range runs past the end of data. Otherwise it returns true only when both
        /// Fletcher sums reach zero with the stored checksum folded in.
        /// </summary>
        public static bool VerifyChecksum(byte[] data, int offset, int length) {
            // Ref: https://github.com/libyal/libfsapfs/blob/main/documentation/Apple%20File%20System%20(APFS).asciidoc#37-checksum
            // The checksum is calculated using Fletcher64
            if (length < 32 || length % 4 != 0 || offset < 0 || offset + length > data.Length)
                return false;

            // sum1 accumulates 32-bit words and sum2 accumulates the running sum1. Both are kept
            // modulo uint.MaxValue (2^32 − 1), so each stays below 2^32 and adding another word
            // can never overflow a ulong.
            ulong sum1 = 0;
            ulong sum2 = 0;

            // calculate over the data, except for the checksum field at the front
            for (int k = 8; k < length; k += 4) {
                // For a 4096-byte block, this loop reads the 1022 words from byte 8 up to byte
                // 4092. The two checksum words at bytes 0 and 4 are left for the second loop.
                sum1 = (sum1 + Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + k))) % uint.MaxValue;
                sum2 = (sum2 + sum1) % uint.MaxValue;
            }

            // We need to set the checksum field such that we result in a zero checksum
            for (int k = 0; k < 8; k += 4) {
                // The stored checksum is defined to cancel the sums of the words before it, so it
                // has to be folded in after them. In any other order, a valid block would not
                // bring both sums to zero.
                sum1 = (sum1 + Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + k))) % uint.MaxValue;
                sum2 = (sum2 + sum1) % uint.MaxValue;
            }

            // Any non-zero checksum is bad
            return (sum1 == 0 && sum2 == 0);
        }

        /// <summary>
        /// Emits the header fields as label/value pairs, with labels taken from Framework.Messages.
        /// Checksum and Address are not written. Both overrides call this first.
        /// </summary>
        public virtual void WriteFields(App.Errors.PropertyWriter writer) {
            // Unsigned values are cast to long to match the writer's long overload.
            writer.Add(Framework.Messages.aNM(), (long)ObjectId, true);
            writer.Add(Framework.Messages.aNm(), (long)TransactionId, true);
            writer.Add(Framework.Messages.aNN(), ObjectType.ToString());
            writer.Add(Framework.Messages.aNn(), (long)Flags, true);
            writer.Add(Framework.Messages.aNO(), ObjectSubtype.ToString());
        }
    }


    /// <summary>
    /// Holds the space manager's geometry and counters: four 32-bit values, then five 64-bit
    /// values, read from offset + 32 through offset + 88. There is no magic or range check, so any
    /// bytes produce an object.
    /// </summary>
    public class SpaceManagerHeader : ObjectHeader {
        public uint BlockSize;
        public uint BlocksPerChunk;
        public uint ChunksPerGroup;
        public uint GroupsPerDevice;
        public ulong DeviceBlockCount;
        public ulong FreeBlockCount;
        public ulong ChunkCount;
        public ulong GroupCount;
        public ulong ReservedBlockCount;

        public SpaceManagerHeader(long off, byte[] data, int offset)
            : base(off, data, offset) {
            // Skips the 32-byte object header that the base constructor has already read.
            int o = offset + 32;
            BlockSize = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            BlocksPerChunk = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            ChunksPerGroup = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            GroupsPerDevice = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            DeviceBlockCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            FreeBlockCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            ChunkCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            GroupCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            ReservedBlockCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
        }

        /// <summary>
        /// Lists the header fields through the base call, then the nine space manager values in
        /// read order.
        /// </summary>
        public override void WriteFields(App.Errors.PropertyWriter writer) {
            base.WriteFields(writer);
            writer.Add(Framework.Messages.aOJ(), (long)BlockSize, true);
            writer.Add(Framework.Messages.aOj(), (long)BlocksPerChunk, true);
            writer.Add(Framework.Messages.aOK(), (long)ChunksPerGroup, true);
            writer.Add(Framework.Messages.aOk(), (long)GroupsPerDevice, true);
            writer.Add(Framework.Messages.aOL(), (long)DeviceBlockCount, true);
            writer.Add(Framework.Messages.aOl(), (long)FreeBlockCount, true);
            writer.Add(Framework.Messages.aOM(), (long)ChunkCount, true);
            writer.Add(Framework.Messages.aOm(), (long)GroupCount, true);
            writer.Add(Framework.Messages.aON(), (long)ReservedBlockCount, true);
        }
    }


    /// <summary>
    /// Decodes a container superblock in stages: a magic check, the fixed fields up to
    /// MaxFileSystems, a range check on that count, and then the arrays and tail fields. A full
    /// parse reads bytes up to offset + 1384. Returning early after either check leaves all later
    /// fields at their defaults and IsParsed false.
    /// </summary>
    public class ContainerSuperblock2 : ObjectHeader {
        /// <summary>
        /// Set only at the end of a complete parse. WriteFields uses it to skip the arrays, which
        /// are still null after an early return.
        /// </summary>
        public bool IsParsed = false;
        public string Magic;
        public uint BlockSize;
        public long BlockCount;
        public ulong Features;
        public ulong ReadonlyCompatibleFeatures;
        public ulong IncompatibleFeatures;
        public Guid Uuid;
        public ulong NextObjectId;
        public ulong NextTransactionId;
        public uint CheckpointDescBlocks;
        public uint CheckpointDataBlocks;
        public ulong CheckpointDescBase;
        public ulong CheckpointDataBase;
        public uint CheckpointDescNext;
        public uint CheckpointDataNext;
        public uint CheckpointDescIndex;
        public uint CheckpointDescLength;
        public uint CheckpointDataIndex;
        public uint CheckpointDataLength;
        public long SpaceManagerOid;
        public long ObjectMapOid;
        public long ReaperOid;
        public uint TestType;
        public uint MaxFileSystems;

        /// <summary>
        /// Always 100 entries, filled from disk regardless of MaxFileSystems, so slots beyond that
        /// count are read as well.
        /// </summary>
        public long[] FileSystemOids;

        /// <summary>
        /// Thirty-two 64-bit counters, read from the 256 bytes after the file system table.
        /// </summary>
        public long[] Counters;
        public ulong BlockedOutStart;
        public ulong BlockedOutCount;
        public ulong EvictMappingTreeOid;
        public ulong Flags4;
        public ulong EfiJumpstart;
        public Guid FusionUuid;
        public ulong KeylockerStart;
        public ulong KeylockerCount;

        /// <summary>
        /// Four 64-bit words read as one 32-byte block.
        /// </summary>
        public ulong[] EphemeralInfo;

        public ulong TestObjectId;
        public ulong FusionSetOid;
        public ulong WritebackCacheOid;
        public ulong WritebackCacheSize;
        public ulong ReservedFlags;


        public ContainerSuperblock2(long off, byte[] data, int offset)
             : base(off, data, offset) {
            // Fields start after the 32-byte object header, so Magic occupies offset + 32 to
            // offset + 36.
            int o = offset + 32;
            this.Magic = System.Text.Encoding.ASCII.GetString(data, o, 4);
            o += 4;
            // On a mismatch, only the header and Magic are filled. BlockSize and every later field
            // stay at their defaults.
            if (!this.Magic.Equals(Framework.Messages.anp()))
                return;
            this.BlockSize = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.BlockCount = (long)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.Features = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ReadonlyCompatibleFeatures = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.IncompatibleFeatures = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            // EndianConverter.Swap builds the Guid from the bytes at o, and the cursor then moves
            // past all 16 of them.
            this.Uuid = Imaging.EndianConverter.Swap(data, o);
            o += 16;
            this.NextObjectId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.NextTransactionId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.CheckpointDescBlocks = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.CheckpointDataBlocks = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.CheckpointDescBase = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.CheckpointDataBase = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.CheckpointDescNext = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.CheckpointDataNext = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.CheckpointDescIndex = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.CheckpointDescLength = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.CheckpointDataIndex = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.CheckpointDataLength = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.SpaceManagerOid = (long)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ObjectMapOid = (long)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ReaperOid = (long)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.TestType = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.MaxFileSystems = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            // Accepts only 1 to 100. For example, a value of 0 or 101 logs a message and returns
            // with FileSystemOids, Counters and EphemeralInfo still null. At this point the cursor
            // sits at offset + 184.
            if (this.MaxFileSystems < 1 || this.MaxFileSystems > 100) {
                Imaging.EndianConverter.Log(Framework.Messages.anQ());
                return;
            }
            // The table is read at o + i * 8, and the cursor is then advanced once by 800 (100 ×
            // 8). If the size ever changes, the loop bound and this jump must change together.
            this.FileSystemOids = new long[100];
            for (int i = 0; i < 100; i++)
                this.FileSystemOids[i] = (long)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o + i * 8));
            o += 800;
            // Likewise 32 × 8 = 256 bytes, which moves the cursor from offset + 984 to offset +
            // 1240.
            this.Counters = new long[32];
            for (int i = 0; i < 32; i++)
                this.Counters[i] = (long)Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o + i * 8));
            o += 256;
            this.BlockedOutStart = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.BlockedOutCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.EvictMappingTreeOid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.Flags4 = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.EfiJumpstart = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.FusionUuid = Imaging.EndianConverter.Swap(data, o);
            o += 16;
            this.KeylockerStart = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.KeylockerCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            // 4 × 8 = 32 bytes, from offset + 1312 to offset + 1344.
            this.EphemeralInfo = new ulong[4];
            for (int i = 0; i < 4; i++)
                this.EphemeralInfo[i] = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o + i * 8));
            o += 32;
            this.TestObjectId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.FusionSetOid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.WritebackCacheOid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.WritebackCacheSize = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ReservedFlags = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            // The cursor ends at offset + 1384, the total span a complete parse needs from the
            // buffer.
            o += 8;

            // Reached only after every read above has completed without throwing.
            this.IsParsed = true;
        }

        /// <summary>
        /// Tests bit 0x0004 of Flags4. Flags4 stays zero unless the parse completed, so this is
        /// false after an early return. The property uses new rather than override, so code holding
        /// a FolderItem reference sees the base member, not this one.
        /// </summary>
        public new bool IsExpanded {
            get { return (Flags4 & 0x0004) != 0; }
        }

        /// <summary>
        /// Writes the header and fixed fields unconditionally. After an early return these values
        /// are zero.
        /// </summary>
        public override void WriteFields(App.Errors.PropertyWriter writer) {
            base.WriteFields(writer);
            writer.Add(Framework.Messages.HR(), Magic);
            writer.Add(Framework.Messages.aKp(), (long)BlockSize, true);
            writer.Add(Framework.Messages.anq(), BlockCount, true);
            writer.Add(Framework.Messages.anR(), (long)Features, true);
            writer.Add(Framework.Messages.anr(), (long)ReadonlyCompatibleFeatures, true);
            writer.Add(Framework.Messages.anS(), (long)IncompatibleFeatures, true);
            writer.Add(Framework.Messages.Pf(), Uuid.ToString());
            writer.Add(Framework.Messages.ans(), (long)NextObjectId, true);
            writer.Add(Framework.Messages.anT(), (long)NextTransactionId, true);
            writer.Add(Framework.Messages.ant(), (long)CheckpointDescBlocks, true);
            writer.Add(Framework.Messages.anU(), (long)CheckpointDataBlocks, true);
            writer.Add(Framework.Messages.anu(), (long)CheckpointDescBase, true);
            writer.Add(Framework.Messages.anV(), (long)CheckpointDataBase, true);
            writer.Add(Framework.Messages.anv(), (long)CheckpointDescNext, true);
            writer.Add(Framework.Messages.anW(), (long)CheckpointDataNext, true);
            writer.Add(Framework.Messages.anw(), (long)CheckpointDescIndex, true);
            writer.Add(Framework.Messages.anX(), (long)CheckpointDescLength, true);
            writer.Add(Framework.Messages.anx(), (long)CheckpointDataIndex, true);
            writer.Add(Framework.Messages.anY(), (long)CheckpointDataLength, true);
            writer.Add(Framework.Messages.any(), (long)SpaceManagerOid, true);
            writer.Add(Framework.Messages.anZ(), (long)ObjectMapOid, true);
            writer.Add(Framework.Messages.anz(), (long)ReaperOid, true);
            writer.Add(Framework.Messages.aOA(), (long)TestType, true);
            writer.Add(Framework.Messages.aOa(), (long)MaxFileSystems, true);
            // Guards the arrays, which are null unless the parse completed. Each array element is
            // labelled with a Messages prefix followed by its index; for example, index 3 gets
            // that prefix plus "3".
            if (IsParsed) {
                for (int xx = 0; xx < FileSystemOids.Length; xx++)
                    writer.Add(Framework.Messages.aOB() + xx.ToString(), (long)FileSystemOids[xx], true);
                for (int xx = 0; xx < Counters.Length; xx++)
                    writer.Add(Framework.Messages.aOb() + xx.ToString(), (long)Counters[xx], true);
                writer.Add(Framework.Messages.aOC(), (long)BlockedOutStart, true);
                writer.Add(Framework.Messages.aOc(), (long)BlockedOutCount, true);
                writer.Add(Framework.Messages.aOD(), (long)EvictMappingTreeOid, true);
                writer.Add(Framework.Messages.aOd(), (long)Flags4, true);
                writer.Add(Framework.Messages.aOE(), (long)EfiJumpstart, true);
                writer.Add(Framework.Messages.aOe(), FusionUuid.ToString());
                writer.Add(Framework.Messages.aOF(), (long)KeylockerStart, true);
                writer.Add(Framework.Messages.aOf(), (long)KeylockerCount, true);
                for (int xx = 0; xx < EphemeralInfo.Length; xx++)
                    writer.Add(Framework.Messages.aOG() + xx.ToString(), (long)EphemeralInfo[xx], true);
                writer.Add(Framework.Messages.aOg(), (long)TestObjectId, true);
                writer.Add(Framework.Messages.aOH(), (long)FusionSetOid, true);
                writer.Add(Framework.Messages.aOh(), (long)WritebackCacheOid, true);
                writer.Add(Framework.Messages.aOI(), (long)WritebackCacheSize, true);
                writer.Add(Framework.Messages.aOi(), (long)ReservedFlags, true);
            }
        }
    }
}
