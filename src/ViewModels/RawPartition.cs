/*
 * Represents a partition of unknown type that is sized but not parsed for files. Its length is the
 * sector count times the reader's sector size. ScanVolume adds no entries and only reports the
 * base class results, and extraction writes nothing. Both handlers must be added before
 * ScanVolume, which calls them without null checks.
 */
using System;
using System.IO;
using System.Threading;
using App.Errors;
using DiskDigger;
using Imaging;

namespace ViewModels
{
    public class RawPartition : VolumeBase
    {
        /// <summary>
        /// Lock-free add: CompareExchange retries the combine if another thread swapped the
        /// delegate between the read and the write.
        /// </summary>
        public override void AddCompletedHandler(VolumeBase.CompletedHandler handler)
        {
            VolumeBase.CompletedHandler snapshot;
            do
            {
                snapshot = this.resultHandler;
            }
            while (Interlocked.CompareExchange(ref this.resultHandler, (VolumeBase.CompletedHandler)Delegate.Combine(snapshot, handler), snapshot) != snapshot);
        }

        public override void AddProgressHandler(VolumeBase.ProgressHandler handler)
        {
            VolumeBase.ProgressHandler snapshot;
            do
            {
                snapshot = this.progressHandler;
            }
            while (Interlocked.CompareExchange(ref this.progressHandler, (VolumeBase.ProgressHandler)Delegate.Combine(snapshot, handler), snapshot) != snapshot);
        }

        public RawPartition(DiskReader reader, long offset, long size) : base(reader, offset)
        {
            this.SetPartitionType(PartitionType.Unknown);
            this.SetClusterSize(reader.SectorSize());
            this.startOffset = offset;
            // size counts sectors, so 2048 sectors of 512 bytes give 1,048,576 bytes.
            this.length = size * (long)reader.SectorSize();
        }

        public override long GetVolumeSize()
        {
            return this.length;
        }

        public override void WriteProperties(PropertyWriter progressInfo)
        {
            base.WriteProperties(progressInfo);
            progressInfo.Add(Framework.Messages.VolumeName(), this.VolumeLabel);
        }

        public override void ExtractEntry(FolderItem file, Stream str, ulong clusterSize)
        {
        }

        public override string GetPath(FolderItem file)
        {
            return Framework.Messages.EmptyText();
        }

        /// <summary>
        /// Any entry maps to the partition start.
        /// </summary>
        public override long GetEntryOffset(FolderItem file)
        {
            return this.startOffset;
        }

        /// <summary>
        /// Exceptions from the result handler are logged and the finished progress is still sent;
        /// the starting progress call is outside the try.
        /// </summary>
        public override void ScanVolume()
        {
            this.progressHandler(Framework.Messages.EmptyText(), 0.0, ProgressStage.Started);
            try
            {
                this.resultHandler(this.GetResults());
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Framework.Messages.RawScanError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }
            this.progressHandler(Framework.Messages.EmptyText(), 100.0, ProgressStage.Finished);
        }

        private readonly long startOffset;

        private readonly long length;

        private VolumeBase.CompletedHandler resultHandler;

        private VolumeBase.ProgressHandler progressHandler;
    }
}
