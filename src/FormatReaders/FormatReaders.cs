/*
 * Reads ISO 9660 disc images (with Joliet names) as browsable volumes, and reads the header and
 * label of swap partitions. IsoVolume's constructor reads the volume descriptor at sector 16. It
 * may scan the descriptors after it for a Joliet supplementary descriptor and for boot records,
 * then loads the root directory's children. ScanVolume later walks the tree depth-first, loading
 * each subdirectory just before descending into it and adding each file as an entry.
 * DirectoryRecord and VolumeDescriptor parse raw bytes from a start offset and read both-endian
 * fields according to the owning volume's VolumeMode. SwapVolume only reads a few header fields
 * and a label, and has no file content to extract.
 */
using App.Errors;
using Framework;
using Imaging;
using ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DiskDigger;

namespace FormatReaders
{
    /// <summary>
    /// State shared with the nested parsers: VolumeMode decides which half of each both-endian
    /// field is read, and the partition type decides whether record names are decoded as UTF-16.
    /// All disk reads lock on the reader returned by GetReader.
    /// </summary>
    public class IsoVolume : VolumeBase
    {
        /// <summary>
        /// Values match the raw type byte of a volume descriptor: 0 boot record, 1 primary, 2
        /// supplementary, 3 partition, 255 terminator. The byte is cast directly, so a type byte
        /// outside these values is kept as a plain number.
        /// </summary>
        public enum VolumeDescriptorType
        {
            BootRecord,
            Primary,
            Supplementary,
            VolumePartition,
            Terminator = 255
        }

        /// <summary>
        /// One directory entry parsed from a buffer at a given start. Children is filled only by
        /// LoadChildren, and only for entries whose Flags mark a directory.
        /// </summary>
        public class DirectoryRecord : FolderItem
        {
            public int ExtendedAttributeLength;

            public long ExtentLocation;

            public int Flags;

            public int InterleaveUnitSize;

            public int InterleaveGapSize;

            public uint VolumeSequenceNumber;

            /// <summary>
            /// The step LoadChildren takes to reach the next record in the same buffer.
            /// </summary>
            public int RecordLength;

            /// <summary>
            /// Text after the ';' in the stored name, or null when the name has no version part.
            /// </summary>
            public string VersionNumber;

            /// <summary>
            /// True only once the constructor has parsed the whole record. LoadChildren takes false
            /// as the sign that the rest of the sector is padding.
            /// </summary>
            private bool expanded;

            /// <summary>
            /// Stays -1 unless LoadChildren sets it to the record's byte position on the disk.
            /// </summary>
            public long AbsoluteOffset = -1L;

            public bool IsExpanded()
            {
                return expanded;
            }

            private void SetExpanded(bool value)
            {
                this.expanded = value;
            }

            public DirectoryRecord(IsoVolume volume, byte[] data, int start)
                : base(volume)
            {
                this.SetExpanded(false);
                int offset = start;
                // The first byte is the record's length. A zero here is sector padding, not a
                // record.
                RecordLength = data[offset++];
                // The fixed part of a record is 33 bytes plus at least one name byte, so anything
                // under 34 is not a record. Returning here leaves expanded false.
                if (RecordLength < 34)
                {
                    return;
                }

                ExtendedAttributeLength = data[offset++];
                // Each 32-bit field is stored twice in 8 bytes, little-endian first and then
                // big-endian. Little-endian mode reads the first half and skips all 8 bytes.
                // Big-endian mode skips 4, reads the second half and byte-swaps it.
                if (volume.VolumeMode == EndianConverter.Endianness.LittleEndian)
                {
                    ExtentLocation = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
                    offset += 8;
                    Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
                    offset += 8;
                }
                else
                {
                    offset += 4;
                    ExtentLocation = EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
                    offset += 4;
                    offset += 4;
                    Size = EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
                    offset += 4;
                }

                // A record holds a single 7-byte timestamp, so created, modified and accessed
                // times all get the same value.
                CreatedOn = ParseRecordDate(data, offset);
                ModifiedOn = CreatedOn;
                AccessedOn = CreatedOn;
                offset += 7;
                Flags = data[offset++];
                InterleaveGapSize = data[offset++];
                InterleaveUnitSize = data[offset++];
                // The volume sequence number is a 16-bit value stored twice in 4 bytes, read by
                // the same both-endian rule as above.
                if (volume.VolumeMode == EndianConverter.Endianness.LittleEndian)
                {
                    VolumeSequenceNumber = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset));
                    offset += 4;
                }
                else
                {
                    offset += 2;
                    VolumeSequenceNumber = EndianConverter.Swap(BitConverter.ToUInt16(data, offset));
                    offset += 2;
                }

                // A corrupt length byte can point past the buffer. In that case the name is not
                // read and Caption is set to the empty message.
                int nameLength = data[offset++];
                if (offset + nameLength <= data.Length)
                {
                    // Joliet names are UTF-16 big-endian. A name of length 1 is still read as
                    // ASCII, because the single-byte names for the current and parent directory
                    // are not UTF-16.
                    Caption = ((volume.GetPartitionType() == DiskDigger.PartitionType.Joliet && nameLength > 1) ? Encoding.BigEndianUnicode.GetString(data, offset, nameLength).Trim() : Encoding.ASCII.GetString(data, offset, nameLength).Trim());
                }
                else
                {
                    Caption = Messages.Empty();
                }

                if (Caption.Length > 0)
                {
                    // Example: "README.TXT;1" is split on ';' into Caption "README.TXT" and
                    // VersionNumber "1".
                    if (Caption.Contains(Messages.VersionSeparator()))
                    {
                        string[] parts = Caption.Split(';');
                        Caption = parts[0];
                        VersionNumber = parts[1];
                    }

                    // One trailing separator character is removed after the version is split off,
                    // so it is checked against the bare name.
                    if (Caption.EndsWith(Messages.TrailingSeparator()))
                    {
                        Caption = Caption.Substring(0, Caption.Length - 1);
                    }
                }

                offset += nameLength;
                // Reached only when every field above was read, which marks the record as valid
                // for LoadChildren.
                this.SetExpanded(true);
            }
        }

        /// <summary>
        /// Parses one descriptor sector. Only a descriptor whose StandardId matches the primary id
        /// and whose type is Primary or Supplementary has its fields filled in. Any other
        /// descriptor keeps default values and IsParsed returns false, but Type and StandardId are
        /// still set for the constructor's scan.
        /// </summary>
        public class VolumeDescriptor
        {
            public VolumeDescriptorType Type;

            public string StandardId;

            public int Version;

            public int VolumeFlags;

            public string SystemId;

            public string VolumeId;

            public long VolumeSpaceSize;

            public long VolumeSetSize;

            public uint VolumeSequenceNumber;

            public long LogicalBlockSize;

            public long PathTableSize;

            public long TypeLPathTable;

            public long OptTypeLPathTable;

            public long TypeMPathTable;

            public long OptTypeMPathTable;

            public string VolumeSetId;

            public string PublisherId;

            public string DataPreparerId;

            public string ApplicationId;

            public string CopyrightFileId;

            public string AbstractFileId;

            public string BibliographicFileId;

            public DateTime CreationDate;

            public DateTime ModificationDate;

            public DateTime ExpirationDate;

            public DateTime EffectiveDate;

            public int FileStructureVersion;

            public DirectoryRecord RootDirectory;

            private bool parsed;

            public bool IsParsed()
            {
                return parsed;
            }

            private void SetParsed(bool value)
            {
                this.parsed = value;
            }

            public VolumeDescriptor(IsoVolume volume, byte[] data, int start)
            {
                SetParsed(false);
                int offset = start;
                Type = (VolumeDescriptorType)data[offset++];
                StandardId = Encoding.ASCII.GetString(data, offset, 5);
                offset += 5;
                Version = data[offset++];
                VolumeFlags = data[offset++];
                if (StandardId.Equals(Messages.PrimaryStandardId()) && (Type == VolumeDescriptorType.Primary || Type == VolumeDescriptorType.Supplementary))
                {
                    // Supplementary (Joliet) descriptors store their identifiers as UTF-16
                    // big-endian, so 32 bytes give 16 characters. NUL characters are removed
                    // before trimming because Trim does not strip them.
                    if (Type == VolumeDescriptorType.Supplementary)
                    {
                        SystemId = Encoding.BigEndianUnicode.GetString(data, offset, 32).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 32;
                        VolumeId = Encoding.BigEndianUnicode.GetString(data, offset, 32).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 32;
                    }
                    else
                    {
                        SystemId = Encoding.ASCII.GetString(data, offset, 32).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 32;
                        VolumeId = Encoding.ASCII.GetString(data, offset, 32).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 32;
                    }

                    // Eight unused bytes come before the volume space size.
                    offset += 8;
                    // Same both-endian layout as in DirectoryRecord. The 32-byte skip jumps over
                    // the escape-sequence field, and each 16-bit field takes 4 bytes (two copies
                    // of 2 bytes).
                    if (volume.VolumeMode == EndianConverter.Endianness.LittleEndian)
                    {
                        VolumeSpaceSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
                        offset += 8;
                        offset += 32;
                        VolumeSetSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset));
                        offset += 4;
                        VolumeSequenceNumber = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset));
                        offset += 4;
                        LogicalBlockSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset));
                        offset += 4;
                        PathTableSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
                        offset += 8;
                    }
                    else
                    {
                        offset += 4;
                        VolumeSpaceSize = EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
                        offset += 4;
                        offset += 32;
                        offset += 2;
                        VolumeSetSize = EndianConverter.Swap(BitConverter.ToUInt16(data, offset));
                        offset += 2;
                        offset += 2;
                        VolumeSequenceNumber = EndianConverter.Swap(BitConverter.ToUInt16(data, offset));
                        offset += 2;
                        offset += 2;
                        LogicalBlockSize = EndianConverter.Swap(BitConverter.ToUInt16(data, offset));
                        offset += 2;
                        offset += 4;
                        PathTableSize = EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
                        offset += 4;
                    }

                    // Path table locations are single-endian: the L table is always little-endian
                    // and the M table always big-endian. They are therefore read the same way
                    // whatever VolumeMode is.
                    TypeLPathTable = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
                    offset += 4;
                    OptTypeLPathTable = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
                    offset += 4;
                    TypeMPathTable = EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
                    offset += 4;
                    OptTypeMPathTable = EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
                    offset += 4;
                    // The root directory record is embedded in the descriptor as a fixed 34-byte
                    // record. Its extent and flags are what the constructor's LoadChildren starts
                    // from.
                    RootDirectory = new DirectoryRecord(volume, data, offset);
                    offset += 34;
                    // Identifier fields are 128 bytes and file identifiers 37 bytes. In UTF-16
                    // only 36 bytes (18 characters) are decoded, but offset still moves by 37 so
                    // the dates that follow line up.
                    if (Type == VolumeDescriptorType.Supplementary)
                    {
                        VolumeSetId = Encoding.BigEndianUnicode.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        PublisherId = Encoding.BigEndianUnicode.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        DataPreparerId = Encoding.BigEndianUnicode.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        ApplicationId = Encoding.BigEndianUnicode.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        CopyrightFileId = Encoding.BigEndianUnicode.GetString(data, offset, 36).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 37;
                        AbstractFileId = Encoding.BigEndianUnicode.GetString(data, offset, 36).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 37;
                        BibliographicFileId = Encoding.BigEndianUnicode.GetString(data, offset, 36).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 37;
                    }
                    else
                    {
                        VolumeSetId = Encoding.ASCII.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        PublisherId = Encoding.ASCII.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        DataPreparerId = Encoding.ASCII.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        ApplicationId = Encoding.ASCII.GetString(data, offset, 128).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 128;
                        CopyrightFileId = Encoding.ASCII.GetString(data, offset, 37).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 37;
                        AbstractFileId = Encoding.ASCII.GetString(data, offset, 37).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 37;
                        BibliographicFileId = Encoding.ASCII.GetString(data, offset, 37).Replace(Messages.NulCharacter(), Messages.Empty()).Trim();
                        offset += 37;
                    }

                    // Four 17-byte dates in the format handled by ParseVolumeDate.
                    CreationDate = ParseVolumeDate(data, offset);
                    offset += 17;
                    ModificationDate = ParseVolumeDate(data, offset);
                    offset += 17;
                    ExpirationDate = ParseVolumeDate(data, offset);
                    offset += 17;
                    EffectiveDate = ParseVolumeDate(data, offset);
                    offset += 17;
                    // SetParsed(true) runs only after every field was read. An out-of-range read
                    // throws out of the constructor instead.
                    FileStructureVersion = data[offset++];
                    SetParsed(true);
                }
            }

            /// <summary>
            /// Reads 16 ASCII digits as YYYYMMDDHHMMSSFF, then a signed byte in quarter-hours.
            /// Example: "2001021314253050" with offset byte 8 gives 2001-02-13 14:25:30.500 plus
            /// 120 minutes, that is 16:25:30.500 UTC. Non-digit text, a year outside 1900 to 3000
            /// (such as "0000"), or an invalid date returns 1970-01-01 UTC.
            /// </summary>
            private static DateTime ParseVolumeDate(byte[] data, int start)
            {
                DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                try
                {
                    string s = Encoding.ASCII.GetString(data, start, 16);
                    int year = Convert.ToInt16(s.Substring(0, 4));
                    sbyte gmtOffset = (sbyte)data[start + 16];
                    if (year >= 1900 && year <= 3000)
                    {
                        return new DateTime(year, Convert.ToInt16(s.Substring(4, 2)), Convert.ToInt16(s.Substring(6, 2)), Convert.ToInt16(s.Substring(8, 2)), Convert.ToInt16(s.Substring(10, 2)), Convert.ToInt16(s.Substring(12, 2)), DateTimeKind.Utc).AddMilliseconds(Convert.ToInt16(s.Substring(14, 2)) * 10).AddMinutes(gmtOffset * 15);
                    }
                }
                catch
                {
                }

                return result;
            }

            /// <summary>
            /// Adds the descriptor's fields to the writer in a fixed order. Dates are written with
            /// DateTime.ToString, so their text follows the current culture.
            /// </summary>
            public void WriteTo(PropertyWriter writer)
            {
                writer.Add(Messages.StandardIdLabel(), StandardId);
                writer.Add(Messages.DescriptorTypeLabel(), (long)Type, true);
                writer.Add(Messages.SystemIdLabel(), SystemId);
                writer.Add(Messages.VolumeIdLabel(), VolumeId);
                writer.Add(Messages.VolumeSpaceSizeLabel(), VolumeSpaceSize, true);
                writer.Add(Messages.VolumeSetSizeLabel(), VolumeSetSize, true);
                writer.Add(Messages.VolumeSequenceLabel(), VolumeSequenceNumber, true);
                writer.Add(Messages.LogicalBlockSizeLabel(), LogicalBlockSize, true);
                writer.Add(Messages.PathTableSizeLabel(), PathTableSize, true);
                writer.Add(Messages.TypeLPathTableLabel(), TypeLPathTable, true);
                writer.Add(Messages.TypeMPathTableLabel(), TypeMPathTable, true);
                writer.Add(Messages.VolumeSetIdLabel(), VolumeSetId);
                writer.Add(Messages.PublisherIdLabel(), PublisherId);
                writer.Add(Messages.DataPreparerIdLabel(), DataPreparerId);
                writer.Add(Messages.ApplicationIdLabel(), ApplicationId);
                writer.Add(Messages.CopyrightFileLabel(), CopyrightFileId);
                writer.Add(Messages.AbstractFileLabel(), AbstractFileId);
                writer.Add(Messages.BibliographicFileLabel(), BibliographicFileId);
                writer.Add(Messages.CreationDateLabel(), CreationDate.ToString());
                writer.Add(Messages.ModificationDateLabel(), ModificationDate.ToString());
                writer.Add(Messages.ExpirationDateLabel(), ExpirationDate.ToString());
                writer.Add(Messages.EffectiveDateLabel(), EffectiveDate.ToString());
            }
        }

        /// <summary>
        /// Combined through AddCompletedHandler. ScanVolume calls it once with GetResults() after
        /// the tree walk.
        /// </summary>
        private CompletedHandler finishedHandler;

        /// <summary>
        /// Combined through AddProgressHandler. During ScanFolder, a false return from it stops the
        /// loop at the current folder level.
        /// </summary>
        private ProgressHandler progressHandler;

        /// <summary>
        /// Must be set before any descriptor or record is parsed, because both parsers read it. The
        /// constructor assigns it before its first read.
        /// </summary>
        public EndianConverter.Endianness VolumeMode;

        private VolumeDescriptor descriptor;

        /// <summary>
        /// Set only during the constructor's descriptor scan, when a boot standard id is seen.
        /// </summary>
        private readonly bool hasBootRecord;

        public override void AddCompletedHandler(CompletedHandler handler)
        {
            finishedHandler += handler;
        }

        public override void AddProgressHandler(ProgressHandler handler)
        {
            progressHandler += handler;
        }

        public bool HasBootRecord()
        {
            return hasBootRecord;
        }

        /// <summary>
        /// Cluster size is the reader's sector size, raised to at least 2048. For example, 512-byte
        /// sectors give 2048 and 4096 stays 4096. With 2048, sector 16 is byte 32768 from the
        /// volume start.
        /// </summary>
        public IsoVolume(DiskReader reader, long offset, bool scanDescriptors = true, EndianConverter.Endianness mode = EndianConverter.Endianness.LittleEndian)
            : base(reader, offset)
        {
            SetPartitionType(DiskDigger.PartitionType.ISO9660);
            VolumeMode = mode;
            SetClusterSize(reader.SectorSize());
            if (GetClusterSize() < 2048)
            {
                SetClusterSize(2048);
            }

            byte[] buffer = new byte[GetClusterSize()];
            this.ReadSectors(16L, buffer, GetClusterSize());
            // The descriptor at sector 16 is kept even if it did not parse, unless a later
            // supplementary one replaces it.
            descriptor = new VolumeDescriptor(this, buffer, 0);
            if (scanDescriptors)
            {
                // Any exception, such as a read past the end of the disk, ends the scan silently
                // and keeps the descriptor found so far.
                try
                {
                    // Scans sectors 17 to 115. Each parsed supplementary descriptor replaces the
                    // current one and switches the type to Joliet. This happens before
                    // LoadChildren below, so child names are decoded as UTF-16.
                    for (int index = 1; index < 100; index++)
                    {
                        this.ReadSectors(16L + index, buffer, GetClusterSize());
                        VolumeDescriptor next = new VolumeDescriptor(this, buffer, 0);
                        if (next.IsParsed() && next.Type == VolumeDescriptorType.Supplementary)
                        {
                            descriptor = next;
                            SetPartitionType(DiskDigger.PartitionType.Joliet);
                        }

                        // Boot ids set the boot flag, and the other recognized ids let the scan
                        // continue. Any other StandardId ends the scan.
                        if (next.StandardId.Equals(Messages.BootStandardId()) || next.StandardId.Equals(Messages.AltBootStandardId()))
                        {
                            hasBootRecord = true;
                        }
                        else if (!next.StandardId.Equals(Messages.PrimaryStandardId()) && !next.StandardId.Equals(Messages.ExtraStandardId1()) && !next.StandardId.Equals(Messages.ExtraStandardId2()) && !next.StandardId.Equals(Messages.ExtraStandardId3()) && !next.StandardId.Equals(Messages.ExtraStandardId4()))
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            // Comes from the chosen descriptor, so it is the Joliet volume id when one was found.
            VolumeLabel = descriptor.VolumeId;
            // Only the root's direct children are loaded here. Deeper folders are loaded by
            // ScanFolder.
            LoadChildren(descriptor.RootDirectory);
        }

        /// <summary>
        /// sector is counted in clusters from the volume start. The lock keeps this Seek and Read
        /// pair from interleaving with other reads on the same reader, including ExtractEntry's
        /// copy.
        /// </summary>
        public void ReadSectors(long sector, byte[] buffer, int length)
        {
            lock (GetReader())
            {
                GetReader().Seek(GetStartOffset() + sector * GetClusterSize());
                GetReader().Read(buffer, 0, length);
            }
        }

        /// <summary>
        /// Casts to DirectoryRecord, so passing any other FolderItem throws InvalidCastException.
        /// </summary>
        public override void LoadChildren(FolderItem entry)
        {
            LoadChildren((DirectoryRecord)entry);
        }

        public void LoadChildren(DirectoryRecord value)
        {
            if (!IsDirectory(value))
            {
                return;
            }

            // Children is replaced with an empty list before the size check. A directory of 256
            // MiB or more (268435456 bytes) therefore ends up with no children instead of null,
            // and its extent is never allocated or read.
            value.Children = new List<FolderItem>();
            if (value.Size >= 268435456)
            {
                return;
            }

            byte[] buffer = new byte[value.Size];
            // The whole extent is read in one call, starting at ExtentLocation times the cluster
            // size.
            this.ReadSectors(value.ExtentLocation, buffer, (int)value.Size);
            int offset = 0;
            while (offset < buffer.Length)
            {
                DirectoryRecord record = new DirectoryRecord(this, buffer, offset);
                // The byte position of this record on the disk, used by GetEntryOffset for empty
                // files.
                record.AbsoluteOffset = GetExtentOffset(value) + offset;
                // Records do not cross sector boundaries, so an unparsed record means the rest of
                // the sector is padding. With 2048-byte clusters and offset 2100: 2100 % 2048 =
                // 52, so offset moves by 1996 to 4096. A failure exactly on a boundary ends the
                // listing.
                if (!record.IsExpanded())
                {
                    if (offset % GetClusterSize() <= 0)
                    {
                        break;
                    }

                    offset += GetClusterSize() - offset % GetClusterSize();
                }
                else
                {
                    offset += record.RecordLength;
                    // offset has already moved past the record. Only the membership test depends
                    // on the name: records whose Caption equals the NUL-character name or the
                    // parent-entry name are left out of Children.
                    if (!record.Caption.Equals(Messages.NulCharacter()) && !record.Caption.Equals(Messages.ParentEntryName()))
                    {
                        value.Children.Add(record);
                    }
                }
            }
        }

        /// <summary>
        /// Example: 300000 logical blocks times 2048 gives 614,400,000 bytes.
        /// </summary>
        public override long GetVolumeSize()
        {
            return descriptor.VolumeSpaceSize * GetClusterSize();
        }

        /// <summary>
        /// Writes the byte order first, then the descriptor's fields through
        /// VolumeDescriptor.WriteTo.
        /// </summary>
        public override void WriteProperties(PropertyWriter writer)
        {
            base.WriteProperties(writer);
            writer.Add(Messages.ByteOrderLabel(), (VolumeMode == EndianConverter.Endianness.BigEndian) ? Messages.BigEndianName() : Messages.LittleEndianName());
            descriptor.WriteTo(writer);
        }

        /// <summary>
        /// An empty file writes nothing and skips Flush. A maxLength of 0 means no cap. Example: a
        /// 5,000,000-byte file with maxLength 1,048,576 copies 1,048,576 bytes from the start of
        /// its extent.
        /// </summary>
        public override void ExtractEntry(FolderItem entry, Stream output, ulong maxLength)
        {
            DirectoryRecord record = (DirectoryRecord)entry;
            long length = record.Size;
            if (length == 0L)
            {
                return;
            }

            if (maxLength > 0 && length > (long)maxLength)
            {
                length = (long)maxLength;
            }

            lock (GetReader())
            {
                GetReader().Seek(GetExtentOffset(record));
                GetReader().CopyTo(output, length);
            }

            output.Flush();
        }

        /// <summary>
        /// Example: start offset 1,048,576, extent 20 and cluster 2048 give 1,048,576 + 40,960 =
        /// 1,089,536.
        /// </summary>
        private long GetExtentOffset(DirectoryRecord record)
        {
            return GetStartOffset() + record.ExtentLocation * GetClusterSize();
        }

        /// <summary>
        /// Returns DefaultTitle, the path of the containing folder as built by ScanFolder. It is
        /// unset before a scan.
        /// </summary>
        public override string GetPath(FolderItem entry)
        {
            return ((DirectoryRecord)entry).DefaultTitle;
        }

        /// <summary>
        /// An empty file has no data to point at, so the record's own position is returned when
        /// LoadChildren recorded one.
        /// </summary>
        public override long GetEntryOffset(FolderItem entry)
        {
            DirectoryRecord record = (DirectoryRecord)entry;
            if (record.Size == 0 && record.AbsoluteOffset >= 0)
            {
                return record.AbsoluteOffset;
            }

            return GetExtentOffset(record);
        }

        /// <summary>
        /// Flag value 2 marks a directory.
        /// </summary>
        public override bool IsDirectory(FolderItem entry)
        {
            return (((DirectoryRecord)entry).Flags & 2) != 0;
        }

        /// <summary>
        /// Order: Started progress, reset entries, clear the root's title, walk the tree. Any
        /// exception from the walk is logged, and the completion handler still gets the results
        /// before Finished progress is sent.
        /// </summary>
        public override void ScanVolume()
        {
            progressHandler(Messages.Empty(), 0.0, ProgressStage.Started);
            try
            {
                ResetEntries();
                descriptor.RootDirectory.DefaultTitle = Messages.Empty();
                ScanFolder(descriptor.RootDirectory, 0);
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.IsoScanError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }

            finishedHandler(GetResults());
            progressHandler(Messages.Empty(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Stops at a null Children list or past depth 64, which bounds recursion on looping or
        /// very deep directory data.
        /// </summary>
        private void ScanFolder(DirectoryRecord folder, int depth)
        {
            if (folder.Children == null || depth > 64)
            {
                return;
            }

            for (int i = 0; i < folder.Children.Count; i++)
            {
                DirectoryRecord child = (DirectoryRecord)folder.Children[i];
                // Each child's title is the containing folder's own title plus its Caption plus
                // the separator, giving the full path of that folder.
                child.DefaultTitle = folder.DefaultTitle + folder.Caption + EndianConverter.PathSeparator;
                if (IsDirectory(child))
                {
                    // Only directories report progress, and only when IsReportingProgress is true.
                    // The percentage is the child's position among its siblings, for example 3 of
                    // 12 gives 25.0. A false return ends this folder's loop, and the caller's loop
                    // then goes on with its next child.
                    if (IsReportingProgress() && !progressHandler(Messages.ScanningFolder() + child.Caption, (double)i * 100.0 / (double)folder.Children.Count, ProgressStage.Running))
                    {
                        break;
                    }

                    // Each subfolder is loaded just before descending into it. A failure is logged
                    // and the scan moves on to its siblings.
                    try
                    {
                        LoadChildren(child);
                        ScanFolder(child, depth + 1);
                    }
                    catch (Exception ex)
                    {
                        EndianConverter.Log(Messages.IsoFolderError() + ex.Message);
                        EndianConverter.Log(ex.StackTrace);
                    }
                }
                else
                {
                    // Only files become entries. Directories are traversed but not added.
                    AddEntry(child);
                }
            }
        }

        /// <summary>
        /// Parse ISO9660 Recording Date/Time format (7 bytes)
        /// Offset: 0-5 = year since 1900, month, day, hour, minute, second
        /// Offset: 6 = GMT offset in 15-min intervals (signed)
        /// </summary>
        public static DateTime ParseRecordDate(byte[] data, int start)
        {
            // The year byte ranges over 0 to 255, so years run from 1900 to 2155. The DateTime
            // built below has unspecified kind.
            int year = data[start] + 1900;
            int month = data[start + 1];
            int day = data[start + 2];
            int hour = data[start + 3];
            int minute = data[start + 4];
            int second = data[start + 5];
            sbyte gmtOffset = (sbyte)data[start + 6];

            // Return epoch for invalid/uninitialized dates (all zeros or out of range)
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try
            {
                // Example: an all-zero record has month 0 and gets the epoch. February 30, 2001
                // passes this check but fails the DaysInMonth test below, so it also gets the
                // epoch.
                if (month >= 1 && month <= 12 && day >= 1 &&
                    hour <= 23 && minute <= 59 && second <= 59)
                {
                    int daysInMonth = DateTime.DaysInMonth(year, month);
                    if (day <= daysInMonth)
                    {
                        DateTime dateTime = new DateTime(year, month, day, hour, minute, second);
                        // Example: an offset byte of 0xFC is -4, which shifts the time by -60
                        // minutes.
                        return dateTime.AddMinutes(gmtOffset * 15);
                    }
                }
            }
            catch
            {
            }

            return epoch;
        }
    }

    /// <summary>
    /// Represents a swap partition. It reads a header and label but has no files, so extraction
    /// writes nothing and the path is empty.
    /// </summary>
    public class SwapVolume : VolumeBase
    {
        private CompletedHandler finishedHandler;

        private ProgressHandler progressHandler;

        public override void AddCompletedHandler(CompletedHandler handler)
        {
            finishedHandler += handler;
        }

        public override void AddProgressHandler(ProgressHandler handler)
        {
            progressHandler += handler;
        }

        private readonly long startOffset;

        private readonly long totalSize;

        private readonly int version;

        private readonly long lastPage;

        private readonly long badPageCount;

        private readonly System.Guid uuid;

        /// <summary>
        /// The 4096-byte header is read under a lock on the reader. A read error is logged and
        /// parsing continues over whatever the buffer then holds.
        /// </summary>
        public SwapVolume(DiskReader reader, long offset, long sectorCount)
            : base(reader, offset)
        {
            SetPartitionType(DiskDigger.PartitionType.Swap);
            byte[] header = new byte[4096];
            int position = 0;
            lock (reader)
            {
                try
                {
                    reader.Seek(offset);
                    reader.Read(header, 0, header.Length);
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Messages.SwapReadError() + ex.Message);
                }
            }

            SetClusterSize(reader.SectorSize());
            startOffset = offset;
            // Example: 1,048,576 sectors of 512 bytes give 536,870,912 bytes.
            totalSize = sectorCount * reader.SectorSize();
            try
            {
                // The fields start at byte 1024: version, last page and bad page count (each
                // 32-bit in the machine's byte order), a 16-byte UUID, then a 16-byte label.
                position = 1024;
                version = BitConverter.ToInt32(header, position);
                position += 4;
                lastPage = BitConverter.ToInt32(header, position);
                position += 4;
                badPageCount = BitConverter.ToInt32(header, position);
                position += 4;
                uuid = EndianConverter.ReadGuid(header, position);
                position += 16;
                string text = EndianConverter.CleanText(Encoding.ASCII.GetString(header, position, 16)).Trim();
                position += 16;
                // The label is kept only if it is not empty after cleaning and trimming. Otherwise
                // VolumeLabel keeps its previous value.
                if (text.Length > 0)
                {
                    VolumeLabel = text;
                }
            }
            catch (Exception ex2)
            {
                EndianConverter.Log(Messages.SwapReadError() + ex2.Message);
            }
        }

        public override long GetVolumeSize()
        {
            return totalSize;
        }

        public override void ExtractEntry(FolderItem entry, Stream output, ulong maxLength)
        {
        }

        public override string GetPath(FolderItem entry)
        {
            return Messages.Empty();
        }

        /// <summary>
        /// Every entry maps to the start of the partition.
        /// </summary>
        public override long GetEntryOffset(FolderItem entry)
        {
            return startOffset;
        }

        /// <summary>
        /// Nothing is searched. Results are handed to the completion handler between the Started
        /// and Finished progress calls, and an exception from that handler is logged.
        /// </summary>
        public override void ScanVolume()
        {
            progressHandler(Messages.Empty(), 0.0, ProgressStage.Started);
            try
            {
                finishedHandler(GetResults());
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.SwapScanError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }

            progressHandler(Messages.Empty(), 100.0, ProgressStage.Finished);
        }
    }
}
