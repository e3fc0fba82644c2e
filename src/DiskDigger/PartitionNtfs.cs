/*
 * Reads an NTFS volume: the constructor parses the boot sector's geometry, then scans the first 16
 * MFT records to find the $MFT record, taking its data runs and the total record count from it.
 * ReadMFT maps a record index to a disk sector through those runs, and PopulateEntry reads that
 * record, applies the update-sequence fixup and parses its attributes into an NtfsMftEntry.
 * GetRecoverableFiles walks every record, builds each file's folder path through GetMftPath and
 * its per-scan cache, and raises events for the UI. GetEntryContents later streams a chosen
 * entry's bytes from its resident contents or its cluster runs. Disk seeks and reads are done
 * under a lock on the shared DiskReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskDigger {
    class PartitionNtfs : PartitionBase {

        string mfgDescription;
        ushort bytesPerSector;
        byte sectorsPerCluster;
        ushort numReservedSectors;
        byte numFATs;
        ushort rootDirEntries;
        ushort totalSectorsShort;
        byte mediaDescriptor;
        ushort numSectorsPerFAT;
        ushort numSectorsPerTrack;
        ushort numHeads;
        uint numHiddenSectors;
        uint numSectorsLong;
        byte physicalDriveNum;
        long totalSectors;
        /// <summary>
        /// Cluster number, relative to the partition start, where the MFT begins; ReadMFT falls
        /// back to it while MftDataRuns is empty.
        /// </summary>
        long mftClusterLoc;
        long mftMirrorLoc;
        int bytesPerMft;
        int sectorsPerMft;
        int bytesPerIndex;
        /// <summary>
        /// Cluster runs of the MFT itself, copied from the $MFT record; empty until the constructor
        /// finds that record.
        /// </summary>
        List<NtfsDataRun> MftDataRuns;
        /// <summary>
        /// Number of MFT records the runs can hold; it stays 0 if no $MFT record is found, and then
        /// GetRecoverableFiles scans nothing.
        /// </summary>
        long TotalMFTRecords;
        /// <summary>
        /// Maps the low 32 bits of a directory's record index to that directory's full path, so
        /// sibling files share one parent lookup.
        /// </summary>
        Dictionary<uint, string> MftPaths;

        public PartitionNtfs(DiskReader disk, long startSector)
            : base(disk, startSector) {

            PartitionType = DiskDigger.PartitionType.NTFS;

            byte[] buff = new byte[disk.bytesPerSector];
            int i = 0;
            disk.SeekSector(startSector);
            disk.ReadBytes(buff, 0, disk.bytesPerSector);

            // Skips the three-byte jump instruction before the 8-byte OEM name.
            i += 3;
            mfgDescription = Encoding.ASCII.GetString(buff, i, 8).Trim();

            i += 8;
            bytesPerSector = BitConverter.ToUInt16(buff, i);
            i += 2;
            sectorsPerCluster = buff[i++];
            numReservedSectors = BitConverter.ToUInt16(buff, i);
            i += 2;
            numFATs = buff[i++];
            rootDirEntries = BitConverter.ToUInt16(buff, i);
            i += 2;
            totalSectorsShort = BitConverter.ToUInt16(buff, i);
            i += 2;
            mediaDescriptor = buff[i++];
            numSectorsPerFAT = BitConverter.ToUInt16(buff, i);
            i += 2;
            numSectorsPerTrack = BitConverter.ToUInt16(buff, i);
            i += 2;
            numHeads = BitConverter.ToUInt16(buff, i);
            i += 2;
            numHiddenSectors = BitConverter.ToUInt32(buff, i);
            i += 4;
            numSectorsLong = BitConverter.ToUInt32(buff, i);
            i += 4;
            physicalDriveNum = buff[i++];
            // Skips three bytes after the drive number to reach the 64-bit sector count.
            i += 3;
            totalSectors = BitConverter.ToInt64(buff, i);
            i += 8;
            mftClusterLoc = BitConverter.ToInt64(buff, i);
            i += 8;
            mftMirrorLoc = BitConverter.ToInt64(buff, i);
            i += 8;
            // A negative byte gives the record size as a power of two (-10 gives 1 << 10 = 1024
            // bytes); a positive byte counts clusters, so 1 with 8 sectors of 512 bytes gives
            // 4096.
            sbyte tmp = (sbyte)buff[i++];
            if (tmp < 0)
                bytesPerMft = 1 << (-tmp);
            else
                bytesPerMft = tmp * sectorsPerCluster * bytesPerSector;
            sectorsPerMft = bytesPerMft / bytesPerSector;
            i += 3;
            tmp = (sbyte)buff[i++];
            if (tmp < 0)
                bytesPerIndex = 1 << (-tmp);
            else
                bytesPerIndex = tmp * sectorsPerCluster * bytesPerSector;
            i += 3;
            // Reads the next 8 bytes as ASCII into VolumeLabel; a VolumeName attribute parsed
            // later by PopulateEntry overwrites it.
            VolumeLabel = Encoding.ASCII.GetString(buff, i, 8).Trim();

            i += 8;

            MftDataRuns = new List<NtfsDataRun>();

            // While MftDataRuns is still empty, ReadMFT places every record relative to
            // mftClusterLoc; once $MFT is found, the later records in this loop are located
            // through its runs.
            for (long j = 0; j < Math.Min(16, 20); j++) {
                NtfsMftEntry e = ReadMFT(j);
                if (e.Valid && e.FileName == "$MFT" && e.DataRuns != null) {
                    TotalMFTRecords = 0;
                    foreach (NtfsDataRun r in e.DataRuns) {
                        // Whole-cluster run length in bytes divided by record size; for example a
                        // 100-cluster run with 8 sectors of 512 bytes and 1024-byte records holds
                        // 400 records.
                        TotalMFTRecords += (r.length * sectorsPerCluster * bytesPerSector) / bytesPerMft;
                    }
                    MftDataRuns = e.DataRuns;
                }
            }

            MftPaths = new Dictionary<uint, string>();
        }

        /// <summary>
        /// Locates an MFT record by subtracting each run's record capacity until the index falls
        /// inside a run; with 2 sectors per record and a first run of 800 sectors (400 records),
        /// index 450 lands 50 records into the second run.
        /// </summary>
        public NtfsMftEntry ReadMFT(long mftIndex) {

            int whichDataRun = -1;

            long indOffset = mftIndex;
            int x;
            for (x = 0; x < MftDataRuns.Count; x++) {
                // Compares in sectors, so the record's start must lie inside this run's sector
                // span.
                if (indOffset * sectorsPerMft < MftDataRuns[x].length * sectorsPerCluster) {
                    whichDataRun = x;
                    break;
                }
                indOffset -= MftDataRuns[x].length * sectorsPerCluster / sectorsPerMft;
            }

            long mftStart;
            // No run matched, either because the list is empty or the index is past the last run,
            // so the leftover offset is counted from the MFT's boot-sector location.
            if (whichDataRun == -1)
                mftStart = StartSector + mftClusterLoc * sectorsPerCluster;
            else
                mftStart = StartSector + MftDataRuns[whichDataRun].offset * sectorsPerCluster;
            mftStart += indOffset * sectorsPerMft;

            NtfsMftEntry entry = new NtfsMftEntry(mftStart, mftIndex);

            PopulateEntry(disk, entry);

            return entry;
        }

        public void PopulateEntry(DiskReader disk, NtfsMftEntry entry) {

            // The buffer holds one whole MFT record, so the fixup and attribute walk below stay
            // within bytesPerMft.
            byte[] buff = new byte[bytesPerMft];

            int i = 0;

            // Seek and read must happen as one step because other callers share the reader's
            // position.
            lock (disk) {
                disk.SeekSector(entry.StartSector);
                disk.ReadBytes(buff, i, bytesPerMft);
            }

            // Records whose first four bytes differ from this signature are marked invalid and not
            // parsed further.
            if (BitConverter.ToUInt32(buff, i) != 0x454c4946) {
                entry.Valid = false;
                return;
            }

            i += 4;
            ushort usnArrayOffset = BitConverter.ToUInt16(buff, i);
            i += 2;
            ushort numUsns = BitConverter.ToUInt16(buff, i);
            i += 2;

            ulong logfileSeqNum = BitConverter.ToUInt64(buff, i);
            i += 8;

            ushort seqNum = BitConverter.ToUInt16(buff, i);
            i += 2;
            ushort hardLinkCount = BitConverter.ToUInt16(buff, i);
            i += 2;
            ushort attrOffset = BitConverter.ToUInt16(buff, i);
            i += 2;
            entry.Flags = BitConverter.ToUInt16(buff, i);
            i += 2;
            uint bytesInUse = BitConverter.ToUInt32(buff, i);
            i += 4;
            uint bytesAllocated = BitConverter.ToUInt32(buff, i);
            i += 4;
            ulong baseFileRecord = BitConverter.ToUInt64(buff, i);
            i += 8;
            ushort nextAttrId = BitConverter.ToUInt16(buff, i);
            i += 2;
            ushort align = BitConverter.ToUInt16(buff, i);
            i += 2;
            uint thisMftRecord = BitConverter.ToUInt32(buff, i);
            i += 4;
            ushort usn = BitConverter.ToUInt16(buff, i);
            i += 2;
            ushort usnArrayNum = BitConverter.ToUInt16(buff, i);
            i += 2;

            // Rejects the record if the update-sequence array would run past the buffer, or if
            // patching its sectors would write past the end.
            if (numUsns > 0 &&
                ((long)usnArrayOffset + 2L * numUsns > buff.Length ||
                 (long)(numUsns - 1) * disk.bytesPerSector > buff.Length)) {
                entry.Valid = false;
                return;
            }

            // The first stored value is skipped; each following pair replaces the last two bytes
            // of one sector, restoring the data the sequence number covered.
            int temp = (int)usnArrayOffset + 2;
            for (int y = 0; y < numUsns - 1; y++) {
                buff[disk.bytesPerSector * (y + 1) - 2] = buff[temp++];
                buff[disk.bytesPerSector * (y + 1) - 1] = buff[temp++];
            }


            i = attrOffset;
            // Walks attributes from attrOffset, stopping at the used size, the buffer end, or the
            // first attribute that fails to parse.
            while (i < bytesInUse && i < buff.Length) {
                NtfsMftAttribute attr = new NtfsMftAttribute(buff, i);
                if (!attr.Valid) break;

                i += (int)attr.Length;

                if (attr.AttrType == NtfsAttributeType.FileName) {

                    int j = 0;

                    // The full 64-bit value is stored; GetMftPath later uses only its low 32 bits
                    // as the parent's record index.
                    entry.ParentDirIndex = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    // Times from a FileName attribute only fill fields still zero, so
                    // StandardInformation times win whichever attribute comes first.
                    if (entry.CreateTime == 0)
                        entry.CreateTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    if (entry.ModifyTime == 0)
                        entry.ModifyTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    // The change time, attributes and size are overwritten each time, so with
                    // several FileName attributes the last one parsed wins.
                    entry.MFTChangeTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    if (entry.AccessTime == 0)
                        entry.AccessTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    long fileAllocSize = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    entry.FileSize = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;

                    entry.FileAttributes = BitConverter.ToUInt32(attr.Contents, j);
                    j += 4;
                    uint cdr_tmp = BitConverter.ToUInt32(attr.Contents, j);
                    j += 4;

                    byte filenameLength = attr.Contents[j++];
                    byte filenameNamespace = attr.Contents[j++];
                    // The name length counts UTF-16 characters, hence twice that many bytes.
                    entry.FileName = Encoding.Unicode.GetString(attr.Contents, j, 2 * filenameLength);
                    int nul = entry.FileName.IndexOf('\0');
                    if (nul >= 0)
                        entry.FileName = entry.FileName.Substring(0, nul);

                } else if (attr.AttrType == NtfsAttributeType.StandardInformation) {
                    int j = 0;
                    // StandardInformation times are set unconditionally, replacing any values an
                    // earlier FileName attribute filled in.
                    entry.CreateTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    entry.ModifyTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    entry.MFTChangeTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    entry.AccessTime = BitConverter.ToInt64(attr.Contents, j);
                    j += 8;
                    entry.FileAttributes = BitConverter.ToUInt32(attr.Contents, j);
                    j += 4;

                } else if (attr.AttrType == NtfsAttributeType.Data) {
                    entry.DataRuns = attr.DataRuns;
                    if (attr.Contents != null)
                        entry.Contents = attr.Contents;
                    // The Data attribute's real size replaces any size taken from a FileName
                    // attribute seen earlier.
                    entry.FileSize = attr.DataSizeReal;

                } else if (attr.AttrType == NtfsAttributeType.VolumeName) {
                    VolumeLabel = Encoding.Unicode.GetString(attr.Contents);
                    int nul = VolumeLabel.IndexOf('\0');
                    if (nul >= 0)
                        VolumeLabel = VolumeLabel.Substring(0, nul);
                }
            }

            // With no recorded size, the size falls back to the whole-cluster length of the runs
            // or to the resident byte count.
            if (entry.FileSize == 0) {
                if (entry.DataRuns != null) {
                    foreach (NtfsDataRun dataRun in entry.DataRuns)
                        entry.FileSize += dataRun.length * sectorsPerCluster * bytesPerSector;
                } else if (entry.Contents != null) {
                    entry.FileSize = entry.Contents.Length;
                }
            } else {
                /* invalid files: no dataruns and no resident data */
                if (entry.DataRuns == null && entry.Contents == null)
                    entry.Valid = false;
            }
        }

        public override void GetEntryContents(RecoverableEntry _entry, Stream stream, ulong maxSize, bool saveToFile, FileStream saveFile) {
            NtfsMftEntry entry = (NtfsMftEntry)_entry;

            // Entries without runs are resident: their bytes are already in memory, capped at
            // maxSize when that is nonzero.
            if (entry.DataRuns == null) {
                int rSize = entry.Contents.Length;
                if (maxSize > 0 && rSize > (int)maxSize)
                    rSize = (int)maxSize;
                if (saveToFile)
                    saveFile.Write(entry.Contents, 0, rSize);
                else
                    stream.Write(entry.Contents, 0, rSize);
                if (saveToFile)
                    saveFile.Flush();
                else
                    stream.Flush();
                return;
            }

            // Runs cover whole clusters, so the sum is capped at the file size and at maxSize (0
            // means no cap); with runs of 3 and 2 clusters of 4096 bytes and a file size of 18000,
            // 20480 becomes 18000.
            long totalSize = 0;
            int j;
            for (j = 0; j < entry.DataRuns.Count; j++) {
                totalSize += entry.DataRuns[j].length * sectorsPerCluster * bytesPerSector;
            }

            if (totalSize > entry.FileSize)
                totalSize = entry.FileSize;
            if (maxSize > 0 && totalSize > (long)maxSize)
                totalSize = (long)maxSize;

            long readSize;

            // The lock covers every run, so one file's bytes are read without other seeks in
            // between.
            lock (disk) {
                for (j = 0; j < entry.DataRuns.Count; j++) {
                    long lcn = entry.DataRuns[j].offset * sectorsPerCluster + StartSector;
                    disk.SeekSector(lcn);
                    readSize = entry.DataRuns[j].length * sectorsPerCluster * bytesPerSector;
                    // Continuing the example, the first run reads 12288 bytes and leaves 5712; the
                    // second run's 8192 is cut to 5712 and the loop stops at zero.
                    if (readSize > totalSize)
                        readSize = totalSize;
                    if (saveToFile)
                        disk.ReadBytes(saveFile, readSize);
                    else
                        disk.ReadBytes(stream, readSize);

                    totalSize -= readSize;

                    if (totalSize == 0)
                        break;
                }
            }

            if (saveToFile) {
                saveFile.Flush();
            } else {
                stream.Flush();
            }
        }

        /// <summary>
        /// Builds the path by recursing up to the top directory first, then appending each parent's
        /// name on the way back, so the path reads from the top down; the recursion stops after 16
        /// levels.
        /// </summary>
        void GetMftPath(NtfsMftEntry entry, ref string path, int level) {
            if (level > 16)
                return;
            uint parentIndex = (uint)(entry.ParentDirIndex & 0xFFFFFFFF);
            // Index 0 means there is no parent to follow, so path keeps its current value.
            if (parentIndex == 0)
                return;
            try {
                if (MftPaths.ContainsKey(parentIndex)) {
                    // A cached parent gives its whole path at once, replacing anything already in
                    // path.
                    path = MftPaths[parentIndex];
                } else {
                    NtfsMftEntry parent = ReadMFT(parentIndex);
                    /* filter out the top-level dir */
                    if (parentIndex == (parent.ParentDirIndex & 0xFFFFFFFF) ||
                        parent.FileName == ".")
                        return;

                    GetMftPath(parent, ref path, level + 1);
                    path += (Functions.IsWindows ? "\\" : "/") + parent.FileName;

                    // Caches the parent's full path, built from the grandparent's path plus this
                    // parent's name.
                    MftPaths.Add(parentIndex, path);
                }
            } catch (Exception ex) {
                // Errors such as a duplicate cache key are only logged; path keeps whatever was
                // built so far.
                Functions.AddDebugString("GetMftPath: " + ex.Message);
            }
        }

        public override DateTime GetCreateDateTime(RecoverableEntry _entry) {
            NtfsMftEntry entry = (NtfsMftEntry)_entry;
            try {
                // Adds a fixed tick offset to the stored time to build a UTC DateTime, then
                // converts it to local time; values out of range give the default DateTime.
                DateTime dt = new DateTime(entry.CreateTime + 504911232000000000, DateTimeKind.Utc);
                DateTime local = dt.ToLocalTime();
                return local;
            }
            catch {
                return new DateTime();
            }
        }

        public override DateTime GetModifyDateTime(RecoverableEntry _entry) {
            NtfsMftEntry entry = (NtfsMftEntry)_entry;
            try {
                // Same conversion as the create time, applied to the modify time.
                DateTime dt = new DateTime(entry.ModifyTime + 504911232000000000, DateTimeKind.Utc);
                DateTime local = dt.ToLocalTime();
                return local;
            }
            catch {
                return new DateTime();
            }
        }

        public override DateTime GetAccessDateTime(RecoverableEntry _entry) {
            NtfsMftEntry entry = (NtfsMftEntry)_entry;
            try {
                // Same conversion again, applied to the access time.
                DateTime dt = new DateTime(entry.AccessTime + 504911232000000000, DateTimeKind.Utc);
                DateTime local = dt.ToLocalTime();
                return local;
            }
            catch {
                return new DateTime();
            }
        }

        public override long GetStartingSector(RecoverableEntry _entry) {
            NtfsMftEntry entry = (NtfsMftEntry)_entry;
            return entry.StartSector;
        }

        public override event RecoverableFileFound OnFindRecoverableFile;
        public override event UpdateStatus OnUpdateStatus;

        /// <summary>
        /// Scans every record, reporting Begin, then progress, then End to the status handler; the
        /// handler returning false stops the scan early and no End is sent.
        /// </summary>
        public override void GetRecoverableFiles() {
            if (OnUpdateStatus != null)
                OnUpdateStatus("", 0, PartitionSearchStatus.Begin);

            // Clearing the cache keeps paths from an earlier scan out of this one.
            MftPaths.Clear();

            for (long i = 0; i < TotalMFTRecords; i++) {
                NtfsMftEntry entry = ReadMFT(i);
                if (entry.Valid && ((entry.Flags & 0x2) == 0)) {   // directories don't count as recoverable files
                    // Entries with flag 0x1 clear are reported; GetAllFiles also lets in-use
                    // entries through.
                    if ((entry.Flags & 0x1) == 0x0 || GetAllFiles) {   // deleted files
                        // Unnamed records are skipped, since their path and name cannot be shown.
                        if (entry.FileName != "") {
                            entry.FilePath = "";
                            GetMftPath(entry, ref entry.FilePath, 0);
                            if (OnFindRecoverableFile != null)
                                OnFindRecoverableFile(entry);
                        }
                    }
                    // Progress is sent only when the record at a multiple of 1000 is itself valid
                    // and not a directory, so some thousands pass without an update.
                    if (i % 1000 == 0) {
                        if (OnUpdateStatus != null) {
                            if (!OnUpdateStatus(string.Format(Localizer.GetLocalizedUIString("ntfs_readingMft"), i.ToString(), TotalMFTRecords.ToString()), ((double)i / (double)TotalMFTRecords) * 100, PartitionSearchStatus.Searching))
                                return;
                        }
                    }
                }
            }

            if (OnUpdateStatus != null)
                OnUpdateStatus("", 100, PartitionSearchStatus.End);
        }

    }
}
