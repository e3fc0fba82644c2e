/*
 * Represents an encrypted container partition that is identified but not browsed. The constructor
 * reads the first 512 bytes at the partition offset, picks a type label from the bytes at 173–175,
 * and stores the size in bytes. ScanVolume adds no entries and only reports the base class
 * results. Handlers are added lock-free and must be present before scanning, because ScanVolume
 * calls them without null checks.
 */
using System;
using System.IO;
using System.Threading;
using App.Errors;
using DiskDigger;
using Imaging;

namespace ViewModels
{
    public class BitLockerPartition : VolumeBase
    {
        /// <summary>
        /// Lock-free add: the combine is retried whenever another thread replaced the delegate in
        /// the meantime.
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

        public BitLockerPartition(DiskReader reader, long offset, long size = 0L) : base(reader, offset)
        {
            base.SetPartitionType(PartitionType.BitLockerContainer);
            this.SetClusterSize(reader.SectorSize());
            byte[] array = new byte[512];
            // Locks the shared reader so the seek and the read stay paired. A failed read is
            // logged and leaves the buffer zeroed, which falls through to the unknown type.
            lock (reader)
            {
                try
                {
                    reader.Seek(offset);
                    reader.Read(array, 0, array.Length);
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Framework.Messages.BitLockerReadError() + ex.Message);
                }
            }
            // Both recognised forms share the values at 173 and 174 and differ only in byte 175.
            if (array[173] == 227 && array[174] == 208 && (int)array[175] == 1)
            {
                this.encryptionType = Framework.Messages.BitLockerTypeOne();
            }
            else if (array[173] == 227 && array[174] == 208 && (int)array[175] == 0)
            {
                this.encryptionType = Framework.Messages.BitLockerTypeZero();
            }
            else
            {
                this.encryptionType = Framework.Messages.BitLockerTypeUnknown();
            }
            this.startOffset = offset;
            // size is a sector count; the default of 0 leaves the length at 0 until SetLength is
            // called.
            this.length = size * (long)reader.SectorSize();
        }

        public override long GetVolumeSize()
        {
            return this.length;
        }

        /// <summary>
        /// Takes a byte count directly, unlike the constructor, which multiplies by the sector
        /// size.
        /// </summary>
        public void SetLength(long size)
        {
            this.length = size;
        }

        public override void WriteProperties(PropertyWriter progressInfo)
        {
            base.WriteProperties(progressInfo);
            progressInfo.Add(Framework.Messages.VolumeName(), this.VolumeLabel);
            progressInfo.Add(Framework.Messages.EncryptionType(), this.encryptionType);
        }

        public override void ExtractEntry(FolderItem file, Stream str, ulong clusterSize)
        {
        }

        public override string GetPath(FolderItem file)
        {
            return Framework.Messages.EmptyText();
        }

        /// <summary>
        /// Every entry maps to the partition start.
        /// </summary>
        public override long GetEntryOffset(FolderItem file)
        {
            return this.startOffset;
        }

        /// <summary>
        /// Reports results at once without adding entries. An exception from the result handler is
        /// logged, and the finished progress is still sent.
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
                EndianConverter.Log(Framework.Messages.BitLockerScanError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }
            this.progressHandler(Framework.Messages.EmptyText(), 100.0, ProgressStage.Finished);
        }

        private readonly long startOffset;

        private long length;

        private readonly string encryptionType = Framework.Messages.EmptyText();

        private VolumeBase.CompletedHandler resultHandler;

        private VolumeBase.ProgressHandler progressHandler;
    }
}
