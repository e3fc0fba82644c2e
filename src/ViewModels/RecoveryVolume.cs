/*
 * Shows records found by RecordScanner as a reconstructed exFAT volume. Raw sectors reach the
 * scanner through ProcessRawSector, and a single RecoverEntries call then infers the layout,
 * builds the directory tree and turns each file record into a FolderItem. That item's TotalBytes
 * holds a disk offset from the cluster map, or the TotalBytes of a carved file with the same size
 * and extension, or a negative placeholder. ExtractEntry copies from that offset, clamped to the
 * partition end, and ScanVolume only reports the existing results to registered handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ApfsFormat;
using App.Errors;
using FileFormats;
using Imaging;

namespace ViewModels
{
    public class RecoveryVolume : VolumeBase, IPartition
    {
        private CompletedHandler? entryAdded;
        private ProgressHandler? progressChanged;
        private readonly RecordScanner scanner;
        private readonly long partitionSize;
        private bool reconstructed;
        private ISet<long>? excludedOffsets;
        /// <summary>
        /// Lock-free add. If another thread replaced the delegate between read and swap,
        /// CompareExchange returns that newer value and the combine is retried, so no registration
        /// is lost.
        /// </summary>
        public override void AddCompletedHandler(CompletedHandler handler)
        {
            CompletedHandler? current = entryAdded;
            CompletedHandler? previous;
            do
            {
                previous = current;
                CompletedHandler combined = (CompletedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref entryAdded, combined, previous);
            }
            while (current != previous);
        }
        public override void AddProgressHandler(ProgressHandler handler)
        {
            ProgressHandler? current = progressChanged;
            ProgressHandler? previous;
            do
            {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressChanged, combined, previous);
            }
            while (current != previous);
        }
        public int KnownPositionCount { get; private set; }
        public int MatchedCount { get; private set; }
        public int UnnamedCount { get; private set; }
        public bool HasRecords => scanner.RecordCount > 0;
        /// <summary>
        /// RecoverEntries compares the stored set against byte offsets from ClusterToOffset and
        /// skips records whose offset is in it.
        /// </summary>
        public void SetExclusions(ISet<long> set, ISet<long> runLengthConsumedClusters)
        {
            excludedOffsets = runLengthConsumedClusters;
        }
        public RecoveryVolume(DiskReader reader, long partitionOffset, long partitionSize)
            : base(reader, partitionOffset)
        {
            SetPartitionType(DiskDigger.PartitionType.exFAT);
            SetHasFileSystem(true);
            IsReconstructed = true;
            this.partitionSize = partitionSize;
            VolumeLabel = Framework.Messages.ReconstructedExFat;
            scanner = new RecordScanner(reader, partitionOffset, partitionSize);
        }
        /// <summary>
        /// Exceptions from scanning are discarded. Records parsed before the failure are kept.
        /// </summary>
        public override void ProcessRawSector(long startOffset, byte[] data, int length)
        {
            try
            {
                scanner.ScanBuffer(startOffset, data, length);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Runs only once, and later calls return an empty list. When layout inference fails,
        /// SetClusterSize receives 0.
        /// </summary>
        public List<FolderItem> RecoverEntries(IEnumerable<FileItem> carvedEntries)
        {
            List<FolderItem> list = new List<FolderItem>();
            if (reconstructed)
            {
                return list;
            }
            reconstructed = true;
            scanner.InferLayout();
            SetClusterSize(scanner.ClusterSize);
            scanner.BuildDirectoryTree();
            Dictionary<long, List<FileItem>> bySize = new Dictionary<long, List<FileItem>>();
            // Carved files are indexed by size, and only those with a streamable filter and a
            // positive size are included.
            foreach (FileItem carvedEntry in carvedEntries)
            {
                if (carvedEntry.Filter != null && carvedEntry.Filter.IsStreamable() && carvedEntry.Size > 0)
                {
                    if (!bySize.TryGetValue(carvedEntry.Size, out var sameSize))
                    {
                        sameSize = new List<FileItem>();
                        bySize[carvedEntry.Size] = sameSize;
                    }
                    sameSize.Add(carvedEntry);
                }
            }
            HashSet<FileItem> usedCarvedEntries = new HashSet<FileItem>();
            long nextPlaceholder = -1L;
            foreach (EntryMetadata record in scanner.Records)
            {
                if (record.IsDirectory)
                {
                    continue;
                }
                long dataOffset = -1L;
                // A mapped offset needs a layout, a heap cluster and data. It is also kept only
                // inside the partition.
                if (scanner.HasClusterMap && record.AllocatedSize >= 2 && record.DataSize > 0)
                {
                    long offset = scanner.ClusterToOffset(record.AllocatedSize);
                    if (offset >= GetStartOffset() && offset < GetStartOffset() + partitionSize)
                    {
                        dataOffset = offset;
                    }
                }
                if (dataOffset >= 0L && excludedOffsets != null && excludedOffsets.Contains(dataOffset))
                {
                    continue;
                }
                FolderItem folderItem = new FolderItem(this)
                {
                    Caption = record.Name,
                    Size = record.DataSize,
                    CreatedOn = record.CreatedTime,
                    ModifiedOn = record.ModifiedTime,
                    AccessedOn = record.AccessedTime
                };
                ((DiskViewModel)folderItem).SetExpanded(true);
                // Path of the parent directory cluster, or just the separator when the parent is
                // unknown.
                folderItem.DefaultTitle = scanner.BuildPath(record.FirstCluster);
                if (dataOffset >= 0)
                {
                    folderItem.TotalBytes = dataOffset;
                    folderItem.Kind = EntryKind.Mapped;
                    KnownPositionCount++;
                }
                else if (TryMatchCarvedEntry(record, bySize, usedCarvedEntries, out var match))
                {
                    // A true result always comes with a non-null match, and usedCarvedEntries
                    // keeps one carved file from being matched twice.
                    if (match != null)
                    {
                        usedCarvedEntries.Add(match);
                        folderItem.TotalBytes = match.TotalBytes;
                        folderItem.Filter = match.Filter;
                        folderItem.Kind = EntryKind.Matched;
                        MatchedCount++;
                    }
                }
                else
                {
                    // Placeholders run -1, -2, -3 and so on. ExtractEntry copies nothing for
                    // negative values.
                    folderItem.TotalBytes = nextPlaceholder--;
                    folderItem.Kind = EntryKind.Missing;
                    UnnamedCount++;
                }
                list.Add(folderItem);
            }
            return list;
        }
        /// <summary>
        /// Matches on exact DataSize and on the name's last extension, lowercased. Names without a
        /// dot, or ending in one, never match. The first unused candidate, in insertion order,
        /// whose filter lists the extension is taken. For example, "IMG_1.JPG" of 204800 bytes
        /// looks for "jpg" among the 204800-byte carved files.
        /// </summary>
        private static bool TryMatchCarvedEntry(EntryMetadata entry, Dictionary<long, List<FileItem>> bySize, HashSet<FileItem> usedCarvedEntries, out FileItem? match)
        {
            match = null;
            if (entry.DataSize <= 0)
            {
                return false;
            }
            int dot = entry.Name.LastIndexOf('.');
            if (dot < 0 || dot == entry.Name.Length - 1)
            {
                return false;
            }
            string extension = entry.Name.Substring(dot + 1).ToLowerInvariant();
            if (!bySize.TryGetValue(entry.DataSize, out var candidates))
            {
                return false;
            }
            foreach (FileItem candidate in candidates)
            {
                if (!usedCarvedEntries.Contains(candidate) && candidate.Filter.Extensions().Contains(extension))
                {
                    match = candidate;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The entries are listed after the carving pass has shown the sectors (RecoverEntries):
        /// the file-system pass has nothing to list.
        /// </summary>
        public override void ScanVolume()
        {
            progressChanged?.Invoke(Framework.Messages.Empty(), 100.0, DiskDigger.ProgressStage.Finished);
            entryAdded?.Invoke(GetResults());
        }
        public override long GetVolumeSize()
        {
            return partitionSize;
        }
        /// <summary>
        /// TotalBytes holds a disk offset here, not a size.
        /// </summary>
        public override long GetEntryOffset(FolderItem file)
        {
            return file.TotalBytes;
        }
        public override string GetPath(FolderItem file)
        {
            return file.DefaultTitle;
        }
        /// <summary>
        /// Folders exist only as path text, so no item is a folder.
        /// </summary>
        public override bool IsFolderNode(FolderItem file)
        {
            return false;
        }
        /// <summary>
        /// Copies file.Size bytes, capped by maxLength when it is nonzero and by the bytes left
        /// before the partition end. Example: partition end 1,000,000, offset 990,000 and size
        /// 50,000 give 10,000 bytes.
        /// </summary>
        public override void ExtractEntry(FolderItem file, Stream stream, ulong maxLength)
        {
            if (file.TotalBytes < 0 || file.TotalBytes >= GetStartOffset() + partitionSize)
            {
                return;
            }
            long length = file.Size;
            if (maxLength > 0 && length > (long)maxLength)
            {
                length = (long)maxLength;
            }
            long available = GetStartOffset() + partitionSize - file.TotalBytes;
            if (length > available)
            {
                length = available;
            }
            if (length <= 0)
            {
                return;
            }
            // Seek and CopyTo happen under one lock so the reader's position cannot move between
            // them.
            lock (GetReader())
            {
                GetReader().Seek(file.TotalBytes);
                GetReader().CopyTo(stream, length);
            }
            stream.Flush();
        }
    }
}
