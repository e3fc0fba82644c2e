/*
 * Rebuilds a volume's file list from raw sector scanning. ProcessRawSector feeds each block to a
 * BlockScanner. After the scan, RecoverEntries turns the scanner's inode records into FolderItem
 * entries, keeping per-item extent lists or compressed-stream records in two dictionaries.
 * ExtractEntry later consults those dictionaries to copy or decompress bytes from the disk reader.
 * Otherwise it copies straight from TotalBytes. RecoverEntries does its work once per instance,
 * and later calls return an empty list. Disk reads lock on the shared reader so each Seek stays
 * paired with its read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ApfsFormat;
using App.Errors;
using App.Headers;
using Compression;
using FileFormats;
using Imaging;

namespace ViewModels
{
    /// <summary>
    /// Maps scanned file records to readable data. Each entry returned by RecoverEntries is either
    /// Mapped (read through extents or a compressed record), Matched (a same-size carved file with
    /// a fitting extension) or Missing (no data in this volume).
    /// </summary>
    public class ApfsFileRecovery : VolumeBase, IPartition
    {
        private readonly BlockScanner scanner;

        /// <summary>
        /// Byte length of the volume from its start offset. Every disk read is clamped to
        /// GetStartOffset() through GetStartOffset() + volumeLength.
        /// </summary>
        private readonly long volumeLength;

        /// <summary>
        /// Set by the first RecoverEntries call, so any later call returns an empty list instead of
        /// listing again.
        /// </summary>
        private bool collected;

        /// <summary>
        /// Disk offsets whose entries are left out of the listing. A null set disables every
        /// exclusion check.
        /// </summary>
        private ISet<long> excludedOffsets;

        /// <summary>
        /// This counter and the two below are filled by the final loop of RecoverEntries.
        /// </summary>
        private int mappedCount;

        private int directCount;

        private int missingCount;

        /// <summary>
        /// Files whose bytes ExtractEntry copies run by run from these extents, keyed by the
        /// FolderItem instance.
        /// </summary>
        private readonly Dictionary<FolderItem, List<ExtentRun>> mappedExtents = new Dictionary<FolderItem, List<ExtentRun>>();

        /// <summary>
        /// Compressed files, keyed by FolderItem. The record carries everything ExtractEntry needs
        /// to decode the data.
        /// </summary>
        private readonly Dictionary<FolderItem, PendingRecord> pendingRecords = new Dictionary<FolderItem, PendingRecord>();

        private CompletedHandler completedHandlers;

        private ProgressHandler progressHandlers;

        public override void AddCompletedHandler(CompletedHandler handler)
        {
            completedHandlers += handler;
        }

        public override void AddProgressHandler(ProgressHandler handler)
        {
            progressHandlers += handler;
        }

        /// <summary>
        /// The scanner is given the same start offset and length as the volume.
        /// </summary>
        public ApfsFileRecovery(DiskReader reader, long startOffset, long length) : base(reader, startOffset)
        {
            base.SetPartitionType(DiskDigger.PartitionType.APFS);
            base.SetHasFileSystem(true);
            IsReconstructed = true;
            volumeLength = length;
            VolumeLabel = Framework.Messages.afo();
            scanner = new BlockScanner(reader, startOffset, length);
        }

        public bool IsCacheReady()
        {
            return scanner.HasRecords;
        }

        public int GetMappedCount()
        {
            return mappedCount;
        }

        public int GetDirectCount()
        {
            return directCount;
        }

        public int GetMissingCount()
        {
            return missingCount;
        }

        public void SetExclusions(ISet<long> included, ISet<long> excluded)
        {
            excludedOffsets = excluded;
        }

        /// <summary>
        /// Exceptions from the scanner are swallowed, so a block that throws does not end the
        /// sector pass.
        /// </summary>
        public override void ProcessRawSector(long position, byte[] data, int length)
        {
            try
            {
                scanner.ScanBlock(position, data, length);
            }
            catch
            {
            }
        }

        /// <summary>
        /// This needs the raw sectors scanned first, because it picks the scanner's best block and
        /// uses LastOffset as the base for all block addresses. Each non-directory inode with id 16
        /// or above and a name is tried in turn as a compressed record through its xattrs, then by
        /// its own extents, then by a same-size carved file. Failing all of these, it is listed as
        /// Missing.
        /// </summary>
        public List<FolderItem> RecoverEntries(IEnumerable<FileItem> files)
        {
            List<FolderItem> result = new List<FolderItem>();
            if (collected)
            {
                return result;
            }

            collected = true;
            scanner.SelectBestBlock();
            // A negative base means none was found. Extent mapping is then skipped, and plain
            // files fall through to carved matching.
            long containerOffset = scanner.LastOffset;
            Dictionary<long, List<FileItem>> filesBySize = new Dictionary<long, List<FileItem>>();
            HashSet<FileItem> usedFiles;
            foreach (FileItem file in files)
            {
                // Only enabled, non-empty carved files are indexed, grouped by exact size for
                // TryMatchCarvedFile.
                if (file.Filter != null && file.Filter.IsEnabled && file.Size > 0L)
                {
                    if (!filesBySize.TryGetValue(file.Size, out List<FileItem> sameSize))
                    {
                        sameSize = new List<FileItem>();
                        filesBySize[file.Size] = sameSize;
                    }

                    sameSize.Add(file);
                }
            }

            usedFiles = new HashSet<FileItem>();
            foreach (InodeRecord2 inode in scanner.Inodes)
            {
                if (inode.IsDirectory || inode.Id < 16ul)
                {
                    continue;
                }

                string name = scanner.GetName(inode.Id);
                if (name.Length == 0)
                {
                    continue;
                }

                (XattrValue, XattrValue)? xattrs = scanner.GetXattrs(inode);
                // The first 16 bytes of the primary value are tried as a compressed-stream header.
                // If parsing returns null, the inode is handled below as an ordinary file.
                if (xattrs.HasValue)
                {
                    XattrValue primary = xattrs.Value.Item1;
                    XattrValue secondary = xattrs.Value.Item2;
                    PendingRecord record = new PendingRecord
                    {
                        PrimaryExtent = primary,
                        PrimaryExtents = GetExtents(primary),
                        SecondaryExtent = secondary,
                        SecondaryExtents = secondary != null ? GetExtents(secondary) : new List<ExtentRun>()
                    };
                    CompressedStreamHeader header = CompressedStreamHeader.Parse(ReadXattrBytes(record.PrimaryExtent, record.PrimaryExtents, 16));
                    if (header != null)
                    {
                        record.Decoder = header;
                        AddCompressedItem(inode, name, record, containerOffset, result);
                        continue;
                    }
                }

                List<ExtentRun> extents = scanner.GetExtents(inode);
                // A zero size is replaced by the sum of the extent lengths, so runs of 8192 and
                // 4096 give 12288. If the size is still zero, the inode is skipped.
                long size = (long)inode.Size;
                if (size <= 0L)
                {
                    foreach (ExtentRun run in extents)
                    {
                        size += run.Length;
                    }
                }

                if (size <= 0L)
                {
                    continue;
                }

                FolderItem folder = new FolderItem((VolumeBase)this)
                {
                    Caption = name,
                    Size = size,
                    CreatedOn = inode.CreatedTime,
                    ModifiedOn = inode.ModifiedTime,
                    AccessedOn = inode.AccessedTime
                };
                ((DiskViewModel)folder).SetExpanded(true);
                folder.DefaultTitle = scanner.BuildPath(inode);
                if (containerOffset >= 0L && extents.Count > 0)
                {
                    // Block numbers count 4096-byte units from the container base, so block 10
                    // with base 1,048,576 lands at 1,089,536. The result must fall inside this
                    // volume.
                    long offset = containerOffset + extents[0].PhysicalBlock * 4096L;
                    if (offset >= GetStartOffset() && offset < GetStartOffset() + volumeLength)
                    {
                        // An excluded offset drops the inode entirely, and it is not retried as a
                        // carved match.
                        if (excludedOffsets != null && excludedOffsets.Contains(offset))
                        {
                            continue;
                        }

                        // TotalBytes holds the entry's disk offset, which GetEntryOffset returns.
                        folder.TotalBytes = offset;
                        mappedExtents[folder] = extents;
                        folder.Kind = EntryKind.Mapped;
                        result.Add(folder);
                        continue;
                    }
                }

                // Each carved file is used at most once across all inodes, tracked in usedFiles.
                // If the match's offset is excluded, the inode is not listed at all.
                if (TryMatchCarvedFile(name, size, filesBySize, usedFiles, out FileItem match) && match != null)
                {
                    if (excludedOffsets == null || !excludedOffsets.Contains(match.TotalBytes))
                    {
                        usedFiles.Add(match);
                        folder.TotalBytes = match.TotalBytes;
                        folder.Filter = match.Filter;
                        folder.Kind = EntryKind.Matched;
                        result.Add(folder);
                    }
                }
                else
                {
                    // Missing items get a negative TotalBytes, distinct for each id, so id 20
                    // gives -21. Such values never collide with real offsets, and ExtractEntry
                    // writes nothing for them.
                    folder.TotalBytes = -(long)inode.Id - 1L;
                    folder.Kind = EntryKind.Missing;
                    result.Add(folder);
                }
            }

            // Matched carved items land in directCount. Mapped items, compressed ones included,
            // land in mappedCount.
            foreach (FolderItem folder in result)
            {
                if (folder.Kind == EntryKind.Missing)
                {
                    missingCount++;
                }
                else if (mappedExtents.ContainsKey(folder) || pendingRecords.ContainsKey(folder))
                {
                    mappedCount++;
                }
                else
                {
                    directCount++;
                }
            }

            return result;
        }

        /// <summary>
        /// Compares the exact size and the name's lower-cased extension against each candidate's
        /// filter extensions. It returns the first unused candidate in insertion order. A name with
        /// no dot, or one ending in a dot, never matches.
        /// </summary>
        private static bool TryMatchCarvedFile(string name, long size, Dictionary<long, List<FileItem>> filesBySize, HashSet<FileItem> usedFiles, out FileItem match)
        {
            match = null;
            int dot = name.LastIndexOf('.');
            if (dot < 0 || dot == name.Length - 1)
            {
                return false;
            }

            string extension = name.Substring(dot + 1).ToLowerInvariant();
            if (!filesBySize.TryGetValue(size, out List<FileItem> candidates))
            {
                return false;
            }

            foreach (FileItem candidate in candidates)
            {
                if (!usedFiles.Contains(candidate) && candidate.Filter.Extensions().Contains(extension))
                {
                    match = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inline data needs no extents, so an empty list is returned. Otherwise the extents are
        /// looked up by the value's stream id.
        /// </summary>
        private List<ExtentRun> GetExtents(XattrValue value)
        {
            if (value.Data != null)
            {
                return new List<ExtentRun>();
            }

            return scanner.GetExtentsById(value.StreamId);
        }

        /// <summary>
        /// The listed size is the decoder's uncompressed size. Without a resource fork, or with
        /// inline secondary data, the offset is the inode's BlockOffset. Otherwise it is the first
        /// block of the secondary stream. With no offset inside the volume the item is listed as
        /// Missing and gets no pending record. An excluded offset adds nothing.
        /// </summary>
        private void AddCompressedItem(InodeRecord2 inode, string name, PendingRecord record, long containerOffset, List<FolderItem> result)
        {
            FolderItem folder = new FolderItem((VolumeBase)this)
            {
                Caption = name,
                Size = record.Decoder.UncompressedSize,
                CreatedOn = inode.CreatedTime,
                ModifiedOn = inode.ModifiedTime,
                AccessedOn = inode.AccessedTime
            };
            ((DiskViewModel)folder).SetExpanded(true);
            folder.DefaultTitle = scanner.BuildPath(inode);
            long offset = -1L;
            // The primary value is readable when it is inline, or when it has extents and a base
            // exists to place them on disk.
            bool readable = record.PrimaryExtent.Data != null || containerOffset >= 0L && record.PrimaryExtents.Count > 0;
            if (!record.Decoder.UsesResourceFork || record.SecondaryExtent?.Data != null)
            {
                offset = readable ? inode.BlockOffset : -1L;
            }
            else if (readable && containerOffset >= 0L && record.SecondaryExtents.Count > 0)
            {
                offset = containerOffset + record.SecondaryExtents[0].PhysicalBlock * 4096L;
            }

            if (offset >= GetStartOffset() && offset < GetStartOffset() + volumeLength)
            {
                if (excludedOffsets != null && excludedOffsets.Contains(offset))
                {
                    return;
                }

                folder.TotalBytes = offset;
                pendingRecords[folder] = record;
                folder.Kind = EntryKind.Mapped;
            }
            else
            {
                folder.TotalBytes = -(long)inode.Id - 1L;
                folder.Kind = EntryKind.Missing;
            }

            result.Add(folder);
        }

        /// <summary>
        /// Fills buffer from index 0 with count bytes of the value, starting at a logical position.
        /// Inline data is copied directly. For stored data, each extent's overlap with the
        /// requested window is read from disk, and gaps stay zero. Example: position 4096, count
        /// 8192 and one extent at logical 8192 with length 4096 fill buffer[4096..8192) and leave
        /// the first 4096 bytes zero.
        /// </summary>
        private int ReadXattrData(XattrValue value, List<ExtentRun> extents, long position, byte[] buffer, int count)
        {
            if (value.Data != null)
            {
                // Past the end of the inline data this comes out as 0 and nothing is copied.
                int copied = (int)Math.Max(0L, Math.Min((long)count, value.Data.Length - position));
                Array.Copy(value.Data, position, buffer, 0L, copied);
                return copied;
            }

            count = (int)Math.Max(0L, Math.Min((long)count, value.ValueSize - position));
            Array.Clear(buffer, 0, count);
            long containerOffset = scanner.LastOffset;
            if (containerOffset < 0L)
            {
                return 0;
            }

            lock (GetReader())
            {
                foreach (ExtentRun run in extents)
                {
                    long start = Math.Max(position, (long)run.LogicalOffset);
                    long end = Math.Min(position + count, (long)run.LogicalOffset + run.Length);
                    long diskOffset = containerOffset + run.PhysicalBlock * 4096L + (start - (long)run.LogicalOffset);
                    // Runs that are empty or would read outside the volume are skipped, and their
                    // part of the buffer stays zero.
                    if (start < end && diskOffset >= GetStartOffset() && diskOffset + (end - start) <= GetStartOffset() + volumeLength)
                    {
                        GetReader().Seek(diskOffset);
                        GetReader().Read(buffer, (int)(start - position), (int)(end - start));
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Returns at most maxLength bytes from the start of the value, trimmed after a short read.
        /// Inline data is returned whole, whatever maxLength is.
        /// </summary>
        private byte[] ReadXattrBytes(XattrValue value, List<ExtentRun> extents, int maxLength)
        {
            if (value.Data != null)
            {
                return value.Data;
            }

            byte[] buffer = new byte[(int)Math.Min(value.ValueSize, (long)maxLength)];
            int read = ReadXattrData(value, extents, 0L, buffer, buffer.Length);
            if (read != buffer.Length)
            {
                return buffer[..read];
            }

            return buffer;
        }

        /// <summary>
        /// The entries are listed after the carving pass has shown the sectors (RecoverEntries):
        /// the file-system pass has nothing to list.
        /// </summary>
        public override void ScanVolume()
        {
            // Reports 100% and the finished stage at once, then passes GetResults() to the
            // completed handlers.
            progressHandlers?.Invoke(Framework.Messages.Empty(), 100.0, DiskDigger.ProgressStage.Finished);
            completedHandlers?.Invoke(GetResults());
        }

        public override long GetVolumeSize()
        {
            return volumeLength;
        }

        public override long GetEntryOffset(FolderItem item)
        {
            return item.TotalBytes;
        }

        public override string GetPath(FolderItem item)
        {
            return item.DefaultTitle;
        }

        /// <summary>
        /// Directory inodes are skipped in RecoverEntries, so every listed entry is a file.
        /// </summary>
        public override bool IsDirectory(FolderItem item)
        {
            return false;
        }

        /// <summary>
        /// Writes up to maxBytes, where 0 means the full Size, from the first source that applies.
        /// That is a pending compressed record, then a mapped extent list, then a straight copy
        /// from TotalBytes for carved matches.
        /// </summary>
        public override void ExtractEntry(FolderItem item, Stream output, ulong maxBytes)
        {
            long remaining = maxBytes > 0ul ? Math.Min(item.Size, (long)maxBytes) : item.Size;
            if (remaining <= 0L)
            {
                return;
            }

            if (pendingRecords.TryGetValue(item, out PendingRecord mapping))
            {
                CompressedStreamHeader.ReadChunkCallback callback = null;
                long secondarySize = 0L;
                XattrValue extent = mapping.SecondaryExtent;
                if (extent != null)
                {
                    // The decoder receives the secondary stream's size and a callback that reads
                    // it by logical position through ReadXattrData.
                    secondarySize = extent.Data?.Length ?? extent.ValueSize;
                    callback = (position, buffer, count) => ReadXattrData(extent, mapping.SecondaryExtents, position, buffer, count);
                }

                // Up to 16,777,216 bytes of the primary value are read for the decoder. maxBytes
                // is passed on unchanged.
                byte[] header = ReadXattrBytes(mapping.PrimaryExtent, mapping.PrimaryExtents, 16777216);
                mapping.Decoder.WriteDecompressed(header, callback, secondarySize, output, maxBytes);
                output.Flush();
                return;
            }

            if (mappedExtents.TryGetValue(item, out List<ExtentRun> extents))
            {
                long containerOffset = scanner.LastOffset;
                lock (GetReader())
                {
                    // Runs are written back to back in list order, and their logical offsets are
                    // ignored. A file of 10000 bytes with runs of 8192 and 4096 copies 8192 bytes,
                    // then 1808. Copying stops at the first run that lies outside the volume.
                    foreach (ExtentRun run in extents)
                    {
                        if (remaining <= 0L)
                        {
                            break;
                        }

                        long position = containerOffset + run.PhysicalBlock * 4096L;
                        long length = Math.Min(run.Length, remaining);
                        long available = GetStartOffset() + volumeLength - position;
                        if (position < GetStartOffset())
                        {
                            break;
                        }

                        if (available <= 0L)
                        {
                            break;
                        }

                        long count = Math.Min(length, available);
                        GetReader().Seek(position);
                        GetReader().CopyTo(output, count);
                        remaining -= count;
                    }
                }

                output.Flush();
                return;
            }

            // For carved matches, TotalBytes is the disk offset. Missing items, with their
            // negative TotalBytes, produce no output.
            if (item.TotalBytes < 0L || item.TotalBytes >= GetStartOffset() + volumeLength)
            {
                return;
            }

            // The copy is clipped so it never runs past the end of the volume.
            long left = GetStartOffset() + volumeLength - item.TotalBytes;
            if (remaining > left)
            {
                remaining = left;
            }

            if (remaining <= 0L)
            {
                return;
            }

            lock (GetReader())
            {
                GetReader().Seek(item.TotalBytes);
                GetReader().CopyTo(output, remaining);
            }

            output.Flush();
        }

        /// <summary>
        /// Holds what ExtractEntry needs to decode a compressed file. The primary value holds the
        /// stream header and the secondary value serves resource-fork data. Each has an extent
        /// list, which is empty when the value is inline, and Decoder is the parsed header.
        /// </summary>
        private class PendingRecord
        {
            public XattrValue PrimaryExtent;

            public XattrValue SecondaryExtent;

            public CompressedStreamHeader Decoder;

            public List<ExtentRun> PrimaryExtents = new List<ExtentRun>();

            public List<ExtentRun> SecondaryExtents = new List<ExtentRun>();
        }
    }
}
