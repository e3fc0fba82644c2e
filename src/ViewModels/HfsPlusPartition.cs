/*
 * Rebuilds file listings for a volume whose catalog is reassembled from raw sectors rather than
 * read from a mounted file system. During a carving scan, each sector goes to CatalogTree through
 * ProcessRawSector. RecoverEntries then picks the volume, resolves links, and sorts each file leaf
 * into one of three kinds. Mapped means the first data run lies inside the partition, Matched
 * means it is paired with a carved file of the same size and extension, and everything else is
 * Missing; compressed files are recorded separately. ExtractEntry then decompresses, streams runs
 * or copies contiguously, depending on which collection an entry landed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Errors;
using App.Headers;
using App.Views;
using Framework;
using Imaging;

namespace ViewModels
{
    /// <summary>
    /// Maps catalog leaf entries of an extended volume to disk offsets or to carved files.
    /// RecoverEntries does the work once, and the streaming overload ExtractEntry(FolderItem, Stream, ulong)
    /// reads back what it recorded.
    /// </summary>
    public class HfsPlusPartition : VolumeBase, IPartition
    {
        private CompletedHandler completedHandler;
        private ProgressHandler progressHandler;

        private readonly CatalogTree catalogTree;

        private readonly long partitionSize;

        /// <summary>
        /// Set on the first RecoverEntries call; later calls return an empty list without touching
        /// the tree again.
        /// </summary>
        private bool parsed;
        /// <summary>
        /// Disk offsets known to be overwritten, set by SetExclusions. Entries whose data would
        /// come from one of them are left out of the listing. Null means there are no exclusions.
        /// </summary>
        private ISet<long> overwrittenOffsets;
        private long blockSize;

        /// <summary>
        /// linkedCount, restoredCount and unresolvedCount are tallied at the end of RecoverEntries.
        /// Linked counts direct hits and mapped compressed files, restored counts matched files,
        /// and unresolved counts missing ones.
        /// </summary>
        private int linkedCount;

        private int restoredCount;

        private int unresolvedCount;

        /// <summary>
        /// Entries mapped through their own data runs; ExtractEntry streams their runs rather than
        /// copying from TotalBytes.
        /// </summary>
        private readonly HashSet<FolderItem> directHits = new HashSet<FolderItem>();

        /// <summary>
        /// Disk offset of allocation block 0, set from the catalog tree's VolumeOffset in
        /// RecoverEntries. While it is negative, no entry is mapped to disk and ReadExtents reads
        /// nothing.
        /// </summary>
        private long allocationStart = -1;

        #region Properties

        /// <summary>
        /// Appends with a compare-and-swap retry loop, so handlers added from several threads at
        /// once are all kept.
        /// </summary>
        public override void AddCompletedHandler(CompletedHandler value)
        {
            CompletedHandler ennToExit = this.completedHandler;
            CompletedHandler ennToExit2;
            do
            {
                ennToExit2 = ennToExit;
                CompletedHandler value2 = (CompletedHandler)Delegate.Combine(ennToExit2, value);
                ennToExit = Interlocked.CompareExchange<CompletedHandler>(ref this.completedHandler, value2, ennToExit2);
            }
            while (ennToExit != ennToExit2);
        }

        public override void AddProgressHandler(ProgressHandler value)
        {
            ProgressHandler ndfToXyz = this.progressHandler;
            ProgressHandler ndfToXyz2;
            do
            {
                ndfToXyz2 = ndfToXyz;
                ProgressHandler value2 = (ProgressHandler)Delegate.Combine(ndfToXyz2, value);
                ndfToXyz = Interlocked.CompareExchange<ProgressHandler>(ref this.progressHandler, value2, ndfToXyz2);
            }
            while (ndfToXyz != ndfToXyz2);
        }

        public bool IsAvailable()
        {
            return this.catalogTree.HasFiles;
        }

        public int GetLinkedCount()
        {
            return this.linkedCount;
        }

        private void SetLinkedCount(int value)
        {
            this.linkedCount = value;
        }

        public int GetRestoredCount()
        {
            return this.restoredCount;
        }

        private void SetRestoredCount(int value)
        {
            this.restoredCount = value;
        }

        public int GetUnresolvedCount()
        {
            return this.unresolvedCount;
        }

        private void SetUnresolvedCount(int value)
        {
            this.unresolvedCount = value;
        }

        #endregion Properties

        public HfsPlusPartition(DiskReader disk, long osize, long size) : base(disk, osize)
        {
            SetPartitionType(DiskDigger.PartitionType.HFSPlus);
            SetHasFileSystem(true);
            this.IsReconstructed = true;

            this.partitionSize = size;
            this.VolumeLabel = Messages.aEW();
            // The catalog tree covers the partition from osize for size bytes and is fed by
            // ProcessRawSector.
            this.catalogTree = new CatalogTree(this, osize, size);
        }

        public void SetExclusions(ISet<long> availableFiles, ISet<long> overWrittenFiles)
        {
            this.overwrittenOffsets = overWrittenFiles;
        }

        /// <summary>
        /// Parsing errors from one sector are swallowed, so a damaged catalog fragment does not
        /// interrupt the caller's scan.
        /// </summary>
        public override void ProcessRawSector(long destinationOfst, byte[] buffer, int len)
        {
            try
            {
                this.catalogTree.ProcessSector(destinationOfst, buffer, len);
            }
            catch
            {
            }
        }

        public List<FolderItem> RecoverEntries(IEnumerable<FileItem> recoveredFiles)
        {
            var fileList = new List<FolderItem>();
            if (this.parsed)
                return fileList;

            this.parsed = true;

            this.catalogTree.SelectVolume();
            this.allocationStart = this.catalogTree.VolumeOffset;
            this.blockSize = this.catalogTree.BlockSize;

            // Build a map of Recovered File: Size => FileResultData
            Dictionary<long, List<FileItem>> dictSizeToFileResult = new Dictionary<long, List<FileItem>>();
            foreach (FileItem currFileResult in recoveredFiles)
            {
                // Only carved files with a streamable filter and a positive size can be matched.
                // They are grouped by exact byte size.
                if (currFileResult.Filter != null && currFileResult.Filter.IsStreamable() && currFileResult.Size > 0)
                {
                    List<FileItem> sizeBucket;
                    if (!dictSizeToFileResult.TryGetValue(currFileResult.Size, out sizeBucket))
                    {
                        sizeBucket = new List<FileItem>();
                        dictSizeToFileResult[currFileResult.Size] = sizeBucket;
                    }
                    sizeBucket.Add(currFileResult);
                }
            }

            var matchedFiles = new HashSet<FileItem>();
            this.catalogTree.ResolveLinks();
            // Every leaf that is some file's link target is gathered first. The main loop can then
            // skip target records and list their data only under the linking file.
            var indexNodeOffsets = new HashSet<IndexEntryRef>();
            foreach (var _ln in this.catalogTree.Files)
            {
                var _nxt = this.catalogTree.GetLinkTarget(_ln.Target);
                if (_nxt != null) indexNodeOffsets.Add(_nxt);
            }

            foreach (var leaf in this.catalogTree.Files)
            {
                IndexAttribute catResult = leaf.Target;

                // An entry is skipped when it has no caption, when IsSelected() is true, or when
                // it is one of the link targets collected above.
                if (string.IsNullOrEmpty(catResult.Caption) || catResult.IsSelected() || indexNodeOffsets.Contains(leaf))
                {
                    continue;
                }

                var orphanRecord = leaf;
                var head = this.catalogTree.GetLinkTarget(catResult);
                // For a linked file, data comes from the target record. orphanRecord switches to
                // it, NextIndex points to it for ExtractEntry, and its three timestamps are
                // copied.
                if (head != null)
                {
                    orphanRecord = head;
                    catResult.NextIndex = head.Target;
                    catResult.CreatedOn = head.Target.CreatedOn;
                    catResult.ModifiedOn = head.Target.ModifiedOn;
                    catResult.AccessedOn = head.Target.AccessedOn;
                }

                catResult.DefaultTitle = this.catalogTree.GetPath(leaf.Reference);
                catResult.SetExpanded(true);

                // If the first 16 bytes of the attribute data parse as a compressed header, the
                // file goes through AddCompressedEntry and skips the size and mapping steps below.
                var extentData = this.catalogTree.GetAttributeData(orphanRecord.Target);
                if (extentData != null)
                {
                    var fileContext = CompressedStreamHeader.Parse(this.ReadLeadingBytes(extentData, 16));
                    if (fileContext != null)
                    {
                        this.AddCompressedEntry(catResult, orphanRecord, extentData, fileContext, fileList);
                        continue;
                    }
                }

                long fileSize = orphanRecord.Target.Size;
                // A non-positive Size falls back to the allocated size, run block counts times
                // blockSize. A file still at size 0 after that is not listed at all.
                if (fileSize <= 0)
                {
                    foreach (var blockRange in orphanRecord.Target.DataRuns.Extents)
                    {
                        fileSize += (blockRange.BlockCount * this.blockSize);
                    }
                }

                if (fileSize > 0)
                {
                    catResult.Size = fileSize;
                    // Direct mapping needs a known allocation start and block size, HasData set,
                    // and a non-empty first run. Example: allocationStart 409600, StartBlock 100
                    // and blockSize 4096 give 819200, which is accepted when it lies inside the
                    // partition.
                    if (this.allocationStart >= 0 && blockSize > 0 && orphanRecord.HasData && orphanRecord.Target.DataRuns.Extents[0].BlockCount > 0)
                    {
                        long diskOffset = (this.allocationStart + (orphanRecord.Target.DataRuns.Extents[0].StartBlock * blockSize));
                        if (diskOffset >= GetStartOffset() && diskOffset < GetStartOffset() + this.partitionSize)
                        {
                            if (this.overwrittenOffsets != null && this.overwrittenOffsets.Contains(diskOffset))
                                continue;    // Failure: File in overwritten section
                            catResult.TotalBytes = diskOffset;
                            catResult.Filter = null; // No file signature
                            this.directHits.Add(catResult);
                            catResult.Kind = EntryKind.Mapped;
                            fileList.Add(catResult);
                            continue;
                        }
                    }

                    FileItem latChk;
                    // Otherwise a carved file of the same size and extension is sought. A match at
                    // an overwritten offset drops the entry entirely rather than marking it
                    // missing. A carved file that gets used is added to matchedFiles, so no two
                    // entries share it.
                    if (TryMatchBySize(catResult.Caption, fileSize, dictSizeToFileResult, matchedFiles, out latChk) && latChk != null)
                    {
                        if (this.overwrittenOffsets == null || !this.overwrittenOffsets.Contains(latChk.TotalBytes))
                        {
                            matchedFiles.Add(latChk);
                            catResult.TotalBytes = latChk.TotalBytes;
                            catResult.Filter = latChk.Filter;
                            catResult.Kind = EntryKind.Matched;
                            fileList.Add(catResult);
                        }
                        continue;
                    }

                    // A missing entry gets -Id - 1 as its offset; Id 41 gives -42. For
                    // non-negative Ids this is always negative, so it cannot collide with a real
                    // disk offset, and ExtractEntry copies nothing for it.
                    catResult.TotalBytes = -catResult.Id - 1;
                    catResult.Filter = null; // No file signature
                    catResult.Kind = EntryKind.Missing;
                    fileList.Add(catResult);
                }
            }

            // A compressed entry counts as linked only when it was mapped. One left missing is
            // never stored in compressedEntries and counts as unresolved.
            foreach (FolderItem result in fileList)
            {
                if (result.Kind == EntryKind.Missing)
                    this.SetUnresolvedCount(this.GetUnresolvedCount() + 1);
                else if (this.directHits.Contains(result) || this.compressedEntries.ContainsKey(result))
                    this.SetLinkedCount(this.GetLinkedCount() + 1);
                else
                    this.SetRestoredCount(this.GetRestoredCount() + 1);
            }

            return fileList;
        }

        /// <summary>
        /// Uses the uncompressed size as the entry size. Without a resource fork, the entry is
        /// placed at orphanRecord.Offset; with one, it is placed at the disk offset of the first
        /// allocation run, if that run is non-empty. Either way, placement needs an inline payload
        /// or a usable allocation start and block size.
        /// </summary>
        private void AddCompressedEntry(IndexAttribute catResult, IndexEntryRef orphanRecord, RawSegment rawExtents, CompressedStreamHeader fileContext, List<FolderItem> fileList)
        {
            var fileSize = fileContext.UncompressedSize;
            catResult.Size = fileSize;

            long latCheck = -1;
            bool preferStream = rawExtents.Payload != null || (this.allocationStart >= 0 && this.blockSize > 0);
            if (!fileContext.UsesResourceFork)
            {
                latCheck = preferStream ? orphanRecord.Offset : -1;
            }
            else if (preferStream && this.allocationStart >= 0 && this.blockSize > 0 && orphanRecord.Target.AllocationRuns.Extents[0].BlockCount > 0)
            {
                latCheck = (this.allocationStart + (orphanRecord.Target.AllocationRuns.Extents[0].StartBlock * blockSize));
            }

            // The -1 left by the branches above falls into the else branch whenever GetStartOffset() is not
            // negative.
            if (latCheck >= GetStartOffset() && latCheck < GetStartOffset() + this.partitionSize)
            {
                // An overwritten location drops the entry, since this returns before fileList.Add.
                if (this.overwrittenOffsets != null && this.overwrittenOffsets.Contains(latCheck))
                    return;    // File in overwritten section
                catResult.TotalBytes = latCheck;
                catResult.Filter = null;
                // Stored so that ExtractEntry can rebuild the data from the catalog entry, the
                // attribute data and the parsed header.
                this.compressedEntries[catResult] = (orphanRecord.Target, rawExtents, fileContext);
                catResult.Kind = EntryKind.Mapped;
            }
            else
            {
                catResult.TotalBytes = -catResult.Id - 1;
                catResult.Filter = null; // No file signature
                catResult.Kind = EntryKind.Missing;
            }

            fileList.Add(catResult);
        }

        /// <summary>
        /// Keyed by the listed entry; an entry found here sends ExtractEntry down the decompression
        /// path.
        /// </summary>
        private readonly Dictionary<FolderItem, (IndexAttribute Entry, RawSegment Extents, CompressedStreamHeader FileContext)> compressedEntries = new();

        /// <summary>
        /// An inline payload is returned whole, ignoring maxLen, and no payload with no segment
        /// gives an empty array. Otherwise up to min(LogicalSize, maxLen) bytes are read from disk,
        /// for example 10 bytes when LogicalSize is 10 and maxLen is 16. The array is trimmed when
        /// ReadExtents reports fewer bytes, which yields an empty array while allocationStart is
        /// unset.
        /// </summary>
        private byte[] ReadLeadingBytes(RawSegment extents, int maxLen)
        {
            if (extents.Payload != null || extents.Segment == null)
                return extents.Payload ?? Array.Empty<byte>();
            var buff = new byte[(int)Math.Min(extents.Segment.LogicalSize, (ulong)maxLen)];
            int read = this.ReadExtents(extents.Segment.GetExtents(), buff.Length, 0, buff, buff.Length);
            return read == buff.Length ? buff : buff[..read];
        }

        /// <summary>
        /// Fills buffer with len bytes of the fork starting at logical position ofst, with len
        /// clamped to what remains of filesize and never negative. Bytes not covered by a run
        /// inside the partition stay zero. The return value is the clamped length whether or not
        /// every byte was read, or 0 when no allocation start or block size is known.
        /// </summary>
        private int ReadExtents(List<App.Headers.Extent2> blocks, long filesize, long ofst, byte[] buffer, int len)
        {
            len = (int)Math.Max(0, Math.Min(len, filesize - ofst));
            // Clearing first means gaps and runs outside the partition come back as zeros, not
            // stale buffer contents.
            Array.Clear(buffer, 0, len);
            if (this.allocationStart < 0 || blockSize <= 0)
                return 0;

            long ofstInBlocks = 0;
            // The seek and read on GetReader() are shared state, so the lock covers the whole loop to keep
            // other threads from interleaving.
            lock (GetReader())
            foreach (var blockGroup in blocks)
            {
                // Example with 4096-byte blocks, runs of 2 blocks at block 10 and 1 block at block
                // 50, ofst 6000 and len 4000. The first run covers logical 0 to 8192, so 2192
                // bytes come from allocationStart + 40960 + 6000 into buffer[0]. The second run
                // covers 8192 to 12288, so 1808 bytes come from allocationStart + 204800 into
                // buffer[2192].
                long extentSize = (blockGroup.BlockCount * blockSize);

                // Overlap of [ofst,ofst+len) with [ofstInBlocks, ofstInBlocks+extentSize)
                long overlapStart = Math.Max(ofst, ofstInBlocks);
                long overlapEnd = Math.Min(ofst + len, ofstInBlocks + extentSize);
                long diskOffset = (this.allocationStart + (blockGroup.StartBlock * blockSize) + (overlapStart - ofstInBlocks));
                if (overlapStart < overlapEnd && diskOffset >= GetStartOffset() && diskOffset + (overlapEnd - overlapStart) <= GetStartOffset() + partitionSize)
                {
                    GetReader().Seek(diskOffset);
                    GetReader().Read(buffer, (int)(overlapStart - ofst), (int)(overlapEnd - overlapStart));
                }

                ofstInBlocks += extentSize;
            }

            return len;
        }

        /// <summary>
        /// Needs an extension after the last dot, lowercased, so "photo.JPG" looks for "jpg" among
        /// carved files of exactly filesize bytes. It returns the first candidate not yet in
        /// fileList whose filter lists that extension. The caller, not this method, records the
        /// match as used.
        /// </summary>
        private static bool TryMatchBySize(string checkName, long filesize, Dictionary<long, List<FileItem>> dictSizeToFileResult, HashSet<FileItem> fileList, out FileItem match)
        {
            match = null;
            var extStart = checkName.LastIndexOf('.');
            if (extStart < 0 || extStart == checkName.Length - 1)
                return false;
            var ext = checkName[(extStart + 1)..].ToLowerInvariant();
            if (!dictSizeToFileResult.TryGetValue(filesize, out var sizeBucket))
                return false;
            foreach (var sizeMatch in sizeBucket)
            {
                if (!fileList.Contains(sizeMatch) && sizeMatch.Filter.Extensions().Contains(ext))
                {
                    match = sizeMatch;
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
            // Both handlers are optional here, hence the null-conditional calls.
            this.progressHandler?.Invoke(Messages.Empty(), 100.0, DiskDigger.ProgressStage.Finished);
            this.completedHandler?.Invoke(GetResults());
        }

        /// <summary>
        /// The size given to the constructor.
        /// </summary>
        public override long GetVolumeSize()
        {
            return this.partitionSize;
        }

        /// <summary>
        /// The offset set by RecoverEntries: a disk offset for mapped and matched entries, negative
        /// for missing ones.
        /// </summary>
        public override long GetEntryOffset(FolderItem result)
        {
            return result.TotalBytes;
        }

        public override string GetPath(FolderItem result)
        {
            return result.DefaultTitle;
        }

        /// <summary>
        /// Only file leaves are listed, so no result is a directory.
        /// </summary>
        public override bool IsDirectory(FolderItem result)
        {
            return false;
        }

        /// <summary>
        /// legacyLimit caps the output at Size, or at legacy when that is non-zero and smaller.
        /// Nothing is written when the cap is not positive.
        /// </summary>
        public override void ExtractEntry(FolderItem result, Stream output, ulong legacy)
        {
            long legacyLimit = legacy > 0 ? Math.Min(result.Size, (long)legacy) : result.Size;
            if (legacyLimit <= 0)
                return;

            if (this.compressedEntries.TryGetValue(result, out var decoded))
            {
                // On the compressed path, the fork's runs and logical size back a read callback,
                // and up to 0x1000000 (16,777,216) bytes of attribute data are passed as leading
                // data. WriteDecompressed receives legacy itself, not legacyLimit.
                var blocks = this.catalogTree.GetExtents(decoded.Entry, true);
                long filesize = (long)decoded.Entry.AllocationRuns.LogicalSize;

                decoded.FileContext.WriteDecompressed(this.ReadLeadingBytes(decoded.Extents, 0x100_0000), (position, buf, len) => this.ReadExtents(blocks, filesize, position, buf, len), filesize, output, legacy);
                output.Flush();
                return;
            }

            if (this.directHits.Contains(result))
            {
                if (result is IndexAttribute catFile)
                {
                    // A linked file reads the target's runs through NextIndex. Each run is copied
                    // up to the remaining limit and clipped at the partition end. Empty runs are
                    // skipped, and a run starting before the partition stops the copy.
                    var blocks = catalogTree.GetExtents(catFile.NextIndex ?? catFile, false);
                    lock (GetReader())
                    {
                        foreach (var blockGroup in blocks)
                        {
                            if (legacyLimit <= 0) break;
                            if (blockGroup.BlockCount <= 0) continue;

                            long diskOffset = (allocationStart + (blockGroup.StartBlock * blockSize));
                            long copyLen = Math.Min(blockGroup.BlockCount * blockSize, legacyLimit);
                            long partitionRemaining = GetStartOffset() + partitionSize - diskOffset;

                            if (diskOffset < GetStartOffset()) break;
                            if (partitionRemaining <= 0) break;

                            long available = Math.Min(copyLen, partitionRemaining);
                            GetReader().Seek(diskOffset);
                            GetReader().CopyTo(output, available);
                            legacyLimit -= available;
                        }
                    }
                    output.Flush();
                    return;
                }
            }

            // Matched entries are copied contiguously from TotalBytes. Missing entries (negative
            // offsets) and offsets past the partition end give no output.
            if (result.TotalBytes < 0 || result.TotalBytes >= GetStartOffset() + this.partitionSize)
                return;

            // The copy is clipped to the bytes left before the partition end.
            long partitionRemaining2 = (GetStartOffset() + this.partitionSize) - result.TotalBytes;
            if (legacyLimit > partitionRemaining2)
                legacyLimit = partitionRemaining2;

            if (legacyLimit <= 0)
                return;

            lock (GetReader())
            {
                GetReader().Seek(result.TotalBytes);
                GetReader().CopyTo(output, legacyLimit);
            }

            output.Flush();
        }
    }
}
