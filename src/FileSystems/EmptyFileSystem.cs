/*
 * Represents a partition typed as HPFS that exposes no content. It reports a size of 0, writes
 * nothing on extraction, gives one string-table value as every path and 0 as every offset. The
 * constructor reads the partition's first sector while holding a lock on the device. Scan raises
 * the start event, passes whatever GetFoundEntries holds to Finished, and logs any exception from
 * that call with its stack trace. It always ends with the completed event.
 */
using System;
using System.IO;
using App.Text;
using Core;
using DiskDigger;

namespace FileSystems
{
    public class EmptyFileSystem : FileSystemBase
    {
        public override event CompletedHandler Finished;
        public override event ProgressHandler ProgressChanged;

        private readonly long entryOffset;

        public EmptyFileSystem(BlockDevice phys, long partOff) : base(phys, partOff)
        {
            SetPartitionType(PartitionType.HPFS);

            // read first sector of partition
            byte[] data = new byte[phys.SectorSize()];
            lock (phys)
            {
                phys.Seek(partOff);
                phys.Read(data, 0, phys.SectorSize());
            }
            // Every entry reports this same offset.
            entryOffset = 0L;
        }

        public override long GetSize()
        {
            return 0L;
        }

        public override void WriteInfo(MetadataWriter writer)
        {
            base.WriteInfo(writer);
        }

        public override void ExtractEntry(global::App.Cleanup.FileEntry n, Stream stream, ulong size)
        {
        }

        public override string GetEntryPath(global::App.Cleanup.FileEntry n)
        {
            return StringTable.GetString59();
        }

        public override long GetEntryOffset(global::App.Cleanup.FileEntry n)
        {
            return entryOffset;
        }

        public override void Scan()
        {
            ProgressChanged(StringTable.GetString59(), 0d, ProgressStage.Started);
            try
            {
                Finished(GetFoundEntries());
            }
            catch (Exception ex)
            {
                Log.Write(StringTable.GetString2506() + ex.Message);
                Log.Write(ex.StackTrace);
            }
            ProgressChanged(StringTable.GetString59(), 100d, ProgressStage.Completed);
        }
    }
}
