using System;
using System.Collections.Generic;
using System.IO;
using DiskDigger;
using ViewModels;

namespace App.Errors
{
    /// <summary>
    /// A volume on a disk: a file system that lists its folders and files, existing and deleted,
    /// or a carving pass over a range of the disk. Each volume reads through the disk it was
    /// opened on, at its start offset.
    /// </summary>
    public abstract partial class VolumeBase
    {
        /// <summary>Set when the user stops a scan from the read-error dialog.</summary>
        public static volatile bool IsAborted;

        public delegate void CompletedHandler(List<FolderItem> items);

        /// <summary>Returns false when the listener wants the current pass to stop.</summary>
        public delegate bool ProgressHandler(string text, double percent, ProgressStage stage);

        /// <summary>The volume's label, as its file system names it.</summary>
        public string VolumeLabel = Framework.Messages.Empty();

        protected readonly DiskReader reader;
        private long startOffset;
        private PartitionType partitionType = PartitionType.Unknown;
        private bool hasFileSystem;
        private int clusterSize;
        private readonly List<FolderItem> results = new List<FolderItem>();

        protected VolumeBase(DiskReader reader, long offset)
        {
            this.reader = reader;
            startOffset = offset;
        }

        /// <summary>
        /// Fills the disk's volume list: a file system that starts at sector 0 makes the disk one
        /// volume; otherwise each partition of the MBR partition table, the logical ones of an
        /// extended partition included, is probed with Detect. A partition whose file system no
        /// volume class opens is left out. Errors are logged, and the volumes found so far stay.
        /// Both callers pass false for the flag, whose use the code doesn't show.
        /// </summary>
        public static void FindVolumes(DiskReader disk, bool flag)
        {
            if (disk == null)
            {
                return;
            }

            disk.Volumes.Clear();
            try
            {
                if (PartitionScanner.HasExecutableSignature(disk))
                {
                    disk.Volumes.AddRange(PartitionScanner.ReadScanRecords(disk));
                    return;
                }

                List<VolumeBase> atStart = Detect(disk, 0, flag);
                if (atStart.Count > 0)
                {
                    disk.Volumes.AddRange(atStart);
                    return;
                }

                if (VolumeReader.HasSignature(disk))
                {
                    disk.Volumes.AddRange(VolumeReader.ReadVolumes(disk));
                    return;
                }

                long sectorSize = Math.Max(512, disk.SectorSize());
                foreach (PartitionTable.Entry entry in PartitionTable.ReadAll(disk))
                {
                    // Each entry is probed on its own, so one unreadable entry doesn't stop the
                    // others.
                    try
                    {
                        disk.Volumes.AddRange(DetectPartition(disk, entry, sectorSize, flag));
                    }
                    catch (Exception e)
                    {
                        Imaging.EndianConverter.LogException(e);
                    }
                }
            }
            catch (Exception e)
            {
                Imaging.EndianConverter.LogException(e);
            }
        }

        /// <summary>
        /// The volumes whose file system starts at the offset: each volume class checks its boot
        /// sector, and the one that passes is opened. NTFS's backup boot sector
        /// (FileSystemVolume.TryLoadBackupBoot) is not tried: it needs the partition's length, and
        /// compares the OEM name with a hidden string. A volume whose constructor throws is logged
        /// and left out.
        /// </summary>
        public static List<VolumeBase> Detect(DiskReader disk, long offset, bool flag)
        {
            List<VolumeBase> volumes = new List<VolumeBase>();
            byte[] bootSector = new byte[Math.Max(512, disk.SectorSize())];
            lock (disk)
            {
                disk.Seek(offset);
                disk.Read(bootSector, 0, bootSector.Length);
            }

            DetectOther(disk, offset, bootSector, volumes);
            if (volumes.Count > 0)
            {
                return volumes;
            }

            if (FatVolume2.LooksLikeBootSector(bootSector))
            {
                try
                {
                    volumes.Add(new FatVolume2(disk, offset));
                }
                catch (Exception e)
                {
                    Imaging.EndianConverter.LogException(e);
                }
            }
            else if (bootSector[510] == 0x55 && bootSector[511] == 0xAA)
            {
                // NTFS and exFAT boot sectors end with the boot signature; each constructor then
                // checks its own fields and throws on a bad one. NTFS goes first: its cluster
                // factor (byte 13) lies in the range exFAT keeps zero, so an exFAT boot sector
                // fails it, while an NTFS one could pass the exFAT checks by chance.
                try
                {
                    volumes.Add(new FileSystemVolume(disk, offset));
                }
                catch (Exception e)
                {
                    try
                    {
                        volumes.Add(new ExFatVolume(disk, offset));
                    }
                    catch (Exception e2)
                    {
                        Imaging.EndianConverter.LogException(e);
                        Imaging.EndianConverter.LogException(e2);
                    }
                }
            }
            if (volumes.Count == 0)
            {
                DetectLinux(disk, offset, volumes);
            }
            if (volumes.Count == 0)
            {
                DetectUnix(disk, offset, volumes);
            }
            if (volumes.Count == 0)
            {
                DetectApple(disk, offset, volumes);
            }
            return volumes;
        }

        public DiskReader GetReader()
        {
            return reader;
        }

        public long GetStartOffset()
        {
            return startOffset;
        }

        protected void SetStartOffset(long offset)
        {
            startOffset = offset;
        }

        public PartitionType GetPartitionType()
        {
            return partitionType;
        }

        protected void SetPartitionType(PartitionType type)
        {
            partitionType = type;
        }

        /// <summary>The size of the volume's allocation unit (cluster or block) in bytes.</summary>
        public int GetClusterSize()
        {
            return clusterSize;
        }

        protected void SetClusterSize(int size)
        {
            clusterSize = size;
        }

        /// <summary>The entries found by the last scan.</summary>
        public List<FolderItem> GetResults()
        {
            return results;
        }

        protected void ResetEntries()
        {
            results.Clear();
        }

        protected void AddEntry(FolderItem entry)
        {
            results.Add(entry);
        }

        /// <summary>True when the scan reports its progress as it goes.</summary>
        protected bool IsReportingProgress()
        {
            return true;
        }

        /// <summary>True when the volume lists a folder tree (a file system), not only carved files.</summary>
        public bool HasFileSystem()
        {
            return hasFileSystem;
        }

        protected void SetHasFileSystem(bool value)
        {
            hasFileSystem = value;
        }

        public abstract void AddCompletedHandler(CompletedHandler handler);

        public abstract void AddProgressHandler(ProgressHandler handler);

        /// <summary>The volume's size in bytes.</summary>
        public abstract long GetVolumeSize();

        /// <summary>Adds the volume's properties to the writer.</summary>
        public virtual void WriteProperties(PropertyWriter writer)
        {
        }

        /// <summary>Copies an entry's data to the stream; a non-zero maxLength caps it.</summary>
        public abstract void ExtractEntry(FolderItem item, Stream stream, ulong maxLength);

        /// <summary>The entry's path inside the volume.</summary>
        public abstract string GetPath(FolderItem item);

        /// <summary>The disk offset of the entry's data.</summary>
        public abstract long GetEntryOffset(FolderItem item);

        /// <summary>Lists the volume's entries, reporting progress, then completion.</summary>
        public abstract void ScanVolume();

        public virtual bool IsFragmented(FolderItem item)
        {
            return false;
        }

        public virtual bool IsDirectory(FolderItem item)
        {
            return false;
        }

        public virtual bool IsSymbolicLink(FolderItem item)
        {
            return false;
        }

        public virtual string GetLinkTarget(FolderItem item)
        {
            return null;
        }

        /// <summary>Fills a folder's children when they are listed on demand.</summary>
        public virtual void LoadChildren(FolderItem item)
        {
        }

        /// <summary>An entry that is neither file nor folder (a FAT volume label, say).</summary>
        public virtual bool IsFolderNode(FolderItem item)
        {
            return false;
        }

        /// <summary>Sees each sector that the carving pass reads, at its disk offset.</summary>
        public virtual void ProcessRawSector(long offset, byte[] data, int length)
        {
        }
    }
}
