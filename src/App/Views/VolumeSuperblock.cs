using System;

namespace App.Views {
    public class VolumeSuperblock : ObjectHeader {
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
        public Compression.ModifiedBy[] ModifiedBy;

        public ushort Role;
        public ulong RootToXid;

        public ulong CloneInfoId;

        /// <summary>
        /// Volume superblock, laid out relative to offset: magic at 32, crypto state at 96,
        /// formatted-by record at 272, eight modified-by records from 320 to 704, name at 704. A
        /// fully parsed block spans offset + 984 bytes.
        /// </summary>
        public VolumeSuperblock(long off, byte[] data, int offset)
             : base(off, data, offset) {
            int o = offset + 32;
            this.Magic = System.Text.Encoding.ASCII.GetString(data, o, 4);
            o += 4;
            // A magic mismatch leaves IsParsed false, and MetaCryptoState, FormattedBy, ModifiedBy
            // and VolumeName stay null.
            if (!this.Magic.Equals(Framework.Messages.aOn()))
                return;
            this.FsIndex = Imaging.EndianConverter.a(BitConverter.ToUInt32(data, o));
            o += 4;
            this.Features = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ReadonlyCompatibleFeatures = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.IncompatibleFeatures = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.UnmountTime = ViewModels.ApfsVolume.ToDateTime(Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o)));
            o += 8;
            this.ReservedBlockCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.QuotaBlockCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.AllocBlockCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.MetaCryptoState = new Compression.WrappedCryptoState(data, o);
            // WrappedCryptoState reads 18 bytes, but 20 are reserved here. The 2 unread bytes are
            // skipped so RootTreeType lands at relative 116.
            o += 20;
            this.RootTreeType = Imaging.EndianConverter.a(BitConverter.ToUInt32(data, o));
            o += 4;
            this.ExtentrefTreeType = Imaging.EndianConverter.a(BitConverter.ToUInt32(data, o));
            o += 4;
            this.SnapMetaTreeType = Imaging.EndianConverter.a(BitConverter.ToUInt32(data, o));
            o += 4;
            this.RootTreeOid = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ExtentrefTreeOid = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.SnapMetaTreeOid = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.RevertToXid = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.RevertToSblockOid = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.NextObjectId = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.FileCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.DirectoryCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.SymlinkCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.OtherFsObjectCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.SnapshotCount = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.TotalBlocksAlloced = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.TotalBlocksFreed = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.ReservedCounter = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.Uuid = Imaging.EndianConverter.B(data, o);
            o += 16;
            this.LastModified = (DateTime)ViewModels.ApfsVolume.ToDateTime(Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o)));
            o += 8;
            this.Flags5 = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.FormattedBy = new Compression.ModifiedBy(data, o);
            o += 48;
            // Always 8 records of 48 bytes each (384 bytes), read back to back.
            this.ModifiedBy = new Compression.ModifiedBy[8];
            for (int i = 0; i < ModifiedBy.Length; i++) {
                this.ModifiedBy[i] = new Compression.ModifiedBy(data, o);
                o += 48;
            }
            // The 256-byte name area goes through EndianConverter.d and is then trimmed.
            this.VolumeName = Imaging.EndianConverter.d(System.Text.Encoding.ASCII.GetString(data, o, 256)).Trim();
            o += 256;
            this.NextDocumentId = Imaging.EndianConverter.a(BitConverter.ToUInt32(data, o));
            o += 4;
            this.Role = Imaging.EndianConverter.a(BitConverter.ToUInt16(data, o));
            o += 2;
            // The 2 bytes after Role are skipped, so RootToXid lands at relative 968.
            o += 2;
            this.RootToXid = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;
            this.CloneInfoId = Imaging.EndianConverter.a(BitConverter.ToUInt64(data, o));
            o += 8;

            this.IsParsed = true;
        }

        public new bool IsExpanded {
            // True when bit 0x0001 of Flags5 is clear. The test is inverted compared with the
            // container's IsExpanded, which checks for a set bit.
            get { return (this.Flags5 & 0x0001) == 0; }
        }

        public new bool IsSelected {
            // True when bit 0x1 or bit 0x8 of IncompatibleFeatures is set. Like the other members
            // declared with new, it is seen only through a VolumeSuperblock reference.
            get { return (this.IncompatibleFeatures & 0x0009) != 0; }
        }

        public new bool Description {
            // True when bit 0x20 of IncompatibleFeatures is set; the bool hides the inherited
            // Description.
            get { return (this.IncompatibleFeatures & 0x0020) != 0; }
        }

        /// <summary>
        /// Call only on a parsed block. FormattedBy, ModifiedBy and MetaCryptoState are
        /// dereferenced here and are null after a magic mismatch. Modified-by rows get the index
        /// 0..7 appended to their prefix.
        /// </summary>
        public override void WriteFields(App.Errors.PropertyWriter writer) {
            base.WriteFields(writer);
            writer.A(Framework.Messages.HR(), Magic);
            writer.A(Framework.Messages.HZ(), VolumeName);
            this.FormattedBy.WritePrefixed(Framework.Messages.aOO(), writer);
            for (int i = 0; i < ModifiedBy.Length; i++)
                this.ModifiedBy[i].WritePrefixed(Framework.Messages.aOo() + i.ToString(), writer);
            writer.A(Framework.Messages.aOP(), (long)FsIndex, true);
            writer.A(Framework.Messages.aOp(), (long)Features, true);
            writer.A(Framework.Messages.aOQ(), (long)ReadonlyCompatibleFeatures, true);
            writer.A(Framework.Messages.aOq(), (long)IncompatibleFeatures, true);
            writer.A(Framework.Messages.aOR(), UnmountTime.ToString());
            writer.A(Framework.Messages.aOr(), (long)ReservedBlockCount, true);
            writer.A(Framework.Messages.aOS(), (long)QuotaBlockCount, true);
            writer.A(Framework.Messages.aOs(), (long)AllocBlockCount, true);
            MetaCryptoState.WritePrefixed(Framework.Messages.aOT(), writer);
            writer.A(Framework.Messages.aOt(), (long)RootTreeType, true);
            writer.A(Framework.Messages.aOU(), (long)ExtentrefTreeType, true);
            writer.A(Framework.Messages.aOu(), (long)SnapMetaTreeType, true);
            writer.A(Framework.Messages.aOV(), (long)RootTreeOid, true);
            writer.A(Framework.Messages.aOv(), (long)ExtentrefTreeOid, true);
            writer.A(Framework.Messages.aOW(), (long)SnapMetaTreeOid, true);
            writer.A(Framework.Messages.aOw(), (long)RevertToXid, true);
            writer.A(Framework.Messages.aOX(), (long)RevertToSblockOid, true);
            writer.A(Framework.Messages.aOx(), (long)NextObjectId, true);
            writer.A(Framework.Messages.aOY(), (long)FileCount, true);
            writer.A(Framework.Messages.aOy(), (long)DirectoryCount, true);
            writer.A(Framework.Messages.aOZ(), (long)SymlinkCount, true);
            writer.A(Framework.Messages.aOz(), (long)OtherFsObjectCount, true);
            writer.A(Framework.Messages.aoA(), (long)SnapshotCount, true);
            writer.A(Framework.Messages.aoa(), (long)TotalBlocksAlloced, true);
            writer.A(Framework.Messages.aoB(), (long)TotalBlocksFreed, true);
            writer.A(Framework.Messages.aob(), (long)ReservedCounter, true);
            writer.A(Framework.Messages.aoC(), Uuid.ToString());
            writer.A(Framework.Messages.aoc(), LastModified.ToString());
            writer.A(Framework.Messages.aoD(), (long)Flags5, true);
            writer.A(Framework.Messages.aod(), (long)NextDocumentId, true);
            writer.A(Framework.Messages.aoE(), (long)Role, true);
            writer.A(Framework.Messages.aoe(), (long)RootToXid, true);
            writer.A(Framework.Messages.aoF(), (long)CloneInfoId, true);
        }
    }
}
