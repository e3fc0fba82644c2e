/*
 * Reads an exFAT volume from a block device. The constructor parses the boot sector, loads the
 * whole first FAT into memory and reads the root folder once to pick up the volume label.
 * ReadEntries decodes a folder's 32-byte directory records from bytes that CopyEntryContent
 * gathers, either by following the in-memory FAT or by stepping through clusters in order. Scan
 * walks the folder tree from the root through ScanDirectory and reports through the handlers added
 * with the Add...Handler methods. ProcessSector handles a sector-by-sector pass that recovers
 * orphaned folders and signature-matched files. Both paths share clusterBitmap and scannedFolders,
 * so the sector pass can skip what Scan already reached only if Scan ran first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Cleanup;
using App.Text;
using Core;
using DiskDigger;
using FileModel;
using FileSystems;
using Format;
using Support;

namespace App.Export
{
    public class ExFatVolume : DiskStore
    {
        /// <summary>
        /// Adds a handler without a lock. It combines the delegate with the current value and
        /// retries the compare-exchange until no other thread has swapped the field in between, so
        /// concurrent adds are not lost.
        /// </summary>
        public override void AddScanCompletedHandler(FileSystemBase.CompletedHandler handler)
        {
            FileSystemBase.CompletedHandler current = completedHandler;
            FileSystemBase.CompletedHandler previous;
            do
            {
                previous = current;
                // Combine builds a new delegate rather than changing previous, so a failed
                // exchange can simply try again with the newer value.
                FileSystemBase.CompletedHandler combined = (FileSystemBase.CompletedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<FileSystemBase.CompletedHandler>(ref completedHandler, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Uses the same lock-free compare-and-swap loop as AddScanCompletedHandler, here for the
        /// progress delegate.
        /// </summary>
        public override void AddProgressHandler(FileSystemBase.ProgressHandler handler)
        {
            FileSystemBase.ProgressHandler current = progressHandler;
            FileSystemBase.ProgressHandler previous;
            do
            {
                previous = current;
                FileSystemBase.ProgressHandler combined = (FileSystemBase.ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<FileSystemBase.ProgressHandler>(ref progressHandler, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Parses the exFAT boot sector at offset and checks the cluster count and the shift
        /// values. It then derives byte positions, loads the entire first FAT and reads the root
        /// folder. It throws if the cluster count or shifts are out of range. Offset and
        /// sector-size mismatches are only logged, and the boot-sector values are kept.
        /// </summary>
        public ExFatVolume(BlockDevice device, long offset) : base(device, offset)
        {
            scannedFolders = new List<long>();
            SetPartitionType(PartitionType.exFAT);
            SetSupportsScan(true);
            byte[] bootSector = new byte[512];
            int pos = 0;
            // Seek and Read must run as one unit on the shared device, so other threads holding
            // the same lock cannot move the position between them.
            lock (device)
            {
                device.Seek(offset);
                device.Read(bootSector, 0, bootSector.Length);
            }
            // Skips the 3-byte jump instruction. The 8-byte file system name follows at byte 3.
            pos += 3;
            oemName = Encoding.ASCII.GetString(bootSector, pos, 8).Trim();
            pos += 8;
            // Skips 53 bytes, 1 and then 52, so that pos reaches byte 64, where the 64-bit
            // partition offset in sectors is stored.
            pos++;
            pos += 52;
            partitionOffsetSectors = (long)Log.FromLittleEndian(BitConverter.ToUInt64(bootSector, pos));
            pos += 8;
            volumeLength = (long)Log.FromLittleEndian(BitConverter.ToUInt64(bootSector, pos));
            pos += 8;
            // fatOffset, fatLength and clusterHeapOffset are counted in sectors, not bytes, and
            // are scaled by bytesPerSector further down.
            fatOffset = Log.FromLittleEndian(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
            fatLength = Log.FromLittleEndian(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
            clusterHeapOffset = Log.FromLittleEndian(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
            clusterCount = Log.FromLittleEndian(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
            rootDirectoryCluster = Log.FromLittleEndian(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
            volumeSerial = Log.FromLittleEndian(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
            fileSystemRevision = Log.FromLittleEndian(BitConverter.ToUInt16(bootSector, pos));
            pos += 2;
            // Bytes 106 and 107 hold the volume flags. Bytes 108 and 109 hold the two power-of-two
            // shifts, and byte 110 holds the FAT count.
            volumeFlagsLow = (int)bootSector[pos++];
            volumeFlagsHigh = (int)bootSector[pos++];
            bytesPerSectorShift = bootSector[pos++];
            sectorsPerClusterShift = bootSector[pos++];
            numberOfFats = (int)bootSector[pos++];
            // Skips the drive-select byte at 111, so that percentInUse is read from byte 112.
            pos++;
            percentInUse = (int)bootSector[pos++];
            // The FAT is later read into a single byte array of (clusterCount + 2) * 4 bytes, so
            // the cluster count is capped to keep that length within Array.MaxLength.
            bool invalidClusterCount = this.clusterCount < 0L || this.clusterCount > (long)(Array.MaxLength / 4) - 2L;
            // A sector must be 512 to 4096 bytes (shift 9 to 12), and the two shifts may add up to
            // at most 25. The cluster size is therefore at most 2^25 bytes. For example, a
            // bytesPerSectorShift of 12 allows a sectorsPerClusterShift of up to 13.
            bool invalidShift = bytesPerSectorShift < 9 || bytesPerSectorShift > 12 || sectorsPerClusterShift > 25 - bytesPerSectorShift;
            if (invalidClusterCount || invalidShift)
            {
                throw new Exception(StringTable.InvalidClusterCountMessage());
            }
            bytesPerSector = 1 << (int)bytesPerSectorShift;
            // GetPartitionOffset is in bytes, so it is divided by the sector size before it is
            // compared with the boot-sector field. For example, a byte offset of 1,048,576 with
            // 512-byte sectors should match 2048.
            bool offsetMismatch = partitionOffsetSectors != this.GetPartitionOffset() / (long)bytesPerSector;
            if (offsetMismatch)
            {
                Log.Write(string.Concat(new string[]
                {
                    StringTable.PartitionOffsetMismatchStart(),
                    partitionOffsetSectors.ToString(),
                    StringTable.PartitionOffsetMismatchMiddle(),
                    (this.GetPartitionOffset() / (long)bytesPerSector).ToString(),
                    StringTable.PartitionOffsetMismatchEnd()
                }));
            }
            bool sectorSizeMismatch = bytesPerSector != device.GetSectorSize();
            if (sectorSizeMismatch)
            {
                Log.Write(string.Concat(new string[]
                {
                    StringTable.SectorSizeMismatchStart(),
                    bytesPerSector.ToString(),
                    StringTable.SectorSizeMismatchMiddle(),
                    device.GetSectorSize().ToString()
                }));
            }
            bool zeroSectorSize = bytesPerSector == 0;
            if (zeroSectorSize)
            {
                Log.Write(string.Concat(StringTable.ZeroSectorSizeMessage(), device.GetSectorSize().ToString()));
                bytesPerSector = (int)((ushort)device.GetSectorSize());
            }
            sectorsPerCluster = 1 << (int)sectorsPerClusterShift;
            // Converts sector-based offsets into absolute device positions. For example, a
            // partition at 1,048,576 with a fatOffset of 128 and 512-byte sectors puts the FAT at
            // 1,114,112.
            long fatStart = this.GetPartitionOffset() + fatOffset * (long)bytesPerSector;
            clusterHeapStart = this.GetPartitionOffset() + clusterHeapOffset * (long)bytesPerSector;
            base.SetClusterSize(sectorsPerCluster * bytesPerSector);
            // Both arrays get two extra slots, so cluster numbers, which start at 2, index them
            // directly without subtracting.
            clusterBitmap = new AllocationBitmap(this.clusterCount + 2L);
            fat = new uint[this.clusterCount + 2L];
            // Only the first FAT is read, even when numberOfFats is larger.
            byte[] fatBytes = new byte[((long)this.clusterCount + 2L) * 4L];
            lock (device)
            {
                device.Seek(fatStart);
                device.Read(fatBytes, 0, fatBytes.Length);
            }
            // Each FAT slot is a 32-bit little-endian entry at byte i * 4 of the buffer.
            for (int i = 0; i < this.clusterCount + 2L; i++)
            {
                fat[i] = Log.FromLittleEndian(BitConverter.ToUInt32(fatBytes, i * 4));
            }
            // The root has no directory record of its own. Its first cluster comes from the boot
            // sector, and its Size is not set here, so the read is bounded by the cap that
            // ReadEntries passes.
            rootEntry = new ExtendedEntry(this);
            rootEntry.Flags = EntryKind.Folder;
            rootEntry.Name = StringTable.GetString59();
            rootEntry.Offset = rootDirectoryCluster;
            // Passing true makes ReadEntries stop at the label record after setting VolumeLabel.
            // Scan later rereads the root with false to list its children.
            ReadEntries(rootEntry, true);
        }

        /// <summary>
        /// Holds the first clusters of live folders that ScanDirectory has read. ProcessSector
        /// checks this list so those folders are not reported again as orphans.
        /// </summary>
        private List<long> scannedFolders;

        /// <summary>
        /// Returns the size of the cluster heap, clusterCount times the cluster size, not
        /// volumeLength from the boot sector. ReadEntries also uses it as the upper bound for a
        /// plausible file size.
        /// </summary>
        public override long TotalSize()
        {
            return (long)this.clusterCount * (long)GetClusterSize();
        }

        /// <summary>
        /// Writes the base metadata first, then each boot-sector field in its raw form. Offsets and
        /// lengths stay in sectors, and the shifts are written alongside the derived sizes.
        /// </summary>
        public override void WriteMetadata(MetadataWriter writer)
        {
            base.WriteMetadata(writer);
            writer.Add(StringTable.OemNameLabel(), oemName);
            writer.Add(StringTable.BytesPerSectorLabel(), (long)bytesPerSector, true);
            writer.Add(StringTable.SectorsPerClusterLabel(), (long)sectorsPerCluster, true);
            writer.Add(StringTable.ClusterCountLabel(), (long)this.clusterCount, true);
            writer.Add(StringTable.PartitionOffsetLabel(), partitionOffsetSectors, true);
            writer.Add(StringTable.VolumeLengthLabel(), volumeLength, true);
            writer.Add(StringTable.FatOffsetLabel(), fatOffset, true);
            writer.Add(StringTable.FatLengthLabel(), fatLength, true);
            writer.Add(StringTable.ClusterHeapOffsetLabel(), clusterHeapOffset, true);
            writer.Add(StringTable.RootDirectoryClusterLabel(), rootDirectoryCluster, true);
            writer.Add(StringTable.VolumeSerialLabel(), volumeSerial, true);
            writer.Add(StringTable.RevisionLabel(), (long)fileSystemRevision, true);
            writer.Add(StringTable.VolumeFlagsLowLabel(), (long)volumeFlagsLow, true);
            writer.Add(StringTable.VolumeFlagsHighLabel(), (long)volumeFlagsHigh, true);
            writer.Add(StringTable.BytesPerSectorShiftLabel(), (long)bytesPerSectorShift, true);
            writer.Add(StringTable.SectorsPerClusterShiftLabel(), (long)sectorsPerClusterShift, true);
            writer.Add(StringTable.FatCountLabel(), (long)numberOfFats, true);
            writer.Add(StringTable.PercentInUseLabel(), (long)percentInUse, true);
        }

        /// <summary>
        /// Loads children only for entries whose Flags mark them as a folder, because IsAllocated
        /// is true only in that case. The children are read without the label, so parsing continues
        /// past a label record.
        /// </summary>
        public override void LoadEntry(FileEntry entry)
        {
            bool allocated = IsAllocated(entry);
            if (allocated)
            {
                ReadEntries((ExtendedEntry)entry, false);
            }
        }

        /// <summary>
        /// Rebuilds folder.Children from the folder's directory data. A file record opens a new
        /// child. The stream and name records that follow, counted down by the file record's
        /// secondary count, fill in the child's first cluster, size and name. The child is added
        /// once its last expected name record arrives. Folders larger than 50,000,000 bytes are
        /// left with an empty child list.
        /// </summary>
        public void ReadEntries(ExtendedEntry folder, bool readLabel)
        {
            bool noChildren = folder.Children == null;
            if (noChildren)
            {
                folder.Children = new List<FileEntry>();
            }
            else
            {
                folder.Children.Clear();
            }
            // Folders above this size are skipped, and smaller ones are read up to this many
            // bytes. An unset or zero size would otherwise make CopyEntryContent read up to
            // uint.MaxValue bytes.
            long maxFolderSize = 50000000L;
            bool tooLarge = folder.Size > maxFolderSize;
            if (!tooLarge)
            {
                MemoryStream stream = new MemoryStream();
                try
                {
                    CopyEntryContent(folder, stream, (ulong)maxFolderSize);
                    // Each directory record is 32 bytes, and any trailing partial record is
                    // ignored.
                    int entryCount = (int)(stream.Length / 32L);
                    stream.Seek(0L, SeekOrigin.Begin);
                    ExtendedEntry current = null;
                    int remainingSecondary = 0;
                    byte[] record = new byte[32];
                    // 514 bytes holds up to 257 UTF-16 characters, built from 30-byte chunks of
                    // name records.
                    byte[] nameBuffer = new byte[514];
                    int nameLength = 0;
                    bool foundAny = false;
                    for (int i = 0; i < entryCount; i++)
                    {
                        stream.Read(record, 0, 32);
                        byte entryType = record[0];
                        try
                        {
                            // The top bit of the type byte is the in-use flag, so masking with 127
                            // matches both live and deleted records of the same type.
                            bool isLabel = (entryType & 127) == 3;
                            if (isLabel)
                            {
                                if (readLabel)
                                {
                                    byte labelLength = record[1];
                                    // The second byte is the label length in UTF-16 characters, so
                                    // the label is 2 * length bytes starting at byte 2.
                                    bool labelFits = labelLength > 0 && (int)(labelLength * 2 - 2) < record.Length;
                                    if (labelFits)
                                    {
                                        try
                                        {
                                            VolumeLabel = Encoding.Unicode.GetString(record, 2, 2 * (int)labelLength).Replace(StringTable.GetString117(), StringTable.GetString59());
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    // Returns without reading any further records, so a call with
                                    // readLabel true fetches only the label.
                                    return;
                                }
                                continue;
                            }
                            bool isFile = (entryType & 127) == 5;
                            if (isFile)
                            {
                                // A new file record means the previous child's name is complete,
                                // so the name is decoded from the bytes gathered so far.
                                bool hasPending = current != null && nameLength > 0;
                                if (hasPending)
                                {
                                    current.Name = Encoding.Unicode.GetString(nameBuffer, 0, nameLength).Replace(StringTable.GetString117(), StringTable.GetString59());
                                }
                                nameLength = 0;
                                current = new ExtendedEntry(this);
                                // Children of a deleted folder count as deleted, as do records
                                // whose in-use bit (128) is clear.
                                bool deleted = folder.IsDeleted() || (entryType & 128) == 0;
                                if (deleted)
                                {
                                    current.SetDeleted(true);
                                }
                                int pos = 1;
                                // Byte 1 is the number of secondary records (stream plus name
                                // records) that belong to this file.
                                remainingSecondary = (int)record[pos++];
                                pos += 2;
                                // Bytes 4 and 5 hold the attribute word, stored in Index. Bit 16
                                // is the directory attribute.
                                current.Index = Log.FromLittleEndian(BitConverter.ToUInt16(record, pos));
                                pos += 2;
                                bool isDirectory = (current.Index & 16) != 0;
                                if (isDirectory)
                                {
                                    current.Flags = EntryKind.Folder;
                                }
                                else
                                {
                                    current.Flags = EntryKind.File;
                                }
                                pos += 2;
                                // Each timestamp is a 16-bit time followed by a 16-bit date.
                                // Creation is at byte 8, modification at 12 and access at 16,
                                // followed by 10-millisecond refinements for creation and
                                // modification only, so access passes 0.
                                ushort createTime = Log.FromLittleEndian(BitConverter.ToUInt16(record, pos));
                                pos += 2;
                                ushort createDate = Log.FromLittleEndian(BitConverter.ToUInt16(record, pos));
                                pos += 2;
                                ushort modifyTime = Log.FromLittleEndian(BitConverter.ToUInt16(record, pos));
                                pos += 2;
                                ushort modifyDate = Log.FromLittleEndian(BitConverter.ToUInt16(record, pos));
                                pos += 2;
                                ushort accessTime = Log.FromLittleEndian(BitConverter.ToUInt16(record, pos));
                                pos += 2;
                                ushort accessDate = Log.FromLittleEndian(BitConverter.ToUInt16(record, pos));
                                pos += 2;
                                byte createFine = record[pos++];
                                byte modifyFine = record[pos++];
                                current.Created = DiskStore.FromDosTimestamp(createDate, createTime, createFine);
                                current.Modified = DiskStore.FromDosTimestamp(modifyDate, modifyTime, modifyFine);
                                current.Accessed = DiskStore.FromDosTimestamp(accessDate, accessTime, 0);
                                continue;
                            }
                            bool isName = (entryType & 127) == 65;
                            if (isName)
                            {
                                bool expectsSecondary = current != null && remainingSecondary > 0;
                                if (expectsSecondary)
                                {
                                    remainingSecondary--;
                                    // Each name record carries 15 UTF-16 characters (30 bytes)
                                    // starting at byte 2.
                                    int nameChunk = 30;
                                    bool fits = nameBuffer.Length - nameLength > nameChunk;
                                    if (fits)
                                    {
                                        Array.Copy(record, 2, nameBuffer, nameLength, nameChunk);
                                    }
                                    nameLength += nameChunk;
                                    // The child is added only once its secondary count reaches
                                    // zero, which happens on the last name record.
                                    bool complete = remainingSecondary <= 0;
                                    if (complete)
                                    {
                                        folder.Children.Add(current);
                                        foundAny = true;
                                    }
                                }
                                continue;
                            }
                            bool isStream = (entryType & 127) == 64;
                            if (isStream)
                            {
                                bool expectsSecondary = current != null && remainingSecondary > 0;
                                if (expectsSecondary)
                                {
                                    remainingSecondary--;
                                    int pos = 1;
                                    // Stream flag bits 0 and 1 both set mark a contiguous
                                    // allocation. IsFolder then makes CopyEntryContent step
                                    // through clusters in order instead of following the FAT.
                                    bool noFatChain = (record[pos++] & 3) == 3;
                                    if (noFatChain)
                                    {
                                        current.IsFolder = true;
                                    }
                                    // Skips the reserved byte, name length, name hash, reserved
                                    // word, valid data length and another reserved field, to reach
                                    // the first cluster at byte 20 and the data length at byte 24.
                                    pos++;
                                    pos++;
                                    pos += 2;
                                    pos += 2;
                                    pos += 8;
                                    pos += 4;
                                    current.Offset = Log.FromLittleEndian(BitConverter.ToUInt32(record, pos));
                                    pos += 4;
                                    current.Size = (long)Log.FromLittleEndian(BitConverter.ToUInt64(record, pos));
                                    pos += 8;
                                    // If the size is beyond the heap or the first cluster is
                                    // beyond the FAT, the remaining count is zeroed. The later
                                    // name records are then ignored and this child is never added.
                                    bool valid = current.Size >= 0L && current.Size <= TotalSize() && current.Offset >= 0L && current.Offset < (long)this.clusterCount + 2L;
                                    if (!valid)
                                    {
                                        remainingSecondary = 0;
                                    }
                                }
                                continue;
                            }
                            // Types 1 and 2 are skipped silently. Any other type, including 0,
                            // either ends parsing once a child has been added or, before that,
                            // marks the whole folder as deleted.
                            bool isKnown = (entryType & 127) == 2 || (entryType & 127) == 1;
                            if (!isKnown)
                            {
                                if (foundAny)
                                {
                                    break;
                                }
                                folder.SetDeleted(true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A malformed record is logged, and parsing goes on with the next one.
                            Log.Write(StringTable.DirectoryEntryErrorPrefix() + ex.Message);
                            Log.Write(ex.StackTrace);
                        }
                    }
                    // The last child is not followed by another file record, so its name is
                    // decoded here.
                    bool hasLastName = current != null && nameLength > 0;
                    if (hasLastName)
                    {
                        current.Name = Encoding.Unicode.GetString(nameBuffer, 0, nameLength).Replace(StringTable.GetString117(), StringTable.GetString59());
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        ((IDisposable)stream).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Copies an entry's bytes to output one cluster at a time and marks each cluster read in
        /// clusterBitmap. For example, with 4096-byte clusters and a Size of 10,000, it reads
        /// chunks of 4096, 4096 and 1808 bytes. The device stays locked for the whole copy, and
        /// output is flushed at the end.
        /// </summary>
        public override void CopyEntryContent(FileEntry entry, Stream output, ulong maxLength)
        {
            ExtendedEntry extended = (ExtendedEntry)entry;
            long remaining = extended.Size;
            // A zero size is treated as unknown: the loop then runs until the chain ends or
            // maxLength is reached.
            bool unknownSize = remaining == 0L;
            if (unknownSize)
            {
                remaining = (long)uint.MaxValue;
            }
            // A maxLength of 0 means no cap.
            bool limited = maxLength > 0UL && remaining > (long)maxLength;
            if (limited)
            {
                remaining = (long)maxLength;
            }
            byte[] buffer = new byte[GetClusterSize()];
            // The whole chain walk holds the device lock, so Seek and Read pairs from other
            // threads cannot interleave with it.
            lock (GetDevice())
            {
                long cluster = (long)extended.Offset;
                bool contiguous = false;
                for (;;)
                {
                    int chunk;
                    bool moreThanCluster = remaining > (long)GetClusterSize();
                    if (moreThanCluster)
                    {
                        chunk = GetClusterSize();
                    }
                    else
                    {
                        chunk = (int)remaining;
                    }
                    clusterBitmap.Set(cluster, true);
                    long position = ClusterToOffset(cluster);
                    GetDevice().Seek(position);
                    GetDevice().Read(buffer, 0, chunk);
                    remaining -= (long)chunk;
                    output.Write(buffer, 0, chunk);
                    bool done = remaining <= 0L;
                    if (done)
                    {
                        break;
                    }
                    // After the first cluster, the copy steps to the next cluster number when
                    // IsFolder is set or a broken link was hit. Otherwise it follows the FAT.
                    bool sequential = extended.IsFolder || contiguous;
                    if (sequential)
                    {
                        cluster += 1L;
                    }
                    else
                    {
                        long next = this.GetFatEntry(cluster);
                        // Values from 0xFFFFFFF7 up, which include the end-of-chain marker and
                        // GetFatEntry's out-of-range result, stop the copy even if bytes remain.
                        bool endOfChain = next >= 4294967287L;
                        if (endOfChain)
                        {
                            break;
                        }
                        // A FAT value of 0 or 1 is not a link. The rest of the data is then read
                        // from consecutive clusters, which fits contiguous exFAT files whose FAT
                        // entries are left empty.
                        bool invalidLink = next < 2L;
                        if (invalidLink)
                        {
                            contiguous = true;
                            cluster += 1L;
                        }
                        else
                        {
                            cluster = next;
                        }
                    }
                }
                output.Flush();
            }
        }

        /// <summary>
        /// Marks every cluster in the entry's FAT chain as used, without reading any data. The
        /// visited set stops cyclic chains. Unlike CopyEntryContent, it never steps to consecutive
        /// clusters, so for a chain with no FAT links only the first cluster is marked.
        /// </summary>
        private void MarkClusterChain(FileEntry entry)
        {
            ExtendedEntry extended = (ExtendedEntry)entry;
            HashSet<long> visited = new HashSet<long>();
            long cluster = (long)extended.Offset;
            while (!visited.Contains(cluster))
            {
                visited.Add(cluster);
                clusterBitmap.Set(cluster, true);
                long next = this.GetFatEntry(cluster);
                bool endOfChain = next >= 4294967287L || next < 2L;
                if (endOfChain)
                {
                    break;
                }
                cluster = next;
            }
        }

        /// <summary>
        /// Cluster 2 is the first cluster of the heap. For example, with the heap at 1,048,576 and
        /// 4096-byte clusters, cluster 5 starts at 1,048,576 + 3 * 4096 = 1,060,864.
        /// </summary>
        public override long ClusterToOffset(long cluster)
        {
            return (long)clusterHeapStart + (cluster - 2L) * (long)GetClusterSize();
        }

        /// <summary>
        /// Out-of-range clusters return uint.MaxValue, which callers treat as end of chain, so a
        /// bad link ends a walk instead of indexing past the array.
        /// </summary>
        public override long GetFatEntry(long cluster)
        {
            bool outOfRange = cluster < 0L || cluster >= (long)this.clusterCount + 2L;
            long result;
            if (outOfRange)
            {
                result = (long)uint.MaxValue;
            }
            else
            {
                result = (long)fat[unchecked((int)cluster)];
            }
            return result;
        }

        public override string GetEntryName(FileEntry entry)
        {
            return entry.Path;
        }

        public override long GetEntryOffset(FileEntry entry)
        {
            ExtendedEntry extended = (ExtendedEntry)entry;
            return ClusterToOffset((long)extended.Offset);
        }

        /// <summary>
        /// Returns true only for entries whose Flags is Folder, and LoadEntry relies on this to
        /// decide whether to read children.
        /// </summary>
        public override bool IsAllocated(FileEntry entry)
        {
            return ((ExtendedEntry)entry).Flags == EntryKind.Folder;
        }

        public override bool IsOverwritten(FileEntry entry)
        {
            return false;
        }

        /// <summary>
        /// Signals the start, clears earlier results and walks the tree from the root. It then
        /// passes the results to the completed handler and signals completion. A failure during the
        /// walk is logged, and the results found so far are still reported.
        /// </summary>
        public override void Scan()
        {
            progressHandler(StringTable.GetString59(), 0.0, ProgressStage.Started);
            ClearEntries();
            try
            {
                // The root's path is reset before each scan, because each child's path is built
                // from its parent's Path and Name.
                rootEntry.Path = StringTable.GetString59();
                ScanDirectory(rootEntry, 0);
            }
            catch (Exception ex)
            {
                Log.Write(StringTable.ScanErrorPrefix() + ex.Message);
                Log.Write(ex.StackTrace);
            }
            completedHandler(GetResults());
            progressHandler(StringTable.GetString59(), 100.0, ProgressStage.Completed);
        }

        /// <summary>
        /// Looks only at positions that fall on a cluster boundary in the heap. It first checks for
        /// an orphaned folder. Otherwise it tries signature detection on clusters that Scan did not
        /// mark and whose FAT entry is at least 2. For example, with the heap at 1,048,576 and
        /// 4096-byte clusters, position 1,056,768 is 8192 bytes in and maps to cluster 8192 / 4096
        /// + 2 = 4.
        /// </summary>
        public override void ProcessSector(long position, byte[] data, int length)
        {
            long cluster = position - (long)clusterHeapStart;
            bool unaligned = cluster % (long)GetClusterSize() != 0L;
            if (!unaligned)
            {
                cluster /= (long)GetClusterSize();
                cluster += 2L;
                bool outOfRange = cluster < 0L || cluster >= (long)this.clusterCount + 2L;
                if (!outOfRange)
                {
                    // The first byte must be a file record type, either in use (0x85) or deleted
                    // (0x05).
                    bool looksLikeFileEntry = data[0] == 133 || data[0] == 5;
                    if (looksLikeFileEntry)
                    {
                        // A stream record at byte 32 and a name record at byte 64 must follow,
                        // with a non-zero first name character whose high byte is zero. The data
                        // must therefore hold at least 68 bytes. Folders already read by Scan are
                        // excluded through scannedFolders.
                        bool isOrphanedFolder = data[32] == 192 && data[64] == 193 && data[65] == 0 && data[66] != 0 && data[67] == 0 && !scannedFolders.Contains(cluster);
                        if (isOrphanedFolder)
                        {
                            try
                            {
                                ExtendedEntry orphan = new ExtendedEntry(this);
                                orphan.Offset = cluster;
                                orphan.Flags = EntryKind.Folder;
                                orphan.DiskOffset = position;
                                // An orphaned folder has no known size, so one cluster is read.
                                // Its children inherit the deleted flag through ScanDirectory.
                                orphan.Size = (long)GetClusterSize();
                                orphan.Name = StringTable.OrphanedFolderName();
                                orphan.SetDeleted(true);
                                orphan.Origin = FileOrigin.DeepScan;
                                ScanDirectory(orphan, 0);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(StringTable.OrphanedFolderErrorPrefix() + ex.Message);
                                Log.Write(ex.StackTrace);
                            }
                            // A cluster accepted as an orphaned folder is not also checked against
                            // file signatures.
                            return;
                        }
                    }
                    // Clusters that the tree walk or an earlier match marked in the bitmap are
                    // skipped, so each file is reported once.
                    bool alreadyUsed = clusterBitmap.IsSet(cluster);
                    if (!alreadyUsed)
                    {
                        bool freeCluster = this.GetFatEntry(cluster) < 2L;
                        if (!freeCluster)
                        {
                            try
                            {
                                // Formats are tried in registry order, and the first match wins.
                                foreach (FileFormat format in SignatureRegistry.GetFormats())
                                {
                                    FormatDescriptor descriptor = format.Detect(data, null, 0L);
                                    bool detected = descriptor != null;
                                    if (detected)
                                    {
                                        // Passing false skips the folder check in CreateEntryAt.
                                        // The entry's size is taken from how far its chain could
                                        // be read.
                                        FileEntry found = CreateEntryAt(cluster, false);
                                        found.SetDeleted(true);
                                        found.Descriptor = descriptor;
                                        found.Name = descriptor.Namer.GetBaseName(found) + StringTable.GetString278() + descriptor.GetExtension();
                                        found.Origin = FileOrigin.DeepScan;
                                        base.AddFoundEntry(found);
                                        // Marks the new entry's chain, so later sectors of the
                                        // same file are skipped by the bitmap check.
                                        MarkClusterChain(found);
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex2)
                            {
                                Log.Write(StringTable.SignatureScanErrorPrefix() + ex2.Message);
                                Log.Write(ex2.StackTrace);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a folder's children and marks the folder's own chain. It adds each child whose
        /// Flags is the default kind to the results and recurses into child folders. Anything
        /// deeper than depth 64 is ignored, so at most 65 levels are read. Live folders are
        /// recorded in scannedFolders for ProcessSector.
        /// </summary>
        private void ScanDirectory(ExtendedEntry folder, int depth)
        {
            bool tooDeep = depth > 64;
            if (!tooDeep)
            {
                bool isFolder = folder.Flags == EntryKind.Folder;
                if (isFolder)
                {
                    ReadEntries(folder, false);
                    MarkClusterChain(folder);
                    bool isLive = !folder.IsDeleted();
                    if (isLive)
                    {
                        scannedFolders.Add((long)folder.Offset);
                    }
                }
                bool noChildren = folder.Children == null;
                if (!noChildren)
                {
                    for (int i = 0; i < folder.Children.Count; i++)
                    {
                        ExtendedEntry child = (ExtendedEntry)folder.Children[i];
                        char separator = Log.PathSeparator;
                        // A child's path is its parent's path plus the parent's name plus a
                        // separator. The parent must therefore have its Path set before its
                        // children are processed.
                        child.Path = ((folder.Path + folder.Name) + separator);
                        // Deletion passes downward, so everything under a deleted folder is
                        // deleted too.
                        child.SetDeleted(folder.IsDeleted() || child.IsDeleted());
                        bool special = child.Path.ToLower().Contains(StringTable.GetString139());
                        if (special)
                        {
                            child.SetSpecial(true);
                        }
                        // Only children with the default EntryKind are reported and have their
                        // clusters marked. Folders are only recursed into.
                        bool isDefaultKind = child.Flags == default(EntryKind);
                        if (isDefaultKind)
                        {
                            base.AddFoundEntry(child);
                            MarkClusterChain(child);
                        }
                        bool childIsFolder = child.Flags == EntryKind.Folder;
                        if (childIsFolder)
                        {
                            // Progress is the child's position within this folder. For example,
                            // child 1 of 4 gives 25.0. If the handler returns false, the rest of
                            // this folder's children are skipped.
                            bool cancelled = IsProgressEnabled() && !progressHandler(StringTable.ScanningFolderPrefix() + child.Name, i * 100.0 / folder.Children.Count, ProgressStage.Running);
                            if (cancelled)
                            {
                                break;
                            }
                            // A failure in one subfolder is logged, so its siblings are still
                            // scanned.
                            try
                            {
                                ScanDirectory(child, depth + 1);
                            }
                            catch (Exception ex)
                            {
                                Log.Write(StringTable.FolderScanErrorPrefix() + ex.Message);
                                Log.Write(ex.StackTrace);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a file entry from a bare cluster number, with no directory record. The timestamps
        /// are set to the current time, and the size is however many bytes CopyEntryContent could
        /// read, up to 268,435,456 (256 MiB). With detectFolder set, a folder-like header changes
        /// the entry into a folder.
        /// </summary>
        public override FileEntry CreateEntryAt(long cluster, bool detectFolder = false)
        {
            ExtendedEntry entry = new ExtendedEntry(this);
            entry.Created = DateTime.Now;
            entry.Modified = entry.Created;
            entry.Accessed = entry.Created;
            entry.Offset = cluster;
            entry.Flags = EntryKind.File;
            entry.DiskOffset = ClusterToOffset((long)entry.Offset);
            MemoryStream content = new MemoryStream();
            try
            {
                // Copy errors are swallowed, so Size reflects only the bytes read before the
                // failure.
                CopyEntryContent(entry, content, 268435456UL);
            }
            catch
            {
            }
            entry.Size = content.Length;
            // The folder check needs more than 96 bytes copied, enough for a file record, a stream
            // record and a name record.
            bool checkFolder = content.Position > 96L && detectFolder;
            if (checkFolder)
            {
                byte[] header = new byte[96];
                content.Seek(0L, SeekOrigin.Begin);
                content.Read(header, 0, header.Length);
                // Uses the same layout test as ProcessSector: a file record, then a stream record,
                // then a name record whose first character has a zero high byte.
                bool looksLikeFolder = (header[0] == 133 || header[0] == 5) && header[32] == 192 && header[64] == 193 && header[65] == 0 && header[66] != 0 && header[67] == 0;
                if (looksLikeFolder)
                {
                    entry.Flags = EntryKind.Folder;
                }
            }
            return entry;
        }

        private FileSystemBase.CompletedHandler completedHandler;

        private FileSystemBase.ProgressHandler progressHandler;

        private string oemName;

        private long partitionOffsetSectors;

        private long volumeLength;

        private long fatOffset;

        private long fatLength;

        private long clusterHeapOffset;

        /// <summary>
        /// Number of clusters in the heap. Valid cluster numbers run from 2 to clusterCount + 1.
        /// </summary>
        private long clusterCount;

        private long rootDirectoryCluster;

        private long volumeSerial;

        private int fileSystemRevision;

        private int volumeFlagsLow;

        private int volumeFlagsHigh;

        private int numberOfFats;

        private int percentInUse;

        private byte bytesPerSectorShift;

        private byte sectorsPerClusterShift;

        private int bytesPerSector;

        private int sectorsPerCluster;

        /// <summary>
        /// Absolute device position of cluster 2.
        /// </summary>
        private long clusterHeapStart;

        /// <summary>
        /// First FAT, indexed directly by cluster number. Slots 0 and 1 are reserved.
        /// </summary>
        private uint[] fat;

        private ExtendedEntry rootEntry;

        /// <summary>
        /// Clusters already claimed by a read or a chain walk. ProcessSector uses it to skip them.
        /// </summary>
        private AllocationBitmap clusterBitmap;
    }
}
