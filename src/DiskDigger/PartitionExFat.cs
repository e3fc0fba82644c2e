/*
 * Reads an exFAT volume from a disk. The constructor parses the boot sector into geometry values
 * and then lists the root directory. GetEntryChildren reads a directory's clusters into memory
 * through GetEntryContents and groups its file, stream-extension and name records into child
 * entries. GetEntryContents follows a cluster chain either sequentially or through the FAT while
 * holding the disk lock. GetRecoverableFiles walks the tree from the root, reporting files through
 * the found-file event and progress through the status event, and loads each live subdirectory's
 * children just before descending into it.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace DiskDigger
{
    public class PartitionExFat : PartitionBase
    {
        private string mfgDescription;
        private long partitionStartSector, partitionNumSectors;
        private uint fatBlockNumber, numFatBlocks, clusterStartBlock, totalClusters, rootDirCluster,
            volumeSerial;
        private ushort volumeState;
        private byte blockSizeBits, blockPerClusterBits;

        //derived from the fields above...
        private int BytesPerSector;
        /// <summary>
        /// Cluster size in sectors, used both for locating clusters and for sizing the per-cluster
        /// read buffer.
        /// </summary>
        private int SectorsPerCluster;
        private long FatSector;
        private long DataStartSector;

        /// <summary>
        /// Entry for the root directory built in the constructor; its size is not set here, so its
        /// contents are read until the cluster chain ends.
        /// </summary>
        private ExFat_DirectoryEntry rootEntry;

        /// <summary>
        /// Handlers for the found-file and status events, changed only under lock(this) in the
        /// event accessors.
        /// </summary>
        private RecoverableFileFound de;
        private UpdateStatus df;

        public PartitionExFat(DiskReader disk, long startSector)
            : base(disk, startSector)
        {
            PartitionType = PartitionType.ExFAT;

            // Sized by the reader's own sector size, because the volume's sector size is not known
            // until this sector is parsed.
            byte[] sector = new byte[disk.bytesPerSector];
            int pos = 0;
            lock (disk)
            {
                disk.SeekSector(startSector);
                disk.ReadBytes(sector, 0, disk.bytesPerSector);
            }

            pos += 3; //JMP instruction
            mfgDescription = Encoding.ASCII.GetString(sector, pos, 8).Trim(); //manufacturer description, blank-padded
            pos += 8;
            pos += 1; //always zero

            // Together with the 12 bytes above, this lands pos at offset 64, where the partition
            // offset field begins.
            pos += 52; //pass the fill boundary sector

            partitionStartSector = BitConverter.ToInt64(sector, pos);
            pos += 8;
            partitionNumSectors = BitConverter.ToInt64(sector, pos);
            pos += 8;

            fatBlockNumber = BitConverter.ToUInt32(sector, pos);
            pos += 4;
            numFatBlocks = BitConverter.ToUInt32(sector, pos);
            pos += 4;
            clusterStartBlock = BitConverter.ToUInt32(sector, pos);
            pos += 4;
            totalClusters = BitConverter.ToUInt32(sector, pos);
            pos += 4;
            rootDirCluster = BitConverter.ToUInt32(sector, pos);
            pos += 4;
            volumeSerial = BitConverter.ToUInt32(sector, pos);
            pos += 4;
            pos += 2; //revision number

            volumeState = BitConverter.ToUInt16(sector, pos);
            pos += 2;
            blockSizeBits = sector[pos++];
            blockPerClusterBits = sector[pos++];

            // Both sizes are stored as powers of two: a value of 9 gives 512 bytes per sector, and
            // a cluster value of 3 gives 8 sectors per cluster.
            BytesPerSector = 1 << blockSizeBits;
            SectorsPerCluster = 1 << blockPerClusterBits;
            // The boot sector's FAT and cluster-heap offsets count from the start of the volume,
            // so StartSector is added to turn them into absolute disk sectors.
            FatSector = StartSector + fatBlockNumber;
            DataStartSector = StartSector + clusterStartBlock;

            rootEntry = new ExFat_DirectoryEntry();
            rootEntry.FileName = (Functions.IsWindows ? @"\" : "/");
            rootEntry.startCluster = rootDirCluster;

            // Loads the first level of the tree at construction so that GetRecoverableFiles can
            // start from the root's children.
            GetEntryChildren(rootEntry);
        }

        public void GetEntryChildren(ExFat_DirectoryEntry entry)
        {
            // Clearing an existing list keeps repeated calls from appending duplicate children.
            if (entry.children == null)
                entry.children = new List<ExFat_DirectoryEntry>();
            else
                entry.children.Clear();

            MemoryStream stream = new MemoryStream();
            // Reads the whole directory into memory, capped at FileSize; a zero FileSize means no
            // cap, so reading continues until the chain ends.
            GetEntryContents(entry, stream, (ulong)entry.FileSize, false, null);

            // Records are fixed-size, and integer division drops any trailing partial record.
            int numEntries = (int)stream.Length / ExFat_DirectoryEntry.ByteLength;
            stream.Seek(0, SeekOrigin.Begin);
            
            ExFat_DirectoryEntry item = null;
            int numExtra = 0;
            byte[] rec = new byte[ExFat_DirectoryEntry.ByteLength];
            // The name buffer holds 17 name records of 30 bytes each (510 bytes), which is 255
            // UTF-16 characters.
            const int maxSize = (16 * 32 + 2);
            byte[] filename = new byte[maxSize];
            int fnPos = 0;

            for (int i = 0; i < numEntries; i++)
            {
                stream.Read(rec, 0, ExFat_DirectoryEntry.ByteLength);
                byte type = rec[0];

                // Masking off the in-use bit 0x80 lets deleted records of every kind be recognised
                // too; type 3 is the volume label.
                if ((type & 0x7F) == 3)
                {
                    byte len = rec[1];
                    try
                    {
                        // len counts UTF-16 characters, two bytes each; the catch ignores a length
                        // that runs past the record.
                        VolumeLabel = Encoding.Unicode.GetString(rec, 2, len * 2);
                        int zidx = VolumeLabel.IndexOf('\0');
                        if (zidx >= 0)
                            VolumeLabel = VolumeLabel.Substring(0, zidx);
                    }
                    catch { }
                }
                else if ((type & 0x7F) == 5) //file directory
                {
                    // write out the last file if there is one
                    if (item != null)
                    {
                        // Name records follow their file record, so the previous entry's name is
                        // only complete once the next file record arrives.
                        item.FileName = Encoding.Unicode.GetString(filename, 0, fnPos);
                        int zidx = item.FileName.IndexOf('\0');
                        if (zidx >= 0)
                            item.FileName = item.FileName.Substring(0, zidx);
                    }
                    fnPos = 0;

                    item = new ExFat_DirectoryEntry();
                    entry.children.Add(item);

                    // A clear in-use bit marks the file as deleted, but it is still listed so that
                    // it can be recovered.
                    if ((type & 0x80) == 0)
                        item.Deleted = true;

                    int pos = 1;
                    // Count of secondary records that belong to this file; stream and name records
                    // are only accepted while it is positive, so stray records after the set are
                    // skipped.
                    numExtra = rec[pos++];

                    pos += 2; //checksum
                    
                    item.Attributes = BitConverter.ToUInt16(rec, pos);
                    pos += 2;
                    
                    // Attribute bit 0x10 marks a directory.
                    if ((item.Attributes & 0x10) != 0)
                        item.EntryType = ExFatEntryType.Directory;
                    else
                        item.EntryType = ExFatEntryType.File;

                    pos += 2; //reserved

                    // Packed 16-bit time and date values, which are decoded later by the
                    // Get*DateTime methods.
                    item.createTime = BitConverter.ToUInt16(rec, pos);
                    pos += 2;
                    item.createDate = BitConverter.ToUInt16(rec, pos);
                    pos += 2;
                    item.modifyTime = BitConverter.ToUInt16(rec, pos);
                    pos += 2;
                    item.modifyDate = BitConverter.ToUInt16(rec, pos);
                    pos += 2;
                    item.accessTime = BitConverter.ToUInt16(rec, pos);
                    pos += 2;
                    item.accessDate = BitConverter.ToUInt16(rec, pos);
                    pos += 2;

                    item.createCS = rec[pos++];
                    item.modifyCS = rec[pos++];
                }
                else if ((type & 0x7F) == 0x41 && item != null && numExtra > 0)
                {
                    numExtra--;

                    // Each name record holds 15 UTF-16 characters starting at byte 2; once 17
                    // records have been copied, further ones are dropped.
                    if (fnPos + 30 <= filename.Length)
                    {
                        Array.Copy(rec, 2, filename, fnPos, 30);
                        fnPos += 30;
                    }
                }
                else if ((type & 0x7F) == 0x40 && item != null && numExtra > 0) //stream extension
                {
                    numExtra--;

                    int pos = 1;
                    byte gsflags = rec[pos++];
                    
                    // When both low flag bits are set, the data has no FAT chain, and
                    // GetEntryContents then steps through the clusters one by one.
                    if ((gsflags & 3) == 3)
                        item.dataContiguous = true;

                    pos++; //reserved
                    pos++; //name length
                    pos += 2; //name hash

                    pos += 2; //reserved

                    pos += 8; //valid data length
                    pos += 4; //reserved
                    // The first cluster is stored at record offset 20 and the data length at
                    // offset 24.
                    item.startCluster = BitConverter.ToUInt32(rec, pos);
                    pos += 4;
                    item.FileSize = BitConverter.ToInt64(rec, pos);
                    pos += 8;
                }
            }

            // write out the last file if there is one
            if (item != null)
            {
                // The last entry has no following file record, so its name is finished here.
                item.FileName = Encoding.Unicode.GetString(filename, 0, fnPos);
                int zidx = item.FileName.IndexOf('\0');
                if (zidx >= 0)
                    item.FileName = item.FileName.Substring(0, zidx);
            }
        }

        public override void GetEntryContents(RecoverableEntry _entry, Stream stream,
            ulong maxSize, bool saveToFile, FileStream saveFile)
        {
            ExFat_DirectoryEntry entry = (ExFat_DirectoryEntry)_entry;
            
            long remainingSize = entry.FileSize;
            if (remainingSize == 0)
                remainingSize = uint.MaxValue; //directory byte count always seems to be zero, so we don't really know how big it is.
            // A maxSize of zero means no cap; otherwise the smaller of the two limits is used.
            if (maxSize > 0 && remainingSize > (long)maxSize)
                remainingSize = (long)maxSize;

            byte[] buffer = new byte[SectorsPerCluster * BytesPerSector];
            long currentFatSector = 0;
            // Holds two FAT sectors; currentFatSector records which sector is loaded, so lookups
            // within the same sector skip the disk read.
            byte[] fat = new byte[BytesPerSector * 2];
            
            // The lock is held across the whole read, because each seek-and-read pair on the
            // shared reader must not interleave with other threads.
            lock (disk)
            {
                uint cluster = entry.startCluster;
                while (true)
                {
                    int bytesToRead;
                    if (remainingSize > SectorsPerCluster * BytesPerSector)
                        bytesToRead = SectorsPerCluster * BytesPerSector;
                    else
                        bytesToRead = (int)remainingSize;

                    // Data clusters are numbered from 2. For example, cluster 5 with 8 sectors per
                    // cluster starts at DataStartSector + 24.
                    long seekToSector = DataStartSector + ((long)cluster - 2) * SectorsPerCluster;
                    disk.SeekSector(seekToSector);
                    disk.ReadBytes(buffer, 0, bytesToRead);
                    remainingSize -= bytesToRead;

                    if (saveToFile)
                        saveFile.Write(buffer, 0, bytesToRead);
                    else
                        stream.Write(buffer, 0, bytesToRead);

                    // Stops as soon as exactly the requested number of bytes has been delivered.
                    if (remainingSize == 0)
                        break;

                    if (entry.dataContiguous)
                        cluster++;
                    else
                    {
                        // FAT entries are 4 bytes each. For cluster 300 with 512-byte sectors, the
                        // byte offset 1200 gives secInd 2 and clusInd 176.
                        uint clusInd = cluster * 4;
                        uint secInd = (uint)((ulong)clusInd / (ulong)BytesPerSector);
                        clusInd %= (uint)BytesPerSector;

                        long FatReadOffset = FatSector + secInd;
                        if (FatReadOffset != currentFatSector)
                        {
                            currentFatSector = FatReadOffset;
                            disk.SeekSector(FatReadOffset);
                            disk.ReadBytes(fat, 0, 2 * BytesPerSector);
                        }

                        cluster = BitConverter.ToUInt32(fat, (int)clusInd);

                        // Values below 2 are not data clusters, and values from 0xFFFFFFF7 up are
                        // bad-cluster or end-of-chain markers, so either one ends the walk.
                        if (cluster < 2 || cluster >= 0xFFFFFFF7)
                            break;
                    }
                }

                // Only one of the two outputs was written to, so only that one is flushed.
                if (saveToFile)
                    saveFile.Flush();
                else
                    stream.Flush();
            }
        }

        public override DateTime GetCreateDateTime(RecoverableEntry _entry)
        {
            ExFat_DirectoryEntry entry = (ExFat_DirectoryEntry)_entry;
            // If the packed fields are invalid, for example month 0 in a zeroed entry, the
            // constructor throws and this default value is returned instead.
            DateTime d = new DateTime();

            try
            {
                // Dates hold 7 bits of years since 1980, then a 4-bit month and a 5-bit day; times
                // hold a 5-bit hour, a 6-bit minute and a 5-bit count of two seconds. For example,
                // createTime 0x6B4F with createCS 150 gives 13:26 with 30 + 1 = 31 seconds and 500
                // ms.
                d = new DateTime(1980 + ((entry.createDate & 0xFE00) >> 9),
                   (entry.createDate & 0x01E0) >> 5,
                   (entry.createDate & 0x001F),
                   (entry.createTime & 0xF800) >> 11,
                   (entry.createTime & 0x07E0) >> 5,
                   (entry.createTime & 0x1F) * 2 + entry.createCS / 100,
                   (entry.createCS % 100) * 10);
            }
            catch { }

            return d;
        }
        public override DateTime GetModifyDateTime(RecoverableEntry _entry)
        {
            ExFat_DirectoryEntry entry = (ExFat_DirectoryEntry)_entry;
            DateTime d = new DateTime();

            try
            {
                // Uses the same bit layout as the creation time, with the modify hundredths adding
                // seconds and milliseconds.
                d = new DateTime(1980 + ((entry.modifyDate & 0xFE00) >> 9),
                   (entry.modifyDate & 0x01E0) >> 5,
                   (entry.modifyDate & 0x001F),
                   (entry.modifyTime & 0xF800) >> 11,
                   (entry.modifyTime & 0x07E0) >> 5,
                   (entry.modifyTime & 0x1F) * 2 + entry.modifyCS / 100,
                   (entry.modifyCS % 100) * 10);
            }
            catch { }

            return d;
        }
        public override DateTime GetAccessDateTime(RecoverableEntry _entry)
        {
            ExFat_DirectoryEntry entry = (ExFat_DirectoryEntry)_entry;
            DateTime d = new DateTime();
            try
            {
                // There is no hundredths field for access, so the seconds are always even.
                d = new DateTime(1980 + ((entry.accessDate & 0xFE00) >> 9),
                   (entry.accessDate & 0x01E0) >> 5,
                   (entry.accessDate & 0x001F),
                   (entry.accessTime & 0xF800) >> 11,
                   (entry.accessTime & 0x07E0) >> 5,
                   (entry.accessTime & 0x1F) * 2);
            }
            catch { }

            return d;
        }

        public override long GetStartingSector(RecoverableEntry _entry)
        {
            ExFat_DirectoryEntry entry = (ExFat_DirectoryEntry)_entry;
            // Uses the same cluster-to-sector formula as the read loop in GetEntryContents.
            return DataStartSector + ((long)entry.startCluster - 2) * SectorsPerCluster;
        }

        public override event RecoverableFileFound OnFindRecoverableFile
        {
            add { lock (this) { de += value; } }
            remove { lock (this) { de -= value; } }
        }

        public override event UpdateStatus OnUpdateStatus
        {
            add { lock (this) { df += value; } }
            remove { lock (this) { df -= value; } }
        }

        public override void GetRecoverableFiles()
        {
            // Begin and End are both sent even if the walk throws, because the exception is caught
            // in between.
            if (df != null)
                df("", 0, PartitionSearchStatus.Begin);

            try
            {
                // An empty root path means each child path begins with the root's FileName
                // separator.
                rootEntry.FilePath = "";
                ParseRecoverableEntry(rootEntry);
            }
            catch (Exception e)
            {
                // Any exception ends the whole walk early; it is only logged.
                Functions.AddDebugString("ExFatGetRecoverableFiles: " + e.Message);
            }

            if (df != null)
                df("", 100, PartitionSearchStatus.End);
        }

        private void ParseRecoverableEntry(ExFat_DirectoryEntry entry)
        {
            if (entry.children == null)
                return;

            for (int i = 0; i < entry.children.Count; i++)
            {

                ExFat_DirectoryEntry child = entry.children[i];
                // A child's path is built from its parent's path and name followed by the platform
                // separator.
                child.FilePath = entry.FilePath + entry.FileName + (Functions.IsWindows ? @"\" : "/");

                // Deleted files are always reported, and live files only when GetAllFiles is set;
                // directories are never reported.
                if (child.Deleted || GetAllFiles)
                {
                    if (child.EntryType == DiskDigger.ExFatEntryType.File)
                    {
                        if (de != null)
                            de(child);
                    }
                }

                // Only live directories are descended into; deleted directories are not read.
                if (!child.Deleted && child.EntryType == ExFatEntryType.Directory)
                {
                    // Progress is the child's share of this level, for example i = 3 of 12 gives
                    // 25. A false reply stops only this level, and enclosing levels keep
                    // iterating.
                    if (df != null && !df("Searching: " + child.FileName, (double)i * 100 / entry.children.Count, PartitionSearchStatus.Searching))
                        return;

                    // Children are loaded just before the recursion, so the tree fills in lazily
                    // as the walk proceeds.
                    GetEntryChildren(child);
                    ParseRecoverableEntry(child);
                }
            }
        }
    }
}
