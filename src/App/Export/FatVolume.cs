/*
 * Reads a FAT12, FAT16 or FAT32 volume from a block device and exposes its folder tree and
 * recoverable files through the DiskStore base class. The constructor parses the 512-byte boot
 * sector, works out the byte offsets of the FAT, the root folder and the data area, loads every
 * FAT copy into memory and reads the root folder. Scan walks the tree depth-first through
 * LoadChildren, ReadDirectoryEntry and ReadEntryData, and marks each cluster it reads in a bitmap.
 * ProcessSector takes cluster-aligned data-area blocks, rebuilds orphaned folders from them and
 * carves known formats from clusters the bitmap does not hold. Throughout, a ChunkInfo's Size
 * holds the first cluster number and its Length holds the byte length, and every device access
 * happens inside a lock on the device object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Cleanup;
using App.Text;
using Core;
using FileModel;
using FileSystems;
using Format;
using Support;

namespace App.Export
{
    public class FatVolume : DiskStore
    {
        public override event FileSystemBase.CompletedHandler Completed;

        public override event FileSystemBase.ProgressHandler ProgressChanged;

        /// <summary>
        /// Throws when the sector size or cluster size is zero, when the estimated cluster count is
        /// negative, or when one FAT copy would exceed 256 MiB. Other problems, such as a
        /// sector-size mismatch or FAT copies that differ, are only logged.
        /// </summary>
        public FatVolume(BlockDevice device, long offset) : base(device, offset)
        {
            this.fatBits = 16;
            // Filled by WalkDirectory so that ProcessSector does not rebuild folders the normal
            // walk already reached.
            this.knownDirectoryClusters = new List<long>();
            base.SetScanSupported(true);
            // This buffer first holds the boot sector and is later reused by ReadDirectoryEntry as
            // 32-byte scratch space, so all boot sector fields must be parsed before any folder is
            // read.
            this.sectorBuffer = new byte[512];
            int position = 0;
            // Seek and Read share the device position, so the pair must run under one lock on the
            // device, the same object every other method here locks.
            lock (device)
            {
                device.Seek(offset);
                device.Read(this.sectorBuffer, 0, this.sectorBuffer.Length);
            }
            // Skips the 3-byte jump instruction at the start of the boot sector; position then
            // steps through the BIOS parameter block field by field in on-disk order.
            position += 3;
            this.oemName = Encoding.ASCII.GetString(this.sectorBuffer, position, 8).Trim();
            position += 8;
            this.bytesPerSector = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            this.sectorsPerCluster = (int)this.sectorBuffer[position];
            position++;
            this.reservedSectors = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            this.fatCount = (int)this.sectorBuffer[position];
            position++;
            this.rootEntryCount = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            // Kept only as a local because it is used just when the 32-bit total further down is
            // zero.
            ushort smallSectorCount = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            this.mediaDescriptor = this.sectorBuffer[position];
            position++;
            this.sectorsPerFat = (int)Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            this.sectorsPerTrack = (int)Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            this.headCount = (int)Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            this.hiddenSectors = Log.FromLittleEndian(BitConverter.ToUInt32(this.sectorBuffer, position));
            position += 4;
            long largeSectorCount = Log.FromLittleEndian(BitConverter.ToUInt32(this.sectorBuffer, position));
            position += 4;
            // A mismatch is only logged; the boot sector's value is kept unless it is zero.
            if ((long)this.bytesPerSector != device.GetSectorSize())
            {
                Log.Write(StringTable.GetString3018() + this.bytesPerSector.ToString() + StringTable.GetString2520() + device.GetSectorSize().ToString());
            }
            if (this.bytesPerSector == 0)
            {
                Log.Write(StringTable.GetString3019() + device.GetSectorSize().ToString());
                this.bytesPerSector = (ushort)device.GetSectorSize();
            }
            // Guards the division by sectorsPerCluster in the cluster-count estimate and keeps the
            // cluster size above zero.
            if (this.sectorsPerCluster <= 0 || this.bytesPerSector <= 0)
            {
                throw new Exception(StringTable.GetString3020());
            }
            base.SetClusterSize(this.sectorsPerCluster * this.bytesPerSector);
            // Chooses the FAT width from the file-system type text, which FAT12/16 boot sectors
            // keep at bytes 54–58 and FAT32 boot sectors keep at bytes 82–86, compared against the
            // ASCII codes of FAT12, FAT16 and FAT32. The fallbacks are a fixed three-byte pattern
            // inside the OEM name, then devices under 1,600,000 bytes; otherwise the default of 16
            // stays.
            if (this.sectorBuffer[54] == 70 && this.sectorBuffer[55] == 65 && this.sectorBuffer[56] == 84 && this.sectorBuffer[57] == 49 && this.sectorBuffer[58] == 50)
            {
                this.fatBits = 12;
            }
            else if (this.sectorBuffer[54] == 70 && this.sectorBuffer[55] == 65 && this.sectorBuffer[56] == 84 && this.sectorBuffer[57] == 49 && this.sectorBuffer[58] == 54)
            {
                this.fatBits = 16;
            }
            else if (this.sectorBuffer[82] == 70 && this.sectorBuffer[83] == 65 && this.sectorBuffer[84] == 84 && this.sectorBuffer[85] == 51 && this.sectorBuffer[86] == 50)
            {
                this.fatBits = 32;
            }
            else if (this.sectorBuffer[8] == 73 && this.sectorBuffer[9] == 72 && this.sectorBuffer[10] == 67)
            {
                this.fatBits = 12;
            }
            else if (device.GetLength() < 1600000L)
            {
                this.fatBits = 12;
            }
            // The 32-bit total is preferred, and the 16-bit total is used only when it is zero.
            this.totalSectors = largeSectorCount;
            if (this.totalSectors == 0L)
            {
                this.totalSectors = (long)smallSectorCount;
            }
            // This is an estimate and is capped later to what the FAT can hold. Example: 20,000
            // sectors, 32 reserved and 2 FATs of 20 sectors at 4 sectors per cluster give (20000 −
            // 32 − 40) / 4 = 4982 clusters.
            this.clusterCount = (this.totalSectors - this.reservedSectors - this.fatCount * this.sectorsPerFat) / this.sectorsPerCluster;
            if (this.clusterCount < 0L)
            {
                throw new Exception(StringTable.GetString3020());
            }
            base.SetPartitionType((this.fatBits == 32) ? DiskDigger.PartitionType.FAT32 : ((this.fatBits == 12) ? DiskDigger.PartitionType.FAT12 : DiskDigger.PartitionType.FAT16));
            // A synthetic root entry; the two branches below give it a position, either a fixed
            // byte region or a starting cluster.
            this.rootEntry = new ChunkInfo(this);
            this.rootEntry.Codec = CodecKind.Directory;
            this.rootEntry.Label = (this.rootEntry.Name = StringTable.GetString59());
            // FAT12/16 extended fields: the drive number, a reserved byte and the boot signature
            // are stepped over, the 4-byte serial number is read and discarded, and then the label
            // and type strings follow.
            if (this.fatBits < 32)
            {
                position++;
                position++;
                position++;
                BitConverter.ToUInt32(this.sectorBuffer, position);
                position += 4;
                this.volumeLabel = Encoding.ASCII.GetString(this.sectorBuffer, position, 11).Trim();
                position += 11;
                this.fileSystemType = Encoding.ASCII.GetString(this.sectorBuffer, position, 8).Trim();
                position += 8;
                // The FAT follows the reserved sectors, the fixed-size root folder follows all FAT
                // copies, and the data area follows the root folder.
                this.fatOffset = this.GetPartitionOffset() + this.reservedSectors * this.bytesPerSector;
                // Each root record takes 32 bytes, so 512 entries give a 16,384-byte root region.
                this.rootEntry.Length = (long)this.rootEntryCount * 32L;
                this.rootEntry.Offset = this.fatOffset + this.fatCount * this.sectorsPerFat * this.bytesPerSector;
                this.dataOffset = this.rootEntry.Offset + this.rootEntry.Length;
                // If the root folder does not end on a sector boundary, the data area is pushed
                // up to the next sector boundary. For example, 100 entries give 3200 bytes, which
                // is not a multiple of 512, so 384 bytes are added.
                if ((long)(this.rootEntryCount * 32) % (long)this.bytesPerSector > 0L)
                {
                    this.dataOffset += (long)this.bytesPerSector - (long)(this.rootEntryCount * 32) % (long)this.bytesPerSector;
                }
            }
            else
            {
                // FAT32 keeps the FAT size in a 32-bit field, which replaces the 16-bit value read
                // earlier.
                this.sectorsPerFat = (int)Log.FromLittleEndian(BitConverter.ToUInt32(this.sectorBuffer, position));
                position += 4;
                // Extended flags, version, FSInfo sector, 12 reserved bytes, drive number,
                // reserved byte, boot signature and serial number are read or stepped over only to
                // reach the label.
                Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
                position += 2;
                Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
                position += 2;
                long rootCluster = Log.FromLittleEndian(BitConverter.ToUInt32(this.sectorBuffer, position));
                position += 4;
                Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
                position += 2;
                ushort backupBootSector = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
                position += 2;
                position += 12;
                position++;
                position++;
                position++;
                Log.FromLittleEndian(BitConverter.ToUInt32(this.sectorBuffer, position));
                position += 4;
                this.volumeLabel = Encoding.ASCII.GetString(this.sectorBuffer, position, 11).Trim();
                position += 11;
                this.fileSystemType = Encoding.ASCII.GetString(this.sectorBuffer, position, 8).Trim();
                position += 8;
                // The sector index at which this boot sector was read, relative to the device
                // start.
                long partitionSector = this.GetPartitionOffset() / (long)this.bytesPerSector;
                // When the backup boot sector field equals the sector this boot sector was read
                // from, the copy read is taken to be the backup, and the volume start is moved
                // back 6 sectors. Example: read at sector 6 with a backup field of 6, the volume
                // is moved to sector 0.
                if ((long)((ulong)backupBootSector) == partitionSector && partitionSector >= 6L)
                {
                    Log.Write(string.Concat(new object[]
                    {
                        StringTable.GetString3021(),
                        partitionSector,
                        StringTable.GetString3022(),
                        partitionSector - 6L
                    }));
                    this.SetPartitionOffset((partitionSector - 6L) * (long)this.bytesPerSector);
                }
                // FAT32 has no fixed root region, so the data area begins right after the last FAT
                // copy.
                this.fatOffset = this.GetPartitionOffset() + this.reservedSectors * this.bytesPerSector;
                this.dataOffset = this.fatCount * this.sectorsPerFat * this.bytesPerSector + this.fatOffset;
                // Only the low 28 bits of a FAT32 cluster number are kept. A Length of 0 makes
                // ReadEntryData follow the root's chain with no byte limit taken from the length.
                this.rootEntry.Size = rootCluster & 268435455L;
                this.rootEntry.Offset = this.ClusterToOffset(this.rootEntry.Size);
                this.rootEntry.Length = 0L;
            }
            if (this.fatCount < 0)
            {
                Log.Write(StringTable.GetString3023());
                this.fatCount = 1;
            }
            // At most 8 copies are loaded; a larger count is logged and clamped.
            if (this.fatCount > 8)
            {
                Log.Write(StringTable.GetString3024() + this.fatCount.ToString());
                this.fatCount = 8;
            }
            // GetFatEntry reads only this copy, and this class never sets it to anything but 0.
            this.activeFat = 0;
            this.fatTables = new byte[this.fatCount][];
            // The size of one FAT copy in bytes, for example 512 × 9 = 4608.
            int fatSize = this.bytesPerSector * this.sectorsPerFat;
            if (fatSize < 0 || fatSize > 268435456)
            {
                throw new Exception(StringTable.GetString3025());
            }
            // The copies lie back to back from fatOffset, so one seek followed by sequential reads
            // loads all of them.
            lock (device)
            {
                device.Seek(this.fatOffset);
                for (int i = 0; i < this.fatCount; i++)
                {
                    this.fatTables[i] = new byte[fatSize];
                    device.Read(this.fatTables[i], 0, fatSize);
                }
            }
            // Compares each copy byte by byte with the first and stops at the first difference; a
            // mismatch is only logged, because copy 0 is used either way.
            if (this.fatCount > 1)
            {
                bool identical = true;
                for (int i = 1; i < this.fatCount; i++)
                {
                    for (int j = 0; j < fatSize; j++)
                    {
                        if (this.fatTables[0][j] != this.fatTables[i][j])
                        {
                            identical = false;
                            break;
                        }
                    }
                    if (!identical)
                    {
                        break;
                    }
                }
                if (!identical)
                {
                    Log.Write(StringTable.GetString3026());
                }
            }
            // Caps the cluster count at the number of entries the loaded table holds, so
            // GetFatEntry's range check keeps indexes inside it. FAT12 fits 2 entries in 3 bytes
            // (4608 bytes give 3072), FAT16 uses 2 bytes per entry and FAT32 uses 4.
            if (this.fatBits == 12 && this.clusterCount > (long)(fatSize * 2 / 3))
            {
                this.clusterCount = (long)(fatSize * 2 / 3);
            }
            else if (this.fatBits == 16 && this.clusterCount > (long)(fatSize / 2))
            {
                this.clusterCount = (long)(fatSize / 2);
            }
            else if (this.fatBits == 32 && this.clusterCount > (long)(fatSize / 4))
            {
                this.clusterCount = (long)(fatSize / 4);
            }
            // Sized from the capped count. ReadEntryData and MarkClusterChain set bits in it, and
            // ProcessSector skips clusters that are set.
            this.clusterBitmap = new AllocationBitmap(this.clusterCount);
            this.LoadChildren(this.rootEntry);
            if (this.rootEntry.Children != null)
            {
                // Gathers the names of root entries that IsFolder accepts into VolumeLabels.
                this.rootEntry.Children.ForEach(new Action<FileEntry>(this.CollectVolumeLabel));
            }
            // Falls back to the boot sector label when the root folder supplied none.
            if (this.VolumeLabels == null || this.VolumeLabels.Equals(StringTable.GetString59()))
            {
                this.VolumeLabels = this.volumeLabel;
            }
        }

        /// <summary>
        /// Example: 2,097,152 sectors × 512 bytes = 1,073,741,824 bytes.
        /// </summary>
        public override long GetCapacity()
        {
            return this.totalSectors * (long)this.bytesPerSector;
        }

        public override void SaveMetadata(MetadataWriter writer)
        {
            // The base class entries are written first, then the boot sector fields in a fixed
            // order.
            base.SaveMetadata(writer);
            writer.Add(StringTable.GetString2522(), this.oemName);
            writer.Add(StringTable.GetString2523(), (long)this.bytesPerSector, true);
            writer.Add(StringTable.GetString2619(), (long)this.GetClusterSize(), true);
            writer.Add(StringTable.GetString2525(), (long)this.reservedSectors, true);
            writer.Add(StringTable.GetString3027(), this.clusterCount, true);
            writer.Add(StringTable.GetString3028(), (long)this.fatCount, true);
            writer.Add(StringTable.GetString3029(), (long)this.rootEntryCount, true);
            writer.Add(StringTable.GetString3030(), (long)this.mediaDescriptor, true);
            writer.Add(StringTable.GetString3031(), (long)this.sectorsPerFat, true);
            writer.Add(StringTable.GetString3032(), (long)this.sectorsPerTrack, true);
            writer.Add(StringTable.GetString3033(), (long)this.headCount, true);
            writer.Add(StringTable.GetString3034(), this.hiddenSectors, true);
            writer.Add(StringTable.GetString3035(), this.fatOffset, true);
            writer.Add(StringTable.GetString3036(), this.dataOffset, true);
            writer.Add(StringTable.GetString3037(), this.volumeLabel);
            writer.Add(StringTable.GetString3038(), this.fileSystemType);
        }

        /// <summary>
        /// Loads an entry's children only when its first 32-byte record looks like a folder record;
        /// any read error is swallowed and the entry is left as it was.
        /// </summary>
        public override void ProbeEntry(FileEntry entry)
        {
            bool isDirectory = false;
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    this.ReadEntryData(entry, memoryStream, 256UL);
                    byte[] data = memoryStream.ToArray();
                    // The first 11 bytes must equal a name from the string table, and bit 0x10 of
                    // the attribute byte at offset 11 (the folder flag) must be set.
                    if (Encoding.ASCII.GetString(data, 0, 11) == StringTable.GetString3040() && (data[11] & 16) != 0)
                    {
                        isDirectory = true;
                    }
                }
            }
            catch
            {
            }
            if (isDirectory)
            {
                this.LoadChildren((ChunkInfo)entry);
            }
        }

        /// <summary>
        /// Decodes one 32-byte folder record from the stream into the entry, using the shared
        /// sectorBuffer as scratch, so it must not run while another caller needs that buffer.
        /// </summary>
        private void ReadDirectoryEntry(Stream stream, ChunkInfo entry)
        {
            string baseName = StringTable.GetString59();
            string extension = StringTable.GetString59();
            byte caseFlags = 0;
            // ReadExactly throws when fewer than 32 bytes remain, and LoadChildren's inner catch
            // then ends that folder's read.
            stream.ReadExactly(this.sectorBuffer, 0, 32);
            // A first byte of 0 marks the end of the used records; the entry keeps its constructor
            // defaults.
            if (this.sectorBuffer[0] == 0)
            {
                return;
            }
            int position = 0;
            // The checksum over the 11-byte short name, the same value that long-name fragments of
            // this entry carry, is kept in flags.
            entry.flags = FatVolume.ComputeChecksum(this.sectorBuffer, position, 11);
            baseName = Log.DosEncoding.GetString(this.sectorBuffer, position, 8);
            position += 8;
            extension = Log.DosEncoding.GetString(this.sectorBuffer, position, 3);
            position += 3;
            // Byte 11 is the attribute byte, byte 12 holds the case flags, and byte 13 holds
            // creation tenths, which are also stored in subType.
            entry.Kind = this.sectorBuffer[position++];
            caseFlags = this.sectorBuffer[position++];
            entry.subType = this.sectorBuffer[position];
            byte createTenths = this.sectorBuffer[position++];
            ushort createTime = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            ushort createDate = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            ushort accessDate = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            ushort clusterHigh = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            ushort writeTime = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            ushort writeDate = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            ushort clusterLow = Log.FromLittleEndian(BitConverter.ToUInt16(this.sectorBuffer, position));
            position += 2;
            entry.Length = (long)Log.FromLittleEndian(BitConverter.ToUInt32(this.sectorBuffer, position));
            entry.Created = DiskStore.DecodeDosDateTime(createDate, createTime, createTenths);
            entry.Modified = DiskStore.DecodeDosDateTime(writeDate, writeTime, 0);
            // The last-access field holds only a date, so time and tenths are passed as 0.
            entry.Accessed = DiskStore.DecodeDosDateTime(accessDate, 0, 0);
            // FAT12/16 use only the low cluster word. FAT32 joins both words and keeps 28 bits, so
            // high 0x0001 with low 0x2345 gives 0x12345.
            if (this.fatBits < 32)
            {
                entry.Size = (long)clusterLow;
            }
            else
            {
                entry.Size = (long)(((ulong)clusterHigh << 16 | (ulong)clusterLow) & 268435455UL);
            }
            // 0xE5 in the first byte marks a deleted record, so the first character of such a name
            // is no longer the original.
            if (this.sectorBuffer[0] == 229)
            {
                entry.SetDeleted(true);
            }
            // The order of these replacements matters: if the third ran first, the character it
            // writes would be turned into '_' by the first.
            baseName = baseName.Replace('å', '_');
            baseName = baseName.Replace('?', '_');
            baseName = baseName.Replace('\u0005', 'å');
            // A set bit 0x40 or 0x80 in the attribute byte aborts the read. In LoadChildren this
            // stops the folder at this record, and the slots after it stay null.
            if ((entry.Kind & 192) != 0)
            {
                throw new ApplicationException(StringTable.GetString3041());
            }
            // A volume label with no cluster and no length keeps all 11 bytes joined without a
            // separator, minus a string-table substring.
            if ((entry.Kind & 8) != 0 && entry.Size == 0L && entry.Length == 0L)
            {
                entry.Name = (baseName + extension).Replace(StringTable.GetString117(), StringTable.GetString59()).Trim();
            }
            else
            {
                baseName = baseName.Trim();
                extension = extension.Trim();
                // Bit 0x08 of the case flags lowercases the base name and bit 0x10 lowercases the
                // extension.
                if ((caseFlags & 8) != 0)
                {
                    baseName = baseName.ToLower();
                }
                if ((caseFlags & 16) != 0)
                {
                    extension = extension.ToLower();
                }
                entry.Name = baseName;
                if (extension != StringTable.GetString59())
                {
                    entry.Name = entry.Name + StringTable.GetString278() + extension;
                }
            }
            entry.Label = entry.Name;
            // All four low attribute bits set mark a long-name fragment. Its 26-byte payload holds
            // 13 UTF-16 characters gathered from offsets 1, 14 and 28, and bit 0x40 of the first
            // byte goes into IsCompressed.
            if ((entry.Kind & 15) == 15)
            {
                entry.Codec = CodecKind.LongNameFragment;
                entry.IsCompressed = ((this.sectorBuffer[0] & 64) > 0);
                entry.Payload = new byte[26];
                Array.Copy(this.sectorBuffer, 1, entry.Payload, 0, 10);
                Array.Copy(this.sectorBuffer, 14, entry.Payload, 10, 12);
                Array.Copy(this.sectorBuffer, 28, entry.Payload, 22, 4);
                return;
            }
            // The folder bit is tested before the volume-label bit; records with neither become
            // files.
            if ((entry.Kind & 16) != 0)
            {
                entry.Codec = CodecKind.Directory;
                return;
            }
            if ((entry.Kind & 8) != 0)
            {
                entry.Codec = CodecKind.VolumeLabel;
                return;
            }
            entry.Codec = CodecKind.File;
        }

        /// <summary>
        /// Replaces the folder's Children with entries built from all of its 32-byte records and
        /// joins long names to them. Read errors are caught and logged, never thrown, so a folder
        /// that cannot be read is left with no children or only some of them.
        /// </summary>
        public void LoadChildren(ChunkInfo directory)
        {
            ChunkInfo[] entries = null;
            if (directory.Children == null)
            {
                directory.Children = new List<FileEntry>();
            }
            directory.Children.Clear();
            try
            {
                lock (this.GetDevice())
                {
                    try
                    {
                        // The FAT12/16 root is a fixed byte region read by offset and length;
                        // every other folder is read through its cluster chain, capped at 1 MiB.
                        if (directory == this.rootEntry && this.fatBits != 32)
                        {
                            this.GetDevice().Seek(directory.Offset);
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                this.GetDevice().ReadTo(memoryStream, (long)((int)directory.Length));
                                memoryStream.Seek(0L, SeekOrigin.Begin);
                                // Example: a 16,384-byte root gives 512 records.
                                int count = (int)(directory.Length / 32L);
                                entries = new ChunkInfo[count];
                                for (int i = 0; i < count; i++)
                                {
                                    entries[i] = new ChunkInfo(this);
                                    this.ReadDirectoryEntry(memoryStream, entries[i]);
                                }
                            }
                        }
                        else
                        {
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                this.ReadEntryData(directory, memoryStream, 1048576UL);
                                int count = (int)(memoryStream.Length / 32L);
                                memoryStream.Seek(0L, SeekOrigin.Begin);
                                entries = new ChunkInfo[count];
                                for (int i = 0; i < count; i++)
                                {
                                    entries[i] = new ChunkInfo(this);
                                    this.ReadDirectoryEntry(memoryStream, entries[i]);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    ChunkInfo entry = null;
                    // Room for 20 fragments of 26 bytes, that is 260 characters.
                    byte[] nameBuffer = new byte[520];
                    for (int index = 0; index < entries.Length; index++)
                    {
                        entry = entries[index];
                        if (entry != null && entry.Codec != CodecKind.LongNameFragment && entry.Codec != CodecKind.Deleted)
                        {
                            // Cluster numbers below 2 are not data clusters (ClusterToOffset
                            // counts from cluster 2), so such a folder is kept as a file and is
                            // never walked.
                            if (entry.Size < 2L && entry.Codec == CodecKind.Directory)
                            {
                                entry.Codec = CodecKind.File;
                            }
                            if (entry.Name == StringTable.GetString59())
                            {
                                entry.Name = StringTable.GetString3042();
                            }
                            // Records with either of these two string-table names are not added at
                            // all.
                            if (!(entry.Name == StringTable.GetString278()) && !(entry.Name == StringTable.GetString251()))
                            {
                                int nameLength = 0;
                                // Collects the fragments directly before the short entry, nearest
                                // first. On disk the nearest fragment holds the first 13
                                // characters, so this builds the name in order; a 30-character
                                // name uses three fragments (78 bytes) and is cut at the first
                                // NUL.
                                for (int previous = index - 1; previous >= 0; previous--)
                                {
                                    if (entries[previous].Codec != CodecKind.LongNameFragment || nameLength + 26 > nameBuffer.Length)
                                    {
                                        break;
                                    }
                                    Array.Copy(entries[previous].Payload, 0, nameBuffer, nameLength, 26);
                                    nameLength += 26;
                                }
                                if (nameLength > 0)
                                {
                                    string longName = Encoding.Unicode.GetString(nameBuffer, 0, nameLength);
                                    int terminator = longName.IndexOf('\0');
                                    if (terminator >= 0)
                                    {
                                        longName = longName.Substring(0, terminator);
                                    }
                                    if (longName.Length > 0)
                                    {
                                        entry.Name = longName;
                                    }
                                }
                                // For a deleted FAT32 entry whose cluster bits 16–27 are zero, the
                                // high word is guessed by stepping 65,536 clusters at a time until
                                // a free FAT entry turns up. Example: low cluster 256 tries 256,
                                // 65,792, 131,328 and so on; if none is free below clusterCount,
                                // the entry is dropped.
                                if (this.fatBits == 32 && entry.IsDeleted() && (entry.Size & 268369920L) == 0L)
                                {
                                    long cluster;
                                    for (cluster = entry.Size; cluster < this.clusterCount; cluster += 65536L)
                                    {
                                        if (this.GetFatEntry(cluster) == 0L)
                                        {
                                            break;
                                        }
                                    }
                                    if (cluster < this.clusterCount)
                                    {
                                        entry.Size = cluster;
                                        directory.Children.Add(entry);
                                    }
                                }
                                else
                                {
                                    // Children of a deleted folder are marked deleted as well.
                                    if (directory.IsDeleted())
                                    {
                                        entry.SetDeleted(true);
                                    }
                                    directory.Children.Add(entry);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(StringTable.GetString3043() + ex.Message);
            }
        }

        /// <summary>
        /// Copies an entry's bytes to the stream by following its FAT chain, and marks every
        /// cluster it reads in the bitmap. When the chain reaches a free entry, the remaining bytes
        /// are read as one contiguous run after the last cluster read.
        /// </summary>
        public override void ReadEntryData(FileEntry entry, Stream stream, ulong maxLength)
        {
            ChunkInfo chunk = (ChunkInfo)entry;
            long remaining = chunk.Length;
            // A length of 0, as in folder records, means read up to 4,294,967,295 bytes, so the
            // chain end or maxLength decides where reading stops.
            if (remaining == 0L)
            {
                remaining = 4294967295L;
            }
            // A maxLength of 0 means no cap.
            if (maxLength > 0UL && remaining > (long)maxLength)
            {
                remaining = (long)maxLength;
            }
            lock (this.GetDevice())
            {
                byte[] buffer = new byte[this.GetClusterSize()];
                long cluster = chunk.Size;
                // An entry with no first cluster writes nothing, and the stream is not flushed.
                if (cluster <= 0L)
                {
                    return;
                }
                long previousCluster = 0L;
                bool reachedFreeCluster = false;
                for (; ; )
                {
                    int count;
                    // Example: with 4096-byte clusters, a 10,000-byte file is read as 4096, 4096
                    // and 1808 bytes.
                    if (remaining > this.GetClusterSize())
                    {
                        count = this.GetClusterSize();
                    }
                    else
                    {
                        count = (int)remaining;
                    }
                    this.GetDevice().Seek(this.ClusterToOffset(cluster));
                    this.GetDevice().Read(buffer, 0, count);
                    // ProcessSector relies on this mark to skip clusters that already belong to a
                    // known entry.
                    this.clusterBitmap.Set(cluster, true);
                    remaining -= (long)count;
                    stream.Write(buffer, 0, count);
                    if (remaining <= 0L)
                    {
                        break;
                    }
                    previousCluster = cluster;
                    cluster = (this.GetFatEntry(cluster) & 268435455L);
                    // Values in the end-of-chain range of each FAT width end the read.
                    if ((this.fatBits == 12 && cluster >= 4088L) || (this.fatBits == 16 && cluster >= 65528L) || (this.fatBits == 32 && cluster >= 268435448L))
                    {
                        break;
                    }
                    // A free (0) next entry is treated as a cleared chain, and the contiguous
                    // fallback below handles it.
                    if (cluster == 0L)
                    {
                        reachedFreeCluster = true;
                        break;
                    }
                }
                // Example: a deleted 10,000-byte file with 4096-byte clusters whose first
                // cluster's entry is 0 gets its other 5904 bytes read straight from the next
                // cluster on. Folders are capped at 4096 bytes here, and tail clusters are not
                // marked in the bitmap.
                if (reachedFreeCluster)
                {
                    if (chunk.Codec == CodecKind.Directory && remaining > 4096L)
                    {
                        remaining = 4096L;
                    }
                    cluster = previousCluster + 1L;
                    int tailCount = (int)remaining;
                    if (tailCount > 0)
                    {
                        this.GetDevice().Seek(this.ClusterToOffset(cluster));
                        this.GetDevice().ReadTo(stream, (long)tailCount);
                    }
                }
                stream.Flush();
            }
        }

        /// <summary>
        /// Marks a chain in the bitmap without reading data. The visited set stops loops, and an
        /// out-of-range cluster returns all ones, which lies in the end-of-chain range for each
        /// width, so the walk always ends.
        /// </summary>
        private void MarkClusterChain(FileEntry entry)
        {
            long cluster = ((ChunkInfo)entry).Size;
            HashSet<long> visited = new HashSet<long>();
            for (; ; )
            {
                if (visited.Contains(cluster))
                {
                    break;
                }
                visited.Add(cluster);
                this.clusterBitmap.Set(cluster, true);
                long next = this.GetFatEntry(cluster) & 268435455L;
                if ((this.fatBits == 12 && next >= 4088L) || (this.fatBits == 16 && next >= 65528L) || (this.fatBits == 32 && next >= 268435448L))
                {
                    break;
                }
                cluster = next;
            }
        }

        /// <summary>
        /// Returns the raw entry for a cluster from FAT copy activeFat. Callers mask FAT32 values
        /// to 28 bits themselves.
        /// </summary>
        public override long GetFatEntry(long cluster)
        {
            if (cluster >= this.clusterCount || cluster < 0L)
            {
                // An out-of-range cluster gets the all-ones value of its width, which callers
                // treat as the end of a chain.
                if (this.fatBits == 12)
                {
                    return 4095L;
                }
                if (this.fatBits == 16)
                {
                    return 65535L;
                }
                return 4294967295L;
            }
            else
            {
                uint value = 0U;
                if (this.fatBits == 12)
                {
                    // FAT12 entries are 1.5 bytes. Cluster 3 gives byteOffset 4 and is odd, so
                    // bytes 3–6 are read and shifted right 12 bits, which equals the word at byte
                    // 4 shifted right 4. Cluster 2 reads from byte 3 and keeps the low 12 bits.
                    int byteOffset = (int)((ulong)(cluster * 3L) / 2UL);
                    if (cluster * 3L % 2L != 0L)
                    {
                        value = (Log.FromLittleEndian(BitConverter.ToUInt32(this.fatTables[this.activeFat], byteOffset - 1)) >> 12 & 4095U);
                    }
                    else
                    {
                        value = (Log.FromLittleEndian(BitConverter.ToUInt32(this.fatTables[this.activeFat], byteOffset)) & 4095U);
                    }
                }
                else if (this.fatBits == 16)
                {
                    int byteOffset = (int)((ulong)cluster * 2UL);
                    value = Log.FromLittleEndian(BitConverter.ToUInt16(this.fatTables[this.activeFat], byteOffset));
                }
                else if (this.fatBits == 32)
                {
                    long byteOffset = (long)((ulong)cluster * 4UL);
                    value = Log.FromLittleEndian(BitConverter.ToUInt32(this.fatTables[this.activeFat], (int)byteOffset));
                }
                return (long)((ulong)value);
            }
        }

        /// <summary>
        /// Returns the containing folder path that WalkDirectory stored, which does not include the
        /// entry's own name.
        /// </summary>
        public override string GetName(FileEntry entry)
        {
            return entry.Path;
        }

        /// <summary>
        /// The byte offset of the entry's first cluster.
        /// </summary>
        public override long GetOffset(FileEntry entry)
        {
            ChunkInfo chunk = (ChunkInfo)entry;
            return this.ClusterToOffset(chunk.Size);
        }

        /// <summary>
        /// The data area starts at cluster 2. Example: a dataOffset of 1,000,000 with 4096-byte
        /// clusters puts cluster 5 at 1,000,000 + 3 × 4096 = 1,012,288.
        /// </summary>
        public override long ClusterToOffset(long cluster)
        {
            return this.dataOffset + (cluster - 2L) * (long)this.GetClusterSize();
        }

        /// <summary>
        /// True only for entries whose codec is Directory.
        /// </summary>
        public override bool IsFile(FileEntry entry)
        {
            return ((ChunkInfo)entry).Codec == CodecKind.Directory;
        }

        /// <summary>
        /// True only for entries whose codec is VolumeLabel; CollectVolumeLabel uses this test.
        /// </summary>
        public override bool IsFolder(FileEntry entry)
        {
            return ((ChunkInfo)entry).Codec == CodecKind.VolumeLabel;
        }

        /// <summary>
        /// Raises the started progress event, resets the scan, walks the whole tree from the root,
        /// then raises Completed with the found files and the finished progress event. A failure
        /// during the walk is logged, and the events are still raised.
        /// </summary>
        public override void Scan()
        {
            this.ProgressChanged(StringTable.GetString59(), 0.0, ProgressStage.Started);
            this.ResetScan();
            try
            {
                this.rootEntry.Path = StringTable.GetString59();
                this.WalkDirectory(this.rootEntry, 0);
            }
            catch (Exception ex)
            {
                Log.Write(StringTable.GetString3044() + ex.Message);
                Log.Write(ex.StackTrace);
            }
            this.Completed(this.GetFoundFiles());
            this.ProgressChanged(StringTable.GetString59(), 100.0, ProgressStage.Finished);
        }

        public override void ProcessSector(long offset, byte[] data, int length)
        {
            // Only offsets that are whole clusters into the data area are handled. Example: a
            // dataOffset of 1,000,000, 4096-byte clusters and an offset of 1,012,288 give 12,288 /
            // 4096 = 3, plus 2, which is cluster 5.
            long cluster = offset - this.dataOffset;
            if (cluster % this.GetClusterSize() != 0L)
            {
                return;
            }
            cluster /= (long)this.GetClusterSize();
            cluster += 2L;
            if (cluster < 0L || cluster >= this.clusterCount)
            {
                return;
            }
            // A subfolder cluster starts with the "." record at byte 0 and the ".." record at byte
            // 32. Clusters the walk already recorded, and the root's own offset, are not rebuilt.
            if (data[0] == 46 && data[1] == 32 && data[2] == 32 && data[3] == 32 && data[4] == 32 && data[32] == 46 && data[33] == 46 && data[34] == 32 && data[35] == 32 && data[36] == 32 && !this.knownDirectoryClusters.Contains(cluster) && offset != this.rootEntry.Offset)
            {
                try
                {
                    // The rebuilt folder is one cluster long, marked deleted and scanned, and its
                    // children are walked like any other folder.
                    ChunkInfo directory = new ChunkInfo(this);
                    directory.Size = cluster;
                    directory.Codec = CodecKind.Directory;
                    directory.Offset = offset;
                    directory.Length = (long)this.GetClusterSize();
                    directory.Name = StringTable.GetString1000();
                    directory.SetDeleted(true);
                    directory.Label = (directory.Name);
                    directory.Origin = FileOrigin.Scanned;
                    this.LoadChildren(directory);
                    this.WalkDirectory(directory, 0);
                }
                catch (Exception ex)
                {
                    Log.Write(StringTable.GetString3045() + ex.Message);
                    Log.Write(ex.StackTrace);
                }
            }
            // Carving runs only on clusters that are not yet marked and whose FAT entry is 2 or
            // more, so free clusters and clusters already read are skipped.
            if (this.clusterBitmap.IsSet(cluster))
            {
                return;
            }
            if (this.GetFatEntry(cluster) < 2L)
            {
                return;
            }
            try
            {
                // The first format that recognises the data wins. CreateEntry reads the chain (up
                // to 256 MiB) to set the length, and MarkClusterChain then marks it so later
                // clusters of the same file are skipped.
                foreach (FileFormat format in SignatureRegistry.GetFormats())
                {
                    FormatDescriptor descriptor = format.Detect(data, null, 0L);
                    if (descriptor != null)
                    {
                        ChunkInfo entry = (ChunkInfo)this.CreateEntry(cluster, false);
                        entry.SetDeleted(true);
                        entry.Format = descriptor;
                        entry.Name = descriptor.Namer.CreateName(entry) + StringTable.GetString278() + descriptor.GetExtension();
                        entry.Label = (entry.Name);
                        entry.Origin = FileOrigin.Scanned;
                        base.AddFoundFile(entry);
                        this.MarkClusterChain(entry);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(StringTable.GetString3046() + ex.Message);
                Log.Write(ex.StackTrace);
            }
        }

        /// <summary>
        /// Recursively sets paths, reports files and loads subfolders, to at most 65 levels of
        /// depth, which also bounds recursion when folders point at each other.
        /// </summary>
        private void WalkDirectory(ChunkInfo directory, int depth)
        {
            if (directory.Children == null)
            {
                return;
            }
            if (depth > 64)
            {
                return;
            }
            // Only live, non-root folders are recorded, so ProcessSector can still rebuild deleted
            // folders on its own.
            if (!directory.IsDeleted() && directory != this.rootEntry)
            {
                this.knownDirectoryClusters.Add(directory.Size);
            }
            for (int index = 0; index < directory.Children.Count; index++)
            {
                ChunkInfo child = (ChunkInfo)directory.Children[index];
                // Root's path is empty, so a child's path is the chain of parent names, each
                // followed by the separator.
                child.Path = (directory.Path + directory.Name + Log.PathSeparator);
                // The lowercased path is matched against a string-table value, and matching
                // entries are flagged.
                if (child.Path.ToLower().Contains(StringTable.GetString139()))
                {
                    child.SetFlagged(true);
                }
                if (child.Codec == default(CodecKind))
                {
                    base.AddFoundFile(child);
                    this.MarkClusterChain(child);
                }
                // Children that point at the parent's own cluster are skipped, and each candidate
                // folder must pass the same first-record check ProbeEntry uses before it is
                // loaded.
                if (child.Codec == CodecKind.Directory && child.Size != directory.Size)
                {
                    bool isDirectory = false;
                    try
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            this.ReadEntryData(child, memoryStream, 256UL);
                            byte[] data = memoryStream.ToArray();
                            if (Encoding.ASCII.GetString(data, 0, 11) == StringTable.GetString3040() && (data[11] & 16) != 0)
                            {
                                isDirectory = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                    if (isDirectory)
                    {
                        // A false return from the progress handler stops this folder's loop. The
                        // percentage is index over count, so the 3rd of 12 children reports 25.
                        if (this.IsReportingProgress() && !this.ProgressChanged(StringTable.GetString2435() + child.Name, (double)index * 100.0 / (double)directory.Children.Count, ProgressStage.Running))
                        {
                            return;
                        }
                        try
                        {
                            this.LoadChildren(child);
                            this.WalkDirectory(child, depth + 1);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(StringTable.GetString3047() + ex.Message);
                            Log.Write(ex.StackTrace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an entry for a cluster with current timestamps and the File codec, and measures
        /// its length by reading its chain. Read errors are swallowed, and whatever was read gives
        /// the length.
        /// </summary>
        public override FileEntry CreateEntry(long cluster, bool checkForRoot = false)
        {
            ChunkInfo entry = new ChunkInfo(this);
            entry.Created = DateTime.Now;
            entry.Modified = entry.Created;
            entry.Accessed = entry.Created;
            entry.Size = cluster;
            entry.Codec = CodecKind.File;
            entry.Offset = this.ClusterToOffset(entry.Size);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                try
                {
                    this.ReadEntryData(entry, memoryStream, 268435456UL);
                }
                catch
                {
                }
                entry.Length = memoryStream.Length;
                // When asked, and when more than 64 bytes were read, the entry becomes a Directory
                // only if the first two records both match string-table names and both have the
                // folder bit set.
                if (memoryStream.Position > 64L & checkForRoot)
                {
                    byte[] header = new byte[64];
                    memoryStream.Seek(0L, SeekOrigin.Begin);
                    memoryStream.Read(header, 0, 64);
                    if (Encoding.ASCII.GetString(header, 0, 11) == StringTable.GetString3040() && (header[11] & 16) != 0 && Encoding.ASCII.GetString(header, 32, 11) == StringTable.GetString3048() && (header[43] & 16) != 0)
                    {
                        entry.Codec = CodecKind.Directory;
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Rotates the running sum right by one bit, then adds the next byte, wrapping at 256.
        /// Example: a sum of 3 rotates to 129 before the byte is added.
        /// </summary>
        private static byte ComputeChecksum(byte[] data, int start, int count)
        {
            byte sum = 0;
            for (int i = start; i < start + count; i++)
            {
                sum = (byte)((((sum & 1) != 0) ? 128 : 0) + (sum >> 1) + data[i]);
            }
            return sum;
        }

        /// <summary>
        /// The first label found replaces an empty value; later labels are appended after a
        /// string-table separator.
        /// </summary>
        private void CollectVolumeLabel(FileEntry entry)
        {
            if (!this.IsFolder(entry))
            {
                return;
            }
            if (this.VolumeLabels == null || this.VolumeLabels.Equals(StringTable.GetString59()))
            {
                this.VolumeLabels = entry.Name;
                return;
            }
            this.VolumeLabels = this.VolumeLabels + StringTable.GetString150() + entry.Name;
        }

        private string oemName;

        private int bytesPerSector;

        private int sectorsPerCluster;

        private int reservedSectors;

        private int fatCount;

        /// <summary>
        /// Index of the FAT copy GetFatEntry reads.
        /// </summary>
        private int activeFat;

        private int rootEntryCount;

        private byte mediaDescriptor;

        private int sectorsPerFat;

        private int sectorsPerTrack;

        private int headCount;

        private long hiddenSectors;

        /// <summary>
        /// The number of FAT entries taken as valid, capped by the loaded table size; GetFatEntry's
        /// range check and the bitmap size depend on it.
        /// </summary>
        private long clusterCount;

        private string volumeLabel;

        private string fileSystemType;

        private long fatOffset;

        /// <summary>
        /// Byte offset of cluster 2, rounded up to a sector boundary for FAT12/16.
        /// </summary>
        private long dataOffset;

        private long totalSectors;

        /// <summary>
        /// Its Size is the root's first cluster on FAT32 and unused for FAT12/16, where Offset and
        /// Length give the fixed region.
        /// </summary>
        private ChunkInfo rootEntry;

        /// <summary>
        /// One byte array per loaded FAT copy, each bytesPerSector × sectorsPerFat long.
        /// </summary>
        private byte[][] fatTables;

        private byte[] sectorBuffer;

        private AllocationBitmap clusterBitmap;

        /// <summary>
        /// 12, 16 or 32; it selects the entry decoding, the end-of-chain ranges and the cluster
        /// field width.
        /// </summary>
        private int fatBits;

        private List<long> knownDirectoryClusters;
    }
}
