using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Errors;
using FileFormats;
using ViewModels;

namespace App.Headers
{
    /// <summary>
    /// NTFS volume rebuilt from the file records, index records, boot sectors and change journal
    /// records that MftScanner finds in the sectors the carving pass shows it, rather than from a
    /// readable file system.
    /// </summary>
    public class ReconstructedNtfsVolume : VolumeBase, IPartition
    {
        private CompletedHandler completedHandlers;
        private ProgressHandler progressHandlers;
        private readonly MftScanner scanner;
        private readonly long partitionSize;
        private bool recovered;
        private ISet<long> excludedOffsets;
        /// <summary>The data of each listed entry, as its file record describes it.</summary>
        private readonly Dictionary<FolderItem, StreamChunk> contents = new Dictionary<FolderItem, StreamChunk>();

        public ReconstructedNtfsVolume(DiskReader reader, long partitionOffset, long partitionSize)
            : base(reader, partitionOffset)
        {
            SetPartitionType(DiskDigger.PartitionType.NTFS);
            SetHasFileSystem(true);
            IsReconstructed = true;
            this.partitionSize = partitionSize;
            scanner = new MftScanner(reader, partitionOffset, partitionSize);
        }

        /// <summary>
        /// Lock-free add. It retries if another thread replaced the delegate between the read and
        /// the swap.
        /// </summary>
        public override void AddCompletedHandler(CompletedHandler handler)
        {
            CompletedHandler current = completedHandlers;
            CompletedHandler previous;
            do
            {
                previous = current;
                CompletedHandler combined = (CompletedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref completedHandlers, combined, previous);
            }
            while (current != previous);
        }

        public override void AddProgressHandler(ProgressHandler handler)
        {
            ProgressHandler current = progressHandlers;
            ProgressHandler previous;
            do
            {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressHandlers, combined, previous);
            }
            while (current != previous);
        }

        public bool HasRecords => scanner.EntryCount > 0 || scanner.NamedEntryCount > 0;

        public void SetExclusions(ISet<long> known, ISet<long> excluded)
        {
            // RecoverEntries skips records whose data offset is in this set.
            excludedOffsets = excluded;
        }

        /// <summary>
        /// The carving pass lists its entries after it has seen the sectors (RecoverEntries):
        /// the file-system pass has nothing to list.
        /// </summary>
        public override void ScanVolume()
        {
            progressHandlers?.Invoke(Framework.Messages.Empty(), 100.0, DiskDigger.ProgressStage.Finished);
            completedHandlers?.Invoke(GetResults());
        }

        public override void ProcessRawSector(long offset, byte[] data, int length)
        {
            // An exception from one sector is dropped so the scan can go on with the next.
            try
            {
                if (offset < GetStartOffset() || offset >= GetStartOffset() + partitionSize || length < 4)
                {
                    return;
                }
                if (data[0] == 'F' && data[1] == 'I' && data[2] == 'L' && data[3] == 'E')
                {
                    scanner.ScanFileRecordAt(offset);
                }
                else if (data[0] == 'I' && data[1] == 'N' && data[2] == 'D' && data[3] == 'X')
                {
                    scanner.ScanIndexAt(offset);
                }
                else if (length >= 512 && data[3] == 'N' && data[4] == 'T' && data[5] == 'F' && data[6] == 'S')
                {
                    scanner.RecordBootSector(offset, data, length);
                }
                else if (MftScanner.ContainsFileHeader(data, length))
                {
                    scanner.ScanRegion(offset);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs once; later calls return an empty list. Folders are not listed. TotalBytes holds
        /// the disk offset of the entry's data (of its file record for data kept inside it), or a
        /// distinct negative placeholder when the record names no data.
        /// </summary>
        public List<FolderItem> RecoverEntries(IEnumerable<FileItem> carvedEntries)
        {
            List<FolderItem> list = new List<FolderItem>();
            if (recovered)
            {
                return list;
            }
            recovered = true;
            scanner.BuildNodeTree();
            SetClusterSize(scanner.BlockSize);
            long nextPlaceholder = -1L;
            foreach (EntryMetadata entry in scanner.GetEntries())
            {
                if (entry.HasExtendedFlag())
                {
                    continue;
                }
                long key = entry.Size | ((long)(entry.Level & 0xFFFF) << 48);
                scanner.Contents.TryGetValue(key, out StreamChunk chunk);
                long dataOffset = chunk != null ? DataOffset(chunk) : -1L;
                if (dataOffset >= 0L && excludedOffsets != null && excludedOffsets.Contains(dataOffset))
                {
                    continue;
                }
                FolderItem folderItem = new FolderItem(this)
                {
                    Caption = entry.Name,
                    Size = entry.Offset,
                    CreatedOn = entry.CreatedAt,
                    ModifiedOn = entry.ModifiedAt,
                    AccessedOn = entry.AccessedAt
                };
                ((DiskViewModel)folderItem).SetExpanded(true);
                folderItem.DefaultTitle = scanner.GetPath(entry);
                if (dataOffset >= 0L)
                {
                    folderItem.TotalBytes = dataOffset;
                    folderItem.Kind = EntryKind.Mapped;
                    contents[folderItem] = chunk;
                }
                else
                {
                    folderItem.TotalBytes = nextPlaceholder--;
                    folderItem.Kind = EntryKind.Missing;
                }
                list.Add(folderItem);
            }
            return list;
        }

        /// <summary>The disk offset of the first cluster that holds data, or the record's for resident data.</summary>
        private long DataOffset(StreamChunk chunk)
        {
            if (chunk.Buffer != null)
            {
                return chunk.Pending;
            }
            if (chunk.Blocks == null)
            {
                return -1L;
            }
            foreach (DataRun run in chunk.Blocks)
            {
                if (!run.IsSparse)
                {
                    return scanner.BaseOffset + run.Lcn * scanner.BlockSize;
                }
            }
            return -1L;
        }

        public override long GetVolumeSize()
        {
            return partitionSize;
        }

        public override long GetEntryOffset(FolderItem file)
        {
            return file.TotalBytes;
        }

        public override string GetPath(FolderItem file)
        {
            return file.DefaultTitle;
        }

        /// <summary>
        /// Copies the entry's data: the bytes kept in its record, or its runs of clusters, with
        /// sparse runs and the part past the initialised size as zeros; cut to maxLength when it
        /// is nonzero and to the partition end.
        /// </summary>
        public override void ExtractEntry(FolderItem file, Stream stream, ulong maxLength)
        {
            if (!contents.TryGetValue(file, out StreamChunk chunk))
            {
                return;
            }
            long length = file.Size;
            if (maxLength > 0 && length > (long)maxLength)
            {
                length = (long)maxLength;
            }
            if (chunk.Buffer != null)
            {
                stream.Write(chunk.Buffer, 0, (int)Math.Min(length, chunk.Buffer.Length));
                stream.Flush();
                return;
            }
            long initialized = Math.Min(length, chunk.BestScore);
            long end = GetStartOffset() + partitionSize;
            byte[] buffer = new byte[Math.Max(512, scanner.BlockSize)];
            long written = 0L;
            foreach (DataRun run in chunk.Blocks)
            {
                long runBytes = run.Length * scanner.BlockSize;
                long position = scanner.BaseOffset + run.Lcn * scanner.BlockSize;
                for (long done = 0L; done < runBytes && written < length; )
                {
                    int count = (int)Math.Min(buffer.Length, Math.Min(runBytes - done, length - written));
                    bool zeros = run.IsSparse || written >= initialized || position + done + count > end;
                    if (zeros)
                    {
                        Array.Clear(buffer, 0, count);
                    }
                    else
                    {
                        // The seek and read must not interleave with other users of the reader.
                        lock (GetReader())
                        {
                            GetReader().Seek(position + done);
                            GetReader().Read(buffer, 0, count);
                        }
                    }
                    stream.Write(buffer, 0, count);
                    done += count;
                    written += count;
                }
            }
            stream.Flush();
        }
    }
}
