/*
 * Presents an HFS volume as a browsable tree and extracts its files from disk. The constructor
 * reads the volume header 1024 bytes into the partition, builds a CatalogReader over the catalog's
 * runs, and loads the top-level records. Folders are expanded on demand through LoadSubEntries, or
 * walked in full by ScanVolume. File data is located from the inline extent record, extended from
 * the overflow extents file when the inline runs are too short, and every block position is
 * converted by ToAbsoluteOffset. Catalog and extraction reads lock the shared reader.
 */
using System;
using DiskDigger;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Errors;
using App.Headers;
using App.Views;
using FormatReaders;
using Framework;
using Imaging;

namespace ViewModels
{
    public class HfsPartition : TreeWalker
    {
        public HfsVolumeHeader VolumeHeader;
        public ApfsFormat.CatalogReader CatalogReader;
        private CompletedHandler completedHandler;
        private ProgressHandler progressHandler;

        #region Properties

        /// <summary>
        /// Set after one failed attempt to open the overflow reader, so later calls return null at
        /// once instead of retrying and logging again.
        /// </summary>
        private bool overflowReaderFailed;
        private ApfsFormat.CatalogReader overflowReader;

        /// <summary>
        /// Opens the overflow extents file lazily, only when some file needs more runs than its
        /// inline record holds. Returns null if opening failed.
        /// </summary>
        private ApfsFormat.CatalogReader GetOverflowReader()
        {
            if (this.overflowReader == null && !overflowReaderFailed)
            {
                try { this.overflowReader = new ApfsFormat.CatalogReader(this, this.VolumeHeader.extentsOverflowExtents.GetNonEmptyExtents()); }
                catch (System.Exception ex) { overflowReaderFailed = true; EndianConverter.Log(Messages.aij() + ex.Message); }
            }
            return this.overflowReader;
        }

        /// <summary>
        /// Lock-free append: it combines the new handler with the current delegate and publishes
        /// the result with CompareExchange. It retries if another thread changed the field in the
        /// meantime, so no handler is lost.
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

        /// <summary>
        /// The same compare-and-swap loop as AddCompletedHandler, here for progress handlers.
        /// </summary>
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

        #endregion Properties

        public HfsPartition(DiskReader diskReader, long offset) : base(diskReader, offset)
        {
            base.SetPartitionType(DiskDigger.PartitionType.HFS);

            // The header is read into a 512-byte buffer from 1024 bytes past the partition start.
            // Because 512 is also passed as size, headerOffset becomes the allocation-block start
            // times 512.
            var buff = new byte[512];
            diskReader.Seek(base.GetStartOffset() + 1024);
            diskReader.Read(buff, 0, buff.Length);
            this.VolumeHeader = new HfsVolumeHeader(buff, 0, buff.Length);
            this.VolumeLabel = this.VolumeHeader.VolumeName;

            // SetClusterSize takes an int, so blockSize is narrowed here.
            this.SetClusterSize((int)this.VolumeHeader.blockSize);

            // RootNodeId reads this reader's header, so the reader must be built first. The
            // GetBlock call then loads and caches the root node; a read failure there is not
            // caught and escapes the constructor.
            this.CatalogReader = new ApfsFormat.CatalogReader(this, GetCatalogRuns());
            this.CatalogReader.GetBlock(this.RootNodeId());

            // Collects the records listed under id 1 into Records; LoadSubEntries makes the same
            // call with a folder's id.
            this.CollectRecords(1, this.Records);

            // The first top-level record's caption replaces the header's volume name as the label.
            if (this.Records.Count > 0)
                this.VolumeLabel = this.Records[0].Caption;

            // A single top-level record is opened in place, so the tree starts at its contents. If
            // loading throws or yields no children, Records stays as that one record.
            if (this.Records.Count == 1)
            {
                try
                {
                    this.LoadSubEntries(this.Records[0] as SectionRecord);
                    if (this.Records[0].Children != null && this.Records[0].Children.Count > 0)
                        this.Records = this.Records[0].Children;
                }
                catch
                {
                    // Not a valid volume/folder node -> it's a file. Leave as is.
                }
            }
        }

        #region Overriden Methods

        /// <summary>
        /// Byte offset of the embedded volume inside the partition: 0 unless IsHfsPlus is true,
        /// otherwise embedded start block times blockSize plus headerOffset. Start block 20,
        /// blockSize 512 and headerOffset 1536 give 11776.
        /// </summary>
        public long GetEmbeddedOffset()
        {
            if (!this.VolumeHeader.IsHfsPlus())
                return 0;
            return this.VolumeHeader.GetAllocationSize() + this.VolumeHeader.headerOffset;
        }

        private List<ExtentRun> GetCatalogRuns()
        {
            // Catalog runs come from the header's inline record, plus overflow records when the
            // inline blocks fall short of catalogFileSize.
            return this.GetExtents(this.VolumeHeader.catalogExtents, this.VolumeHeader.catalogFileSize, 4, 0);
        }

        /// <summary>
        /// The entry supplies its inline ExtentRecord through IsSelected(). IsExpanded() picks both
        /// the size field (Timestamp or Checksum) and the fork byte (0xff or 0x00) passed to the
        /// overflow lookup.
        /// </summary>
        private List<ExtentRun> GetFileExtents(ExtendedEntry file)
        {
            return this.GetExtents(file.IsSelected(), (long)(file.IsExpanded() ? file.Timestamp : file.Checksum), file.Id, (byte)(file.IsExpanded() ? 0xff : 0x00));
        }

        /// <summary>
        /// Example: inline runs of 8 and 4 blocks with 4096-byte blocks cover 49152 bytes. A
        /// filesize of 60000 exceeds that, so overflow records for fileId and retrieveType are
        /// looked up from block 12 and appended. If the inline runs already cover the size, or the
        /// overflow reader could not be opened, only inline runs are returned.
        /// </summary>
        private List<ExtentRun> GetExtents(ExtentRecord extentsCheck, long filesize, uint fileId, byte retrieveType)
        {
            List<ExtentRun> lhLon = extentsCheck.GetNonEmptyExtents();
            long totalBlocks = 0;
            foreach (var blockRange in lhLon)
                totalBlocks += blockRange.BlockCount;

            if (totalBlocks * this.VolumeHeader.blockSize < filesize)
            {
                var catBuff = this.GetOverflowReader();
                if (catBuff != null)
                    lhLon.AddRange(catBuff.GetExtentsFor(fileId, retrieveType, totalBlocks));
            }

            return lhLon;
        }

        /// <summary>
        /// Only CompactEntry results, which IsDirectory treats as folders, get their children
        /// loaded.
        /// </summary>
        public override void LoadChildren(FolderItem result)
        {
            if (result is CompactEntry)
                this.LoadSubEntries(result as SectionRecord);
        }

        public override TreeWalker.NodeBase GetNode(int offset)
        {
            return this.CatalogReader.GetBlock(offset);
        }

        #endregion Overriden Methods

        /// <summary>
        /// The catalog header's VirtualAddress, narrowed to int, names the root node.
        /// </summary>
        protected override int RootNodeId()
        {
            return (int)this.CatalogReader.Header.VirtualAddress;
        }

        #region Private Functions

        // Parse a folder: containing files/folders can be acquired through the _subs list
        // This function finds all files/folders contained in a specific folder node, and adds it to the _subs list
        // containing all those file results contained in the specific folder.
        public void LoadSubEntries(SectionRecord result)
        {
            // Children is replaced, not appended to, so reloading a folder discards its previous
            // list.
            result.Children = new List<FolderItem>();
            this.CollectRecords(result.Id, result.Children);
        }

        #endregion Private Functions

        /// <summary>
        /// Reports the start, then walks the tree with a fresh visited set. Completion and the
        /// finishing progress are reported even when the walk throws, because the exception is
        /// caught and logged first.
        /// </summary>
        public override void ScanVolume()
        {
            progressHandler.Invoke(Messages.aC(), 0d, ProgressStage.Started);
            try
            {
                this.ResetEntries();
                this.WalkFolders(this.Records, Messages.aC(), 0, new HashSet<uint>());
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.aiE() + ex.Message);
                EndianConverter.LogException(ex);
            }
            completedHandler.Invoke(this.GetResults());
            progressHandler.Invoke(Messages.aC(), 100d, ProgressStage.Finished);
        }

        /// <summary>
        /// Adds every file under results to the scan output, recursing into folders. It returns
        /// false only when the progress handler cancels, and that false is passed up through every
        /// level. Reaching depth 64 only stops descending and returns true.
        /// </summary>
        private bool WalkFolders(List<FolderItem> results, string filePath, int depth, HashSet<uint> visitedFolders)
        {
            if (depth > 64)
                return true;

            for (int i = 0; i < results.Count; i++)
            {
                var result = (SectionRecord)results[i];
                // DefaultTitle holds the parent folder's path; a child's path is that path plus
                // the folder's caption and the separator.
                result.DefaultTitle = filePath;
                if (!(result is CompactEntry))
                {
                    this.AddEntry(result);
                    continue;
                }

                // A folder id already seen is skipped, which keeps a catalog loop or a repeated
                // folder from being walked twice.
                if (!visitedFolders.Add(result.Id))
                    continue;

                result.Children = new List<FolderItem>();
                this.CollectRecords(result.Id, result.Children);
                if (this.IsReportingProgress() && !progressHandler.Invoke(Messages.aax() + result.Caption, i * 100.0 / result.Children.Count, ProgressStage.Running))
                    return false;

                // A failure inside one subfolder is logged, and the loop moves on to the next
                // sibling instead of ending the scan.
                try
                {
                    if (!this.WalkFolders(result.Children, result.DefaultTitle + result.Caption + EndianConverter.PathSeparator, depth + 1, visitedFolders))
                        return false;
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Messages.aie() + ex.Message);
                    EndianConverter.Log(ex.StackTrace);
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the file's runs in order. The total is limited to the sum of the run sizes, then
        /// to the entry's Size, then to legacy when that is non-zero. Example: runs of 3 and 2
        /// blocks of 4096 bytes with Size 15000 give 15000 bytes, 12288 from the first run and 2712
        /// from the second, after which the loop stops.
        /// </summary>
        public override void ExtractEntry(FolderItem result, Stream output, ulong legacy)
        {
            var extent = (ExtendedEntry)result;
            var lhLon = this.GetFileExtents(extent); // get hfsExtent list

            long filesize = 0;
            foreach (var lhiVal in lhLon)
                filesize += lhiVal.BlockCount * this.VolumeHeader.blockSize;

            if (filesize > extent.Size)
                filesize = extent.Size;

            if (legacy > 0 && filesize > (long)legacy)
                filesize = (long)legacy;

            // The lock keeps each Seek paired with its CopyTo while other threads use the same
            // reader.
            lock (this.GetReader())
                foreach (var lhiVal in lhLon)
                {
                    long diskOffset = this.ToAbsoluteOffset(lhiVal.StartBlock);
                    this.GetReader().Seek(diskOffset);

                    long readlen = (lhiVal.BlockCount * this.VolumeHeader.blockSize);
                    if (readlen > filesize)
                        readlen = filesize;

                    this.GetReader().CopyTo(output, readlen);
                    filesize -= readlen;

                    if (filesize <= 0)
                        break;
                }

            output.Flush();
        }

        /// <summary>
        /// Returns the offset of the first data byte when the first inline run is non-empty.
        /// Otherwise it maps the catalog position ChildCount times the node size plus LinkCount to
        /// the disk. Non-file results and positions outside the catalog give 0.
        /// </summary>
        public override long GetEntryOffset(FolderItem result)
        {
            if (!(result is ExtendedEntry))
                return 0;

            var file = (ExtendedEntry)result;
            var extentCheck = file.IsSelected();
            if (extentCheck.Extents.Length > 0 && extentCheck.Extents[0].BlockCount > 0)
                return (this.ToAbsoluteOffset(extentCheck.Extents[0].StartBlock));

            long loc = this.CatalogReader.MapOffset((long)file.ChildCount * this.CatalogReader.Header.RelocationCount + file.LinkCount);

            if (loc < 0)
                return 0;
            return loc;
        }

        /// <summary>
        /// Counts only the non-empty inline runs; overflow records are not consulted.
        /// </summary>
        public override bool IsFragmented(FolderItem result)
        {
            if (!(result is ExtendedEntry))
                return false;
            return (result as ExtendedEntry).IsSelected().GetNonEmptyExtents().Count > 1;
        }

        /// <summary>
        /// Total size as the header's blockCount times blockSize.
        /// </summary>
        public override long GetVolumeSize()
        {
            return this.VolumeHeader.blockSize * this.VolumeHeader.blockCount;
        }

        public override bool IsDirectory(FolderItem result)
        {
            return result is CompactEntry;
        }

        /// <summary>
        /// Adds the base properties first, then the header values, then the catalog header's own
        /// values when a catalog reader exists.
        /// </summary>
        public override void WriteProperties(PropertyWriter progDlg)
        {
            base.WriteProperties(progDlg);
            this.VolumeHeader.WriteProperties(progDlg);
            this.CatalogReader?.Header.Write(progDlg);
        }

        // Allocation block number (partition-relative) to absolute disk offset.
        public long ToAbsoluteOffset(long nBlockNum)
        {
            // Example: headerOffset 1536 and blockSize 512 put block 10 at 6656 bytes past GetStartOffset().
            return base.GetStartOffset() + this.VolumeHeader.headerOffset + (nBlockNum * this.VolumeHeader.blockSize);
        }
    }
}
