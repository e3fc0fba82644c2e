/*
 * Reads a FAT32 partition's boot sector, FAT and directories through a DiskReader and turns every
 * non-directory entry into a FileEntry tagged with where its data was found. BuildEntries runs
 * once per instance. It indexes earlier scan results by size, then places each entry by its start
 * cluster when that lands inside the partition. Failing that, it pairs the entry with an unused
 * scanned record of equal size whose type lists the entry's extension, and otherwise marks it as
 * an orphan. Counters for exact, partial, orphan and deleted entries grow during that pass.
 * ReadEntryData later copies bytes from the stored offset, clamped to the partition end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Cleanup;
using App.Text;
using Core;
using DiskDigger;
using Format;
using Support;

namespace FileSystems
{
    public class Fat32Scanner : FileSystemBase, IRecoverySource
    {
        private CompletedHandler progressHandlers;

        private ProgressHandler statusHandlers;

        private readonly DiskReader reader;

        private readonly long partitionLength;

        private bool entriesBuilt;

        /// <summary>
        /// Requires a positive size and a non-empty extension after the last dot: "photo.JPG"
        /// yields "jpg", while "archive." and "README" fail. Among scanned records of exactly the
        /// same size, it returns the first one not yet in usedRecords whose type's extensions
        /// contain that lowercased extension. The caller then adds the match to usedRecords, so one
        /// scanned record is never paired with two entries.
        /// </summary>
        private static bool TryMatchScannedFile(ClusterRecord record, Dictionary<long, List<FileRecord>> candidatesBySize, HashSet<FileRecord> usedRecords, out FileRecord match)
        {
            match = null;
            if (record.Size <= 0L)
            {
                return false;
            }

            int dotIndex = record.Name.LastIndexOf('.');
            if (dotIndex < 0 || dotIndex == record.Name.Length - 1)
            {
                return false;
            }

            string extension = record.Name.Substring(dotIndex + 1).ToLowerInvariant();
            if (!candidatesBySize.TryGetValue(record.Size, out List<FileRecord> candidates))
            {
                return false;
            }

            foreach (FileRecord candidate in candidates)
            {
                if (!usedRecords.Contains(candidate) && candidate.FileType.Extensions().Contains(extension))
                {
                    match = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// posOffset becomes the partition offset for the base class and the reader. size bounds
        /// both the reader and the range of accepted data offsets.
        /// </summary>
        public Fat32Scanner(BlockDevice radisk, long posOffset, long size)
            : base(radisk, posOffset)
        {
            SetPartitionType(PartitionType.FAT32);
            SetHasFileSystem(true);
            canEnumerate = true;
            partitionLength = size;
            displayName = StringTable.GetFat32Label();
            reader = new DiskReader(radisk, posOffset, size);
        }

        public override void WriteSector(long pos, byte[] buffer, int bufLen)
        {
            try
            {
                reader.Write(pos, buffer, bufLen);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A second call returns an empty list and does not rebuild, because entriesBuilt stays
        /// true. The counters are also never reset.
        /// </summary>
        public List<FileEntry> BuildEntries(IEnumerable<FileRecord> scanResults)
        {
            List<FileEntry> list = new List<FileEntry>();
            if (entriesBuilt)
            {
                return list;
            }

            entriesBuilt = true;
            // These three reads fill the reader before reader.Entries is walked below.
            reader.ReadBootSector();
            reader.ReadFat();
            reader.ReadDirectories();
            // Records with no type, a type that does not support matching, or a size of zero or
            // less are left out, so they can never become partial matches.
            Dictionary<long, List<FileRecord>> dictionary = new Dictionary<long, List<FileRecord>>();
            foreach (FileRecord scanResult in scanResults)
            {
                if (scanResult.FileType == null || !scanResult.FileType.SupportsMatching() || scanResult.Size <= 0)
                {
                    continue;
                }

                if (!dictionary.TryGetValue(scanResult.Size, out List<FileRecord> value))
                {
                    value = new List<FileRecord>();
                    dictionary[scanResult.Size] = value;
                }

                value.Add(scanResult);
            }

            HashSet<FileRecord> usedRecords = new HashSet<FileRecord>();
            // Orphans get offsets -1, -2, -3 and so on. These stay distinct from each other and
            // are rejected by ReadEntryData because they are negative.
            long nextOrphanOffset = -1L;
            foreach (ClusterRecord item in reader.Entries)
            {
                if (item.IsDirectory)
                {
                    continue;
                }

                long dataOffset = -1L;
                // Clusters below 2 are not data clusters in FAT. The offset is kept only if it
                // lies in [partition offset, partition offset + partitionLength); with offset 1000
                // and length 500, 1499 is accepted and 1500 is not.
                if (reader.CanFollowClusters() && item.StartCluster >= 2 && item.Size > 0)
                {
                    long sector = reader.ClusterToOffset(item.StartCluster);
                    if (sector >= GetPartitionOffset() && sector < GetPartitionOffset() + partitionLength)
                    {
                        dataOffset = sector;
                    }
                }

                // An entry whose exact data offset is excluded is dropped entirely and added to no
                // counter, not even the deleted count.
                if (dataOffset >= 0L && excludedSectors != null && excludedSectors.Contains(dataOffset))
                {
                    continue;
                }

                // Deleted entries are counted whichever origin they end up with below.
                if (item.IsDeleted)
                {
                    SetDeletedCount(DeletedCount() + 1);
                }

                FileEntry item2 = new FileEntry(this)
                {
                    Name = item.Name,
                    Size = item.Size,
                    CreatedTime = item.CreatedTime,
                    ModifiedTime = item.ModifiedTime,
                    Attributes = item.Attributes
                };
                item2.SetFromFileSystem(true);
                item2.Path = reader.GetPath(item.ParentCluster);
                FileEntry o = item2;
                // The order of precedence is an exact cluster offset, then a size-and-extension
                // match, which takes over the scanned record's offset and file type, then an
                // orphan offset.
                if (dataOffset >= 0)
                {
                    o.DiskOffset = dataOffset;
                    o.Origin = FileOrigin.Exact;
                    SetExactMatchCount(ExactMatchCount() + 1);
                }
                else if (TryMatchScannedFile(item, dictionary, usedRecords, out FileRecord match))
                {
                    if (match != null)
                    {
                        usedRecords.Add(match);
                        o.DiskOffset = match.DiskOffset;
                        o.FileType = match.FileType;
                        o.Origin = FileOrigin.Partial;
                        SetPartialMatchCount(PartialMatchCount() + 1);
                    }
                }
                else
                {
                    o.DiskOffset = nextOrphanOffset--;
                    o.Origin = FileOrigin.Orphan;
                    SetOrphanCount(OrphanCount() + 1);
                }

                list.Add(o);
            }

            return list;
        }

        private ISet<long> excludedSectors;

        /// <summary>
        /// Only forensicSectors is stored, replacing any earlier set. It must be set before
        /// BuildEntries runs to have any effect.
        /// </summary>
        public void SetExcludedSectors(ISet<long> liveSectors, ISet<long> forensicSectors)
        {
            excludedSectors = forensicSectors;
        }

        private int exactMatchCount;

        private int partialMatchCount;

        private int orphanCount;

        private int deletedCount;

        /// <summary>
        /// These counters hold meaningful values only after BuildEntries has run.
        /// </summary>
        public int ExactMatchCount()
        {
            return exactMatchCount;
        }

        private void SetExactMatchCount(int value)
        {
            exactMatchCount = value;
        }

        public int PartialMatchCount()
        {
            return partialMatchCount;
        }

        private void SetPartialMatchCount(int value)
        {
            partialMatchCount = value;
        }

        public int OrphanCount()
        {
            return orphanCount;
        }

        private void SetOrphanCount(int value)
        {
            orphanCount = value;
        }

        public int DeletedCount()
        {
            return deletedCount;
        }

        private void SetDeletedCount(int value)
        {
            deletedCount = value;
        }

        public bool HasFatTables()
        {
            return reader.FatCount() > 0;
        }

        public override long GetPartitionLength()
        {
            return partitionLength;
        }

        /// <summary>
        /// Returns the offset assigned by BuildEntries, which is negative for orphans.
        /// </summary>
        public override long GetEntryOffset(FileEntry entry)
        {
            return entry.DiskOffset;
        }

        public override string GetEntryPath(FileEntry entry)
        {
            return entry.Path;
        }

        public override bool IsEntryDeleted(FileEntry entry)
        {
            return false;
        }

        /// <summary>
        /// A maxOutputLength of 0 means no cap. For example, with partition offset 1000, length
        /// 500, entry offset 1400 and size 300, remaining is 100, so 100 bytes are copied. Lengths
        /// that end up at zero or below copy nothing.
        /// </summary>
        public override void ReadEntryData(FileEntry entry, Stream output, ulong maxOutputLength)
        {
            if (entry.DiskOffset < 0 || entry.DiskOffset >= GetPartitionOffset() + partitionLength)
            {
                return;
            }

            long length = entry.Size;
            if (maxOutputLength > 0 && length > (long)maxOutputLength)
            {
                length = (long)maxOutputLength;
            }

            long remaining = GetPartitionOffset() + partitionLength - entry.DiskOffset;
            if (length > remaining)
            {
                length = remaining;
            }

            if (length <= 0)
            {
                return;
            }

            // The seek and copy happen under the device lock, so another thread locking the same
            // device cannot move its position between them.
            lock (GetDevice())
            {
                GetDevice().Seek(entry.DiskOffset);
                GetDevice().CopyTo(output, length);
            }

            output.Flush();
        }

        public override void AddProgressHandler(CompletedHandler handler)
        {
            progressHandlers += handler;
        }

        public override void AddStatusHandler(ProgressHandler handler)
        {
            statusHandlers += handler;
        }

        /// <summary>
        /// The block size comes from the reader, which takes it from the partition it has read.
        /// </summary>
        public override int GetBlockSize()
        {
            return reader.BlockSize();
        }
    }
}
