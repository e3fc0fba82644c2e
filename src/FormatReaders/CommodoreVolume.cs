/*
 * Reads a disk image of 256-byte sectors addressed by track and sector, with a different sector
 * count per track. The constructor reads the header at track 18 sector 0, then follows the
 * directory chain from track 18 sector 1. Each DirectoryEntry reads its whole file chain into
 * memory while it is built. ScanVolume only hands those prebuilt entries to the base class and
 * reports them. Both handlers must be added first, because they are called without null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Errors;
using DiskDigger;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    public class CommodoreVolume : VolumeBase
    {
        /// <summary>
        /// Adds the handler without a lock. If another thread changed the delegate between the read
        /// and the swap, CompareExchange fails and the combine is retried, so no concurrent
        /// addition is lost.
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

        /// <summary>
        /// Same lock-free add as AddCompletedHandler, for progress callbacks.
        /// </summary>
        public override void AddProgressHandler(VolumeBase.ProgressHandler handler)
        {
            VolumeBase.ProgressHandler snapshot;
            do
            {
                snapshot = this.progressHandler;
            }
            while (Interlocked.CompareExchange(ref this.progressHandler, (VolumeBase.ProgressHandler)Delegate.Combine(snapshot, handler), snapshot) != snapshot);
        }

        public CommodoreVolume(DiskReader reader, long offset) : base(reader, offset)
        {
            this.SetPartitionType(PartitionType.CommodoreD64);
            this.SetClusterSize(256);
            byte[] array = new byte[this.GetClusterSize()];
            // The header lives in track 18 sector 0; the same buffer is reused for the directory
            // sectors below.
            this.ReadSector(array, 18, 0);
            this.header = new CommodoreVolume.DiskHeader(array, 0);
            this.VolumeLabel = this.header.DiskName;
            int track = 18;
            int sector = 1;
            // Visited sectors are keyed as track << 8 | sector, which is unique because sectors
            // come from single bytes. A looping directory chain therefore stops instead of
            // repeating.
            HashSet<int> visited = new HashSet<int>();
            while (this.IsValidSector(track, sector) && visited.Add((track << 8) | sector))
            {
                this.ReadSector(array, track, sector);
                // Each directory sector holds eight 32-byte entries.
                for (int i = 0; i < 8; i++)
                {
                    CommodoreVolume.DirectoryEntry entry = new CommodoreVolume.DirectoryEntry(this, array, i * 32);
                    // The link to the next directory sector is in the first two bytes of the
                    // sector, which the first entry reads as NextTrack and NextSector. A track of
                    // 0 ends the chain because IsValidSector rejects it.
                    if (i == 0)
                    {
                        track = entry.NextTrack;
                        sector = entry.NextSector;
                    }
                    // An entry with track 0 ends the scan of this sector only; the chain link was
                    // already taken from entry 0.
                    if (!entry.IsValid)
                    {
                        break;
                    }
                    // Entries whose first data sector lies outside the image are dropped.
                    if (this.IsValidSector(entry.Track, entry.Sector))
                    {
                        this.entries.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Locking the shared reader keeps the seek and the read together when other threads use
        /// the same reader.
        /// </summary>
        private void ReadSector(byte[] buffer, int track, int sector)
        {
            lock (this.GetReader())
            {
                this.GetReader().Seek(this.SectorOffset(track, sector));
                this.GetReader().Read(buffer, 0, this.GetClusterSize());
            }
        }

        /// <summary>
        /// Valid tracks are 1 to 42, since the table has 43 entries with a placeholder at 0. The
        /// sector must also be below that track's count and end within the reader's length.
        /// </summary>
        private bool IsValidSector(int track, int sector)
        {
            return track > 0 && track < CommodoreVolume.SectorsPerTrack.Length && sector < CommodoreVolume.SectorsPerTrack[track] && this.SectorOffset(track, sector) + (long)this.GetClusterSize() <= this.GetReader().GetLength();
        }

        /// <summary>
        /// Converts track and sector to a linear sector index by summing the sector counts of all
        /// earlier tracks. Track 18 sector 1 is 17 × 21 + 1 = 358, so its byte offset is start +
        /// 358 × 256 = start + 91648.
        /// </summary>
        private long SectorOffset(int track, int sector)
        {
            int index = 0;
            for (int i = 0; i < track; i++)
            {
                index += CommodoreVolume.SectorsPerTrack[i];
            }
            index += sector;
            return this.GetStartOffset() + (long)this.GetClusterSize() * (long)index;
        }

        /// <summary>
        /// Reports the reader's full length, not a size measured from the volume's start offset.
        /// </summary>
        public override long GetVolumeSize()
        {
            return this.GetReader().GetLength();
        }

        public override void WriteProperties(PropertyWriter progressInfo)
        {
            base.WriteProperties(progressInfo);
            progressInfo.Add(Framework.Messages.DiskName(), this.header.DiskName);
            progressInfo.Add(Framework.Messages.FreeBlocks(), (long)this.header.FreeBlocks, true);
            progressInfo.Add(Framework.Messages.DiskFormat(), (long)this.header.Format, true);
            progressInfo.Add(Framework.Messages.DiskId(), this.header.DiskId);
        }

        /// <summary>
        /// Content was loaded when the entry was built, so nothing is read from the disk here; an
        /// empty file writes nothing.
        /// </summary>
        public override void ExtractEntry(FolderItem file, Stream str, ulong clusterSize)
        {
            CommodoreVolume.DirectoryEntry entry = (CommodoreVolume.DirectoryEntry)file;
            if (entry.Content != null && entry.Content.Length != 0)
            {
                str.Write(entry.Content, 0, entry.Content.Length);
            }
        }

        public override string GetPath(FolderItem file)
        {
            return file.DefaultTitle;
        }

        /// <summary>
        /// Byte offset of the file's first data sector.
        /// </summary>
        public override long GetEntryOffset(FolderItem file)
        {
            CommodoreVolume.DirectoryEntry entry = (CommodoreVolume.DirectoryEntry)file;
            return this.SectorOffset(entry.Track, entry.Sector);
        }

        public override bool IsDirectory(FolderItem file)
        {
            return false;
        }

        public override void LoadChildren(FolderItem file)
        {
        }

        public override bool IsFolderNode(FolderItem file)
        {
            return false;
        }

        /// <summary>
        /// Exceptions while adding entries are logged, and the results are still reported. The
        /// handler calls themselves sit outside the try.
        /// </summary>
        public override void ScanVolume()
        {
            this.progressHandler(Framework.Messages.EmptyText(), 0.0, ProgressStage.Started);
            try
            {
                this.ResetEntries();
                foreach (FolderItem file in this.entries)
                {
                    this.AddEntry(file);
                }
            }
            catch (Exception ex)
            {
                EndianConverter.Log(ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }
            this.resultHandler(this.GetResults());
            this.progressHandler(Framework.Messages.EmptyText(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Bytes equal to 160 are set to 0 in the caller's array before decoding, so the buffer is
        /// modified in place.
        /// </summary>
        private static string ReadDiskString(byte[] data, int offset, int length)
        {
            for (int i = offset; i < offset + length; i++)
            {
                if (data[i] == 160)
                {
                    data[i] = 0;
                }
            }
            return EndianConverter.CleanText(Encoding.ASCII.GetString(data, offset, length));
        }

        /// <summary>
        /// Indexed directly by track number, with entry 0 as a placeholder. Tracks 1–17 have 21
        /// sectors, 18–24 have 19, 25–30 have 18 and 31–42 have 17.
        /// </summary>
        private static readonly int[] SectorsPerTrack = new int[]
        {
            0,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            21,
            19,
            19,
            19,
            19,
            19,
            19,
            19,
            18,
            18,
            18,
            18,
            18,
            18,
            17,
            17,
            17,
            17,
            17,
            17,
            17,
            17,
            17,
            17,
            17,
            17
        };
        private VolumeBase.CompletedHandler resultHandler;

        private VolumeBase.ProgressHandler progressHandler;

        private readonly CommodoreVolume.DiskHeader header;

        private readonly List<FolderItem> entries = new List<FolderItem>();

        public class DiskHeader
        {
            /// <summary>
            /// Reads the format byte at 2, a 16-byte name at 144, a 16-bit little-endian value at
            /// 162 stored as FreeBlocks, and a 2-character id at 165. IsValid is always set once
            /// parsing finishes.
            /// </summary>
            public DiskHeader(byte[] data, int offset)
            {
                int position = offset;
                position += 2;
                this.Format = (int)data[position++];
                position = offset + 144;
                this.DiskName = CommodoreVolume.ReadDiskString(data, position, 16);
                position += 16;
                position += 2;
                this.FreeBlocks = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                position++;
                this.DiskId = Encoding.ASCII.GetString(data, position, 2);
                position += 2;
                this.IsValid = true;
            }

            public bool IsValid;

            public int Format;

            public string DiskId;

            public int FreeBlocks;

            public string DiskName;
        }

        public class DirectoryEntry : FolderItem
        {
            /// <summary>
            /// Decodes one 32-byte directory entry: the next-directory link at 0–1, file type at 2,
            /// first data track and sector at 3–4, name at 5–20, three single bytes at 21–23 and a
            /// 16-bit sector count at 30. A first track of 0 leaves the entry invalid and skips the
            /// rest.
            /// </summary>
            public DirectoryEntry(CommodoreVolume volume, byte[] data, int offset) : base(volume)
            {
                int position = offset;
                this.NextTrack = (int)data[position++];
                this.NextSector = (int)data[position++];
                this.FileType = (int)data[position++];
                this.Track = (int)data[position++];
                this.Sector = (int)data[position++];
                if (this.Track == 0)
                {
                    return;
                }
                this.Caption = CommodoreVolume.ReadDiskString(data, position, 16);
                position += 16;
                this.RecordLength = (int)data[position++];
                this.BlockCount = (int)data[position++];
                this.RecordIndex = (int)data[position++];
                position += 6;
                int sectorCount = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                // A first estimate of 254 data bytes per sector, because each 256-byte sector
                // begins with a 2-byte link: 10 sectors give 2540. It is replaced below by the
                // length actually read.
                this.Size = sectorCount * 254;
                // Read errors are swallowed; LoadContent still stores whatever it read before
                // failing, and the entry stays valid.
                try
                {
                    this.LoadContent(volume);
                }
                catch
                {
                }
                this.Size = this.Content.Length;
                this.IsValid = true;
            }

            /// <summary>
            /// Follows the file's sector chain and appends each sector's bytes after its 2-byte
            /// link. In the last sector (link track 0) the second byte is the index of the last
            /// used byte, so a value of 100 keeps bytes 2 to 100, which is 99 bytes; values below 2
            /// keep none. A sector seen twice ends the chain.
            /// </summary>
            private void LoadContent(CommodoreVolume volume)
            {
                byte[] array = new byte[volume.GetClusterSize()];
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    int track = this.Track;
                    int sector = this.Sector;
                    HashSet<int> visited = new HashSet<int>();
                    try
                    {
                        while (volume.IsValidSector(track, sector) && visited.Add((track << 8) | sector))
                        {
                            volume.ReadSector(array, track, sector);
                            track = (int)array[0];
                            sector = (int)array[1];
                            int used = (track == 0) ? Math.Max(sector - 1, 0) : (array.Length - 2);
                            if (used > array.Length - 2)
                            {
                                used = array.Length - 2;
                            }
                            memoryStream.Write(array, 2, used);
                        }
                    }
                    finally
                    {
                        // Runs even when a read throws, so Content always holds the bytes
                        // collected so far.
                        this.Content = memoryStream.ToArray();
                    }
                }
            }

            public bool IsValid;

            public int NextTrack;

            public int NextSector;

            public int FileType;

            public int Track;

            public int Sector;

            public int RecordLength;

            public int BlockCount;

            public int RecordIndex;

            public byte[] Content = Array.Empty<byte>();
        }
    }
}
