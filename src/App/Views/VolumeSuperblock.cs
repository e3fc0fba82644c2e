/*
 * Decodes an APFS volume superblock from a byte buffer and lists its fields. The base ObjectHeader
 * constructor reads the common header. A running cursor then walks from offset + 32 through a
 * magic check and a fixed sequence of fields, ending at offset + 984. Nested ModifiedBy and
 * WrappedCryptoState objects each decode their own slice while the cursor is moved past it here,
 * so the step sizes here must match their layouts. Three hiding properties derive flags from
 * Flags5 and IncompatibleFeatures, and WriteFields emits everything after the header values.
 */
using System;

namespace App.Views {
    /// <summary>
    /// Construction either stops after the magic check with most fields at their defaults, or reads
    /// the whole span. IsParsed records which of the two happened.
    /// </summary>
    public class VolumeSuperblock : ObjectHeader {
        /// <summary>
        /// Set true only as the last step of a complete parse.
        /// </summary>
        public bool IsParsed = false;
        public string Magic;
        public string VolumeName;
        public uint FsIndex;
        public ulong Features;
        public ulong ReadonlyCompatibleFeatures;
        public ulong IncompatibleFeatures;
        public DateTime UnmountTime;
        public ulong ReservedBlockCount;
        public ulong QuotaBlockCount;
        public ulong AllocBlockCount;
        public Compression.WrappedCryptoState MetaCryptoState;
        public uint RootTreeType;
        public uint ExtentrefTreeType;
        public uint SnapMetaTreeType;

        public ulong RootTreeOid;
        public ulong ExtentrefTreeOid;
        public ulong SnapMetaTreeOid;
        public ulong RevertToXid;

        public ulong RevertToSblockOid;
        public ulong NextObjectId;
        public ulong FileCount;
        public ulong DirectoryCount;
        public ulong SymlinkCount;
        public ulong OtherFsObjectCount;
        public ulong SnapshotCount;
        public ulong TotalBlocksAlloced;
        public ulong TotalBlocksFreed;
        public ulong ReservedCounter;
        public Guid Uuid;

        public DateTime LastModified;

        public ulong Flags5;

        public uint NextDocumentId;
        public Compression.ModifiedBy FormattedBy;
        /// <summary>
        /// Holds eight entries once construction completes, each decoded from 48 bytes.
        /// </summary>
        public Compression.ModifiedBy[] ModifiedBy;

        public ushort Role;
        public ulong RootToXid;

        public ulong CloneInfoId;

        public VolumeSuperblock(long off, byte[] data, int offset)
             : base(off, data, offset) {
            // Skips the 32-byte header that the base constructor has already decoded.
            int o = offset + 32;
            this.Magic = System.Text.Encoding.ASCII.GetString(data, o, 4);
            o += 4;
            // On a mismatch the constructor returns with MetaCryptoState, FormattedBy and
            // ModifiedBy still null.
            if (!this.Magic.Equals(Framework.Messages.aOn()))
                return;
            this.FsIndex = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.Features = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ReadonlyCompatibleFeatures = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.IncompatibleFeatures = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            // The raw 64-bit timestamp is handed to ApfsVolume.ToDateTime for conversion.
            this.UnmountTime = ApfsRecovery.ApfsVolume.ToDateTime(Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o)));
            o += 8;
            this.ReservedBlockCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.QuotaBlockCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.AllocBlockCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            // The WrappedCryptoState constructor reads 18 bytes, but the cursor advances 20, so
            // two trailing bytes of this region are skipped. The tree types then start at offset +
            // 116.
            this.MetaCryptoState = new Compression.WrappedCryptoState(data, o);
            o += 20;
            this.RootTreeType = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.ExtentrefTreeType = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.SnapMetaTreeType = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            this.RootTreeOid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ExtentrefTreeOid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.SnapMetaTreeOid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.RevertToXid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.RevertToSblockOid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.NextObjectId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.FileCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.DirectoryCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.SymlinkCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.OtherFsObjectCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.SnapshotCount = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.TotalBlocksAlloced = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.TotalBlocksFreed = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ReservedCounter = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.Uuid = Imaging.EndianConverter.Swap(data, o);
            o += 16;
            // Uses the same conversion as UnmountTime, with an explicit cast to DateTime.
            this.LastModified = (DateTime)ApfsRecovery.ApfsVolume.ToDateTime(Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o)));
            o += 8;
            this.Flags5 = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            // FormattedBy is one 48-byte record at offset + 272. The eight ModifiedBy records
            // follow, 384 bytes in all, ending at offset + 704.
            this.FormattedBy = new Compression.ModifiedBy(data, o);
            o += 48;
            this.ModifiedBy = new Compression.ModifiedBy[8];
            for (int i = 0; i < ModifiedBy.Length; i++) {
                this.ModifiedBy[i] = new Compression.ModifiedBy(data, o);
                o += 48;
            }
            // The name field is the 256 bytes from offset + 704. The ASCII text passes through
            // CleanText and then has surrounding white space trimmed.
            this.VolumeName = Imaging.EndianConverter.CleanText(System.Text.Encoding.ASCII.GetString(data, o, 256)).Trim();
            o += 256;
            this.NextDocumentId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, o));
            o += 4;
            // Role is a 16-bit value at offset + 964.
            this.Role = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, o));
            o += 2;
            // Skips the two bytes after Role without storing them, which keeps RootToXid at offset
            // + 968.
            o += 2;
            this.RootToXid = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;
            this.CloneInfoId = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, o));
            o += 8;

            // Reached only when every read has succeeded, with the cursor at offset + 984.
            this.IsParsed = true;
        }

        /// <summary>
        /// True when bit 0x0001 of Flags5 is clear, the opposite polarity to the container's
        /// IsExpanded. For example, Flags5 = 1 gives false, and an unparsed object (Flags5 = 0)
        /// gives true. Like the other two properties here, it hides the base member rather than
        /// overriding it.
        /// </summary>
        public new bool IsExpanded {
            get { return (this.Flags5 & 0x0001) == 0; }
        }

        /// <summary>
        /// The mask 0x0009 tests two bits at once. IncompatibleFeatures = 0x8 or 0x1 gives true,
        /// while 0x2 gives false.
        /// </summary>
        public new bool IsSelected {
            get { return (this.IncompatibleFeatures & 0x0009) != 0; }
        }

        /// <summary>
        /// Tests bit 0x0020 of IncompatibleFeatures and returns the result as a bool.
        /// </summary>
        public new bool Description {
            get { return (this.IncompatibleFeatures & 0x0020) != 0; }
        }

        /// <summary>
        /// Expects a parse that got past the magic check, because it calls into FormattedBy,
        /// ModifiedBy and MetaCryptoState, which are only assigned after that check. Output order
        /// differs from disk order: the name and modification records come right after Magic.
        /// </summary>
        public override void WriteFields(App.Errors.PropertyWriter writer) {
            base.WriteFields(writer);
            writer.Add(Framework.Messages.HR(), Magic);
            writer.Add(Framework.Messages.HZ(), VolumeName);
            this.FormattedBy.WritePrefixed(Framework.Messages.aOO(), writer);
            // Each ModifiedBy entry is written under a label prefix that ends in its index, from
            // "0" through "7".
            for (int i = 0; i < ModifiedBy.Length; i++)
                this.ModifiedBy[i].WritePrefixed(Framework.Messages.aOo() + i.ToString(), writer);
            writer.Add(Framework.Messages.aOP(), (long)FsIndex, true);
            writer.Add(Framework.Messages.aOp(), (long)Features, true);
            writer.Add(Framework.Messages.aOQ(), (long)ReadonlyCompatibleFeatures, true);
            writer.Add(Framework.Messages.aOq(), (long)IncompatibleFeatures, true);
            writer.Add(Framework.Messages.aOR(), UnmountTime.ToString());
            writer.Add(Framework.Messages.aOr(), (long)ReservedBlockCount, true);
            writer.Add(Framework.Messages.aOS(), (long)QuotaBlockCount, true);
            writer.Add(Framework.Messages.aOs(), (long)AllocBlockCount, true);
            MetaCryptoState.WritePrefixed(Framework.Messages.aOT(), writer);
            writer.Add(Framework.Messages.aOt(), (long)RootTreeType, true);
            writer.Add(Framework.Messages.aOU(), (long)ExtentrefTreeType, true);
            writer.Add(Framework.Messages.aOu(), (long)SnapMetaTreeType, true);
            writer.Add(Framework.Messages.aOV(), (long)RootTreeOid, true);
            writer.Add(Framework.Messages.aOv(), (long)ExtentrefTreeOid, true);
            writer.Add(Framework.Messages.aOW(), (long)SnapMetaTreeOid, true);
            writer.Add(Framework.Messages.aOw(), (long)RevertToXid, true);
            writer.Add(Framework.Messages.aOX(), (long)RevertToSblockOid, true);
            writer.Add(Framework.Messages.aOx(), (long)NextObjectId, true);
            writer.Add(Framework.Messages.aOY(), (long)FileCount, true);
            writer.Add(Framework.Messages.aOy(), (long)DirectoryCount, true);
            writer.Add(Framework.Messages.aOZ(), (long)SymlinkCount, true);
            writer.Add(Framework.Messages.aOz(), (long)OtherFsObjectCount, true);
            writer.Add(Framework.Messages.aoA(), (long)SnapshotCount, true);
            writer.Add(Framework.Messages.aoa(), (long)TotalBlocksAlloced, true);
            writer.Add(Framework.Messages.aoB(), (long)TotalBlocksFreed, true);
            writer.Add(Framework.Messages.aob(), (long)ReservedCounter, true);
            writer.Add(Framework.Messages.aoC(), Uuid.ToString());
            writer.Add(Framework.Messages.aoc(), LastModified.ToString());
            writer.Add(Framework.Messages.aoD(), (long)Flags5, true);
            writer.Add(Framework.Messages.aod(), (long)NextDocumentId, true);
            writer.Add(Framework.Messages.aoE(), (long)Role, true);
            writer.Add(Framework.Messages.aoe(), (long)RootToXid, true);
            writer.Add(Framework.Messages.aoF(), (long)CloneInfoId, true);
        }
    }
}
