/*
 * Parses a FAT12, FAT16 or FAT32 volume that begins at a given sector and lists the files it
 * holds, deleted ones included. The constructor reads the boot sector into geometry fields and
 * picks the FAT width. It then works out where the FAT, the root directory and the data area
 * start, and lists the root. GetEntryChildren turns raw 32-byte directory records into entries
 * through PopulateEntry and joins long-name pieces onto the short entry that follows them.
 * GetEntryContents follows a cluster chain through the FAT to copy an entry's bytes.
 * GetRecoverableFiles walks the tree depth first, and the scratch buffers and the cached FAT
 * sector number are shared by all these calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace DiskDigger
{
    class PartitionFat : PartitionBase
    {
        string mfgDescription;
        ushort BytesPerSector;          /* 00h-01h */
        byte SectorsPerCluster;         /* 02h */
        ushort numReservedSectors;      /* 03h-04h */
        byte numFATs;                   /* 05h */
        ushort rootDirEntries;          /* 06h-07h */
        byte mediaDescriptor;			/* 15h */
        ushort numSectorsPerFAT;		/* 16h-17h */
        ushort numSectorsPerTrack;		/* 18h-19h */
        ushort numHeads;				/* 1Ah-1Bh */
        uint numHiddenSectors;			/* 1Ch-1Fh */
        
        /// <summary>
        /// Bits per FAT entry: 12, 16 or 32. It is set once in the constructor, keeps 16 when no
        /// test there matches, and decides how PopulateEntry builds start clusters and how
        /// GetEntryContents reads the chain.
        /// </summary>
        int fatWidth = 16;

        /// <summary>
        /// Absolute sector of the first FAT copy. Chain lookups only ever read this copy.
        /// </summary>
        long FatSector;
        /// <summary>
        /// Absolute sector where cluster 2, the first data cluster, begins. Every cluster-to-sector
        /// conversion adds (cluster - 2) * SectorsPerCluster to it.
        /// </summary>
        long DataStartSector;
        /// <summary>
        /// Taken from the 32-bit count, or from the 16-bit count when the 32-bit one is zero.
        /// </summary>
        uint TotalSectors;

        /// <summary>
        /// Stands in for the root directory. On FAT12/16 its start cluster is 0, which makes
        /// GetEntryChildren read the fixed root region. On FAT32 it carries the root's cluster
        /// number instead.
        /// </summary>
        FAT_DirectoryEntry rootEntry;
        /// <summary>
        /// Holds exactly one cluster, which is why GetEntryContents never reads more than
        /// SectorsPerCluster * BytesPerSector bytes at once.
        /// </summary>
        byte[] clusterBytes;
        /// <summary>
        /// Absolute sector number of the FAT pair now held in fatBytes. Repeat lookups in the same
        /// sectors then skip the disk.
        /// </summary>
        long fatSectorCached;
        /// <summary>
        /// Two sectors long, so that a FAT12 entry crossing a sector boundary, or a 4-byte read
        /// near the end of the first sector, still lands inside the buffer.
        /// </summary>
        byte[] fatBytes;

        /// <summary>
        /// Scratch buffer sized to one disk sector. The constructor uses it for the boot sector and
        /// PopulateEntry reuses its first 32 bytes for each directory record, so the boot sector
        /// must be fully parsed before the root is listed.
        /// </summary>
        byte[] tempBytes;

        public PartitionFat(DiskReader disk, long startSector)
            : base(disk, startSector)
        {
            // Read the first sector of the partition, which holds the boot sector and BIOS
            // parameter block, under the disk lock.
            tempBytes = new byte[disk.bytesPerSector];
            
            lock(disk)
            {
                disk.SeekSector(startSector);
                disk.ReadBytes(tempBytes, 0, disk.bytesPerSector);
            }

            // b walks through the boot sector field by field. Each read advances it by the field's
            // size, so the order of these statements must match the on-disk layout.
            int b = 0;
            b += 3; // 000-002h contains a jump instruction to the boot code
            mfgDescription = Encoding.ASCII.GetString(tempBytes, b, 8).Trim(); b += 8; // 003h-00Ah, manufacturer description
            BytesPerSector = BitConverter.ToUInt16(tempBytes, b); b += 2; // 00b-00ch
            SectorsPerCluster = tempBytes[b++];
            numReservedSectors = BitConverter.ToUInt16(tempBytes, b); b += 2;
            numFATs = tempBytes[b++];
            rootDirEntries = BitConverter.ToUInt16(tempBytes, b); b += 2;
            // 16-bit total sector count. It is used only when the 32-bit count read below is zero.
            ushort tmpNumSectors = BitConverter.ToUInt16(tempBytes, b); b += 2;
            mediaDescriptor = tempBytes[b++];
            numSectorsPerFAT = BitConverter.ToUInt16(tempBytes, b); b += 2;
            numSectorsPerTrack = BitConverter.ToUInt16(tempBytes, b); b += 2;
            numHeads = BitConverter.ToUInt16(tempBytes, b); b += 2;
            numHiddenSectors = BitConverter.ToUInt32(tempBytes, b); b += 4;

            uint bigNumSectors = BitConverter.ToUInt32(tempBytes, b); b += 4;

            // The file system type string sits at byte 54 on FAT12/16 and at byte 82 on FAT32.
            // Failing those, an "IHC" marker at byte 8 or a disk under 1,300,000 bytes selects
            // 12-bit entries. Otherwise the width stays at 16.
            if (tempBytes[54] == 'F' && tempBytes[55] == 'A' && tempBytes[56] == 'T' && tempBytes[57] == '1' && tempBytes[58] == '2')
                fatWidth = 12;
            else if (tempBytes[54] == 'F' && tempBytes[55] == 'A' && tempBytes[56] == 'T' && tempBytes[57] == '1' && tempBytes[58] == '6')
                fatWidth = 16;
            else if (tempBytes[82] == 'F' && tempBytes[83] == 'A' && tempBytes[84] == 'T' && tempBytes[85] == '3' && tempBytes[86] == '2')
                fatWidth = 32;
            else if (tempBytes[8] == 'I' && tempBytes[9] == 'H' && tempBytes[10] == 'C')
                fatWidth = 12;
            else if(disk.totalBytes < 1300000)
                fatWidth = 12;
            
            TotalSectors = bigNumSectors;
            if (TotalSectors == 0) TotalSectors = tmpNumSectors;

            this.PartitionType = fatWidth == 32 ? PartitionType.FAT32 : fatWidth == 12 ? PartitionType.FAT12 : PartitionType.FAT16;

            // FAT12 and FAT16 have a fixed-size root directory placed after the FATs. FAT32 keeps
            // its root in an ordinary cluster chain.
            if (fatWidth < 32)
            {
                byte BIOSDrive = tempBytes[b++];
                b++; // reserved
                byte bootSig = tempBytes[b++];
                b += 4; // volume ID

                VolumeLabel = Encoding.ASCII.GetString(tempBytes, b, 11).Trim(); b += 11; // 02B-035h, volume label
                string fsType = Encoding.ASCII.GetString(tempBytes, b, 8).Trim(); b += 8; // 036-03D

                // create root entry
                rootEntry = new FAT_DirectoryEntry();
                rootEntry.LongFileName = rootEntry.FileName = "";
                rootEntry.startCluster = 0;
                // The root's size is its slot count times the record length. For example, 512
                // slots of 32 bytes give 16384 bytes.
                rootEntry.FileSize = rootDirEntries * FAT_DirectoryEntry.ByteLength;

                FatSector = StartSector + numReservedSectors;
                long rootDirSector = numFATs * numSectorsPerFAT + FatSector;
                // The data area starts after the root region, rounded up to whole sectors. For
                // example, 100 slots * 32 bytes = 3200 bytes, which is 6 full sectors of 512 plus
                // 128 bytes, so 7 sectors are skipped.
                DataStartSector = rootDirSector + (rootDirEntries * FAT_DirectoryEntry.ByteLength / BytesPerSector);
                if ((rootDirEntries * FAT_DirectoryEntry.ByteLength) % BytesPerSector > 0)
                    DataStartSector++;

            }
            else
            {
                // FAT32 stores sectors per FAT as a 32-bit value here, and it is used in place of
                // the 16-bit field, which is zero on such volumes.
                uint sectorsPerFat32 = BitConverter.ToUInt32(tempBytes, b); b += 4;
                b += 2; // flags
                b += 2; // file system version
                uint rootDirCluster = BitConverter.ToUInt32(tempBytes, b); b += 4;
                b += 2; // FSInfo sector
                b += 2; // backup boot sector
                b += 12; // reserved
                byte BIOSDrive = tempBytes[b++];
                b++; // reserved
                byte bootSig = tempBytes[b++];
                uint volumeID = BitConverter.ToUInt32(tempBytes, b); b += 4;

                VolumeLabel = Encoding.ASCII.GetString(tempBytes, b, 11).Trim(); b += 11; // 047-051h, volume label
                string fsType = Encoding.ASCII.GetString(tempBytes, b, 8).Trim(); b += 8; // 052-059

                // create root entry
                rootEntry = new FAT_DirectoryEntry();
                rootEntry.FileName = "";
                rootEntry.startCluster = rootDirCluster;
                // A size of zero makes GetEntryContents read until the chain ends, within the
                // caller's cap.
                rootEntry.FileSize = 0;

                FatSector = StartSector + numReservedSectors;
                // There is no fixed root region on FAT32, so data begins right after the FAT
                // copies.
                DataStartSector = numFATs * sectorsPerFat32 + FatSector;
            }

            // These buffers must be allocated before GetEntryChildren below, because listing the
            // root reads through them.
            clusterBytes = new byte[SectorsPerCluster * BytesPerSector];
            fatBytes = new byte[BytesPerSector * 2];

            GetEntryChildren(rootEntry);
            foreach (FAT_DirectoryEntry entry in rootEntry.children)
            {
                if ((entry.Attributes & 8) != 0 && entry.startCluster == 0 && entry.FileSize == 0)
                {
                    VolumeLabel = entry.FileName;
                }
            }

        }

        /// <summary>
        /// Replaces both slash characters and anything the platform forbids in file names with an
        /// underscore. The result can then serve as a single path component when a file is saved.
        /// </summary>
        private static string ToFileNameComponent(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char ch in name)
                sb.Append((ch == '\\' || ch == '/' || Array.IndexOf(invalid, ch) >= 0) ? '_' : ch);
            return sb.ToString();
        }

        /// <summary>
        /// Rotates the running byte right by one bit and adds the next byte, all modulo 256. For
        /// example, starting at 0x01 and adding 0x41 gives 0x80 + 0x00 + 0x41 = 0xC1.
        /// </summary>
        private byte ChecksumLfn(byte[] bytes, int offset, int length)
        {
            byte result = 0;

            for (int i = offset; i < offset + length; ++i )
            {
                result = (byte)((((result & 1) != 0) ? 0x80 : 0) + (result >> 1) + bytes[i]);
            }

            return result;
        }

        /// <summary>
        /// Reads one 32-byte directory record, either from the disk at its current position or from
        /// the stream, and fills entry from it. The caller must have positioned the source on a
        /// record boundary. Each call moves it forward by one record.
        /// </summary>
        public void PopulateEntry(DiskReader disk, Stream stream, FAT_DirectoryEntry entry)
        {
            string fileName = "";
            string extension = "";
            byte NTreserved;

            int c = 0;

            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 32);
            else if (stream != null)
                stream.Read(tempBytes, 0, 32);

            // A zero first byte returns before any field is set, so the caller keeps an unfilled
            // entry.
            if (tempBytes[0] == 0) // not sure what this means
                return;

            // Checksum of the 11-byte short name. A long-name piece carries a matching checksum
            // for the short entry it belongs to.
            entry.checksumForLfn = ChecksumLfn(tempBytes, 0, 11);

            fileName = Encoding.GetEncoding(1252).GetString(tempBytes, c, 8); // 000-007: file name
            c += 8;
            extension = Encoding.GetEncoding(1252).GetString(tempBytes, c, 3); // 008-00A: extension
            c += 3;
            entry.Attributes = tempBytes[c++]; // 00B: attribute bits
            NTreserved = tempBytes[c++]; // 00C
            // Byte 0Dh holds the checksum in a long-name piece and the fine creation time in a
            // short entry, so the same byte is stored into both fields.
            entry.lfnChecksum = tempBytes[c]; entry.createTimeFine = tempBytes[c++]; // 00Dh: create time in 10ms units
            entry.createTime = BitConverter.ToUInt16(tempBytes, c); c += 2; // 00E-00F: create time
            entry.createDate = BitConverter.ToUInt16(tempBytes, c); c += 2; // 010-011: create date
            entry.lastAccessDate = BitConverter.ToUInt16(tempBytes, c); c += 2; // 012-013: last access date
            ushort hiBits = BitConverter.ToUInt16(tempBytes, c); c += 2; // 014-015: high 16 bits of starting cluster
            entry.updateTime = BitConverter.ToUInt16(tempBytes, c); c += 2; // 016-017: update time
            entry.updateDate = BitConverter.ToUInt16(tempBytes, c); c += 2; // 018-019: update date
            ushort loBits = BitConverter.ToUInt16(tempBytes, c); c += 2; // 01A-01B: low 16 bits of starting cluster
            entry.FileSize = BitConverter.ToUInt32(tempBytes, c); // 01C-01F: file size
            // FAT12 and FAT16 use only the low 16 bits. On FAT32 the high word is joined on top,
            // so hi 0x0001 and lo 0x0002 give cluster 0x00010002.
            if (fatWidth < 32)
            {
                entry.startCluster = loBits;
            }
            else
            {
                entry.startCluster = (uint)(hiBits << 16 | loBits);
            }
            // Only the 0xE5 first byte marks a deleted record. The name itself stays readable with
            // that byte replaced.
            if (tempBytes[0] == 0xe5)
                entry.Deleted = true;
            fileName = fileName.Replace('å', '_'); // since this is the deleted-file marker, we stick an underscore here instead
            fileName = fileName.Replace('?', '_'); // this probably means unicode
            fileName = fileName.Replace((char)5, 'å'); // since 0xe5 is the deleted-file marker, this escape code replaces it

            // Either of the top two attribute bits aborts the whole listing. The throw reaches the
            // catch in GetEntryChildren before any child is added, so that directory ends up with
            // no children.
            if ((entry.Attributes & 0xC0) != 0)
                throw new Exception("Invalid directory entry.");

            if ((entry.Attributes & 8) != 0 && entry.startCluster == 0 && entry.FileSize == 0)
            {
                // volume label entry
                entry.FileName = (fileName + extension).Trim();
                // Any volume label record read later replaces the label taken from the boot
                // sector. Because the constructor lists the root after the boot sector, a label in
                // the root directory wins.
                VolumeLabel = entry.FileName;
            }
            else
            {
                fileName = fileName.Trim();
                extension = extension.Trim();
                if ((NTreserved & 0x8) != 0) fileName = fileName.ToLower(); // ignore case flag
                if ((NTreserved & 0x10) != 0) extension = extension.ToLower(); // ignore case flag
                entry.FileName = ToFileNameComponent(fileName);
                if (extension != "")
                    entry.FileName += "." + ToFileNameComponent(extension);
            }
            entry.LongFileName = entry.FileName;

            // 0x0F is the attribute value of a long-name piece. It is tested before the directory
            // and label bits, which such pieces also set.
            if ((entry.Attributes & 0xf) == 0xf)
            {
                // it's a long file name entry
                entry.EntryType = FatFileType.LFN;
                // Bit 0x40 of the sequence byte flags the last piece of a long name.
                entry.lastLFN = ((tempBytes[0] & 0x40) != 0);
                // One piece carries 13 UTF-16 characters, 26 bytes in all, split across offsets
                // 1-10, 14-25 and 28-31 of the record.
                entry.lfnBytes = new byte[26];
                Array.Copy(tempBytes, 1, entry.lfnBytes, 0, 10);
                Array.Copy(tempBytes, 14, entry.lfnBytes, 10, 12);
                Array.Copy(tempBytes, 28, entry.lfnBytes, 22, 4);
            }
            else if ((entry.Attributes & 0x10) != 0) // subdirectory
            {
                entry.EntryType = FatFileType.Directory;
            }
            else if ((entry.Attributes & 0x8) != 0) // volume label
            {
                entry.EntryType = FatFileType.VolumeLabel;
            }
            else // normal file
            {
                entry.EntryType = FatFileType.File;
            }
        }

        /// <summary>
        /// Rebuilds entry.children from the entry's directory records. Long-name pieces are merged
        /// into the short entry after them, and pieces, labels, entries without a start cluster and
        /// the dot entries are left out. Any exception is logged and leaves whatever list had been
        /// built by then.
        /// </summary>
        public void GetEntryChildren(FAT_DirectoryEntry entry)
        {
            FAT_DirectoryEntry[] list = null;

            if (entry.children == null)
                entry.children = new List<FAT_DirectoryEntry>();

            entry.children.Clear();
            
            try
            {
                // GetEntryContents locks the same reader again below. C# locks can be re-entered
                // by the thread that holds them, so this nesting does not block.
                lock (disk)
                {
                    if (entry.startCluster == 0)
                    {
                        // it is the root entry, so need to read the root directory
                        
                        long rootDirSector = StartSector + (numFATs * numSectorsPerFAT) + (numReservedSectors);
                        disk.SeekSector(rootDirSector);
                        // One record per root slot. PopulateEntry is called after a single seek,
                        // so each call reads the next 32 bytes.
                        list = new FAT_DirectoryEntry[rootDirEntries];
                        for (int i = 0; i < rootDirEntries; i++)
                        {
                            list[i] = new FAT_DirectoryEntry();
                            PopulateEntry(disk, null, list[i]);
                        }
                    }
                    else
                    {
                        // get standard entry
                        MemoryStream stream = new MemoryStream();
                        try
                        {
                            // Subdirectories have a recorded size of 0, so GetEntryContents reads
                            // until the chain ends, capped here at 100000 bytes. That cap holds at
                            // most 3125 records of 32 bytes.
                            GetEntryContents(entry, stream, 100000, false, null);
                            int numChildren = (int)(stream.Length / FAT_DirectoryEntry.ByteLength);
                            stream.Seek(0, SeekOrigin.Begin);
                            list = new FAT_DirectoryEntry[numChildren];
                            for (int i = 0; i < numChildren; i++)
                            {
                                list[i] = new FAT_DirectoryEntry();
                                PopulateEntry(null, stream, list[i]);
                            }
                        }
                        finally
                        {
                            if (stream != null) stream.Dispose();
                        }
                    }
                    FAT_DirectoryEntry dirEnt = null;

                    // The buffer holds exactly 20 pieces of 26 bytes (520), the most the loop
                    // copies, because it stops once more than 512 bytes have been copied.
                    byte[] lfnConcat = new byte[20 * 26];
                    int lfnLength;
                    for (int x = 0; x < list.Length; x++)
                    {
                        dirEnt = list[x];
                        if (dirEnt != null)
                        {
                            if (dirEnt.EntryType == FatFileType.VolumeLabel || dirEnt.EntryType == FatFileType.LFN || dirEnt.EntryType == FatFileType.Empty)
                                continue; // check if it's a volume label
                            // This drops every entry without a first cluster, including files of
                            // zero length.
                            if (dirEnt.startCluster == 0) continue;

                            if (dirEnt.FileName == "") continue;

                            if (dirEnt.FileName == ".") continue;

                            if (dirEnt.FileName == "..") continue;
                            {
                                lfnLength = 0;

                                // Long-name pieces sit just before their short entry, last piece
                                // first. Walking backwards from the short entry therefore collects
                                // the name from its beginning.
                                for (int y = x - 1; y >= 0; y--)
                                {
                                    if (list[y].EntryType != FatFileType.LFN || lfnLength > 512) break;
                                    Array.Copy(list[y].lfnBytes, 0, lfnConcat, lfnLength, 26);
                                    lfnLength += 26;
                                }
                                if (lfnLength > 0)
                                {
                                    dirEnt.LongFileName = Encoding.Unicode.GetString(lfnConcat, 0, lfnLength);
                                    // A name that does not fill its final piece ends with a null
                                    // character. Everything from that point on is cut off.
                                    int termPos = dirEnt.LongFileName.IndexOf('\0');
                                    if (termPos >= 0)
                                    {
                                        dirEnt.LongFileName = dirEnt.LongFileName.Substring(0, termPos);
                                    }
                                    dirEnt.LongFileName = ToFileNameComponent(dirEnt.LongFileName);
                                    // The long name replaces the short one only when it is
                                    // non-empty and not a dot entry after cleaning.
                                    if (dirEnt.LongFileName.Length > 0 && dirEnt.LongFileName != "." && dirEnt.LongFileName != "..")
                                        dirEnt.FileName = dirEnt.LongFileName;
                                }
                            }
                            entry.children.Add(dirEnt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Functions.AddDebugString("FATGetEntryChildren: " + ex.Message);
            }
        }

        // Get file
        public override void GetEntryContents(RecoverableEntry _entry, Stream stream, ulong maxSize, bool saveToFile, FileStream saveFile)
        {

            FAT_DirectoryEntry entry = (FAT_DirectoryEntry)_entry;

            // The cap on size is what ends the loop below for directories and zero-size entries.
            // For example, a zero size becomes 0xFFFFFFFF and a maxSize of 256 cuts it to 256.
            uint size = (uint)entry.FileSize;
            if (size == 0) size = 0xFFFFFFFF;
            if (maxSize > 0 && size > maxSize)
                size = (uint)maxSize;

            lock (disk)
            {

                uint startCluster = entry.startCluster;
                // Cluster 0 has no data, so nothing is written.
                if (startCluster == 0)
                    return;

                uint nextCluster;

                do
                {

                    int bytesToRead;

                    // At most one cluster per pass, since clusterBytes holds exactly one.
                    if (size > SectorsPerCluster * BytesPerSector)
                        bytesToRead = SectorsPerCluster * BytesPerSector;
                    else
                        bytesToRead = (int)size;

                    // Clusters are numbered from 2. With SectorsPerCluster 4, cluster 10 starts 32
                    // sectors past DataStartSector.
                    long myDataStartSector = DataStartSector + ((startCluster - 2) * SectorsPerCluster);

                    disk.SeekSector(myDataStartSector);
                    disk.ReadBytes(clusterBytes, 0, bytesToRead);
                    size -= (uint)bytesToRead;
                    if (saveToFile)
                        saveFile.Write(clusterBytes, 0, bytesToRead);
                    else
                        stream.Write(clusterBytes, 0, bytesToRead);

                    if (size <= 0)
                        break;

                    // Remember the current cluster in case its FAT entry turns out to be free.
                    nextCluster = startCluster;

                    if (fatWidth == 12)
                    {
                        // FAT12 = multiply by 1.5
                        int off12 = (int)(startCluster * 3 / 2);
                        bool odd12 = (startCluster * 3 % 2 != 0);
                        int row12 = off12 / BytesPerSector;
                        off12 = off12 % BytesPerSector;
                        long FATRow12 = FatSector + row12;

                        if (FATRow12 != fatSectorCached)
                        {
                            fatSectorCached = FATRow12;
                            disk.SeekSector(FATRow12);
                            disk.ReadBytes(fatBytes, 0, 2 * BytesPerSector);
                        }

                        if (odd12)
                            startCluster = (uint)(BitConverter.ToUInt16(fatBytes, off12) >> 4);
                        else
                            startCluster = BitConverter.ToUInt32(fatBytes, off12) & 0xFFF;
                        // Values 0xFF8-0xFFF end the chain.
                        if (startCluster >= 0xff8 && startCluster <= 0xfff)
                            break;
                    }
                    else if (fatWidth == 16)
                    {
                        // FAT16
                        int off16 = (int)(startCluster * 2);
                        int row16 = off16 / BytesPerSector;
                        off16 = off16 % BytesPerSector;
                        long FATRow16 = FatSector + row16;

                        if (FATRow16 != fatSectorCached)
                        {
                            fatSectorCached = FATRow16;
                            disk.SeekSector(FATRow16);
                            disk.ReadBytes(fatBytes, 0, 2 * BytesPerSector);
                        }

                        startCluster = BitConverter.ToUInt16(fatBytes, off16);
                        if (startCluster >= 0xfff8 && startCluster <= 0xffff)
                            break;
                    }
                    else
                    {
                        // FAT32
                        uint off32 = (startCluster * 4);
                        uint row32 = off32 / (uint)BytesPerSector;
                        off32 = off32 % BytesPerSector;
                        long FATRow32 = FatSector + row32;

                        if (FATRow32 != fatSectorCached)
                        {
                            fatSectorCached = FATRow32;
                            disk.SeekSector(FATRow32);
                            disk.ReadBytes(fatBytes, 0, 2 * BytesPerSector);
                        }

                        startCluster = BitConverter.ToUInt32(fatBytes, (int)off32);
                        // Only values 0x0FFFFFF8-0x0FFFFFFF count as end of chain, and the full
                        // 32-bit value read is used as the next cluster.
                        if (startCluster >= 0x0FFFFFF8 && startCluster <= 0x0FFFFFFF)
                            break;
                    }

                    // A free FAT entry means the chain is gone, as happens to deleted files. The
                    // remaining bytes are then read in one piece from the clusters directly after
                    // the last one. For example, a 10000-byte file with 4096-byte clusters gets
                    // 4096 bytes from its first cluster and the other 5904 from the clusters after
                    // it.
                    if (startCluster == 0)
                    {
                        startCluster = nextCluster + 1;
                        long readSector = DataStartSector + ((startCluster - 2) * SectorsPerCluster);

                        bytesToRead = (int)size;
                        if (bytesToRead > 0)
                        {
                            disk.SeekSector(readSector);
                            if (saveToFile)
                                disk.ReadBytes(saveFile, bytesToRead);
                            else
                                disk.ReadBytes(stream, bytesToRead);
                        }
                        break;
                    }
                }
                while (startCluster != 0);
                if (saveToFile)
                    saveFile.Flush();
                else
                    stream.Flush();
            }
        }

        /// <summary>
        /// Date bits 15-9 are years after 1980, 8-5 the month and 4-0 the day. Time bits 15-11 are
        /// hours, 10-5 minutes and 4-0 seconds halved. createTimeFine adds whole seconds and
        /// milliseconds: time 0x7BC5 with fine value 150 gives 15:30:11.500.
        /// </summary>
        public override DateTime GetCreateDateTime(RecoverableEntry _entry)
        {
            FAT_DirectoryEntry fileFound = (FAT_DirectoryEntry)_entry;

            DateTime dt = new DateTime();
            // All-zero fields would give month 0. Those, and any other out-of-range value caught
            // below, leave the default DateTime.
            if (fileFound.createDate + fileFound.createTime > 0)
            {
                try
                {
                    dt = new DateTime(1980 + ((fileFound.createDate & 0xfe00) >> 9), (fileFound.createDate & 0x1e0) >> 5,
                        (fileFound.createDate & 0x1f), (fileFound.createTime & 0xf800) >> 11, (fileFound.createTime & 0x7e0) >> 5,
                        ((fileFound.createTime & 0x1f) * 2) + fileFound.createTimeFine / 100, (fileFound.createTimeFine % 100) * 10);
                }
                catch { }
            }

            return dt;
        }

        public override DateTime GetModifyDateTime(RecoverableEntry _entry)
        {
            FAT_DirectoryEntry fileFound = (FAT_DirectoryEntry)_entry;

            DateTime dt = new DateTime();
            // Modification times carry no fine part, so they resolve to 2 seconds.
            if (fileFound.updateDate + fileFound.updateTime > 0)
            {
                try
                {
                    dt = new DateTime(1980 + ((fileFound.updateDate & 0xfe00) >> 9), (fileFound.updateDate & 0x1e0) >> 5,
                        (fileFound.updateDate & 0x1f), (fileFound.updateTime & 0xf800) >> 11, (fileFound.updateTime & 0x7e0) >> 5,
                        ((fileFound.updateTime & 0x1f) * 2));
                }
                catch { }
            }

            return dt;
        }

        public override DateTime GetAccessDateTime(RecoverableEntry _entry)
        {
            FAT_DirectoryEntry fileFound = (FAT_DirectoryEntry)_entry;

            DateTime dt = new DateTime();
            // Only a date is stored for last access, so the time of day is midnight.
            if (fileFound.lastAccessDate > 0)
            {
                try
                {
                    dt = new DateTime(1980 + ((fileFound.lastAccessDate & 0xfe00) >> 9), (fileFound.lastAccessDate & 0x1e0) >> 5,
                        (fileFound.lastAccessDate & 0x1f));
                }
                catch { }
            }

            return dt;
        }

        public override long GetStartingSector(RecoverableEntry _entry)
        {
            FAT_DirectoryEntry fileFound = (FAT_DirectoryEntry)_entry;
            // Same cluster-to-sector rule as GetEntryContents. It points at the first cluster only
            // and says nothing about where later clusters lie.
            return DataStartSector + ((fileFound.startCluster - 2) * SectorsPerCluster);
        }

        public override event RecoverableFileFound OnFindRecoverableFile;

        public override event UpdateStatus OnUpdateStatus;

        public override void GetRecoverableFiles()
        {
            // The Begin and End reports are raised even when the walk fails, since the failure is
            // caught and logged in between.
            if (OnUpdateStatus != null)
                OnUpdateStatus("", 0, PartitionSearchStatus.Begin);

            try
            {
                rootEntry.FilePath = "";
                ParseRecoverableEntry(rootEntry, 0);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString("FATGetRecoverableFiles: " + ex.Message);
            }
            if (OnUpdateStatus != null)
                OnUpdateStatus("", 100, PartitionSearchStatus.End);
        }

        /// <summary>
        /// Reports the matching files in one directory, then descends into each child directory
        /// that passes the check below. Depth is limited to 64 levels.
        /// </summary>
        void ParseRecoverableEntry(FAT_DirectoryEntry entry, int recurseLevel)
        {
            if (entry.children == null)
                return;

            if (recurseLevel > 64)
                return;

            for (int i = 0; i < entry.children.Count; i++)
            {
                FAT_DirectoryEntry child = entry.children[i];

                // A child's path is its parent's path plus the parent's name and the platform
                // separator. The root's name is empty, so root files get a path of just one
                // separator.
                child.FilePath = entry.FilePath + entry.FileName + (Functions.IsWindows ? "\\" : "/");

                if (child.Deleted || GetAllFiles)
                {
                    if (child.EntryType == FatFileType.File)
                    {
                        if (OnFindRecoverableFile != null)
                            OnFindRecoverableFile(child);
                    }
                }

                if (child.EntryType == FatFileType.Directory)
                {
                    // A directory pointing at its parent's own cluster is skipped so the walk does
                    // not enter it again.
                    if (child.startCluster != entry.startCluster)
                    {
                        bool child_is_a_dir = false;

                        try
                        {
                            using (MemoryStream stream = new MemoryStream())
                            {
                                // Only the first 256 bytes, eight records, are read. A directory
                                // is entered only when its first two records are "." and ".." with
                                // the directory bit set, so a cluster that no longer holds that
                                // directory is not parsed as one.
                                GetEntryContents(child, stream, 256, false, null);
                                byte[] b = stream.ToArray();
                                string s = System.Text.Encoding.ASCII.GetString(b, 0, 11);
                                if (s == ".          " && (b[11] & 0x10) != 0)
                                {
                                    s = System.Text.Encoding.ASCII.GetString(b, 32, 11);
                                    if (s == "..         " && (b[43] & 0x10) != 0)
                                    {
                                        child_is_a_dir = true;
                                    }
                                }
                            }
                        }
                        catch { }

                        if (child_is_a_dir)
                        {
                            // Progress is the child's share of this directory, so i = 3 of 12
                            // children gives 25. A false return from the handler stops this level,
                            // while the levels above go on with their remaining children.
                            if (OnUpdateStatus != null && !OnUpdateStatus("Searching: " + child.FileName, ((double)i * 100) / entry.children.Count, PartitionSearchStatus.Searching))
                                return;
                            
                            GetEntryChildren(child);
                            ParseRecoverableEntry(child, recurseLevel + 1);
                        }
                    }
                }
            }
        }

    }
}
