/*
 * Reads an exFAT volume from a disk reader and lists both live and recoverable entries. The
 * constructor checks the boot sector, locates the active FAT and the cluster heap, and loads the
 * volume label, GUID and allocation bitmap from the root directory. ScanVolume walks in-use
 * directories depth first and queues SetExpanded-flagged ones for a later breadth-first pass,
 * recording each file's clusters in usedClusters, and also in liveClusters for unflagged entries,
 * so MarkOverwritten can flag files whose first cluster a live entry claims. ProcessRawSector
 * inspects single raw clusters against those sets to rebuild lost directories and carve unclaimed
 * chain heads. Every disk read locks the shared reader, which also guards the FAT cache.
 */
using Imaging;
using ApfsFormat;
using FileFormats;
using App.Views;
using Framework;
using DiskDigger;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Errors;

namespace ViewModels
{
	public class ExFatVolume : ZipDirectoryBase
	{
        private CompletedHandler completedHandler;
        private ProgressHandler progressHandler;
        private string oemName;
        private long partitionOffset;
        private long volumeLength;
        private long fatOffset;
        private long fatLength;
        private long clusterHeapOffset;
        private long clusterCount;
        /// <summary>
        /// Highest valid cluster number; numbering starts at 2, so 1000 clusters give the valid
        /// range 2 to 1001.
        /// </summary>
        private long lastCluster;
        private long rootDirectoryCluster;
        private long volumeSerialNumber;
        private int fileSystemRevision;
        private int volumeFlags;
        /// <summary>
        /// Either 0 or 1: selects the FAT copy and the matching allocation bitmap entry; it is 1
        /// only when two FATs exist and volume flag bit 0 is set.
        /// </summary>
        private int activeFat;
        private int numberOfFats;
        private int percentInUse;
        private byte bytesPerSectorShift;
        private byte sectorsPerClusterShift;
        private int bytesPerSector;
        private int sectorsPerCluster;
        /// <summary>
        /// Absolute byte offsets on the reader, computed after any adjustment of the volume start.
        /// </summary>
        private long clusterHeapStart;
        private long fatStart;
        /// <summary>
        /// One bit per cluster starting at cluster 2; stays null when the root has no usable bitmap
        /// entry, and IsClusterAllocated then falls back to FAT entries.
        /// </summary>
        private byte[] allocationBitmap;
        private VirtualEntry rootDirectory;
        /// <summary>
        /// Indexed directly by cluster number (sized lastCluster + 1); set for every cluster
        /// claimed by a parsed entry or directory.
        /// </summary>
        private ClusterBitmap usedClusters;
        /// <summary>
        /// Subset of the used clusters that are claimed by entries without the SetExpanded flag;
        /// MarkOverwritten tests pending files against it.
        /// </summary>
        private ClusterBitmap liveClusters;
        /// <summary>
        /// Built lazily by ProcessRawSector: marks each cluster that some FAT entry points to.
        /// </summary>
        private ClusterBitmap chainTargets;
        private string volumeGuid;
        /// <summary>
        /// FAT entries in blocks of 16384, keyed by cluster number shifted right by 14; read and
        /// written only under the reader lock.
        /// </summary>
        private readonly Dictionary<long, uint[]> fatCache;
        /// <summary>
        /// First cluster of the loaded allocation bitmap, or -1 when none was loaded.
        /// </summary>
        private long bitmapCluster;
        /// <summary>
        /// Clusters already parsed as directory data; keeps a directory from being parsed twice and
        /// ends strict directory reads.
        /// </summary>
        private readonly HashSet<long> directoryClusters;
        /// <summary>
        /// Files carrying the SetExpanded flag, gathered during a walk and checked by
        /// MarkOverwritten, which then empties the list.
        /// </summary>
        private readonly List<VirtualEntry> deletedFiles;

        /// <summary>
        /// Adds a handler without a lock: it combines the handler with the current delegate and
        /// publishes the result only if no other thread changed the field meanwhile, retrying
        /// otherwise.
        /// </summary>
        public override void AddCompletedHandler(CompletedHandler handler)
        {
            CompletedHandler eventHandler = this.completedHandler;
            CompletedHandler current;
            do
            {
                current = eventHandler;
                CompletedHandler value2 = (CompletedHandler)Delegate.Combine(current, handler);
                eventHandler = Interlocked.CompareExchange<CompletedHandler>(ref this.completedHandler, value2, current);
            }
            while (eventHandler != current);
        }

        /// <summary>
        /// Same lock-free retry loop as AddCompletedHandler.
        /// </summary>
        public override void AddProgressHandler(ProgressHandler handler)
        {
            ProgressHandler eventHandler = this.progressHandler;
            ProgressHandler current;
            do
            {
                current = eventHandler;
                ProgressHandler value2 = (ProgressHandler)Delegate.Combine(current, handler);
                eventHandler = Interlocked.CompareExchange<ProgressHandler>(ref this.progressHandler, value2, current);
            }
            while (eventHandler != current);
        }

        /// <summary>
        /// Builds the volume from the 512-byte boot sector at byte offset k of j; throws when the
        /// shifts or the geometry fail the checks below.
        /// </summary>
        public ExFatVolume(DiskReader j, long k) : base(j, k)
        {
            volumeGuid = Messages.Empty();
            fatCache = new Dictionary<long, uint[]>();
            bitmapCluster = -1L;
            directoryClusters = new HashSet<long>();
            deletedFiles = new List<VirtualEntry>();
            base.SetPartitionType(PartitionType.exFAT);
            this.SetHasFileSystem(true);
            byte[] array = new byte[512];
            // The reader is shared, so the seek and read run under its lock to stay paired.
            lock (j)
            {
                j.Seek(k);
                j.Read(array, 0, array.Length);
            }
            // Fields follow the exFAT boot sector layout; every multi-byte value is little-endian.
            oemName = Encoding.ASCII.GetString(array, 3, 8).Trim();
            partitionOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, 64));
            volumeLength = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, 72));
            fatOffset = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 80)));
            fatLength = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 84)));
            clusterHeapOffset = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 88)));
            clusterCount = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 92)));
            rootDirectoryCluster = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 96)));
            volumeSerialNumber = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 100)));
            fileSystemRevision = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(array, 104));
            volumeFlags = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(array, 106));
            this.bytesPerSectorShift = array[108];
            this.sectorsPerClusterShift = array[109];
            this.numberOfFats = (int)array[110];
            this.percentInUse = (int)array[112];
            // Sectors must be 512 to 4096 bytes (shift 9 to 12) and clusters at most 2^25 bytes;
            // for example, a sector shift of 9 allows a sectors-per-cluster shift up to 16.
            if (this.bytesPerSectorShift < 9 || this.bytesPerSectorShift > 12 || this.sectorsPerClusterShift > 25 - this.bytesPerSectorShift)
            {
                throw new Exception(Messages.ExFatBadShift());
            }
            // A zero cluster count, FAT offset or heap offset cannot describe a usable volume.
            if (this.clusterCount <= 0L || this.fatOffset == 0L || this.clusterHeapOffset == 0L)
            {
                throw new Exception(Messages.ExFatBadGeometry());
            }
            this.bytesPerSector = 1 << (int)this.bytesPerSectorShift;
            this.activeFat = ((this.numberOfFats == 2 && (this.volumeFlags & 1) > 0) ? 1 : 0);
            // Byte offset of the active FAT from the volume start; for example, FAT offset 128,
            // FAT length 1024, active FAT 1 and 512-byte sectors give (128 + 1024) * 512 = 589824.
            long num = (this.fatOffset + (long)this.activeFat * this.fatLength) * (long)this.bytesPerSector;
            // Twelve sectors is the size of the exFAT main boot region. If no FAT signature sits
            // at the expected place but one sits 12 sectors earlier, the start is moved back by
            // that much (6144 bytes with 512-byte sectors), as the sector read was the backup boot
            // sector.
            long num2 = 12L * (long)this.bytesPerSector;
            if (!this.IsFatSignatureAt((this.GetStartOffset() + num)) && this.GetStartOffset() >= num2 && this.IsFatSignatureAt((this.GetStartOffset() - num2 + num)))
            {
                EndianConverter.Log(string.Concat(Messages.ExFatOffsetAdjustPrefix(), GetStartOffset().ToString(), Messages.ExFatOffsetAdjustMiddle(), (GetStartOffset() - num2).ToString(), Messages.ExFatOffsetAdjustSuffix()));
                base.SetStartOffset(this.GetStartOffset() - num2);
            }
            // A mismatch with the recorded partition offset is only logged; the located start is
            // kept.
            if (this.partitionOffset != 0L && this.partitionOffset != this.GetStartOffset() / (long)this.bytesPerSector)
            {
                EndianConverter.Log(string.Concat(Messages.ExFatPartitionOffsetPrefix(), partitionOffset.ToString(), Messages.ExFatPartitionOffsetMiddle(), (GetStartOffset() / (long)this.bytesPerSector).ToString(), Messages.ExFatPartitionOffsetSuffix()));
            }
            if (this.bytesPerSector != j.SectorSize())
            {
                EndianConverter.Log(string.Concat(Messages.ExFatSectorSizePrefix(), bytesPerSector.ToString(), Messages.ExFatSectorSizeMiddle(), j.SectorSize().ToString()));
            }
            this.sectorsPerCluster = 1 << (int)this.sectorsPerClusterShift;
            this.SetClusterSize(this.sectorsPerCluster * this.bytesPerSector);
            this.lastCluster = this.clusterCount + 1L;
            // These positions depend on the start offset, so they must be computed after the
            // adjustment above.
            this.fatStart = this.GetStartOffset() + num;
            this.clusterHeapStart = this.GetStartOffset() + this.clusterHeapOffset * (long)this.bytesPerSector;
            this.usedClusters = new ClusterBitmap(this.lastCluster + 1L);
            this.liveClusters = new ClusterBitmap(this.lastCluster + 1L);
            // The root has no directory entry of its own, so a synthetic directory entry points at
            // its first cluster; ReadRootMetadata needs this and the cluster size set above.
            this.rootDirectory = new VirtualEntry(this);
            this.rootDirectory.Attributes = EntryAttributes.Directory;
            this.rootDirectory.Caption = Messages.Empty();
            this.rootDirectory.Offset = this.rootDirectoryCluster;
            ReadRootMetadata();
        }

        /// <summary>
        /// Tests whether the first two FAT entries at byte offset j hold the exFAT values
        /// 0xFFFFFFF8 and 0xFFFFFFFF; a failed read counts as no match.
        /// </summary>
        private bool IsFatSignatureAt(long j)
        {
            byte[] array = new byte[8];
            try
            {
                lock (GetReader())
                {
                    GetReader().Seek(j);
                    GetReader().Read(array, 0, array.Length);
                }
            }
            catch
            {
                return false;
            }
            return EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 0)) == 4294967288u && EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 4)) == uint.MaxValue;
        }

        /// <summary>
        /// Scans the root directory's 32-byte entries once for the volume label (type 0x83), the
        /// volume GUID (0xA0) and the allocation bitmap (0x81), stopping at the first type-0 end
        /// marker.
        /// </summary>
        private void ReadRootMetadata()
        {
            byte[] array = this.ReadDirectoryData(this.rootDirectory, new List<long>(), false);
            for (int i = 0; i + 32 <= array.Length; i += 32)
            {
                byte b = array[i];
                if (b == 0)
                {
                    break;
                }
                if ((int)b == 131)
                {
                    // The character count is capped at 11 UTF-16 units, the label field's
                    // capacity.
                    int num = Math.Min((int)array[i + 1], 11);
                    if (num > 0)
                    {
                        this.VolumeLabel = Encoding.Unicode.GetString(array, i + 2, 2 * num).Replace(Messages.NullCharacter(), Messages.Empty());
                    }
                }
                else
                {
                    if ((int)b == 160)
                    {
                        this.volumeGuid = new Guid(array.AsSpan(i + 6, 16)).ToString();
                    }
                    else
                    {
                        // Only the first bitmap entry whose flag bit 0 matches the active FAT is
                        // taken, since a volume with two FATs has one bitmap for each.
                        if ((int)b == 129 && this.allocationBitmap == null && (int)(array[i + 1] & 1) == this.activeFat)
                        {
                            long num2 = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, i + 20)));
                            long num3 = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, i + 24));
                            // The bitmap must start in a valid cluster, cover every cluster at one
                            // bit each rounded up (1000 clusters need 125 bytes), and be at most
                            // 512 MiB.
                            if (this.IsValidCluster(num2) && num3 > 0L && num3 >= (this.clusterCount + 7L) / 8L && num3 <= 536870912L)
                            {
                                try
                                {
                                    // A temporary entry lets ExtractEntry follow the bitmap's
                                    // cluster chain.
                                    VirtualEntry em = new VirtualEntry(this);
                                    em.Offset = num2;
                                    em.Size = num3;
                                    using (MemoryStream memoryStream = new MemoryStream())
                                    {
                                        this.ExtractEntry(em, memoryStream, 0uL);
                                        if (memoryStream.Length >= (this.clusterCount + 7L) / 8L)
                                        {
                                            this.allocationBitmap = memoryStream.ToArray();
                                            this.bitmapCluster = num2;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed read leaves the bitmap null, and allocation checks
                                    // then use FAT entries.
                                    EndianConverter.Log(Messages.ExFatBitmapError() + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            if (this.allocationBitmap == null)
            {
                EndianConverter.Log(Messages.ExFatBitmapMissing());
            }
        }

        /// <summary>
        /// Volume length is counted in sectors; when it is zero, the size is estimated from the
        /// cluster heap alone.
        /// </summary>
        public override long GetVolumeSize()
        {
            if (this.volumeLength > 0L)
            {
                return (long)this.bytesPerSector * this.volumeLength;
            }
            return this.clusterCount * this.GetClusterSize();
        }

        public override void WriteProperties(PropertyWriter j)
        {
            base.WriteProperties(j);
            j.Add(Messages.OemNameLabel(), this.oemName);
            j.Add(Messages.BytesPerSectorLabel(), this.bytesPerSector, true);
            j.Add(Messages.SectorsPerClusterLabel(), this.sectorsPerCluster, true);
            j.Add(Messages.ClusterCountLabel(), this.clusterCount, true);
            j.Add(Messages.PartitionOffsetLabel(), this.partitionOffset, true);
            j.Add(Messages.VolumeLengthLabel(), this.volumeLength, true);
            j.Add(Messages.FatOffsetLabel(), this.fatOffset, true);
            j.Add(Messages.FatLengthLabel(), this.fatLength, true);
            j.Add(Messages.ClusterHeapOffsetLabel(), this.clusterHeapOffset, true);
            j.Add(Messages.RootDirectoryClusterLabel(), this.rootDirectoryCluster, true);
            j.Add(Messages.BitmapClusterLabel(), this.bitmapCluster, true);
            j.Add(Messages.SerialNumberLabel(), this.volumeSerialNumber, true);
            if (this.volumeGuid.Length > 0)
            {
                j.Add(Messages.VolumeGuidLabel(), this.volumeGuid);
            }
            j.Add(Messages.FileSystemRevisionLabel(), this.fileSystemRevision, true);
            j.Add(Messages.VolumeFlagsLabel(), this.volumeFlags, true);
            j.Add(Messages.ActiveFatLabel(), this.activeFat, true);
            j.Add(Messages.BytesPerSectorShiftLabel(), this.bytesPerSectorShift, true);
            j.Add(Messages.SectorsPerClusterShiftLabel(), this.sectorsPerClusterShift, true);
            j.Add(Messages.NumberOfFatsLabel(), this.numberOfFats, true);
            j.Add(Messages.PercentInUseLabel(), this.percentInUse, true);
        }

        /// <summary>
        /// Parses a directory's entries on demand; when the directory itself carries the
        /// SetExpanded flag, every child gets it as well.
        /// </summary>
        public override void LoadChildren(FolderItem j)
        {
            if (this.IsDirectory(j))
            {
                this.LoadChildren((VirtualEntry)j, false);
                if (((DiskViewModel)j).IsExpanded() && j.Children != null)
                {
                    foreach (FolderItem child in j.Children)
                    {
                        ((DiskViewModel)child).SetExpanded(true);
                    }
                }
            }
        }

        private bool IsValidCluster(long j)
        {
            return j >= 2L && j <= this.lastCluster;
        }

        /// <summary>
        /// Out-of-range numbers count as allocated, so chain searches never pick them. With a
        /// bitmap, bit (cluster - 2) is tested, so cluster 10 is bit 0 of byte 1; without a bitmap,
        /// any nonzero FAT entry counts as allocated.
        /// </summary>
        private bool IsClusterAllocated(long j)
        {
            if (!this.IsValidCluster(j))
            {
                return true;
            }
            if (this.allocationBitmap != null)
            {
                long index = j - 2L;
                return (this.allocationBitmap[index / 8L] & (1 << (int)(index % 8L))) != 0;
            }
            return this.ReadLocalOffset(j) != 0L;
        }

        /// <summary>
        /// Returns the raw FAT entry for cluster j, or 0xFFFFFFFF for numbers outside 0 to
        /// lastCluster.
        /// </summary>
        public override long ReadLocalOffset(long j)
        {
            if (j < 0L || j > this.lastCluster)
            {
                return 4294967295L;
            }
            // Entries load in blocks of 16384 (64 KiB); for example, cluster 20000 is block 1 at
            // index 20000 - 16384 = 3616.
            long num = j >> 14;
            long result;
            lock (GetReader())
            {
                uint[] array;
                if (!this.fatCache.TryGetValue(num, out array))
                {
                    // Once 1024 blocks are held, the whole cache is dropped at once.
                    if (this.fatCache.Count >= 1024)
                    {
                        this.fatCache.Clear();
                    }
                    long num2 = num << 14;
                    // The last block holds only entries up to lastCluster; with lastCluster 20000,
                    // block 1 holds 3617 entries.
                    int num3 = (int)Math.Min(16384L, this.lastCluster + 1L - num2);
                    byte[] array2 = new byte[num3 * 4];
                    GetReader().Seek(this.fatStart + num2 * 4L);
                    GetReader().Read(array2, 0, array2.Length);
                    array = new uint[num3];
                    for (int i = 0; i < num3; i++)
                    {
                        array[i] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array2, i * 4));
                    }
                    this.fatCache[num] = array;
                }
                result = (long)((ulong)array[(int)(j - (num << 14))]);
            }
            return result;
        }

        /// <summary>
        /// Returns up to k cluster numbers of an entry's data, starting at its first cluster; the
        /// list is empty when that cluster is invalid or k is not positive, and may be shorter than
        /// k.
        /// </summary>
        private List<long> GetClusterChain(VirtualEntry j, long k)
        {
            List<long> list = new List<long>();
            long num = j.Offset;
            if (!this.IsValidCluster(num) || k <= 0L)
            {
                return list;
            }
            // IsHidden3 entries (stream flag bit 1) are stored contiguously, so consecutive
            // cluster numbers are taken without reading the FAT.
            if (j.IsHidden3)
            {
                for (long num2 = num; num2 <= this.lastCluster; num2 += 1L)
                {
                    list.Add(num2);
                    if ((long)list.Count >= k)
                    {
                        break;
                    }
                }
                return list;
            }
            // Visited clusters stop a looping FAT chain from repeating.
            HashSet<long> hashSet = new HashSet<long>();
            // In-use or IsSystem entries trust FAT links; SetExpanded-flagged entries that are not
            // IsSystem may only move to clusters that the bitmap or FAT shows as free.
            bool flag = !((DiskViewModel)j).IsExpanded() || j.IsSystem;
            bool flag2 = false;
            for (;;)
            {
                list.Add(num);
                hashSet.Add(num);
                if ((long)list.Count >= k)
                {
                    break;
                }
                // Once the linear fallback starts, the FAT is not read again: 0 is never a valid
                // cluster, so each later step also searches forward.
                long num2 = flag2 ? 0L : this.ReadLocalOffset(num);
                // FAT values of 0xFFFFFFF7 and above are the bad-cluster and end-of-chain markers,
                // which end a trusted chain.
                if (flag && (ulong)num2 >= 4294967287uL)
                {
                    return list;
                }
                if (this.IsValidCluster(num2) && !hashSet.Contains(num2) && (flag || !this.IsClusterAllocated(num2)))
                {
                    num = num2;
                }
                else
                {
                    // Fallback: take the next cluster after the current one that is not yet in the
                    // list and, for untrusted entries, not allocated. For example, an untrusted
                    // entry at 100 needing 3 clusters, with FAT(100) = 0 and 101 allocated, yields
                    // 100, 102, 103.
                    flag2 = true;
                    long num3 = num + 1L;
                    while (this.IsValidCluster(num3) && (hashSet.Contains(num3) || (!flag && this.IsClusterAllocated(num3))))
                    {
                        num3 += 1L;
                    }
                    // Running past lastCluster ends the chain early.
                    if (!this.IsValidCluster(num3))
                    {
                        return list;
                    }
                    num = num3;
                }
            }
            return list;
        }

        /// <summary>
        /// Ceiling division: 5000 bytes with 4096-byte clusters need 2 clusters, and 0 bytes need
        /// 0.
        /// </summary>
        private long ClustersFor(long j)
        {
            return (j + this.GetClusterSize() - 1L) / this.GetClusterSize();
        }
        
        /// <summary>
        /// Copies the entry's data to k, at most length bytes when length is nonzero. Each cluster
        /// is copied whole except the last, which is cut to the bytes remaining; a chain shorter
        /// than the size leaves the output short.
        /// </summary>
        public override void ExtractEntry(FolderItem j, Stream k, ulong length)
        {
            VirtualEntry em = (VirtualEntry)j;
            long num = em.Size;
            if (length > 0uL && num > (long)length)
            {
                num = (long)length;
            }
            if (num <= 0L)
            {
                return;
            }
            List<long> clusters = this.GetClusterChain(em, this.ClustersFor(num));
            // The lock covers the whole copy, so no other reader can move the position between a
            // seek and its copy.
            lock (GetReader())
            {
                foreach (long num2 in clusters)
                {
                    int num3 = (num > (long)GetClusterSize()) ? GetClusterSize() : ((int)num);
                    GetReader().Seek(this.ReadDataOffset(num2));
                    GetReader().CopyTo(k, num3);
                    num -= (long)num3;
                    if (num <= 0L)
                    {
                        break;
                    }
                }
            }
            k.Flush();
        }

        /// <summary>
        /// Records the entry's clusters as used, and as live when the entry lacks the SetExpanded
        /// flag; with no list given, the chain is derived from the entry's size.
        /// </summary>
        private void MarkClusters(VirtualEntry j, IEnumerable<long> clusters = null)
        {
            if (clusters == null)
            {
                clusters = this.GetClusterChain(j, (j.Size > 0L) ? this.ClustersFor(j.Size) : 0L);
            }
            foreach (long i in clusters)
            {
                this.usedClusters.Set(i, true);
                if (!((DiskViewModel)j).IsExpanded())
                {
                    this.liveClusters.Set(i, true);
                }
            }
        }

        /// <summary>
        /// The heap begins at cluster 2; for example, heap start 1048576, 4096-byte clusters and
        /// cluster 5 give 1048576 + 3 * 4096 = 1060864.
        /// </summary>
        public override long ReadDataOffset(long j)
        {
            return this.clusterHeapStart + (j - 2L) * (long)this.GetClusterSize();
        }

        public override string GetPath(FolderItem j)
        {
            // Holds the parent path that ProcessChildren builds.
            return j.DefaultTitle;
        }

        /// <summary>
        /// Entries without a valid first cluster, such as empty files with cluster 0, report the
        /// byte position of their directory entry when it is known.
        /// </summary>
        public override long GetEntryOffset(FolderItem j)
        {
            VirtualEntry em = (VirtualEntry)j;
            if (!this.IsValidCluster(em.Offset) && em.StartOffset >= 0L)
            {
                return em.StartOffset;
            }
            return this.ReadDataOffset(em.Offset);
        }

        public override bool IsDirectory(FolderItem j)
        {
            return ((VirtualEntry)j).Attributes == EntryAttributes.Directory;
        }

        public override bool IsFolderNode(FolderItem j)
        {
            return false;
        }

        /// <summary>
        /// Reads a directory's clusters in chain order into one buffer and appends each cluster
        /// read to k, so ParseDirectory can map buffer positions back to disk. At most 256 MiB is
        /// read, and the root and entries with no size read until the chain ends or that cap is
        /// reached.
        /// </summary>
        private byte[] ReadDirectoryData(VirtualEntry j, List<long> k, bool l = false)
        {
            long num = (j == this.rootDirectory || j.Size <= 0L) ? 268435456L : Math.Min(j.Size, 268435456L);
            List<long> list = this.GetClusterChain(j, this.ClustersFor(num));
            byte[] result;
            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] array = new byte[this.GetClusterSize()];
                using (List<long>.Enumerator enumerator = list.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        long num2 = enumerator.Current;
                        // With l set, reading stops at the first cluster already parsed as a
                        // directory, so a flagged directory whose chain runs into known directory
                        // data does not list it twice.
                        if (l && this.directoryClusters.Contains(num2))
                        {
                            break;
                        }
                        lock (GetReader())
                        {
                            GetReader().Seek(this.ReadDataOffset(num2));
                            GetReader().Read(array, 0, array.Length);
                        }
                        memoryStream.Write(array, 0, array.Length);
                        k.Add(num2);
                    }
                }
                result = memoryStream.ToArray();
            }
            return result;
        }

        /// <summary>
        /// The second argument is ignored: parsing here is always non-strict, and clusters read are
        /// not recorded.
        /// </summary>
        public void LoadChildren(VirtualEntry j, bool k)
        {
            this.ParseDirectory(j, null, false);
        }

        /// <summary>
        /// Replaces j's children with entries parsed from its directory data. clustersRead receives
        /// the clusters read; k requires matching checksums and stops reading at known directory
        /// clusters.
        /// </summary>
        private void ParseDirectory(VirtualEntry j, List<long> clustersRead, bool k)
        {
            if (j.Children != null)
            {
                j.Children.Clear();
            }
            else
            {
                j.Children = new List<FolderItem>();
            }
            try
            {
                List<long> clusters = clustersRead ?? new List<long>();
                byte[] array = this.ReadDirectoryData(j, clusters, k);
                int num = array.Length / 32;
                bool b = false;
                int num2 = 0;
                while (num2 < num)
                {
                    int num3 = num2 * 32;
                    byte b2 = array[num3];
                    // A type-0 slot marks the end of the directory, but scanning goes on: later
                    // sets are parsed strictly and marked IsLinked with SetExpanded(true).
                    if (b2 == 0)
                    {
                        b = true;
                        num2++;
                        continue;
                    }
                    // Type 0x85 or 0x05 is a file entry set, in use or not.
                    if ((b2 & 127) == 5)
                    {
                        VirtualEntry em;
                        int num4 = this.ParseEntrySet(array, num3, num - num2, j, k || b, out em);
                        if (em != null)
                        {
                            em.StartOffset = OffsetOf(num3);
                            if (b)
                            {
                                em.IsLinked = true;
                                ((DiskViewModel)em).SetExpanded(true);
                            }
                            j.Children.Add(em);
                        }
                        // Skips the whole set, or just this slot when ParseEntrySet rejects it.
                        num2 += num4;
                        continue;
                    }
                    // Other benign primary entries (category bit 6 clear, importance bit 5 set)
                    // are skipped along with their secondary count, trusted only up to 17.
                    if ((b2 & 64) == 0 && (b2 & 32) > 0)
                    {
                        int num5 = (int)array[num3 + 1];
                        num2 += 1 + ((num5 <= 17) ? num5 : 0);
                        continue;
                    }
                    num2++;
                }

                // Maps a buffer position to a disk byte offset through the recorded clusters; with
                // 4096-byte clusters, position 4128 is 32 bytes into the second cluster read, and
                // -1 means no cluster was recorded there.
                long OffsetOf(int position)
                {
                    int index = position / this.GetClusterSize();
                    if (index >= clusters.Count)
                    {
                        return -1L;
                    }
                    return this.ReadDataOffset(clusters[index]) + position % this.GetClusterSize();
                }
            }
            catch (Exception ex)
            {
                // Children parsed before a failure stay in the list.
                EndianConverter.Log(Messages.ExFatDirectoryReadError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }
        }

        /// <summary>
        /// Checks the file entry set at byte k of j, with l slots available, and builds entry when
        /// it is complete. Returns the number of slots to skip: 1 on rejection, or the set length
        /// (secondary count + 1) otherwise.
        /// </summary>
        private int ParseEntrySet(byte[] j, int k, int l, VirtualEntry m, bool n, out VirtualEntry entry)
        {
            entry = null;
            // True when the primary's in-use bit 7 is clear.
            bool flag = (j[k] & 128) == 0;
            int num = (int)j[k + 1];
            // A file set needs at least a stream extension and one name entry, and must fit in the
            // slots left.
            if (num < 2 || num + 1 > l)
            {
                return 1;
            }
            int num2 = (num + 1) * 32;
            byte[] array = new byte[num2];
            Array.Copy(j, k, array, 0, num2);
            // The first secondary must be a stream extension (type code 0x40).
            if ((array[32] & 127) != 64)
            {
                return 1;
            }
            for (int i = 1; i <= num; i++)
            {
                byte b = array[i * 32];
                // Every secondary must have the secondary category bit 6 set and share the
                // primary's in-use state.
                if ((b & 64) == 0 || (((b & 128) == 0) != flag))
                {
                    return 1;
                }
            }
            ushort num3 = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(array, 2));
            // The checksum covers the type bytes as they were while in use, so for not-in-use sets
            // bit 7 is set again in this copy before checking; this also lets the name loop below
            // match 0xC1 for them.
            if (flag)
            {
                for (int i = 0; i <= num; i++)
                {
                    array[i * 32] = (byte)((int)array[i * 32] | 128);
                }
            }
            bool flag2 = ExFatVolume.EntrySetChecksum(array) == num3;
            // A bad checksum is tolerated only for in-use sets in non-strict mode.
            if (!flag2 && (flag || n))
            {
                return 1;
            }
            // File attributes from the primary entry; bit 4 marks a directory.
            int num4 = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(array, 4));
            int num5 = 32;
            // Stream extension fields: flags at +1, name length at +3, valid data length at +8,
            // first cluster at +20, data length at +24.
            byte b2 = array[num5 + 1];
            int num6 = (int)array[num5 + 3];
            long num7 = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, num5 + 8));
            long num8 = (long)((ulong)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, num5 + 20)));
            long num9 = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(array, num5 + 24));
            // Rejects a zero name length, a size outside 0 to the volume size, an invalid nonzero
            // first cluster, or data without a first cluster.
            if (num6 == 0 || num9 < 0L || num9 > this.GetVolumeSize() || (num8 != 0L && !this.IsValidCluster(num8)) || (num8 == 0L && num9 != 0L))
            {
                return 1;
            }
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 2; i <= num; i++)
            {
                // Each name entry (0xC1) holds 15 UTF-16 characters at offset 2, so a 20-character
                // name takes two entries, 30 characters, cut to 20 below.
                if (stringBuilder.Length >= num6)
                {
                    break;
                }
                int num10 = i * 32;
                if (array[num10] == 193)
                {
                    stringBuilder.Append(Encoding.Unicode.GetString(array, num10 + 2, 30));
                }
            }
            // A name shorter than its declared length yields no entry: the whole set is skipped
            // when the checksum matched, otherwise only this slot.
            if (stringBuilder.Length < num6)
            {
                if (!flag2)
                {
                    return 1;
                }
                return num + 1;
            }
            else
            {
                string caption = stringBuilder.ToString(0, num6);
                // Not-in-use sets get SetExpanded(true), and IsActive records whether the checksum
                // matched.
                entry = new VirtualEntry(this)
                {
                    Index = num4,
                    Attributes = ((num4 & 16) != 0) ? EntryAttributes.Directory : EntryAttributes.File
                };
                ((DiskViewModel)entry).SetExpanded(flag);
                entry.Caption = caption;
                entry.Offset = num8;
                // Stream flag bit 1 marks contiguous data with no FAT chain.
                entry.IsHidden3 = ((b2 & 2) != 0);
                entry.Size = num9;
                entry.Size4 = num7;
                entry.IsActive = flag2;
                // Create, modify and access timestamps sit at 8, 12 and 16, with 10 ms increments
                // at 20 and 21 (none for access) and UTC offsets at 22 to 24.
                entry.CreatedOn = ExFatVolume.ReadTimestamp(array, 8, array[20], array[22]);
                entry.ModifiedOn = ExFatVolume.ReadTimestamp(array, 12, array[21], array[23]);
                entry.AccessedOn = ExFatVolume.ReadTimestamp(array, 16, 0, array[24]);
                return num + 1;
            }
        }

        /// <summary>
        /// Decodes a 32-bit DOS date and time (date in the high half) plus the 10 ms increment l,
        /// then applies the UTC offset byte m when its valid bit 7 is set.
        /// </summary>
        private static DateTime ReadTimestamp(byte[] j, int k, byte l, byte m)
        {
            uint num = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(j, k));
            DateTime result = ZipDirectoryBase.ParseDosDateTime((ushort)(num >> 16), (ushort)(num & 65535u), l);
            if (result.Ticks > 0L && (m & 128) != 0)
            {
                // Bits 0 to 6 are a signed count of 15-minute steps: 0xFC gives 124 - 128 = -4, so
                // 60 minutes are added to reach UTC, while 0x84 gives 4 and subtracts 60.
                int quarters = ((m & 64) != 0) ? ((m & 127) - 128) : (m & 127);
                try
                {
                    // If the shift leaves the DateTime range, the exception is swallowed and the
                    // unshifted value is returned.
                    result = DateTime.SpecifyKind(result.AddMinutes((double)(-15 * quarters)), DateTimeKind.Utc);
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Entry set checksum: rotate the 16-bit sum right by one bit, then add each byte, skipping
        /// bytes 2 and 3, which hold the stored checksum.
        /// </summary>
        private static ushort EntrySetChecksum(byte[] j)
        {
            ushort num = 0;
            for (int i = 0; i < j.Length; i++)
            {
                if (i != 2 && i != 3)
                {
                    num = (ushort)(((((int)num & 1) != 0) ? 32768 : 0) + (int)(num >> 1) + (int)j[i]);
                }
            }
            return num;
        }

        /// <summary>
        /// Parses the root, walks in-use directories depth first, then loads queued flagged
        /// directories breadth first and finally flags overwritten files. The completed and
        /// finished notifications are sent even when the scan throws.
        /// </summary>
        public override void ScanVolume()
        {
            this.progressHandler(Messages.Empty(), 0.0, ProgressStage.Started);
            ResetEntries();
            // Cleared so that a repeated scan starts with no known directory clusters or pending
            // files.
            this.directoryClusters.Clear();
            this.deletedFiles.Clear();
            try
            {
                this.rootDirectory.DefaultTitle = Messages.Empty();
                List<long> list = new List<long>();
                this.ParseDirectory(this.rootDirectory, list, false);
                this.RecordDirectoryClusters(this.rootDirectory, list);
                Queue<VirtualEntry> queue = new Queue<VirtualEntry>();
                // Queued directories load only after the whole in-use tree, so they are checked
                // against complete directory and live sets.
                this.ProcessChildren(this.rootDirectory, 0, queue);
                while (queue.Count > 0)
                {
                    VirtualEntry em = queue.Dequeue();
                    if (this.TryLoadDirectory(em))
                    {
                        this.ProcessChildren(em, 1, queue);
                    }
                }
                // Runs last, so every in-use file has already marked its clusters.
                MarkOverwritten();
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.ExFatScanError() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }
            this.completedHandler(this.GetResults());
            this.progressHandler(Messages.Empty(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Marks directory clusters as known and used, and as live for directories without the
        /// SetExpanded flag.
        /// </summary>
        private void RecordDirectoryClusters(VirtualEntry j, List<long> k)
        {
            foreach (long i in k)
            {
                this.directoryClusters.Add(i);
                this.usedClusters.Set(i, true);
                if (!((DiskViewModel)j).IsExpanded())
                {
                    this.liveClusters.Set(i, true);
                }
            }
        }

        /// <summary>
        /// Parses a queued directory strictly unless its first cluster is invalid or already parsed
        /// as a directory; returns whether its children should be processed.
        /// </summary>
        private bool TryLoadDirectory(VirtualEntry j)
        {
            if (!this.IsValidCluster(j.Offset) || this.directoryClusters.Contains(j.Offset))
            {
                return false;
            }
            List<long> list = new List<long>();
            this.ParseDirectory(j, list, true);
            this.RecordDirectoryClusters(j, list);
            return true;
        }

        /// <summary>
        /// Sets paths on j's children, records files and their clusters, queues flagged
        /// subdirectories in l, and parses and recurses into in-use ones at once. k is the depth;
        /// beyond 128 the branch is dropped.
        /// </summary>
        private void ProcessChildren(VirtualEntry j, int k, Queue<VirtualEntry> l)
        {
            if (j.Children == null)
            {
                return;
            }
            if (k > 128)
            {
                return;
            }
            string text = string.Concat(new string[]
            {
                j.DefaultTitle,
                j.Caption,
                EndianConverter.PathSeparator.ToString()
            });
            for (int i = 0; i < j.Children.Count; i++)
            {
                VirtualEntry em = (VirtualEntry)j.Children[i];
                em.DefaultTitle = text;
                // An unflagged child of an IsSystem parent also becomes IsSystem when its first
                // cluster is allocated but no live entry has claimed it.
                if (j.IsSystem && !((DiskViewModel)em).IsExpanded() && this.IsValidCluster(em.Offset) && this.IsClusterAllocated(em.Offset) && !this.liveClusters.Get(em.Offset))
                {
                    em.IsSystem = true;
                }
                ((DiskViewModel)em).SetExpanded(((DiskViewModel)j).IsExpanded() || ((DiskViewModel)em).IsExpanded());
                // Children inherit the parent's SetExpanded flag above; a lower-cased path
                // containing the hidden marker gets the entry marked.
                if (em.DefaultTitle.ToLower().Contains(Messages.HiddenPathMarker()))
                {
                    em.SetMarked(true);
                }
                if (em.Attributes == EntryAttributes.File)
                {
                    // Flagged files wait for the overwrite check in MarkOverwritten.
                    if (((DiskViewModel)em).IsExpanded())
                    {
                        this.deletedFiles.Add(em);
                    }
                    this.MarkClusters(em, null);
                    this.AddEntry(em);
                }
                else if (em.Attributes == EntryAttributes.Directory)
                {
                    if (((DiskViewModel)em).IsExpanded())
                    {
                        l.Enqueue(em);
                    }
                    else
                    {
                        // Skipping directories already parsed also stops cycles through repeated
                        // clusters.
                        if (this.IsValidCluster(em.Offset) && !this.directoryClusters.Contains(em.Offset))
                        {
                            // A false return from the progress handler stops the remaining
                            // children at this level only; progress is the child's index among its
                            // siblings.
                            if (this.IsReportingProgress() && !this.progressHandler(Messages.ScanningPrefix() + em.Caption, (double)i * 100.0 / (double)j.Children.Count, ProgressStage.Running))
                            {
                                return;
                            }
                            try
                            {
                                List<long> list = new List<long>();
                                this.ParseDirectory(em, list, false);
                                this.RecordDirectoryClusters(em, list);
                                this.ProcessChildren(em, k + 1, l);
                            }
                            catch (Exception ex)
                            {
                                // A failing subdirectory is logged and its siblings still get
                                // processed.
                                EndianConverter.Log(Messages.ExFatSubdirectoryError() + ex.Message);
                                EndianConverter.Log(ex.StackTrace);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks a pending file Missing when a live entry claims its first cluster, or when it has
        /// a size but no valid first cluster to read from.
        /// </summary>
        private void MarkOverwritten()
        {
            foreach (VirtualEntry em in this.deletedFiles)
            {
                if (this.IsValidCluster(em.Offset) ? this.liveClusters.Get(em.Offset) : em.Size > 0L)
                {
                    em.Kind = EntryKind.Missing;
                }
            }
            this.deletedFiles.Clear();
        }

        /// <summary>
        /// Inspects raw data k of l bytes read at byte offset j. Only offsets on a cluster boundary
        /// inside the heap count; with heap start 1048576 and 4096-byte clusters, offset 1056768
        /// maps to cluster 8192 / 4096 + 2 = 4.
        /// </summary>
        public override void ProcessRawSector(long j, byte[] k, int l)
        {
            long num = j - this.clusterHeapStart;
            if (num < 0L || (num % (long)this.GetClusterSize()) != 0L)
            {
                return;
            }
            num /= (long)this.GetClusterSize();
            num += 2L;
            if (!this.IsValidCluster(num))
            {
                return;
            }
            VirtualEntry em;
            // A cluster not yet parsed as a directory that starts with a strictly valid file entry
            // set, needing at least 96 bytes for file, stream and one name slot, is rebuilt as a
            // lost directory.
            if (!this.directoryClusters.Contains(num) && ((int)k[0] & 127) == 5 && l >= 96 && (1 + (int)k[1]) * 32 <= l && this.ParseEntrySet(k, 0, l / 32, this.rootDirectory, true, out em) > 1 && em != null)
            {
                try
                {
                    this.RecoverLostDirectory(num);
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Messages.ExFatOrphanDirectoryError() + ex.Message);
                    EndianConverter.Log(ex.StackTrace);
                }
                return;
            }
            // Otherwise a cluster claimed by no parsed entry whose FAT entry is 2 or more becomes
            // a carving candidate.
            if (!this.usedClusters.Get(num) && this.ReadLocalOffset(num) >= 2L)
            {
                // Built once, on first need, by reading the FAT entry of every cluster.
                if (this.chainTargets == null)
                {
                    this.chainTargets = new ClusterBitmap(this.lastCluster + 1L);
                    for (long i = 2L; i <= this.lastCluster; i += 1L)
                    {
                        long num2 = this.ReadLocalOffset(i);
                        if (this.IsValidCluster(num2))
                        {
                            this.chainTargets.Set(num2, true);
                        }
                    }
                }
                // A cluster that another FAT entry points to lies inside a chain, so only chain
                // heads are carved.
                if (this.chainTargets.Get(num))
                {
                    return;
                }
                try
                {
                    // The first handler that recognises the data sets the entry's format and name,
                    // and its clusters are marked used so they are not carved again.
                    foreach (FormatHandler handler in FormatRegistry.Handlers())
                    {
                        FormatDescriptor descriptor = handler.Identify(k, null, 0L);
                        if (descriptor != null)
                        {
                            FolderItem item = this.GetEntryAt(num, false);
                            ((DiskViewModel)item).SetExpanded(true);
                            item.Filter = descriptor;
                            item.Caption = descriptor.owner.GetOutputName((DiskViewModel)item) + Messages.ExtensionSeparator() + descriptor.Name();
                            item.Kind = EntryKind.Orphaned;
                            this.AddEntry(item);
                            this.MarkClusters((VirtualEntry)item, null);
                            break;
                        }
                    }
                }
                catch (Exception ex2)
                {
                    EndianConverter.Log(Messages.ExFatCarveError() + ex2.Message);
                    EndianConverter.Log(ex2.StackTrace);
                }
            }
        }

        private void RecoverLostDirectory(long j)
        {
            // IsHidden3 with a one-cluster size makes ReadDirectoryData read exactly cluster j.
            // The entry is flagged, placed under the lost-files folder, and its children are
            // walked like the queued part of ScanVolume.
            VirtualEntry em = new VirtualEntry(this)
            {
                Offset = j,
                Attributes = EntryAttributes.Directory,
                IsHidden3 = true,
                Size = (long)this.GetClusterSize()
            };
            ((DiskViewModel)em).SetExpanded(true);
            em.Caption = string.Concat(Messages.LostDirectoryPrefix(), j.ToString(), Messages.NameSuffix());
            em.DefaultTitle = string.Concat(new string[]
            {
                EndianConverter.PathSeparator.ToString(),
                Messages.LostFilesFolderName(),
                EndianConverter.PathSeparator.ToString()
            });
            // Set when the cluster is allocated, so unflagged children may inherit IsSystem in
            // ProcessChildren.
            em.IsSystem = this.IsClusterAllocated(j);
            em.Kind = EntryKind.Orphaned;
            List<long> list = new List<long>();
            this.ParseDirectory(em, list, true);
            this.RecordDirectoryClusters(em, list);
            Queue<VirtualEntry> queue = new Queue<VirtualEntry>();
            this.ProcessChildren(em, 1, queue);
            while (queue.Count > 0)
            {
                VirtualEntry em2 = queue.Dequeue();
                if (this.TryLoadDirectory(em2))
                {
                    this.ProcessChildren(em2, 2, queue);
                }
            }
            this.MarkOverwritten();
        }

        /// <summary>
        /// Builds a file entry at cluster j with IsSystem set, so its chain follows the FAT for up
        /// to 256 MiB of clusters, and its size is the whole-cluster total. With k set, a first
        /// cluster that starts with a valid file entry set turns it into a directory; read or parse
        /// failures leave it a file.
        /// </summary>
        public override FolderItem GetEntryAt(long j, bool k = false)
        {
            VirtualEntry em = new VirtualEntry(this);
            em.CreatedOn = DateTime.Now;
            em.ModifiedOn = em.CreatedOn;
            em.AccessedOn = em.CreatedOn;
            em.Offset = j;
            em.Attributes = EntryAttributes.File;
            em.IsSystem = true;
            // Absolute disk offset of the entry's first cluster.
            em.TotalBytes = this.ReadDataOffset(j);
            List<long> list = this.GetClusterChain(em, 268435456L / (long)Math.Max(1, this.GetClusterSize()));
            em.Size = (long)list.Count * (long)this.GetClusterSize();
            em.Size4 = em.Size;
            if (k && list.Count > 0)
            {
                try
                {
                    byte[] array = new byte[this.GetClusterSize()];
                    lock (GetReader())
                    {
                        GetReader().Seek(this.ReadDataOffset(list[0]));
                        GetReader().Read(array, 0, array.Length);
                    }
                    VirtualEntry em2;
                    if (((int)array[0] & 127) == 5 && this.ParseEntrySet(array, 0, array.Length / 32, this.rootDirectory, true, out em2) > 1 && em2 != null)
                    {
                        em.Attributes = EntryAttributes.Directory;
                    }
                }
                catch
                {
                }
            }
            return em;
        }
    }
}
