/*
 * Opens a FAT12, FAT16 or FAT32 volume from its boot sector, keeps one copy of the allocation
 * table in memory, and builds a tree of directory entries that includes deleted ones so their data
 * can be recovered. The constructor parses the boot sector, computes where the FATs, root
 * directory and data area lie, picks a FAT copy, loads it into `fat` and reads the root directory.
 * ScanVolume walks the live directories depth-first, queues deleted directories and loads them
 * afterwards, then flags deleted files whose clusters are claimed elsewhere. ProcessRawSector
 * depends on the cluster sets a scan fills: it recovers lost directories and carves unreferenced
 * chain starts. GetChain and ReadDirectoryData follow FAT links for live data and fall back to
 * sequential, free-cluster heuristics for deleted data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ApfsFormat;
using App.Errors;
using App.Views;
using FileFormats;
using Imaging;
using Messages = Framework.Messages;

namespace ViewModels {

    /// <summary>
    /// Holds the parsed geometry and the in-memory FAT that every method reads. Each entry is a
    /// ReaderOptions node whose Offset is its first cluster and whose expanded flag is set from the
    /// 0xE5 deleted marker in ParseEntry. Policy encodes the kind: Mode.Low for directories,
    /// Mode.Medium for volume labels, and Mode.Unset for files.
    /// </summary>
    public class FatVolume2 : ZipDirectoryBase {
        /// <summary>
        /// Multicast delegates built up by the Add*Handler methods; ScanVolume invokes both
        /// directly when a scan starts and ends.
        /// </summary>
        private VolumeBase.CompletedHandler completedHandler;
        private VolumeBase.ProgressHandler progressHandler;

        /// <summary>
        /// Backing field for OemEncoding, filled on first use and shared by all instances.
        /// </summary>
        private static Encoding oemEncoding;

        private string oemName;
        private int bytesPerSector;
        private int sectorsPerCluster;
        private int reservedSectors;
        private int fatCount;
        private int activeFat;
        private int rootEntryCount;
        private int rootDirSectors;
        private byte mediaType;
        private long sectorsPerFat;
        private int sectorsPerTrack;
        private int headCount;
        private long hiddenSectors;
        private long clusterCount; // total number of clusters
        private long maxCluster; // max cluster number
        /// <summary>
        /// The number of FAT entries the code works with, including the two reserved entries 0 and
        /// 1, so it is maxCluster + 1. It sizes the cluster bitmaps and bounds ReadLocalOffset.
        /// </summary>
        private long fatEntryCount;
        private int extFlags;
        private int fsInfoSector;
        private int backupBootSector;
        /// <summary>
        /// Absolute byte offsets on the reader, including the volume start offset. ComputeLayout
        /// sets both again whenever the start offset moves.
        /// </summary>
        private long fatOffset;
        private long dataOffset;
        private long totalSectors;
        /// <summary>
        /// The root directory node. On FAT32, Offset holds the root cluster. On FAT12/16,
        /// TotalBytes holds the byte position of the fixed root area and Size holds its length in
        /// bytes, which ReadDirectoryData reads in place of a chain.
        /// </summary>
        private ReaderOptions root;
        /// <summary>
        /// Holds only the active FAT copy, cut to the bytes needed for fatEntryCount entries plus a
        /// few spare bytes. ReadLocalOffset treats anything beyond it as end of chain.
        /// </summary>
        private byte[] fat;
        private ClusterBitmap visitedClusters; // found a directory entry using this cluster
        private ClusterBitmap deletedDirectoryClusters; // this cluster is part of a deleted directory
        /// <summary>
        /// Built lazily by ProcessRawSector: a bit is set for every cluster that some FAT entry
        /// points to. A clear bit means the cluster can only be the first cluster of a chain.
        /// </summary>
        private ClusterBitmap chainedClusters;

        private string bootLabel = Messages.Empty();
        private string fileSystemType = Messages.Empty();
        /// <summary>
        /// Stays -1 when the extended boot signature is absent, and WriteProperties then omits it.
        /// </summary>
        private long serialNumber = -1;
        /// <summary>
        /// Replaced in the constructor before any FAT is read. IsFatSignatureAt and ComputeLayout
        /// both branch on it, so it must be final before they run.
        /// </summary>
        private int fatBits = 16;

        /// <summary>
        /// Every cluster already parsed as directory contents. It stops the same directory from
        /// being read twice, penalises RelocateOrphan candidates, and keeps ProcessRawSector from
        /// recovering a directory that is already in the tree.
        /// </summary>
        private readonly HashSet<long> readDirectoryClusters = new HashSet<long>();
        private readonly Dictionary<long, string> pathByCluster = new Dictionary<long, string>(); // a lookup of directory path names by first cluster number, so that we don't have to compute them repeatedly
        private readonly List<ReaderOptions> deletedEntriesInLiveDirectories = new List<ReaderOptions>(); // deleted entries found in directories that are not deleted

        /// <summary>
        /// Built once at type load; IsAllowedNameChar indexes it with a byte value.
        /// </summary>
        private static readonly bool[] invalidNameChars = BuildInvalidNameChars();

        /// <summary>
        /// Adds a handler without a lock. The loop combines the handler with the value last seen
        /// and installs the result only if the field still holds that value. If another thread
        /// changed it in between, CompareExchange returns the newer value and the loop retries, so
        /// concurrent additions are not lost.
        /// </summary>
        public override void AddCompletedHandler(VolumeBase.CompletedHandler handler) {
            VolumeBase.CompletedHandler current = completedHandler;
            VolumeBase.CompletedHandler previous;
            do {
                previous = current;
                VolumeBase.CompletedHandler combined = (VolumeBase.CompletedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Same compare-and-swap retry pattern as AddCompletedHandler, applied to the progress
        /// delegate.
        /// </summary>
        public override void AddProgressHandler(VolumeBase.ProgressHandler handler) {
            VolumeBase.ProgressHandler current = progressHandler;
            VolumeBase.ProgressHandler previous;
            do {
                previous = current;
                VolumeBase.ProgressHandler combined = (VolumeBase.ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
            } while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Code page 437 is not available on every runtime; on .NET Core, GetEncoding(437) throws
        /// unless a code-pages provider is registered. The catch then falls back to the ASCII
        /// encoding from EndianConverter, so short names with high bytes decode differently there.
        /// </summary>
        private static Encoding OemEncoding {
            get {
                if (oemEncoding == null) {
                    try {
                        oemEncoding = Encoding.GetEncoding(437); // IBM437 - the original IBM-PC OEM code page on all FAT volumes
                    } catch {
                        oemEncoding = EndianConverter.Ascii;
                    }
                }
                return oemEncoding;
            }
        }

        /// <summary>
        /// The order of steps matters. The BPB fields must be parsed before fatBits is known, and
        /// fatBits must be known before ComputeLayout and IsFatSignatureAt run. The FAT must be
        /// loaded before LoadChildren, because directory checks read FAT entries. The constructor
        /// throws when the cluster size, the FAT count or the derived layout is zero or negative.
        /// </summary>
        public FatVolume2(DiskReader reader, long offset) : base(reader, offset) {
            SetHasFileSystem(true);
            // All BPB and extended boot record fields used below lie in the first 512 bytes, so
            // only that much is read, whatever the sector size.
            byte[] bootSector = new byte[512];

            // The reader is shared, so Seek and Read are done under one lock and form a single
            // positioned read.
            lock (reader) {
                reader.Seek(offset);
                reader.Read(bootSector, 0, bootSector.Length);
            }

            // the boot sector
            oemName = Encoding.ASCII.GetString(bootSector, 3, 8).Trim(); // OEM name
            bytesPerSector = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0xB)); // Sector size
            sectorsPerCluster = bootSector[0xD]; // Cluster size
            reservedSectors = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0xE)); // Number of reserved sectors
            fatCount = bootSector[0x10]; // Number of FATs
            rootEntryCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x11)); // Max number of root entries
            ushort totalSectors16 = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x13)); // Total number of sectors
            mediaType = bootSector[0x15]; // Media type
            int sectorsPerFat16 = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x16)); // Number of sectors per FAT (16-bit)
            sectorsPerTrack = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x18)); // Number of sectors per track
            headCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x1A)); // Number of heads
            hiddenSectors = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bootSector, 0x1C)); // Hidden sectors
            long totalSectors32 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bootSector, 0x20)); // Huge number of sectors
            long sectorsPerFat32 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bootSector, 0x24));

            // A mismatch is only logged. The boot sector value is kept unless it is zero, which
            // the next check replaces with the reader's sector size.
            if (bytesPerSector != reader.SectorSize()) {
                EndianConverter.Log(Messages.SectorSizeMismatch() + bytesPerSector + Messages.ReaderSectorSize() + reader.SectorSize());
            }

            if (bytesPerSector == 0) {
                EndianConverter.Log(Messages.ZeroSectorSize() + reader.SectorSize());
                bytesPerSector = (ushort)reader.SectorSize();
            }

            // A zero cluster size would divide by zero below; a zero FAT count would leave no
            // table to read.
            if (sectorsPerCluster == 0) {
                throw new Exception(Messages.ZeroClusterSize());
            }

            if (fatCount == 0) {
                throw new Exception(Messages.ZeroFatCount());
            }

            // limit the number of FATs to keep corrupted volumes manageable
            if (fatCount > 8) {
                EndianConverter.Log(Messages.TooManyFats() + fatCount);
                fatCount = 8;
            }

            // Cluster size in bytes; for example, 8 sectors of 512 bytes give 4096.
            SetClusterSize(sectorsPerCluster * bytesPerSector);

            // The 16-bit field is used when it is nonzero; otherwise the 32-bit field is used.
            totalSectors = totalSectors16 != 0 ? totalSectors16 : totalSectors32;
            // FAT32 is recognised only by an empty 16-bit sectors-per-FAT field and a nonzero
            // 32-bit one. If both are zero, sectorsPerFat becomes 0 and the layout check below
            // throws.
            bool fat32 = sectorsPerFat16 == 0 && sectorsPerFat32 != 0;
            sectorsPerFat = fat32 ? sectorsPerFat32 : sectorsPerFat16;

            // determine sizes + positions of each area of the volume.
            rootDirSectors = (rootEntryCount * 32 + bytesPerSector - 1) / bytesPerSector;
            // Worked example: 65536 total sectors, 1 reserved, 2 FATs of 64 sectors and 32 root
            // sectors leave 65536 - 161 = 65375 data sectors, which is 16343 clusters at 4 sectors
            // per cluster.
            long dataSectors = totalSectors - (reservedSectors + fatCount * sectorsPerFat + rootDirSectors);
            clusterCount = dataSectors / sectorsPerCluster;

            if (sectorsPerFat <= 0 || clusterCount <= 0) {
                throw new Exception(Messages.InvalidLayout());
            }

            // FAT12 and FAT16 are told apart only by cluster count: the 16343 clusters of the
            // example give FAT16, and anything below 4085 gives FAT12. FAT32 is chosen only by the
            // sectors-per-FAT fields above.
            fatBits = fat32 ? 32 : clusterCount < 4085 ? 12 : 16;

            SetPartitionType(fatBits == 32 ? DiskDigger.PartitionType.Fat32 : fatBits == 12 ? DiskDigger.PartitionType.Fat12 : DiskDigger.PartitionType.Fat16);

            // the extended boot record is at a different position on FAT32 volumes
            int extended = fat32 ? 0x40 : 0x24;
            byte signature = bootSector[extended + 0x2];
            // With signature byte 40 only the serial number follows. With 41, the volume label and
            // the file system type string follow as well.
            if (signature == 40 || signature == 41) {
                serialNumber = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bootSector, extended + 0x3));

                if (signature == 41) {
                    bootLabel = Encoding.ASCII.GetString(bootSector, extended + 0x7, 11).Trim();
                    fileSystemType = Encoding.ASCII.GetString(bootSector, extended + 0x12, 8).Trim();
                }
            }

            // Logs only when the type string carries the prefix followed by a bit count that
            // differs from the computed one. A bare prefix or any other text is ignored, and the
            // computed fatBits still wins.
            if (fileSystemType.StartsWith(Messages.FatTypePrefix()) && fileSystemType != Messages.FatTypePrefix() + fatBits && fileSystemType != Messages.FatTypePrefix()) {
                EndianConverter.Log(Messages.FatTypeMismatch() + fileSystemType + Messages.ClustersLabel() + clusterCount + Messages.BitsLabel() + fatBits);
            }

            // Created before ComputeLayout, because ComputeLayout writes root.TotalBytes and, for
            // FAT12/16, root.Size.
            root = new ReaderOptions(this);
            root.Policy = Mode.Low;
            root.Label = root.Caption = Messages.Empty();

            if (fat32) {
                extFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x28)); // Flags
                // FAT32 cluster numbers use only the low 28 bits, so the top four bits are masked
                // off.
                long rootCluster = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bootSector, 0x2C)) & 0xFFFFFFF; // FAT32 root directory cluster
                fsInfoSector = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x30)); // FAT32 FSInfo sector
                backupBootSector = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bootSector, 0x32)); // Backup of this boot sector

                root.Offset = rootCluster;
                // Size 0 makes ExtractEntry treat the FAT32 root like any directory and read up to
                // its 2 MiB limit.
                root.Size = 0;
            }

            // Must run after root.Offset is set, because on FAT32 it converts the root cluster
            // into a byte offset.
            ComputeLayout();

            // if we were given the backup boot sector, the FAT won't be where the boot sector says it is,
            // so step back to the real start of the volume.
            if (fat32 && backupBootSector > 0 && !IsFatSignatureAt(fatOffset) && GetStartOffset() >= (long)backupBootSector * (long)bytesPerSector) {
                long newStart = GetStartOffset() - (long)backupBootSector * (long)bytesPerSector;

                // The move is accepted only if a FAT signature appears where the FAT would lie
                // from the new start; otherwise the original start is kept.
                if (IsFatSignatureAt(newStart + (long)reservedSectors * (long)bytesPerSector)) {
                    EndianConverter.Log(Messages.BootSectorRelocated() + GetStartOffset() + Messages.RelocatedTo() + newStart + Messages.RelocatedSuffix());
                    SetStartOffset(newStart);
                    // The FAT, root and data offsets all derive from the start offset, so they are
                    // recomputed.
                    ComputeLayout();
                }
            }

            // read FAT tables
            maxCluster = clusterCount + 1;

            // The number of entries the on-disk FAT can hold. For example, 64 sectors × 512 bytes
            // × 8 / 16 bits gives 16384 entries, so the highest cluster it can describe is 16383.
            // A larger maxCluster from a damaged BPB is clamped to that.
            long fatCapacity = sectorsPerFat * bytesPerSector * 8L / fatBits;
            if (maxCluster > fatCapacity - 1) {
                EndianConverter.Log(Messages.MaxClusterLimited() + (fatCapacity - 1));
                maxCluster = fatCapacity - 1;
            }

            fatEntryCount = maxCluster + 1;
            activeFat = 0;

            // determine which copy of the FAT to use
            if (fat32 && (extFlags & 128) != 0 && (extFlags & 15) < fatCount) {
                activeFat = extFlags & 15;
            } else {
                for (int i = 0; i < fatCount; i++) { // try all FATs
                    if (IsFatSignatureAt(fatOffset + i * sectorsPerFat * bytesPerSector)) {
                        activeFat = i;
                        break;
                    }
                }
            }

            if (activeFat != 0) {
                // Logged 1-based, matching the ActiveFatLabel property.
                EndianConverter.Log(Messages.UsingFatCopy() + (activeFat + 1));
            }

            long fatSize = sectorsPerFat * bytesPerSector;

            // Bits for every entry, rounded up to bytes, plus 4 spare bytes. For example, 4086
            // FAT12 entries use 49032 bits, giving 6129 bytes plus 4, or 6133. The result never
            // exceeds one FAT copy.
            long fatBytes = (fatEntryCount * fatBits + 7) / 8 + 4;

            if (fatBytes > fatSize) {
                fatBytes = fatSize;
            }

            // Anything over 0x10000000 bytes (256 MiB) is rejected, so a damaged BPB cannot
            // trigger a huge allocation.
            if (fatBytes <= 0 || fatBytes > 0x10000000) {
                throw new Exception(Messages.InvalidFatSize());
            }

            fat = new byte[fatBytes];
            lock (reader) {
                // Copies are laid out back to back, so the chosen copy starts activeFat whole FAT
                // sizes after fatOffset.
                reader.Seek(fatOffset + activeFat * fatSize);
                reader.Read(fat, 0, fat.Length);
            }

            // Both bitmaps have one bit per FAT entry, so any cluster up to maxCluster can be
            // flagged.
            visitedClusters = new ClusterBitmap(fatEntryCount);
            deletedDirectoryClusters = new ClusterBitmap(fatEntryCount);

            // The static type of root is ReaderOptions, so this calls the public overload that
            // reads the directory directly. It skips the dot-entry check of the FolderItem
            // override, which the FAT12/16 root area could never pass.
            LoadChildren(root);
            // Live volume-label entries in the root set VolumeLabel. The boot sector label is used
            // only when none is found.
            root.Children?.ForEach(UpdateVolumeLabel);

            if (VolumeLabel == null || VolumeLabel.Equals(Messages.Empty())) {
                VolumeLabel = bootLabel;
            }
        }

        /// <summary>
        /// Derives the byte offsets of the FATs, the root directory and the data area from the
        /// current start offset. It can be called again after the start moves.
        /// </summary>
        private void ComputeLayout() {
            fatOffset = GetStartOffset() + (long)reservedSectors * (long)bytesPerSector;
            long rootOffset = fatOffset + fatCount * sectorsPerFat * bytesPerSector;

            if (fatBits == 32) {
                // FAT32 has no fixed root area, so data starts right after the FATs. dataOffset is
                // set before ReadDataOffset is called, because that method uses it to place the
                // root cluster.
                dataOffset = rootOffset;
                root.TotalBytes = ReadDataOffset(root.Offset);
                return;
            }

            // the root directory has a fixed position and size before the data area
            root.TotalBytes = rootOffset;
            root.Size = rootEntryCount * 32;
            dataOffset = rootOffset + (long)rootDirSectors * (long)bytesPerSector;
        }

        /// <summary>
        /// Checks for a plausible reserved entry 0 at a byte offset. A read error counts as no
        /// signature. The check depends on fatBits, so it is only meaningful once fatBits is set.
        /// </summary>
        private bool IsFatSignatureAt(long offset) {
            byte[] data = new byte[4];

            try {
                lock (GetReader()) {
                    GetReader().Seek(offset);
                    GetReader().Read(data, 0, data.Length);
                }
            } catch {
                return false;
            }

            // the first entry holds the media type
            if (data[0] < 0xF0) {
                return false;
            }

            // The rest of entry 0 must be all ones at the width in use. For example, FAT16 needs
            // F8 FF and FAT12 needs F0 plus a low nibble F in the next byte.
            switch (fatBits) {
                case 12:
                    return (data[1] & 0xF) == 0xF;
                case 16:
                    return data[1] == 0xFF;
                default:
                    return data[1] == 0xFF && data[2] == 0xFF && (data[3] & 0xF) == 0xF;
            }
        }

        /// <summary>
        /// A static test that needs no instance; it checks only that the fields are plausible, not
        /// that the layout adds up. It requires a jump of EB xx 90 or E9, a sector size of 512,
        /// 1024, 2048 or 4096, a nonzero power-of-two cluster size, at least one reserved sector, 1
        /// to 4 FATs, a media byte of 0xF0 or at least 0xF8, and nonzero total-sector and
        /// sectors-per-FAT counts in either the 16-bit or the 32-bit field.
        /// </summary>
        public static bool LooksLikeBootSector(byte[] bootSector) {
            if (bootSector.Length < 512) return false;
            // The nested if makes E9 an alternative: a sector failing the EB ?? 90 pattern passes
            // only if its first byte is E9.
            if (bootSector[0] != 0xEB || bootSector[2] != 0x90)
                if (bootSector[0] != 0xE9) return false;

            int sectorSize = bootSector[0xB] | (bootSector[0xC] << 8);
            if (sectorSize != 512 && sectorSize != 1024 && sectorSize != 2048 && sectorSize != 4096)
                return false;

            int clusterSize = bootSector[0xD];
            // x & (x - 1) is zero only for powers of two, so a value such as 3 or 6 sectors per
            // cluster is rejected.
            if (clusterSize == 0 || (clusterSize & (clusterSize - 1)) != 0) return false;

            int reserved = bootSector[0xE] | (bootSector[0xF] << 8);
            if (reserved == 0) return false;

            if (bootSector[0x10] == 0 || bootSector[0x10] > 4) return false;

            if (bootSector[0x15] != 0xF0 && bootSector[0x15] < 0xF8) return false;

            int smallSectors = bootSector[0x13] | (bootSector[0x14] << 8);
            uint largeSectors = BitConverter.ToUInt32(bootSector, 0x20);
            if (smallSectors == 0 && largeSectors == 0) return false;

            int smallSectorsPerFat = bootSector[0x16] | (bootSector[0x17] << 8);
            uint largeSectorsPerFat = BitConverter.ToUInt32(bootSector, 0x24);
            if (smallSectorsPerFat == 0 && largeSectorsPerFat == 0) return false;

            return true;
        }

        /// <summary>
        /// Taken from the boot sector, not from the reader, so it reflects the declared size even
        /// for truncated images.
        /// </summary>
        public override long GetVolumeSize() {
            return totalSectors * bytesPerSector;
        }

        /// <summary>
        /// The FAT32-only fields are added only for 32-bit volumes. The active FAT is shown
        /// 1-based, and the serial number appears only when an extended signature was found.
        /// </summary>
        public override void WriteProperties(PropertyWriter writer) {
            base.WriteProperties(writer);
            writer.Add(Messages.OemNameLabel(), oemName);
            writer.Add(Messages.BytesPerSectorLabel(), (long)bytesPerSector, true);
            writer.Add(Messages.ClusterSizeLabel(), (long)GetClusterSize(), true);
            writer.Add(Messages.ReservedSectorsLabel(), (long)reservedSectors, true);
            writer.Add(Messages.TotalClustersLabel(), clusterCount, true);
            writer.Add(Messages.MaxClusterLabel(), maxCluster, true);
            writer.Add(Messages.FatCountLabel(), (long)fatCount, true);
            writer.Add(Messages.ActiveFatLabel(), (long)(activeFat + 1), true);
            writer.Add(Messages.RootEntriesLabel(), (long)rootEntryCount, true);
            writer.Add(Messages.MediaTypeLabel(), (long)mediaType, true);
            writer.Add(Messages.SectorsPerFatLabel(), sectorsPerFat, true);
            writer.Add(Messages.SectorsPerTrackLabel(), (long)sectorsPerTrack, true);
            writer.Add(Messages.HeadsLabel(), (long)headCount, true);
            writer.Add(Messages.HiddenSectorsLabel(), hiddenSectors, true);
            writer.Add(Messages.FatOffsetLabel(), fatOffset, true);
            writer.Add(Messages.DataOffsetLabel(), dataOffset, true);
            if (fatBits == 32) {
                writer.Add(Messages.RootClusterLabel(), root.Offset, true);
                writer.Add(Messages.FsInfoSectorLabel(), (long)fsInfoSector, true);
                writer.Add(Messages.BackupBootSectorLabel(), (long)backupBootSector, true);
                writer.Add(Messages.ExtFlagsLabel(), (long)extFlags, true);
            }
            if (serialNumber >= 0) {
                writer.Add(Messages.SerialNumberLabel(), serialNumber.ToString(Messages.SerialNumberFormat()));
            }
            writer.Add(Messages.VolumeLabelLabel(), bootLabel);
            writer.Add(Messages.FileSystemTypeLabel(), fileSystemType);
        }

        /// <summary>
        /// Loads a node's children only when it is a directory whose first cluster is at least 2
        /// and begins with "." and ".." entries. When the node's expanded flag is set, as it is for
        /// deleted entries, each loaded child gets the flag too, so a deleted directory's contents
        /// read as deleted.
        /// </summary>
        public override void LoadChildren(FolderItem node) {
            ReaderOptions entry = (ReaderOptions)node;
            if (entry.Policy == Mode.Low && entry.Offset >= 2 && IsDirectoryCluster(entry.Offset, -1, false)) {
                LoadChildren(entry);
                if (entry.IsExpanded() && entry.Children != null) {
                    foreach (FolderItem child in entry.Children) {
                        child.SetExpanded(true);
                    }
                }
            }
        }

        /// <summary>
        /// FAT entries at or above this value end a chain; ReadLocalOffset's out-of-range values
        /// are all above it.
        /// </summary>
        private long EndOfChainMarker => fatBits == 12 ? 0xFF8 : fatBits == 16 ? 0xFFF8 : 0xFFFFFF8;

        /// <summary>
        /// Clusters 0 and 1 are reserved, so valid data clusters run from 2 to maxCluster.
        /// </summary>
        private bool IsValidCluster(long cluster) {
            return cluster >= 2 && cluster <= maxCluster;
        }

        /// <summary>
        /// A zero FAT entry means free. Out-of-range clusters read as all ones and so count as
        /// allocated.
        /// </summary>
        private bool IsAllocated(long cluster) {
            return ReadLocalOffset(cluster) != 0;
        }

        /// <summary>
        /// Returns the FAT entry for a cluster, which is the next cluster in its chain, a free
        /// marker of 0, or an end value. Clusters outside the table, or entries past the loaded
        /// bytes, return the all-ones value for the width, so callers see end of chain.
        /// </summary>
        public override long ReadLocalOffset(long cluster) {
            // read the chain entry from the FAT
            if (cluster >= fatEntryCount || cluster < 0) {
                if (fatBits == 12)
                    return 0xFFF;
                if (fatBits == 16)
                    return 0xFFFF;
                return 0xFFFFFFF;
            }

            if (fatBits == 12) { // twelve bit
                // FAT12 packs two entries into three bytes, so entry n starts at byte n + n/2. For
                // cluster 4 that is byte 6 and the low 12 bits are used; for cluster 5 it is byte
                // 7 and the high 12 bits (val >> 4) are used.
                long ptr = cluster + (cluster / 2);
                if (ptr + 1 >= fat.Length) return 0xFFF;
                int val = fat[ptr] | (fat[ptr + 1] << 8);
                return (cluster & 1) != 0 ? (val >> 4) : val & 0xFFF;
            }

            if (fatBits == 16) { // sixteen bit
                long ptr = cluster * 2;
                if (ptr + 2 > fat.Length) return 0xFFFF;
                return EndianConverter.FromLittleEndian(BitConverter.ToUInt16(fat, (int)ptr));
            }

            // thirty-two bit
            long ptr32 = cluster * 4;
            if (ptr32 + 4 > fat.Length) return 0xFFFFFFF;
            // The top four bits of a FAT32 entry are reserved and masked off.
            return EndianConverter.FromLittleEndian(BitConverter.ToUInt32(fat, (int)ptr32)) & 0xFFFFFFF;
        }

        /// <summary>
        /// Returns at most count clusters starting at entry.Offset, or an empty list for an invalid
        /// start or a count of zero or less. Live entries and entries flagged Compressed follow FAT
        /// links. Deleted entries have no usable links, so their clusters are guessed from disk
        /// order.
        /// </summary>
        private List<long> GetChain(ReaderOptions entry, long count) {
            List<long> chain = new List<long>();
            long cluster = entry.Offset;

            // return empty chains
            if (!IsValidCluster(cluster) || count <= 0)
                return chain;

            if (!entry.IsExpanded() || entry.Compressed) {
                HashSet<long> seen = new HashSet<long>();

                while (true) {
                    chain.Add(cluster);
                    seen.Add(cluster);

                    if (chain.Count >= count)
                        return chain;

                    long next = ReadLocalOffset(cluster);

                    // end of the chain
                    if (next >= EndOfChainMarker) {
                        return chain;
                    }

                    // invalid or circular link in the chain
                    if (!IsValidCluster(next) || seen.Contains(next)) {
                        // A link outside the data area or back to an already seen cluster ends
                        // link-following; the chain is then completed from the clusters after the
                        // last good one.
                        break;
                    }

                    cluster = next;
                }

                // pad out the rest with the following clusters
                for (long i = cluster + 1; chain.Count < count && IsValidCluster(i); i++) {
                    chain.Add(i);
                }

                return chain;
            }

            // deleted: start from the first cluster and take the following free clusters
            chain.Add(cluster);
            // If the first cluster is allocated again, the following clusters are taken as they
            // are. Otherwise only free clusters are taken, skipping reused ones. For example, a
            // deleted 3-cluster file at 100, with cluster 101 now allocated, gives 100, 102, 103.
            bool firstAllocated = IsAllocated(cluster);

            for (long i = cluster + 1; chain.Count < count && IsValidCluster(i); i++) {
                if (firstAllocated || !IsAllocated(i)) chain.Add(i);
            }

            return chain;
        }

        /// <summary>
        /// Ceiling division. For example, 5000 bytes at 4096 per cluster need 2 clusters, and 0
        /// bytes need 0.
        /// </summary>
        private long ClustersFor(long bytes) {
            return (bytes + GetClusterSize() - 1) / GetClusterSize();
        }

        /// <summary>
        /// Copies an entry's bytes into the stream, stopping at maxByteCount when that is nonzero.
        /// The lock is held across the whole loop, so no other user of the reader can move its
        /// position between a Seek and its CopyTo.
        /// </summary>
        public override void ExtractEntry(FolderItem node, Stream stream, ulong maxByteCount) {
            ReaderOptions entry = (ReaderOptions)node;

            long bytesLeft = entry.Size;

            if (bytesLeft == 0) {
                // Directory entries store size 0, so up to 2 MiB of the chain is copied. A live,
                // allocated file with size 0 uses 0xFFFFFFFF so that GetChain stops only at the
                // end-of-chain marker. Any other zero-size entry writes nothing.
                if (entry.Policy == Mode.Low) { // directories have no size
                    bytesLeft = 2 * 1024 * 1024;
                } else if (!entry.IsExpanded() && IsValidCluster(entry.Offset) && IsAllocated(entry.Offset)) {
                    bytesLeft = 0xFFFFFFFF; // follow the chain to its end
                } else { // there is no size and we can't read it
                    return;
                }
            }

            if (maxByteCount > 0 && bytesLeft > (long)maxByteCount) {
                // write only part of the file (used to calculate hashes of large files)
                bytesLeft = (long)maxByteCount;
            }

            List<long> chain = GetChain(entry, ClustersFor(bytesLeft));
            lock (GetReader()) {
                foreach (long cluster in chain) {
                    // Only the last cluster is partial. For example, a 10000-byte file at 4096 per
                    // cluster copies 4096, 4096 and then 1808 bytes.
                    int count = bytesLeft > GetClusterSize() ? GetClusterSize() : (int)bytesLeft; // don't read more than we have to

                    GetReader().Seek(ReadDataOffset(cluster));
                    GetReader().CopyTo(stream, count);

                    bytesLeft -= count;

                    if (bytesLeft <= 0)
                        break;
                }
            }

            stream.Flush();
        }

        /// <summary>
        /// Flags every cluster of the entry's chain as visited, so ProcessRawSector does not carve
        /// it again. When the entry's expanded flag is clear, the clusters are also set in
        /// deletedDirectoryClusters, which MarkOverwrittenEntries and RelocateOrphan read. With no
        /// chain given, a zero size is treated as one cluster.
        /// </summary>
        private void MarkClusters(ReaderOptions entry, List<long> chain = null) {
            if (chain == null)
                chain = GetChain(entry, entry.Size > 0 ? ClustersFor(entry.Size) : 1);

            foreach (long cluster in chain) {
                visitedClusters.Set(cluster, true);

                if (!entry.IsExpanded())
                    deletedDirectoryClusters.Set(cluster, true);
            }
        }

        /// <summary>
        /// Returns a directory's raw bytes and appends each cluster read, in order, to
        /// clustersRead; ReadDirectory's EntryOffset depends on that order. The fixed FAT12/16 root
        /// is read in one piece and adds no clusters. Otherwise at most 2 MiB is read. Live chains
        /// are followed by FAT links; deleted or broken ones are read sequentially while the
        /// clusters still look like directory contents.
        /// </summary>
        private byte[] ReadDirectoryData(ReaderOptions directory, List<long> clustersRead) {
            using (MemoryStream stream = new MemoryStream()) {

                if (directory == root && fatBits != 32) { // root directory is not a cluster chain in this case
                    lock (GetReader()) {
                        GetReader().Seek(directory.TotalBytes);
                        GetReader().CopyTo(stream, (int)directory.Size);
                    }
                    return stream.ToArray();
                }

                byte[] chunk = new byte[GetClusterSize()];
                long cluster = directory.Offset;

                if (!IsValidCluster(cluster)) {
                    // An empty array yields no children and leaves clustersRead unchanged.
                    return Array.Empty<byte>();
                }

                // prevent circular chains from hanging
                HashSet<long> visited = new HashSet<long>();
                HashSet<long> referencedClusters = new HashSet<long>();

                // Deleted directories without the Compressed flag start in sequential mode because
                // their FAT links are zeroed.
                bool followChain = !directory.IsExpanded() || directory.Compressed;

                while (stream.Length < 2 * 1024 * 1024 && IsValidCluster(cluster) && visited.Add(cluster)) {
                    lock (GetReader()) {
                        GetReader().Seek(ReadDataOffset(cluster));
                        GetReader().Read(chunk, 0, chunk.Length);
                    }

                    // reading sequentially: stop where the clusters no longer look like this directory
                    if (clustersRead.Count > 0 && !followChain && !LooksLikeDirectoryCluster(chunk)) {
                        break;
                    }

                    stream.Write(chunk, 0, chunk.Length);
                    clustersRead.Add(cluster);

                    if (!followChain && ContainsEndMarker(chunk)) {
                        // all the entries after this are blank
                        break;
                    }

                    if (followChain) {
                        long next = ReadLocalOffset(cluster);
                        if (next >= EndOfChainMarker) {
                            break; // end of the chain
                        }
                        if (IsValidCluster(next) && !visited.Contains(next)) {
                            cluster = next;
                            continue;
                        }
                        // Switching modes here lets the skip logic below continue from the current
                        // cluster instead of giving up.
                        followChain = false; // broken chain, continue sequentially
                    }

                    // skip clusters that are allocated or used by the files listed in this directory
                    CollectReferencedClusters(chunk, directory.Offset, referencedClusters);

                    long skipped = 0;
                    cluster++;
                    // At most 65536 clusters are skipped before the next read, which bounds the
                    // scan on heavily used volumes.
                    while (IsValidCluster(cluster) && (IsAllocated(cluster) || referencedClusters.Contains(cluster)) && skipped < 65536) {
                        cluster++;
                        skipped++;
                    }
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Adds the clusters that each short entry in a block is assumed to occupy, taking its data
        /// as contiguous from its first cluster. Entries that are empty, start with a dot, or are
        /// long-name parts are ignored. Each entry contributes between 1 and 65536 clusters, and
        /// adding stops once the set reaches 4194304 clusters.
        /// </summary>
        private void CollectReferencedClusters(byte[] data, long directoryCluster, HashSet<long> clusters) {
            for (int pos = 0; pos < data.Length; pos += 32) {
                if (data[pos] != 0 && data[pos] != 0x2E && (data[pos + 0xB] & 0x3F) != 0xF) {
                    long first = ReadFirstCluster(data, pos);
                    if (fatBits == 32 && data[pos] == 0xE5 && (first & 0xFFF0000) == 0) {
                        // Bits 16–27 of the directory's own cluster are borrowed. For example, a
                        // deleted entry with first cluster 0x0005 in a directory at 0x30010 is
                        // taken as 0x30005.
                        first |= directoryCluster & 0xFFF0000; // the high word may have been cleared on deletion
                    }
                    if (IsValidCluster(first)) {
                        long count = Math.Min(Math.Max(1, ClustersFor(BitConverter.ToUInt32(data, pos + 0x1C))), 65536);
                        for (long c = first; c < first + count && clusters.Count < 4194304; c++) {
                            clusters.Add(c);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A zero first byte marks the end of a listing; entries after it have never been used, so
        /// sequential reading can stop in this cluster.
        /// </summary>
        private static bool ContainsEndMarker(byte[] data) {
            for (int pos = 0; pos < data.Length; pos += 32) {
                if (data[pos] == 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a sequentially read cluster continues the current directory. A cluster
        /// that starts with a "." entry begins another directory and is rejected. Entries after a
        /// zero marker count as valid when they are zero or pass strict checks. At least one entry
        /// must come before the marker, and at least 90% of entries must count as valid. For a
        /// 4096-byte cluster of 128 entries, that means at least 116.
        /// </summary>
        private bool LooksLikeDirectoryCluster(byte[] data) {
            // the start of another directory
            if (data[0] == 0x2E && data[1] == 0x20) {
                return false;
            }

            int entryCount = data.Length / 32;
            int valid = 0;
            int nonEmpty = 0;
            bool pastEnd = false;

            for (int pos = 0; pos < data.Length; pos += 32) {
                if (data[pos] == 0) {
                    pastEnd = true;
                    valid++;
                } else if (pastEnd) {
                    if (IsValidEntry(data, pos, true)) {
                        valid++;
                    }
                } else {
                    nonEmpty++;
                    if (IsValidEntry(data, pos, true)) {
                        valid++;
                    }
                }
            }

            return nonEmpty > 0 && !(valid * 10 < entryCount * 9);
        }

        /// <summary>
        /// Marks control bytes below 0x20, each character of Messages.InvalidNameChars, and the
        /// lowercase letters, since short names are stored in uppercase. Characters of that string
        /// index the 256-entry table directly, so each must be below 256.
        /// </summary>
        private static bool[] BuildInvalidNameChars() {
            bool[] invalid = new bool[256];

            for (int i = 0; i < 0x20; i++)
                invalid[i] = true;

            string notAllowed = Messages.InvalidNameChars();

            for (int i = 0; i < notAllowed.Length; i++) {
                char c = notAllowed[i];
                invalid[c] = true;
            }

            for (int i = 'a'; i <= 'z'; i++)
                invalid[i] = true;

            return invalid;
        }

        internal static bool IsAllowedNameChar(int c) {
            // 0xE5 is rejected because in a name's first byte it marks a deleted entry.
            return c >= 0 && c < 256 && !invalidNameChars[c] && c != 0xE5;
        }

        private bool IsValidEntry(byte[] data, int offset, bool verify) {
            // The largest believable file size is the size of the whole data area, clusterCount ×
            // cluster size.
            return IsValidDirectoryEntry(data, offset, verify, fatBits == 32, maxCluster, clusterCount * GetClusterSize());
        }

        /// <summary>
        /// A heuristic test of whether 32 bytes at offset form a directory entry. Long-name entries
        /// are checked only for their own layout. Short entries always need their reserved
        /// attribute bits clear. With verify set, they must also pass checks on the name, case
        /// flags, timestamps, cluster range and size, which rule out most random data.
        /// </summary>
        internal static bool IsValidDirectoryEntry(byte[] data, int offset, bool verify, bool isFAT32, long maxCluster, long maxFileSize) {
            byte att = data[offset + 0xB];

            if ((att & 0x3F) == 15) {
                // this is a long file name entry
                if (data[offset + 0xC] != 0 || data[offset + 0x1A] != 0 || data[offset + 0x1B] != 0) {
                    return false;
                }

                int seq = data[offset] & 0x1F;

                // deleted entries start with 0xE5, otherwise the sequence number must be between 1 and 20
                return data[offset] == 0xE5 || (seq >= 0x01 && seq <= 0x14 && (data[offset] & 0xA0) == 0);
            }

            if ((att & 0xC0) != 0) {
                return false;
            }

            if (!verify) {
                return true;
            }

            // only the lowercase flags may be set here
            if ((data[offset + 0xC] & ~0x18) != 0 || data[offset + 0xD] > 199) {
                return false;
            }

            // cannot be a volume id and a directory
            if ((att & 0x8) != 0 && (att & 0x10) != 0) {
                return false;
            }

            // The "." and ".." entries are the only ones allowed a dot inside the name field and
            // an empty modified date.
            bool isLink = data[offset] == 0x2E && (data[offset + 1] == 0x20 || (data[offset + 1] == 0x2E && data[offset + 2] == 0x20));

            // first byte must not be a space
            if (data[offset] == 0x20) {
                return false;
            }

            int pseudoUnicode = 0;
            for (int i = 0; i < 11; i++) {
                int c = data[offset + i];
                if (i == 0 && (c == 0xE5 || c == 0x5))
                    continue; // deleted marker, or an escaped 0xE5

                if (c == 0x20) {
                    // the rest of the name or extension must also be spaces
                    int max = i < 8 ? 8 : 11;
                    for (int j = i + 1; j < max; j++) {
                        if (data[offset + j] != 0x20) {
                            return false;
                        }
                    }
                    continue;
                }

                if (c == 0x2E && isLink)
                    continue; // links are ok

                if (!IsAllowedNameChar(c)) {
                    return false;
                }

                if (c >= 128)
                    pseudoUnicode++;
            }

            // make sure there are not too many high characters
            if (pseudoUnicode > 3)
                return false;

            ushort modifiedTime = BitConverter.ToUInt16(data, offset + 0x16);
            // The modified date is required except on dot entries; creation and access dates may
            // be zero.
            if (!IsValidDate(BitConverter.ToUInt16(data, offset + 0x18), !isLink) || !IsValidTime(modifiedTime)) { // modified date and time must be valid
                return false;
            }

            ushort createdDate = BitConverter.ToUInt16(data, offset + 0x10);
            ushort createdTime = BitConverter.ToUInt16(data, offset + 0xE);
            if (!IsValidDate(createdDate, false)
                || !IsValidTime(createdTime)) { // creation date and time must be valid
                return false;
            }
            if (!IsValidDate(BitConverter.ToUInt16(data, offset + 0x12), false)) { // last access must be valid
                return false;
            }

            long firstCluster = BitConverter.ToUInt16(data, offset + 0x1A);
            if (isFAT32) {
                firstCluster |= (long)BitConverter.ToUInt16(data, offset + 0x14) << 16;
            }

            if (firstCluster > maxCluster) {
                return false;
            }

            uint filesize = BitConverter.ToUInt32(data, offset + 0x1C);

            // directories have no size
            if ((att & 0x10) != 0 && filesize != 0) {
                return false;
            }

            if (filesize > 0 && firstCluster == 0) {
                // A nonzero size with cluster 0 is impossible, except for a deleted FAT32 entry
                // whose high word was cleared; RelocateOrphan later resolves that cluster.
                if (!isFAT32 || data[offset] != 0xE5) // a deleted FAT32 entry may have its high word cleared
                    return false;
            }

            if (filesize > maxFileSize) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the month (bits 5–8, 1–12) and the day (bits 0–4, at least 1) are checked; the year
        /// is not. For example, 0x5021 gives month 1, day 1. A zero date passes unless it is
        /// required.
        /// </summary>
        private static bool IsValidDate(ushort date, bool required) {
            if (date == 0)
                return !required;

            int month = (date >> 5) & 0xF;
            int day = date & 0x1F;

            return month >= 1 && month <= 12 && day >= 1;
        }

        private static bool IsValidTime(ushort time) {
            // DOS time packs hours in bits 11–15, minutes in bits 5–10 and two-second units in
            // bits 0–4, so 29 means 58 seconds.
            return (time >> 11) <= 23 && ((time >> 5) & 0x3F) <= 59 && (time & 0x1F) <= 29;
        }

        /// <summary>
        /// Reads the first two entries of a cluster and checks them with HasDotEntries; any read
        /// error counts as not a directory. A parentCluster of -1 skips the parent check.
        /// </summary>
        private bool IsDirectoryCluster(long cluster, long parentCluster, bool checkSelf = false) {
            byte[] data = new byte[64];

            try {
                lock (GetReader()) {
                    GetReader().Seek(ReadDataOffset(cluster));
                    GetReader().Read(data, 0, data.Length);
                }
            } catch {
                return false;
            }

            return HasDotEntries(data, cluster, parentCluster, checkSelf);
        }

        /// <summary>
        /// Requires "." then "..", both with the directory attribute and names equal to the padded
        /// dot strings from Messages. With checkSelf, "." must point to this cluster. With a
        /// parentCluster of 0 or more, ".." must point to it. A root parent also accepts 0 or the
        /// FAT32 root cluster, since either may be written for the root.
        /// </summary>
        private bool HasDotEntries(byte[] data, long cluster, long parentCluster, bool checkSelf) {
            // "." followed by ".."
            if (data[0] != 0x2E || data[1] != 0x20 || data[0x20] != 0x2E || data[0x21] != 0x2E) {
                return false;
            }

            if (Encoding.ASCII.GetString(data, 0, 11) != Messages.DotEntryName() || (data[0xB] & 0x10) == 0) {
                return false;
            }

            if (Encoding.ASCII.GetString(data, 0x20, 11) != Messages.DotDotEntryName() || (data[0x2B] & 0x10) == 0) {
                return false;
            }

            if (checkSelf && ReadFirstCluster(data, 0) != cluster) {
                return false;
            }

            if (parentCluster >= 0) {
                long parent = ReadFirstCluster(data, 0x20);
                bool parentIsRoot = parentCluster == 0 || parentCluster == root.Offset;
                if (parent != parentCluster) {
                    if (!parentIsRoot || (parent != 0 && parent != root.Offset))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Combines the low word at 0x1A with, on FAT32 only, the high word at 0x14, then keeps 28
        /// bits.
        /// </summary>
        private long ReadFirstCluster(byte[] data, int offset) {
            long cluster = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 0x1A));
            if (fatBits == 32) {
                cluster |= (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 0x14)) << 16;
                cluster &= 0xFFFFFFF;
            }
            return cluster;
        }

        /// <summary>
        /// Reads without strict verification, and the clusters it reads are not recorded in
        /// readDirectoryClusters.
        /// </summary>
        public void LoadChildren(ReaderOptions entry) {
            ReadDirectory(entry, null, false);
        }

        /// <summary>
        /// Rebuilds Children from the directory's bytes; any existing children are cleared first.
        /// An exception while reading is logged, and the children parsed so far are kept. When
        /// clustersRead is given, it receives the clusters that ScanVolume and the
        /// deleted-directory paths record.
        /// </summary>
        private void ReadDirectory(ReaderOptions directory, List<long> clustersRead, bool verify) {
            if (directory.Children == null) {
                directory.Children = new List<FolderItem>();
            }
            directory.Children.Clear();

            try {
                List<long> clusters = clustersRead ?? new List<long>();
                byte[] data = ReadDirectoryData(directory, clusters);
                bool isFixedRoot = directory == root && fatBits != 32;

                // position of an entry on the disk
                long EntryOffset(int position) {
                    if (isFixedRoot) {
                        return directory.TotalBytes + position;
                    }
                    int index = position / GetClusterSize();
                    if (index >= clusters.Count) {
                        return -1;
                    }
                    return ReadDataOffset(clusters[index]) + position % GetClusterSize();
                }

                bool pastEnd = false;
                int longNameStart = -1;

                for (int pos = 0; pos + 32 <= data.Length; pos += 32) {
                    if (data[pos] == 0) {
                        pastEnd = true; // end of directory list
                        longNameStart = -1;
                    } else if (!IsValidEntry(data, pos, verify | pastEnd)) {
                        longNameStart = -1;
                    } else if ((data[pos + 0xB] & 0x3F) == 0xF) {
                        if (longNameStart < 0) {
                            // Only the first part of a run is remembered; ReadLongName walks back
                            // from the short entry to it.
                            longNameStart = pos;
                        }
                    } else {
                        ReaderOptions entry = ParseEntry(data, pos);
                        entry.Limit = EntryOffset(pos);

                        if (pastEnd) {
                            // Entries found after the end marker are flagged Strict and marked
                            // deleted, even when their first byte is not 0xE5.
                            entry.Strict = true;
                            entry.SetExpanded(true);
                        }

                        // set long filename
                        if (longNameStart >= 0) {
                            ApplyLongName(entry, data, longNameStart, pos);
                        }
                        longNameStart = -1;

                        if (entry.Label != Messages.Dot() && entry.Label != Messages.DotDot()) {
                            // A subdirectory pointing at cluster 0 or 1 is turned into a plain
                            // file entry. A deleted FAT32 one keeps its directory kind, because
                            // RelocateOrphan may still find its cluster.
                            if (entry.Policy == Mode.Low && entry.Offset < 2) { // points to the root, so it is probably corrupted
                                if (!entry.IsExpanded() || fatBits != 32)
                                    entry.Policy = Mode.Unset;
                            }
                            if (entry.Caption == Messages.Empty()) {
                                entry.Caption = Messages.UnnamedEntry();
                            }
                            directory.Children.Add(entry);
                        }
                    }
                }
            } catch (Exception ex) {
                EndianConverter.Log(Messages.DirectoryReadError() + ex.Message);
            }
        }

        /// <summary>
        /// Turns a 32-byte short entry into a node. Size, first cluster and timestamps are read
        /// from their fixed offsets, and Format keeps the raw attribute byte. ReadDirectory sets
        /// Limit afterwards. The directory bit is tested first, so an entry with both the directory
        /// and label bits counts as a directory.
        /// </summary>
        private ReaderOptions ParseEntry(byte[] data, int offset) {
            ReaderOptions entry = new ReaderOptions(this);
            entry.Format = data[offset + 0xB];

            byte caseFlags = data[offset + 0xC];
            byte createdTenths = data[offset + 0xD];
            ushort createdTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 0xE));
            ushort createdDate = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 0x10));
            ushort accessedDate = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 0x12));
            ushort modifiedTime = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 0x16));
            ushort modifiedDate = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, offset + 0x18));

            entry.Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 0x1C));
            entry.Offset = ReadFirstCluster(data, offset);

            entry.CreatedOn = ZipDirectoryBase.ParseDosDateTime(createdDate, createdTime, createdTenths);
            entry.ModifiedOn = ZipDirectoryBase.ParseDosDateTime(modifiedDate, modifiedTime, 0);
            entry.AccessedOn = ZipDirectoryBase.ParseDosDateTime(accessedDate, 0, 0);

            entry.SetExpanded(data[offset] == 0xE5);

            // determine entry as directory, volume label or file
            if ((entry.Format & 0x10) != 0) {
                entry.Policy = Mode.Low;
            } else if ((entry.Format & 0x8) != 0) {
                entry.Policy = Mode.Medium;
            } else {
                entry.Policy = Mode.Unset;
            }

            entry.Label = entry.Caption = BuildShortName(data, offset, -1, entry.Policy == Mode.Medium, caseFlags);

            return entry;
        }

        /// <summary>
        /// The first byte becomes firstChar when a deleted name's character was recovered, and '_'
        /// otherwise; 0x05 is turned back into 0xE5. Bytes below 32 and '?' become '_'. Labels keep
        /// all 11 bytes as one string. File names become base plus extension, with trailing spaces
        /// trimmed and the 0x08 and 0x10 case flags applied. For example, "README  TXT" with flags
        /// 0x18 gives "readme.txt".
        /// </summary>
        internal static string BuildShortName(byte[] data, int offset, int firstChar, bool isLabel, byte flags) {
            byte[] name = new byte[11];
            Array.Copy(data, offset, name, 0, 11);

            if (name[0] == 0xE5) {
                name[0] = firstChar >= 0 ? (byte)firstChar : (byte)'_'; // the first byte was deleted
            } else if (name[0] == 0x05) {
                name[0] = 0xE5; // a name that really starts with 0xE5 is stored as 0x05
            }

            // remove any control characters
            for (int i = 0; i < name.Length; i++)
                if (name[i] < 32 || name[i] == 63) // 63 is '?'
                    name[i] = (byte)'_';

            if (isLabel) {
                return OemEncoding.GetString(name, 0, 11).Replace(Messages.LabelPadding(), Messages.Empty()).Trim();
            }

            string baseName = OemEncoding.GetString(name, 0, 8).TrimEnd();
            string extension = OemEncoding.GetString(name, 8, 3).TrimEnd();

            if ((flags & 0x8) != 0) { // lowercase base name
                baseName = baseName.ToLowerInvariant();
            }

            if ((flags & 0x10) != 0) { // lowercase extension
                extension = extension.ToLowerInvariant();
            }

            return extension.Length > 0 ? baseName + Messages.Dot() + extension : baseName;
        }

        /// <summary>
        /// Sets Caption to the long name when one can be rebuilt. For a deleted entry it also
        /// rebuilds Label with the recovered first character and records in Cached whether the long
        /// name was cut off. With no long name, both short names stay.
        /// </summary>
        private void ApplyLongName(ReaderOptions entry, byte[] data, int start, int shortEntry) {
            string longName = ReadLongName(data, start, shortEntry, out int firstChar, out bool truncated);
            if (longName == null)
                return;

            if (data[shortEntry] == 0xE5) { // recover the deleted first character of the short name
                entry.Label = BuildShortName(data, shortEntry, firstChar, false, data[shortEntry + 0xC]);
                entry.Cached = truncated;
            }

            entry.Caption = longName;
        }

        /// <summary>
        /// Rebuilds a long name from the run of long-name entries between start and the short
        /// entry, walking backwards. For example, a 15-character name has sequence 1 just before
        /// the short entry and 0x42 before that. Each part must match the deleted state and the
        /// checksum byte of the part nearest the short entry. Each part yields 13 UTF-16
        /// characters. It returns null when nothing matches.
        /// </summary>
        internal static string ReadLongName(byte[] data, int start, int shortEntry, out int firstChar, out bool truncated) {
            firstChar = -1;
            truncated = false;
            if (start < 0 || shortEntry - 0x20 < start) return null;

            bool deleted = data[shortEntry] == 0xE5;
            byte checksum = data[shortEntry - 0x20 + 0x0D];

            List<byte> nameBytes = new List<byte>();

            bool complete = false;
            int index = 1;
            for (int i = shortEntry - 0x20; i >= start; i -= 0x20) { // go in reverse through the directory entries
                // Live parts must carry sequence numbers 1, 2, 3 and so on counting back from the
                // short entry; deleted parts have lost that byte, so only the checksum ties them
                // together.
                if ((data[i] == 0xE5) != deleted || data[i + 0x0D] != checksum || (!deleted && (data[i] & 0x1F) != index))
                    break;

                for (int b = 1; b < 11; b++) { // first 5 characters
                    nameBytes.Add(data[i + b]);
                }

                for (int b = 0x0E; b < 0x1A; b++) { // next 6 characters
                    nameBytes.Add(data[i + b]);
                }

                for (int b = 0x1C; b < 0x20; b++) { // last 2 characters
                    nameBytes.Add(data[i + b]);
                }

                index++;
                // For live names, the 0x40 flag marks the last part. For deleted names, a 0x0000
                // character marks it instead.
                if (!deleted && (data[i] & 0x40) != 0) { // last entry
                    complete = true;
                    break;
                }
                if (deleted && HasNameTerminator(data, i)) { // a null character means we are at the end of the name
                    complete = true;
                    break;
                }

                if (index > 20) // too many entries
                    break;
            }

            if (nameBytes.Count == 0) return null;

            string name = Encoding.Unicode.GetString(nameBytes.ToArray());
            int nullIndex = name.IndexOf('\0');
            if (nullIndex >= 0) {
                name = name.Substring(0, nullIndex);
            }

            name = name.Replace(Messages.NameFillChar(), Messages.Empty());

            if (name.Length == 0) return null;

            // For deleted names, the first short-name byte is recovered from the checksum. The
            // long name is rejected if it does not start with that character. If the end of the
            // name was not found and its extension differs from the short one, a marker and the
            // short extension are appended, and truncated is set.
            if (deleted) {
                firstChar = FindDeletedFirstChar(data, shortEntry, checksum);
                if (firstChar == 0x05)
                    firstChar = 0xE5;

                if (!FirstCharMatches(firstChar, name)) {
                    firstChar = -1;
                    return null;
                }

                if (!complete && !ExtensionMatches(name, data, shortEntry)) {
                    // the name may be cut off, so append the short extension
                    string shortExtension = Encoding.ASCII.GetString(data, shortEntry + 0x08, 3).Trim();
                    name = name.TrimEnd() + Messages.TruncatedNameMarker() + (shortExtension.Length > 0 ? Messages.Dot() + shortExtension : Messages.Empty());
                    truncated = true;
                }
            } else if (Checksum(data, shortEntry, 11) != checksum || !complete) {
                return null;
            }

            return name;
        }

        private static bool HasNameTerminator(byte[] data, int offset) {
            // These are the byte offsets of the 13 UTF-16 characters within a long-name entry; a
            // 00 00 pair in any of them ends the name.
            foreach (int pos in new int[] { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 }) {
                if (data[offset + pos] == 0 && data[offset + pos + 1] == 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries every value for the first short-name byte. The checksum turns that byte into the
        /// result through steps that are each one-to-one on bytes, so exactly one value matches and
        /// the loop always returns it before the -1 fallback.
        /// </summary>
        private static int FindDeletedFirstChar(byte[] data, int offset, byte checksum) {
            byte[] name = new byte[11];
            Array.Copy(data, offset, name, 0, 11);

            // try each first byte until the checksum matches
            for (int i = 0; i < 256; i++) {
                name[0] = (byte)i;
                if (Checksum(name, 0, 11) == checksum) {
                    return i;
                }
            }

            return -1;
        }

        private static bool FirstCharMatches(int firstChar, string longName) {
            // Leading spaces and dots are dropped before comparing, matching how the first
            // short-name character is derived. A first character above 127 accepts any high byte
            // or '_'. Otherwise the uppercase character is expected, or '_' if it is not allowed.
            // For example, "report.doc" expects 'R'.
            string trimmed = longName.TrimStart(new char[] { ' ', '.' });
            if (trimmed.Length == 0 || firstChar < 0) return false;

            char first = trimmed[0];
            if (first >= 128) return firstChar >= 128 || firstChar == '_';

            char upper = char.ToUpperInvariant(first);
            int expected = !IsAllowedNameChar(upper) ? '_' : upper;

            return firstChar == expected;
        }

        /// <summary>
        /// Rebuilds the 3-character short extension from the text after the long name's last dot:
        /// uppercase, without spaces or dots, with disallowed or non-ASCII characters as '_'. For
        /// example, "archive.tar.gz" gives "GZ". A name whose only dot is its first character has
        /// no extension here.
        /// </summary>
        private static bool ExtensionMatches(string longName, byte[] data, int shortEntry) {
            string shortExtension = Encoding.ASCII.GetString(data, shortEntry + 0x08, 3).Trim();

            int dot = longName.LastIndexOf('.');
            string extension = dot > 0 ? longName.Substring(dot + 1) : Messages.Empty();

            // encode the extension as it would appear in the short entry
            StringBuilder encoded = new StringBuilder();
            string upper = extension.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++) {
                char c = upper[i];

                if (c == ' ' || c == '.')
                    continue;

                encoded.Append(c < 128 && IsAllowedNameChar(c) ? c : '_');

                if (encoded.Length == 3)
                    break;
            }

            return encoded.ToString() == shortExtension;
        }

        /// <summary>
        /// Deleted FAT32 entries can lose the high word of their first cluster, leaving bits 16–27
        /// zero. This tries every cluster that shares the low word, spaced 65536 apart up to
        /// maxCluster, scores each one, and moves Offset to the best. Files with size 0 are
        /// skipped, and nothing changes when only one candidate exists.
        /// </summary>
        private void RelocateOrphan(ReaderOptions entry, ReaderOptions parent) {
            // only deleted FAT32 entries whose high word of the first cluster was cleared
            if (fatBits != 32 || !entry.IsExpanded() || (entry.Offset & 0xFFF0000) != 0)
                return;

            long lowWord = entry.Offset & 0xFFFF;
            if (entry.Policy != Mode.Low && entry.Size == 0) {
                return;
            }

            // all clusters that share the low word
            List<long> candidates = new List<long>();
            for (long c = lowWord; c <= maxCluster; c += 65536) {
                if (c >= 2) candidates.Add(c);
            }

            if (candidates.Count <= 1) {
                return;
            }

            // clusters used near this entry
            List<long> nearby = new List<long>();
            // The parent's cluster and the clusters of its siblings serve as reference points.
            // Relocated siblings (Verbose) and deleted siblings whose high word is still zero are
            // left out, since their positions are guesses.
            if (parent != null) {
                if (IsValidCluster(parent.Offset)) {
                    nearby.Add(parent.Offset);
                }
                foreach (ReaderOptions sibling in parent.Children ?? new List<FolderItem>()) {
                    if (sibling != entry && IsValidCluster(sibling.Offset) && !sibling.Verbose) {
                        if (!sibling.IsExpanded() || (sibling.Offset & 0xFFF0000) != 0)
                            nearby.Add(sibling.Offset);
                    }
                }
            }

            List<FormatDescriptor> formats = entry.Policy == Mode.Unset ? FindFormatsByExtension(entry.Caption) : null;

            // Free space is sampled over the first 1 to 64 clusters a file would need.
            long sampleClusters = Math.Max(1, Math.Min(64, ClustersFor(entry.Size)));
            long best = lowWord;
            int bestScore = int.MinValue, bestCount = 0;

            foreach (long candidate in candidates) {
                int score = 0;

                // Allocated clusters, and clusters already known as directory contents, lose 1000
                // each. A directory candidate gains 10000 if its "." entry points to itself. A
                // file candidate gains up to 50 for free clusters and 5000 if its first sector
                // matches a format for the name's extension.
                if (IsAllocated(candidate))
                    score -= 1000;

                if (deletedDirectoryClusters.Get(candidate) || readDirectoryClusters.Contains(candidate))
                    score -= 1000;

                if (entry.Policy == Mode.Low) {
                    if (IsDirectoryCluster(candidate, -1, true))
                        score += 10000;
                } else {
                    // prefer free clusters following the candidate
                    long free = 0;
                    for (long i = 0; i < sampleClusters && IsValidCluster(candidate + i); i++) {
                        if (!IsAllocated(candidate + i))
                            free++;
                    }

                    score += (int)(50 * free / sampleClusters);

                    if (formats != null && formats.Count > 0 && ClusterMatchesFormat(candidate, formats))
                        score += 5000;
                }

                if (nearby.Count > 0) {
                    // closer to related clusters is more likely
                    long distance = long.MaxValue;
                    foreach (long other in nearby)
                        distance = Math.Min(distance, Math.Abs(other - candidate));
                    // Closeness adds up to 200 points, falling by 10 per doubling of distance and
                    // never going below zero. For example, a distance of 1023 gives log2(1024) =
                    // 10, so the bonus is 100.
                    score += 200 - (int)Math.Min(200d, 10d * Math.Log2(1 + distance));
                }

                if (score > bestScore) {
                    bestScore = score;
                    best = candidate;
                    bestCount = 1;
                } else if (score == bestScore) {
                    bestCount++;
                }
            }

            entry.Offset = best;
            entry.Verbose = true;
            // On a tie, the first highest candidate is kept. The result is flagged as uncertain on
            // a tie or when no strong signal (a dot-entry or format match) brought the score to
            // 1000.
            entry.Trace = bestCount > 1 || bestScore < 1000; // result is uncertain

            if (entry.Trace)
                EndianConverter.Log(Messages.AmbiguousCluster() + entry.Caption + Messages.ClusterLabel() + best);
        }

        /// <summary>
        /// Returns null when the name has no extension or ends in a dot. Otherwise it returns every
        /// registered descriptor whose extension list contains the lowercase extension, which may
        /// be an empty list.
        /// </summary>
        private static List<FormatDescriptor> FindFormatsByExtension(string name) {
            int dot = name.LastIndexOf('.');

            if (dot < 0 || dot == name.Length - 1) {
                return null; // no extension
            }

            string extension = name.Substring(dot + 1).ToLowerInvariant();
            List<FormatDescriptor> formats = new List<FormatDescriptor>();

            foreach (FormatHandler handler in FormatRegistry.Handlers()) {
                foreach (FormatDescriptor descriptor in handler.Descriptors()) {
                    if (descriptor.Extensions().Contains(extension)) {
                        formats.Add(descriptor);
                    }
                }
            }

            return formats;
        }

        /// <summary>
        /// Reads at least 512 bytes at the cluster's start and asks each descriptor's owner to
        /// identify them. Read or identify errors count as no match.
        /// </summary>
        private bool ClusterMatchesFormat(long cluster, List<FormatDescriptor> formats) {
            byte[] buffer = new byte[Math.Max(bytesPerSector, 512)];

            try {
                lock (GetReader()) {
                    GetReader().Seek(ReadDataOffset(cluster));
                    GetReader().Read(buffer, 0, buffer.Length);
                }

                foreach (FormatDescriptor descriptor in formats) {
                    if (descriptor.owner.Identify(buffer, null, 0) != null) {
                        return true;
                    }
                }
            } catch {
            }

            return false;
        }

        public override string GetPath(FolderItem node) {
            // DefaultTitle is the parent path ending in a separator, set by ProcessDirectory or
            // RecoverOrphanDirectory.
            return node.DefaultTitle;
        }

        public override long GetEntryOffset(FolderItem node) {
            ReaderOptions entry = (ReaderOptions)node;
            // Limit holds the on-disk position of the entry's own directory record, set by
            // ReadDirectory, or -1 when it could not be mapped.
            if (!IsValidCluster(entry.Offset) && entry.Limit >= 0) // use the position of the directory entry for damaged entries
                return entry.Limit;
            return ReadDataOffset(entry.Offset);
        }

        // cluster -> byte offset
        public override long ReadDataOffset(long cluster) {
            // Clusters are numbered from 2. For example, with dataOffset 1048576 and 4096-byte
            // clusters, cluster 5 starts at 1048576 + 3 × 4096 = 1060864.
            return dataOffset + (cluster - 2) * GetClusterSize();
        }

        public override bool IsDirectory(FolderItem node) {
            return ((ReaderOptions)node).Policy == Mode.Low;
        }

        public override bool IsFolderNode(FolderItem node) {
            return ((ReaderOptions)node).Policy == Mode.Medium;
        }

        /// <summary>
        /// A full scan. It resets the entry list and the tracking sets, reads the root while
        /// recording its clusters, walks live directories depth-first, then loads the queued
        /// deleted directories and finally flags overwritten deleted files. Errors are logged, and
        /// the completion and progress callbacks still run afterwards.
        /// </summary>
        public override void ScanVolume() {
            progressHandler(Messages.Empty(), 0, DiskDigger.ProgressStage.Started);

            ResetEntries();

            readDirectoryClusters.Clear();
            pathByCluster.Clear();
            deletedEntriesInLiveDirectories.Clear();

            try {
                root.DefaultTitle = Messages.Empty();

                List<long> clustersRead = new List<long>();
                ReadDirectory(root, clustersRead, false);

                foreach (long cluster in clustersRead) {
                    readDirectoryClusters.Add(cluster);
                    visitedClusters.Set(cluster, true);
                    deletedDirectoryClusters.Set(cluster, true);
                }

                // Key 0 covers ".." entries that point to the root as cluster 0; on FAT32 the real
                // root cluster is mapped as well.
                pathByCluster[0] = EndianConverter.PathSeparator.ToString();
                if (fatBits == 32)
                    pathByCluster[root.Offset] = EndianConverter.PathSeparator.ToString();

                Queue<(ReaderOptions, ReaderOptions)> deletedDirectories = new Queue<(ReaderOptions, ReaderOptions)>();

                ProcessDirectory(root, 0, deletedDirectories);

                // Deleted directories are handled only after all live ones, so
                // readDirectoryClusters and the cluster bitmaps already cover live data when
                // RelocateOrphan scores candidates. Deleted subdirectories found inside them are
                // added to the same queue and handled in turn.
                while (deletedDirectories.Count > 0) {
                    (ReaderOptions deleted, ReaderOptions parent) = deletedDirectories.Dequeue();
                    if (TryLoadDeletedDirectory(deleted, parent)) {
                        ProcessDirectory(deleted, 1, deletedDirectories);
                    }
                }

                MarkOverwrittenEntries();
            } catch (Exception ex) {
                EndianConverter.Log(Messages.ScanError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }

            completedHandler(GetResults());
            progressHandler(Messages.Empty(), 100, DiskDigger.ProgressStage.Finished);
        }

        /// <summary>
        /// RelocateOrphan runs first because it may change Offset. The directory is loaded only if
        /// its cluster is valid, not already read, and starts with "." pointing to itself and ".."
        /// pointing to the parent, which is 0 for the root. Its clusters are marked visited but not
        /// set in deletedDirectoryClusters.
        /// </summary>
        private bool TryLoadDeletedDirectory(ReaderOptions directory, ReaderOptions parent) {
            RelocateOrphan(directory, parent);

            if (!IsValidCluster(directory.Offset) || readDirectoryClusters.Contains(directory.Offset)) {
                return false;
            }

            long parentCluster = parent == root ? 0 : parent.Offset;
            if (!IsDirectoryCluster(directory.Offset, parentCluster, true)) {
                return false;
            }

            List<long> clustersRead = new List<long>();
            ReadDirectory(directory, clustersRead, false);

            foreach (long cluster in clustersRead) {
                readDirectoryClusters.Add(cluster);
                visitedClusters.Set(cluster, true);
            }

            return true;
        }

        /// <summary>
        /// Assigns each child its path and walks the tree depth-first, stopping below depth 128.
        /// Files are added to the results. Live subdirectories are read and recursed into. Deleted
        /// subdirectories are queued together with their parent. Volume-label entries are neither
        /// added nor followed.
        /// </summary>
        private void ProcessDirectory(ReaderOptions directory, int depth, Queue<(ReaderOptions, ReaderOptions)> deletedDirectories) {
            if (directory.Children == null)
                return;

            if (depth > 128) // entries shouldn't be that deep
                return;

            // The root has an empty title and caption, so its path is just the separator, and each
            // level appends its caption and another separator.
            string path = directory.DefaultTitle + directory.Caption + EndianConverter.PathSeparator;

            if (directory != root && IsValidCluster(directory.Offset))
                pathByCluster[directory.Offset] = path;

            for (int i = 0; i < directory.Children.Count; i++) {
                ReaderOptions entry = (ReaderOptions)directory.Children[i];
                entry.DefaultTitle = path;

                // Children of a Compressed directory inherit the flag when they are live,
                // allocated and not already claimed. GetChain and ReadDirectoryData then follow
                // their FAT links.
                if (directory.Compressed && !entry.IsExpanded() && IsValidCluster(entry.Offset) && IsAllocated(entry.Offset) && !deletedDirectoryClusters.Get(entry.Offset)) {
                    entry.Compressed = true;
                }

                if (directory.IsExpanded())
                    entry.SetExpanded(true);

                if (entry.DefaultTitle.ToLower().Contains(Messages.MarkedPathFragment()))
                    entry.SetMarked(true);

                if (entry.Policy == Mode.Unset) {
                    // Deleted files in live directories may get a relocated cluster and are
                    // remembered so that MarkOverwrittenEntries can check them once the scan is
                    // done.
                    if (entry.IsExpanded()) {
                        RelocateOrphan(entry, directory);
                        deletedEntriesInLiveDirectories.Add(entry);
                    }

                    MarkClusters(entry, null);
                    AddEntry(entry);
                } else if (entry.Policy == Mode.Low) {
                    if (entry.IsExpanded()) {
                        // deleted directories are analyzed after the live ones
                        deletedDirectories.Enqueue((entry, directory));
                    } else if (IsValidCluster(entry.Offset) && !readDirectoryClusters.Contains(entry.Offset) && IsDirectoryCluster(entry.Offset, -1, false)) {
                        // A false return from the progress handler stops only this directory's
                        // remaining children; callers further up keep going.
                        if (IsReportingProgress() && !progressHandler(Messages.ScanningDirectory() + entry.Caption, i * 100d / directory.Children.Count, DiskDigger.ProgressStage.Running))
                            return;

                        try {
                            List<long> clustersRead = new List<long>();
                            ReadDirectory(entry, clustersRead, false);

                            foreach (long cluster in clustersRead) {
                                readDirectoryClusters.Add(cluster);
                                visitedClusters.Set(cluster, true);
                                deletedDirectoryClusters.Set(cluster, true);
                            }

                            ProcessDirectory(entry, depth + 1, deletedDirectories);
                        } catch (Exception ex) {
                            EndianConverter.Log(Messages.SubdirectoryError() + ex.Message);
                            EndianConverter.Log(ex.StackTrace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A deleted file is marked Missing when its first cluster is set in
        /// deletedDirectoryClusters. If its cluster is not valid, it is marked Missing when it has
        /// a nonzero size, since its data cannot be located.
        /// </summary>
        private void MarkOverwrittenEntries() {
            foreach (ReaderOptions entry in deletedEntriesInLiveDirectories) {
                if (IsValidCluster(entry.Offset) ? deletedDirectoryClusters.Get(entry.Offset) : entry.Size > 0)
                    entry.Kind = EntryKind.Missing;
            }
        }

        /// <summary>
        /// Works on sectors that begin a cluster in the data area. For example, with dataOffset
        /// 1048576 and 4096-byte clusters, offset 1060864 maps to (12288 / 4096) + 2 = cluster 5. A
        /// cluster that begins a self-referencing directory not yet read is recovered as a lost
        /// directory. An allocated chain start not reached through any entry is carved when a
        /// format handler recognises its data.
        /// </summary>
        public override void ProcessRawSector(long offset, byte[] data, int length) {
            long cluster = offset - dataOffset;

            // only the start of a cluster in the data region
            if (cluster < 0 || cluster % GetClusterSize() != 0)
                return;

            cluster /= GetClusterSize();
            cluster += 2;

            if (!IsValidCluster(cluster)) {
                return;
            }

            // look for lost directories
            if (!readDirectoryClusters.Contains(cluster) && length >= 64 && HasDotEntries(data, cluster, -1, true)) {
                try {
                    RecoverOrphanDirectory(cluster, ReadFirstCluster(data, 32));
                } catch (Exception ex) {
                    EndianConverter.Log(Messages.OrphanDirectoryError() + ex.Message);
                    EndianConverter.Log(ex.StackTrace);
                }
            }

            if (visitedClusters.Get(cluster)) { // already reached through a directory entry
                return;
            }

            if (!IsAllocated(cluster)) {
                return;
            }

            // Built once per instance: every cluster that is the target of a FAT link is set, so a
            // clear bit means nothing points to that cluster.
            if (chainedClusters == null) {
                chainedClusters = new ClusterBitmap(fatEntryCount);
                for (long c = 2; c <= maxCluster; c++) {
                    long next = ReadLocalOffset(c);
                    if (IsValidCluster(next))
                        chainedClusters.Set(next, true);
                }
            }

            // only clusters that start a chain
            if (chainedClusters.Get(cluster))
                return;

            try {
                foreach (FormatHandler handler in FormatRegistry.Handlers()) {
                    FormatDescriptor descriptor = handler.Identify(data, null, 0);

                    if (descriptor != null) {
                        // GetEntryAt sizes the entry from its FAT chain. The first handler whose
                        // Identify returns a descriptor supplies the name and filter, and the loop
                        // stops there.
                        ReaderOptions entry = (ReaderOptions)GetEntryAt(cluster, false);
                        entry.SetExpanded(true);

                        entry.Filter = descriptor;
                        entry.Caption = descriptor.owner.GetOutputName(entry) + Messages.Dot() + descriptor.Name();
                        entry.Label = entry.Caption;
                        entry.Kind = EntryKind.Orphaned;

                        AddEntry(entry);
                        MarkClusters(entry, null);
                        break;
                    }
                }
            } catch (Exception ex) {
                EndianConverter.Log(Messages.CarveError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds a directory node for a lost cluster and loads its contents with strict entry
        /// checks. It is marked deleted when the cluster is free and Compressed when the cluster is
        /// allocated, so a live chain is followed. Its path comes from the ".." cluster when that
        /// is known, and otherwise from a lost-files folder. Its subtree is then processed like a
        /// scan.
        /// </summary>
        private void RecoverOrphanDirectory(long cluster, long parentCluster) {
            ReaderOptions directory = new ReaderOptions(this);
            directory.Offset = cluster;
            directory.Policy = Mode.Low;
            directory.TotalBytes = ReadDataOffset(cluster);
            directory.SetExpanded(!IsAllocated(cluster));
            directory.Caption = directory.Label = Messages.OrphanDirectoryPrefix() + cluster.ToString() + Messages.OrphanDirectorySuffix();
            directory.Kind = EntryKind.Orphaned;
            directory.Compressed = !directory.IsExpanded();

            if (!pathByCluster.TryGetValue(parentCluster, out string parentPath))
                parentPath = EndianConverter.PathSeparator + Messages.LostFilesFolder() + EndianConverter.PathSeparator;

            directory.DefaultTitle = parentPath;

            List<long> clustersRead = new List<long>();
            ReadDirectory(directory, clustersRead, true);

            foreach (long c in clustersRead) {
                readDirectoryClusters.Add(c);
                visitedClusters.Set(c, true);
            }

            // Set after reading, so ProcessDirectory marks every child as deleted, even when the
            // cluster is still allocated.
            directory.SetExpanded(true);

            Queue<(ReaderOptions, ReaderOptions)> deletedDirectories = new Queue<(ReaderOptions, ReaderOptions)>();

            ProcessDirectory(directory, 1, deletedDirectories);

            while (deletedDirectories.Count > 0) {
                (ReaderOptions deleted, ReaderOptions parent) = deletedDirectories.Dequeue();

                if (TryLoadDeletedDirectory(deleted, parent)) {
                    ProcessDirectory(deleted, 2, deletedDirectories);
                }
            }

            MarkOverwrittenEntries();
            // Cleared so that the entries checked here are not checked again by a later recovery.
            deletedEntriesInLiveDirectories.Clear();
        }

        /// <summary>
        /// Builds a file node at cluster e whose timestamps are the current time. Compressed makes
        /// GetChain follow FAT links, and Size is the chain length times the cluster size, capped
        /// at 256 MiB worth of clusters (65536 at 4096 bytes). When j is true, the chain's first
        /// cluster is checked for dot entries; if they are found, the node becomes a directory with
        /// size 0. Read errors are ignored.
        /// </summary>
        public override FolderItem GetEntryAt(long e, bool j = false) {
            ReaderOptions entry = new ReaderOptions(this);

            entry.CreatedOn = DateTime.Now;
            entry.ModifiedOn = entry.CreatedOn;
            entry.AccessedOn = entry.CreatedOn;
            entry.Offset = e;
            entry.Policy = Mode.Unset;
            entry.Compressed = true;
            entry.TotalBytes = ReadDataOffset(entry.Offset);

            List<long> chain = GetChain(entry, 256 * 1024 * 1024 / Math.Max(1, GetClusterSize())); // limit chains to 256 megabytes
            entry.Size = chain.Count * (long)GetClusterSize();

            if (j && chain.Count > 0) {
                // read the first cluster to determine if it is a directory
                byte[] buffer = new byte[64];

                try {
                    lock (GetReader()) {
                        GetReader().Seek(ReadDataOffset(chain[0]));
                        GetReader().Read(buffer, 0, buffer.Length);
                    }

                    if (HasDotEntries(buffer, e, -1, false)) {
                        entry.Policy = Mode.Low;
                        entry.Size = 0;
                    }
                } catch {
                }
            }

            return entry;
        }

        /// <summary>
        /// The long-name checksum of an 11-byte short name: rotate the running byte right by one
        /// bit, then add the next name byte modulo 256.
        /// </summary>
        private static byte Checksum(byte[] data, int offset, int length) {
            byte sum = 0;
            for (int i = offset; i < offset + length; i++) {
                sum = (byte)(((sum & 1) != 0 ? 0x80 : 0) + (sum >> 1) + data[i]);
            }
            return sum;
        }

        /// <summary>
        /// Only live volume-label entries count. The first one sets the label, and any later ones
        /// are appended after a separator.
        /// </summary>
        private void UpdateVolumeLabel(FolderItem entry) {
            if (IsFolderNode(entry) && !entry.IsExpanded()) {
                if (VolumeLabel == null || VolumeLabel.Equals(Messages.Empty())) {
                    VolumeLabel = entry.Caption;
                    return;
                }
                VolumeLabel = VolumeLabel + Messages.LabelSeparator() + entry.Caption;
            }
        }
    }
}
