/*
 * Reads an NTFS volume directly through a DiskReader. The constructor parses the boot sector into
 * sector, cluster, record and index-block sizes, then LoadMft finds the MFT's own data runs from
 * the primary or the mirror copy. GetEntry maps a record number to a disk offset through those
 * runs, ReadRecord reads and fixes up the bytes, and LoadRecord, LoadAttributeList and
 * ApplyAttributes fill a DataRecord that an LRU cache keeps. ScanVolume visits record numbers from
 * 16 up to the count LoadMft computed: it caches names for path building, adds files and named
 * streams as entries, resolves link-style entries with LinkResolver and finally marks entries
 * whose clusters are allocated or overlap. ExtractStream and its helpers copy stream bytes through
 * run lists, handling sparse, resident and compressed data. LoadMft must finish before any other
 * record read, because GetRecordOffset depends on mftRuns and mftRecordSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using App.Errors;
using App.Headers;
using App.Views;
using Compression;
using DiskDigger.LRU;
using FileFormats;
using Framework;
using Imaging;

namespace ViewModels
{
    // NTFS文件系统支持类，用于检测和恢复NTFS分区中的文件
    public class FileSystemVolume : VolumeBase
    {
        // 内部类，存储文件名解析结果
        private class CachedNameEntry
        {
            /// <summary>
            /// Name and ParentReference come from a record's Caption and StartTime, and BuildPath
            /// climbs through ParentReference. Sequence and IsExpanded let SequenceMatches reject a
            /// parent reference whose sequence does not fit the cached record.
            /// </summary>
            public string Name;
            public long ParentReference;
            public int Sequence;
            /// <summary>
            /// Copies the record's DiskViewModel flag. SequenceMatches uses it to also accept a
            /// reference whose sequence is one less than the record's own.
            /// </summary>
            public bool IsExpanded;
        }

        /// <summary>
        /// The comparison ignores case. AddAlternateStreams gives none of these streams its own
        /// entry. Messages.aEK() is also the stream that ExtractStream and GetEntryOffset
        /// use in place of the unnamed stream.
        /// </summary>
        private static readonly HashSet<string> ignoredStreamNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Messages.aEK(), Messages.aEO(), Messages.aEo(), Messages.aEP()
        };

        /// <summary>
        /// Both handler fields are filled by the compare-and-swap loops below. ScanVolume invokes
        /// them directly with no null check, so handlers must be added before a scan starts.
        /// </summary>
        private CompletedHandler scanCompleted;
        private ProgressHandler progressChanged;

        private string oemName;
        private int bytesPerSector;
        private int sectorsPerCluster;
        private int reservedSectors;
        private long serialNumber;
        private long totalSectors;
        private long mftCluster;
        private long mftMirrorCluster;
        /// <summary>
        /// Bytes per MFT record. It is the step used to turn record numbers into offsets within the
        /// runs, and the read size in ReadRecord and ReadResidentRun.
        /// </summary>
        private int mftRecordSize;
        /// <summary>
        /// Fallback block size for directory index blocks, used when an index root states an
        /// unusable size.
        /// </summary>
        private int indexBlockSize;
        private List<DataRun> mftRuns;
        /// <summary>
        /// Number of records the MFT runs can hold, exposed through GetPosition. It is the upper
        /// bound of the ScanVolume loop and stays 0 when LoadMft finds no usable copy.
        /// </summary>
        private long recordCount;
        private bool indexed;
        private bool usesMirrorMft;
        private bool backupBoot;

        // 文件路径映射表
        private readonly Dictionary<long, CachedNameEntry> nameEntries;

        // 缓存的MFT记录
        private readonly LRUCache<long, DataRecord> recordCache;

        /// <summary>
        /// Maps a directory's record number (low 48 bits) to the target path LinkResolver found for
        /// it. BuildPath and IsUnderMountedPath stop climbing at such a directory.
        /// </summary>
        private readonly Dictionary<long, string> mountedPaths;

        public override void AddCompletedHandler(CompletedHandler handler)
        {
            // The loop retries until CompareExchange confirms that no other thread replaced the
            // delegate between the read and the write, so a concurrent subscription is not lost.
            CompletedHandler current = scanCompleted;
            CompletedHandler previous;
            do
            {
                previous = current;
                CompletedHandler combined = (CompletedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref scanCompleted, combined, previous);
            } while (current != previous);
        }

        public override void AddProgressHandler(ProgressHandler handler)
        {
            // Same compare-and-swap loop as AddCompletedHandler, applied to the progress delegate.
            ProgressHandler current = progressChanged;
            ProgressHandler previous;
            do
            {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progressChanged, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Returns the record count computed by LoadMft, not a reader position.
        /// </summary>
        public long GetPosition()
        {
            return recordCount;
        }

        private void SetPosition(long value)
        {
            recordCount = value;
        }

        public bool IsIndexed()
        {
            return indexed;
        }

        private void SetIndexed(bool value)
        {
            indexed = value;
        }

        public bool UsesMirrorMftFlag()
        {
            return usesMirrorMft;
        }

        private void SetUsesMirrorMftFlag(bool value)
        {
            usesMirrorMft = value;
        }

        public bool IsBackupBootFlag()
        {
            return backupBoot;
        }

        private void SetBackupBootFlag(bool value)
        {
            backupBoot = value;
        }

        /// <summary>
        /// Public entry point. It passes no sector, so the private constructor reads the boot
        /// sector at offset itself. Only TryLoadBackupBoot supplies a sector.
        /// </summary>
        public FileSystemVolume(DiskReader reader, long offset) : this(reader, offset, null)
        {
        }

        // 构造函数：初始化NTFS分区支持
        private FileSystemVolume(DiskReader reader, long offset, byte[] bootSector) : base(reader, offset)
        {
            // 缓存的MFT记录
            recordCache = new LRUCache<long, DataRecord>(1024);
            nameEntries = new Dictionary<long, CachedNameEntry>();
            mountedPaths = new Dictionary<long, string>();
            SetPartitionType(DiskDigger.PartitionType.NTFS);
            SetHasFileSystem(true);
            SetPosition(0L);
            // 读取并验证NTFS引导扇区
            byte[] boot = bootSector;
            // With no sector supplied, the first 512 bytes at offset are read. The backup path
            // hands in the copy it already validated.
            if (boot == null)
            {
                boot = new byte[512];
                reader.Seek(offset);
                reader.Read(boot, 0, boot.Length);
            }
            // The flag records only that a sector was handed in, which happens only on the
            // TryLoadBackupBoot path. WriteProperties reports it.
            SetBackupBootFlag(bootSector != null);
            // 解析引导扇区数据
            oemName = Encoding.ASCII.GetString(boot, 3, 8).Trim();
            // Fields are read at the standard NTFS boot sector offsets: 11 bytes per sector, 13
            // cluster factor, 14 reserved sectors, 40 total sectors, 48 and 56 MFT and mirror
            // clusters, 64 and 68 record and index factors, 72 serial number.
            bytesPerSector = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(boot, 11));
            int clusterFactor = boot[13];
            reservedSectors = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(boot, 14));
            // A mismatch with the device's sector size is only logged. The boot value stays in use
            // unless the range check below replaces it.
            if (bytesPerSector != reader.SectorSize())
            {
                EndianConverter.Log(string.Concat(Messages.aDl(), bytesPerSector.ToString(), Messages.aDM(), reader.SectorSize().ToString()));
            }
            // x & (x - 1) is 0 only for powers of two. For example 512 & 511 = 0, while 520 & 519
            // is not. A size that fails this check or lies outside 256..65536 is replaced by
            // reader.SectorSize().
            if (bytesPerSector < 256 || bytesPerSector > 65536 || (bytesPerSector & (bytesPerSector - 1)) != 0)
            {
                bytesPerSector = reader.SectorSize();
            }
            // 计算每簇扇区数
            sectorsPerCluster = clusterFactor <= 128 ? clusterFactor : 1 << (256 - clusterFactor);
            // A factor up to 128 is a direct sector count, and larger values act as a negative
            // exponent. For example, 247 gives 1 << 9 = 512 sectors, which with 512-byte sectors
            // makes 262,144-byte clusters.
            SetClusterSize(sectorsPerCluster * bytesPerSector);
            // C# masks an int shift count to its low 5 bits. A factor of 129 therefore yields 1 <<
            // 127, which becomes 1 << 31, a negative number, and the <= 0 test rejects it. An
            // overflowing product is rejected by GetClusterSize() <= 0.
            if (sectorsPerCluster <= 0 || GetClusterSize() <= 0 || GetClusterSize() > 67108864)
            {
                // The throw aborts construction. TryLoadBackupBoot catches it and returns null,
                // while the public constructor lets it reach the caller.
                throw new ApplicationException(Messages.aDm());
            }
            // 读取文件系统元数据
            totalSectors = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(boot, 40));
            mftCluster = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(boot, 48));
            mftMirrorCluster = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(boot, 56));
            // 计算MFT记录大小
            sbyte recordFactor = (sbyte)boot[64];
            // A negative factor is a power-of-two byte size, for example -10 gives 1 << 10 = 1024.
            // A positive factor counts clusters and goes through ClustersToBytes.
            mftRecordSize = (recordFactor < 0) ? (1 << -recordFactor) : (int)ClustersToBytes(recordFactor);
            // An unusable size is logged and replaced by 1024. Every later record read, and the
            // record count in LoadMft, depend on this value.
            if (mftRecordSize < 256 || mftRecordSize > 65536 || (mftRecordSize & (mftRecordSize - 1)) != 0)
            {
                EndianConverter.Log(string.Concat(Messages.aDN(), mftRecordSize.ToString(), Messages.aDn()));
                mftRecordSize = 1024;
            }
            // 计算索引块大小
            sbyte indexFactor = (sbyte)boot[68];
            // Same encoding as the record factor. An unusable result is replaced by 4096 without a
            // log entry.
            indexBlockSize = (indexFactor < 0) ? (1 << -indexFactor) : (int)ClustersToBytes(indexFactor);
            if (indexBlockSize < 512 || indexBlockSize > 65536 || (indexBlockSize & (indexBlockSize - 1)) != 0)
            {
                indexBlockSize = 4096;
            }
            serialNumber = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(boot, 72));
            // 加载MFT运行列表
            LoadMft();
            // Record 3 is read once so that it sits in the cache. Any exception is swallowed, so a
            // damaged record here does not stop the volume from opening.
            try
            {
                GetEntry(3L, 0, false);
            }
            catch { }
        }

        // 在指定位置查找NTFS引导扇区（用于丢失/损坏分区恢复）
        public static FileSystemVolume TryLoadBackupBoot(DiskReader reader, long offset, long length)
        {
            // This looks for a boot sector copy in the last sector of [offset, offset + length).
            // It tries reader.SectorSize() first and then 512. The method returns null when no candidate
            // fits, and exceptions are swallowed.
            try
            {
                // The device sector size is tried first. 512 is added only when it differs, so no
                // size is tried twice.
                List<int> sectorSizes = new List<int> { reader.SectorSize() };
                if (reader.SectorSize() != 512)
                {
                    sectorSizes.Add(512);
                }
                foreach (int sectorSize in sectorSizes)
                {
                    // The candidate is the last sector of the range. For example, offset 0, length
                    // 1,048,576 and 512-byte sectors give position 1,048,064.
                    long position = offset + length - sectorSize;
                    // Skips candidates at or before the range start and candidates whose 512-byte
                    // read would run past the device end.
                    if (sectorSize <= 0 || position <= offset || position + 512L > reader.GetLength())
                    {
                        continue;
                    }
                    byte[] sector = new byte[512];
                    // The reader is shared, so Seek and Read happen under its lock. Without it,
                    // another thread could move the position between the two calls.
                    lock (reader)
                    {
                        reader.Seek(position);
                        reader.Read(sector, 0, sector.Length);
                    }
                    // The untrimmed 8-byte field at offset 3 must equal Messages.aDO(), and the
                    // sector must end with bytes 85 and 170.
                    if (Encoding.ASCII.GetString(sector, 3, 8) != Messages.aDO() || sector[510] != 85 || sector[511] != 170)
                    {
                        continue;
                    }
                    int bytesPerSectorValue = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sector, 11));
                    long sectorCount = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(sector, 40));
                    // The copy is accepted only if its own sector count times its sector size
                    // lands exactly on the copy's position. In the example above, 2047 sectors of
                    // 512 bytes give 1,048,064.
                    if (bytesPerSectorValue <= 0 || sectorCount * bytesPerSectorValue != position - offset)
                    {
                        continue;
                    }
                    EndianConverter.Log(Messages.aDo() + offset.ToString() + Messages.aDP() + position.ToString());
                    // The private constructor parses this sector instead of reading one at offset,
                    // and it may still throw; the catch below turns that into a null result.
                    return new FileSystemVolume(reader, offset, sector);
                }
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.aDp() + ex.Message);
            }
            return null;
        }

        // 加载MFT运行列表
        private void LoadMft()
        {
            mftRuns = new List<DataRun>();
            // The primary location is tried first and the mirror second. The first copy that
            // yields usable runs ends the method through the return below.
            foreach (long cluster in new long[] { mftCluster, mftMirrorCluster })
            {
                try
                {
                    // Record 0 is read directly at each candidate cluster, because GetRecordOffset
                    // would only ever use mftCluster while mftRuns is still empty.
                    DataRecord mftRecord = new DataRecord(this, ClusterToOffset(cluster), 0L);
                    LoadRecord(GetReader(), mftRecord, false, 0, null);
                    // Runs are taken only from a record that parsed (AllowFallback) and whose
                    // Caption is Messages.hY() or empty. Otherwise runs stays null and the copy is
                    // skipped.
                    List<DataRun> runs = (mftRecord.AllowFallback && (mftRecord.Caption == Messages.hY() || mftRecord.Caption.Length == 0)) ? mftRecord.IsExpanded() : null;
                    // A first run that is resident (IsResident) or sparse (Lcn < 0) cannot describe the
                    // table's own clusters, so this copy is skipped.
                    if (runs == null || runs.Count == 0 || runs[0].IsResident || runs[0].Lcn < 0L)
                    {
                        continue;
                    }
                    mftRuns = new List<DataRun>(runs);
                    // The first parse located extension records while mftRuns was still empty,
                    // that is, as if the table were contiguous from mftCluster. Reloading now
                    // reads them through the real runs, and the result is kept only if it has at
                    // least as many runs.
                    if (mftRecord.IsPinned)
                    {
                        DataRecord reloaded = new DataRecord(this, mftRecord.StartOffset, 0L);
                        LoadRecord(GetReader(), reloaded, false, 0, null);
                        List<DataRun> reloadedRuns = reloaded.IsExpanded();
                        if (reloaded.AllowFallback && reloadedRuns.Count >= mftRuns.Count)
                        {
                            mftRuns = new List<DataRun>(reloadedRuns);
                        }
                    }
                    // The record count adds up each run's bytes divided by the record size,
                    // rounding per run. For example, runs of 256 and 64 clusters with 4096-byte
                    // clusters and 1024-byte records give 1024 + 256 = 1280.
                    SetPosition(0L);
                    foreach (DataRun run in mftRuns)
                    {
                        SetPosition(GetPosition() + ClustersToBytes(run.Length) / mftRecordSize);
                    }
                    SetIndexed(true);
                    // Set only when the mirror location supplied the runs. WriteProperties reports
                    // it and a log line notes it.
                    SetUsesMirrorMftFlag(cluster != mftCluster);
                    if (UsesMirrorMftFlag())
                    {
                        EndianConverter.Log(Messages.aDQ());
                    }
                }
                catch (Exception ex)
                {
                    // A copy that throws is logged, and the loop moves on to the next location.
                    EndianConverter.Log(Messages.aDq() + ex.Message);
                    continue;
                }
                return;
            }
            // Reached only when neither copy works. mftRuns stays empty and the record count stays
            // 0, so ScanVolume visits no records and GetRecordOffset assumes a contiguous table at
            // mftCluster.
            EndianConverter.Log(Messages.aDR());
        }

        // 获取总大小
        public override long GetVolumeSize()
        {
            // Uses bytesPerSector after the range check, so the size reflects the device sector
            // size when the boot value was rejected.
            return totalSectors * bytesPerSector;
        }

        // 添加统计信息到报告对象
        public override void WriteProperties(PropertyWriter writer)
        {
            // The base class's properties come first. The two optional rows appear only for a
            // backup boot sector or a mirror-based MFT.
            base.WriteProperties(writer);
            writer.Add(Messages.aDr(), oemName);
            writer.Add(Messages.aDS(), (long)bytesPerSector, true);
            writer.Add(Messages.aDs(), (long)sectorsPerCluster, true);
            writer.Add(Messages.aDT(), (long)reservedSectors, true);
            writer.Add(Messages.ar(), totalSectors, true);
            writer.Add(Messages.aDt(), mftCluster, true);
            writer.Add(Messages.aDU(), mftMirrorCluster, true);
            if (IsBackupBootFlag())
            {
                writer.Add(Messages.aDu(), Messages.aDV());
            }
            writer.Add(Messages.aDv(), (long)mftRuns.Count, true);
            if (UsesMirrorMftFlag())
            {
                writer.Add(Messages.aDW(), Messages.aDw());
            }
            writer.Add(Messages.aDX(), GetPosition(), true);
            writer.Add(Messages.aDx(), (long)mftRecordSize, true);
            writer.Add(Messages.aDY(), (long)indexBlockSize, true);
            writer.Add(Messages.abt(), serialNumber, true);
        }

        // 格式化MFT引用为可读字符串
        private static string FormatReference(long reference)
        {
            // Splits a reference into its low 48-bit record number and its high 16 bits, using an
            // unsigned shift. For example, 0x0003000000000025 prints 37, then Messages.aDy(), then
            // 3.
            return (reference & 281474976710655L).ToString() + Messages.aDy() + ((ulong)(reference >>> 48)).ToString() + Messages.R();
        }

        private DataRecord CreateRecord(long number)
        {
            // Only computes the record's offset and constructs the object. Reading and parsing
            // happen in LoadRecord.
            return new DataRecord(this, GetRecordOffset(number), number);
        }

        // 根据MFT记录号计算物理位置
        private long GetRecordOffset(long number)
        {
            // With no runs, record N is taken to sit N record sizes after the start of mftCluster.
            if (mftRuns == null || mftRuns.Count == 0)
            {
                return ClusterToOffset(mftCluster) + number * mftRecordSize;
            }
            // Walks the runs and subtracts each run's byte length until the record's byte position
            // falls inside one. For example, record 300 at 1024 bytes is byte 307,200, which lies
            // inside a first run of 100 clusters of 4096 bytes (409,600 bytes).
            long remaining = number * mftRecordSize;
            foreach (DataRun run in mftRuns)
            {
                long runBytes = ClustersToBytes(run.Length);
                if (remaining < runBytes)
                {
                    // A sparse run has no disk location, so -1 is returned. -1 is also returned
                    // when the position lies past the last run.
                    return (run.Lcn < 0L) ? -1L : (ClusterToOffset(run.Lcn) + remaining);
                }
                remaining -= runBytes;
            }
            return -1L;
        }

        // 读取指定MFT记录（带缓存）
        public DataRecord GetEntry(long number, int depth = 0, bool readIndex = false)
        {
            DataRecord record;
            // Only the cache access is locked. Loading a missing record happens outside the lock,
            // and the later Add replaces whatever entry is there.
            lock (recordCache)
            {
                record = recordCache.Get(number);
            }
            // A cached record is reused unless children are requested and it was cached without
            // them.
            if (record != null && (!readIndex || record.Children != null))
            {
                return record;
            }
            // A fresh record is built even when a cached one existed but lacked children, and it
            // replaces the old one in the cache.
            record = CreateRecord(number);
            LoadRecord(GetReader(), record, readIndex, depth, null);
            // Storing an empty list marks the index as read, so a record with no usable index root
            // is not parsed again on every request for children.
            if (readIndex && record.Children == null)
            {
                record.Children = new List<FolderItem>();
            }
            lock (recordCache)
            {
                recordCache.Add(number, record);
            }
            return record;
        }

        /// <summary>
        /// Undoes NTFS update-sequence fixups in place. The last two bytes of each 512-byte stride
        /// hold a copy of the sequence number, and the real bytes sit in the array after it.
        /// Returns false when the header is unusable. damaged is set when any stride tail does not
        /// match, but the bytes are restored anyway.
        /// </summary>
        internal static bool ApplyUpdateSequence(byte[] data, int size, out bool damaged)
        {
            damaged = false;
            int sequenceOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 4));
            int sequenceCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 6));
            // Rejects fewer than two entries, an odd array offset or one below 8, an array running
            // past size, and more strides than the buffer holds. For example, a 1024-byte buffer
            // allows a count of at most 3.
            if (sequenceCount < 2 || sequenceOffset < 8 || (sequenceOffset & 1) != 0 || sequenceOffset + sequenceCount * 2 > size || (sequenceCount - 1) * 512 > size)
            {
                return false;
            }
            ushort sequenceNumber = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, sequenceOffset));
            for (int i = 0; i < sequenceCount - 1; i++)
            {
                // For i = 0 this is offset 510, for i = 1 it is offset 1022.
                int position = 512 * (i + 1) - 2;
                if (EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position)) != sequenceNumber)
                {
                    damaged = true;
                }
                // The array entry after the sequence number for stride i, at sequenceOffset + 2 +
                // 2i, restores that stride's last two bytes.
                data[position] = data[sequenceOffset + 2 + 2 * i];
                data[position + 1] = data[sequenceOffset + 3 + 2 * i];
            }
            return true;
        }

        /// <summary>
        /// ReadRecord returns null when the record falls before GetStartOffset() or past the reader end,
        /// when the 4-byte signature differs, or when the fixup header is unusable.
        /// </summary>
        private byte[] ReadRecord(long offset, out bool damaged)
        {
            damaged = false;
            // Rejects offsets before the partition start and reads that would pass the device end,
            // including the -1 that GetRecordOffset returns.
            if (offset < GetStartOffset() || offset + mftRecordSize > GetReader().GetLength())
            {
                return null;
            }
            byte[] data = new byte[mftRecordSize];
            // Seek and Read stay together under the shared reader's lock.
            lock (GetReader())
            {
                GetReader().Seek(offset);
                GetReader().Read(data, 0, mftRecordSize);
            }
            // The first four bytes must equal this signature value; anything else is not treated
            // as a record.
            if (EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 0)) != 1162627398U)
            {
                return null;
            }
            // Fixups are applied to this private copy. A record whose stride tails mismatch is
            // still returned, with damaged set.
            if (!ApplyUpdateSequence(data, mftRecordSize, out damaged))
            {
                return null;
            }
            return data;
        }

        /// <summary>
        /// Reads consecutive attribute headers from start up to limit and stops at the first
        /// invalid one. An exception from the MftRecord constructor ends the scan but keeps the
        /// attributes already added.
        /// </summary>
        private static void ParseAttributes(byte[] data, int start, int limit, long recordOffset, List<MftRecord> attributes, PropertyWriter report)
        {
            int position = start;
            int count = 0;
            // The counter caps the walk at 1024 attributes, so a corrupt length cannot keep the
            // loop going indefinitely.
            while (position + 4 <= limit && count++ < 1024)
            {
                MftRecord attribute;
                try
                {
                    attribute = new MftRecord(data, position, limit, report);
                }
                catch
                {
                    return;
                }
                if (!attribute.IsValid)
                {
                    break;
                }
                // PendingBytes receives the disk offset of the record the attribute came from.
                // BuildDataStreams uses it to locate resident data, and ReadResidentRun uses it to
                // reread and fix up that record.
                attribute.PendingBytes = recordOffset;
                attributes.Add(attribute);
                position += (int)attribute.UsedSize;
            }
        }

        // 读取MFT记录并解析其属性
        private void LoadRecord(DiskReader reader, DataRecord record, bool readIndex, int depth, PropertyWriter report = null)
        {
            // A record that cannot be read gets AllowFallback = false, which LoadMft and
            // ScanVolume check before using it.
            byte[] data = ReadRecord(record.StartOffset, out bool damaged);
            if (data == null)
            {
                record.AllowFallback = false;
                return;
            }
            // Header fields are read at standard offsets: 8 log sequence, 16 sequence, 18 link
            // count, 20 first attribute, 22 flags, 24 used size, 28 allocated size, 32 base
            // reference, 40 next attribute id, with the fixup array offset at 4.
            ulong logSequence = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 8));
            int sequence = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 16));
            int linkCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 18));
            int attributeOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 20));
            ushort flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 22));
            long usedSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 24));
            long allocatedSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 28));
            long baseReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 32));
            int nextAttributeId = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 40));
            ushort updateSequenceOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, 4));
            if (report != null)
            {
                report.Add(Messages.adK(), (long)logSequence, true);
                report.Add(Messages.Wd(), (long)sequence, true);
                report.Add(Messages.GJ(), (long)linkCount, true);
                report.Add(Messages.adk(), (long)attributeOffset, true);
                report.Add(Messages.hp(), (long)flags, true);
                report.Add(Messages.adL(), usedSize, true);
                report.Add(Messages.adl(), allocatedSize, true);
                report.Add(Messages.adM(), baseReference, true);
                report.Add(Messages.adm(), (long)nextAttributeId, true);
                // The value at 44 is reported only when the fixup array starts at 48 or later,
                // because an earlier array would overlap those bytes.
                if (updateSequenceOffset >= 48)
                {
                    report.Add(Messages.adN(), (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 44)), true);
                }
                if (damaged)
                {
                    report.Add(Messages.@add(), Messages.adn());
                }
            }
            // Attributes are parsed only up to the smaller of the stated used size and the buffer
            // length.
            int limit = (int)Math.Min(usedSize, (long)mftRecordSize);
            // A first-attribute offset below 42 or outside the used area makes the record
            // unusable.
            if (attributeOffset < 42 || attributeOffset >= limit)
            {
                record.AllowFallback = false;
                return;
            }
            record.AllowFallback = true;
            // IsLocked marks the record as parsed, so ExtractStream and LoadChildren do not
            // read it again.
            record.IsLocked = true;
            // PortNumber keeps the raw header flags. Bit 1 is read later as the directory test,
            // and bit 0 being clear sets the DiskViewModel flag.
            record.PortNumber = flags;
            ((DiskViewModel)record).SetExpanded((flags & 1) == 0);
            record.RetryCount = sequence;
            // ByteCount holds the base reference. ScanVolume skips records whose low 48 bits here
            // are nonzero, which are extension records of another record.
            record.ByteCount = baseReference;
            record.Timestamp = (long)logSequence;
            // IsEnabled carries the damaged result of the fixup check.
            record.IsEnabled = damaged;
            List<MftRecord> attributes = new List<MftRecord>();
            ParseAttributes(data, attributeOffset, limit, record.StartOffset, attributes, report);
            // Only the first attribute list is followed. Attributes from its extension records are
            // appended to the same list before ApplyAttributes runs.
            MftRecord attributeList = attributes.Find(x => x.RecordType == AttributeType.AttributeList);
            record.IsPinned = attributeList != null;
            if (attributeList != null)
            {
                LoadAttributeList(record, attributeList, attributes, report);
            }
            ApplyAttributes(record, attributes, readIndex, report);
        }

        /// <summary>
        /// Reads the attribute list (up to 16 MiB) and collects the distinct references it names
        /// other than this record. It then parses each referenced record's attributes into the
        /// shared list.
        /// </summary>
        private void LoadAttributeList(DataRecord record, MftRecord listAttribute, List<MftRecord> attributes, PropertyWriter report)
        {
            byte[] data = ReadAttributeData(listAttribute, 16777216L);
            List<long> references = new List<long>();
            int position = 0;
            // Entries are at least 26 bytes, laid out as type at 0, length at 4, name length at 6,
            // name offset at 7, start VCN at 8, reference at 16 and id at 24.
            while (position + 26 <= data.Length)
            {
                AttributeType type = (AttributeType)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                int entryLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position + 4));
                if (entryLength < 26 || position + entryLength > data.Length)
                {
                    break;
                }
                int nameLength = data[position + 6];
                int nameOffset = data[position + 7];
                long startVcn = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position + 8));
                long reference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position + 16));
                int attributeId = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position + 24));
                string name = Messages.aC();
                if (nameLength > 0 && nameOffset + nameLength * 2 <= entryLength)
                {
                    name = Encoding.Unicode.GetString(data, position + nameOffset, nameLength * 2);
                }
                if (report != null)
                {
                    report.Add(Messages.adO(), type.ToString());
                    report.Add(Messages.ado(), (long)entryLength, true);
                    report.Add(Messages.adP(), name);
                    report.Add(Messages.adp(), startVcn, true);
                    report.Add(Messages.adQ(), reference & 281474976710655L, true);
                    report.Add(Messages.hQ(), (long)attributeId, true);
                }
                // The masked number is compared with EndOffset to skip this record itself.
                // Distinctness is checked on the full 64-bit reference, sequence included.
                if ((reference & 281474976710655L) != record.EndOffset && !references.Contains(reference))
                {
                    references.Add(reference);
                }
                position += entryLength;
            }
            foreach (long reference in references)
            {
                long number = reference & 281474976710655L;
                // Extension records are located through mftRuns, which is why LoadMft reparses the
                // MFT record once the runs are known.
                long offset = GetRecordOffset(number);
                byte[] extension = ReadRecord(offset, out bool damaged);
                if (extension == null)
                {
                    report?.Add(Messages.adq() + number.ToString(), Messages.adR());
                    continue;
                }
                long baseReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(extension, 32));
                int baseSequence = (int)(baseReference >>> 48);
                // The extension must point back to this record. Its sequence, when nonzero, must
                // match through SequenceMatches, with the record's DiskViewModel flag allowing the
                // next value.
                if ((baseReference & 281474976710655L) != record.EndOffset || (baseSequence != 0 && !SequenceMatches(baseSequence, record.RetryCount, ((DiskViewModel)record).IsExpanded())))
                {
                    report?.Add(Messages.adq() + number.ToString(), Messages.adr() + FormatReference(baseReference) + Messages.R());
                    continue;
                }
                int attributeOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(extension, 20));
                int limit = (int)Math.Min((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(extension, 24)), (long)mftRecordSize);
                // Same attribute-offset check as LoadRecord. Attributes taken from the extension
                // carry the extension's own disk offset.
                if (attributeOffset >= 42 && attributeOffset < limit)
                {
                    report?.Add(Messages.hn(), Messages.hn());
                    report?.Add(Messages.adS(), number, true);
                    ParseAttributes(extension, attributeOffset, limit, offset, attributes, report);
                }
            }
        }

        /// <summary>
        /// Accepts an exact match, or, when allowNext is true, a candidate one below the record's
        /// sequence, with 65535 wrapping to 1. For example, candidate 7 matches record 8 and
        /// candidate 65535 matches 1.
        /// </summary>
        private static bool SequenceMatches(int candidateSequence, int recordSequence, bool allowNext)
        {
            if (candidateSequence == recordSequence)
            {
                return true;
            }
            if (!allowNext)
            {
                return false;
            }
            return (candidateSequence == 65535 ? 1 : (candidateSequence + 1)) == recordSequence;
        }

        // 解析$FILENAME属性数据
        private static bool TryParseFileName(byte[] data, int offset, int length, out RecordInfo info)
        {
            // Layout: parent reference at 0, four timestamps at 8 to 32, allocated and real sizes
            // at 40 and 48, flags at 56, reparse tag at 60, name length at 64, namespace at 65,
            // UTF-16 name from 66.
            info = default;
            // At least the 66-byte fixed part must be present inside data.
            if (length < 66 || offset + length > data.Length)
            {
                return false;
            }
            int nameLength = data[offset + 64];
            // An empty name, or one running past length, fails. For example, a 10-character name
            // needs 86 bytes.
            if (nameLength == 0 || 66 + nameLength * 2 > length)
            {
                return false;
            }
            info.ParentReference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset));
            info.CreationTime = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 8));
            info.ModificationTime = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 16));
            info.ChangeTime = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 24));
            info.AccessTime = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 32));
            info.AllocatedSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 40));
            info.RealSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset + 48));
            info.Flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 56));
            info.ReparseTag = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 60));
            info.Namespace = data[offset + 65];
            info.Name = Encoding.Unicode.GetString(data, offset + 66, 2 * nameLength);
            // The name is cut at its first NUL character, if any.
            int terminator = info.Name.IndexOf('\0');
            if (terminator >= 0)
            {
                info.Name = info.Name.Substring(0, terminator);
            }
            return true;
        }

        /// <summary>
        /// Orders namespaces for ApplyAttributes: 1 ranks highest, then 3, then 0, and any other
        /// value, including 2, ranks lowest. A namespace 2 name therefore survives only when no
        /// name in another of these namespaces appears.
        /// </summary>
        private static int NamespaceRank(byte nameSpace)
        {
            return nameSpace switch
            {
                1 => 3,
                3 => 2,
                0 => 1,
                _ => 0,
            };
        }

        // 将文件名信息添加到报告对象
        private static void WriteFileName(RecordInfo info, PropertyWriter report)
        {
            // Only called when a report is present. Timestamps go through FromFileTime before
            // being written as text.
            report.Add(Messages.@as(), info.Name);
            report.Add(Messages.ads(), (long)info.Namespace, true);
            report.Add(Messages.adC(), info.ParentReference & 281474976710655L, true);
            report.Add(Messages.adc(), FormatReference(info.ParentReference));
            report.Add(Messages.at(), EndianConverter.FromFileTime(info.CreationTime).ToString());
            report.Add(Messages.aU(), EndianConverter.FromFileTime(info.ModificationTime).ToString());
            report.Add(Messages.au(), EndianConverter.FromFileTime(info.AccessTime).ToString());
            report.Add(Messages.adT(), EndianConverter.FromFileTime(info.ChangeTime).ToString());
            report.Add(Messages.hu(), info.AllocatedSize, true);
            report.Add(Messages.aT(), info.RealSize, true);
            report.Add(Messages.adt(), (long)info.Flags, true);
            report.Add(Messages.adU(), (long)info.ReparseTag, true);
        }

        /// <summary>
        /// 将已解析的MFT记录属性填入 <paramref name="record"/>。
        /// </summary>
        /// <param name="record">目标记录，由 <see cref="CreateRecord(long)"/> 创建或传入的现有记录。</param>
        /// <param name="attributes">已成功解析的属性。</param>
        /// <param name="readIndex">为 true 时读取目录索引中的子项。</param>
        /// <param name="report">可选调试/诊断报告；为 null 时跳过额外字段输出。</param>
        private void ApplyAttributes(DataRecord record, List<MftRecord> attributes, bool readIndex, PropertyWriter report)
        {
            // Records are reused by ExtractStream and LoadChildren, so values from an earlier
            // parse are cleared before new ones are applied.
            record.Groups = null;
            record.SingleItem = null;
            record.IsDirty = false;
            record.IsReadOnly = false;
            record.Payload = null;
            record.IsSelected2 = false;
            // Values are only collected during the loop, and the record fields are set after it.
            // Order matters only for the first-wins and rank rules.
            MftRecord standardInformation = null;
            RecordInfo? fileName = null;
            Dictionary<string, List<MftRecord>> dataAttributes = new Dictionary<string, List<MftRecord>>();
            MftRecord indexRoot = null;
            List<MftRecord> indexAllocations = new List<MftRecord>();

            foreach (MftRecord attribute in attributes)
            {
                try
                {
                    switch (attribute.RecordType)
                    {
                        case AttributeType.StandardInformation:
                            // The first standard information with at least 36 bytes wins. That
                            // length covers the four timestamps and the flags word read below.
                            if (standardInformation == null && attribute.Data != null && attribute.Data.Length >= 36)
                            {
                                standardInformation = attribute;
                            }
                            break;
                        case AttributeType.FileName:
                            if (attribute.Data != null && TryParseFileName(attribute.Data, 0, attribute.Data.Length, out RecordInfo parsed))
                            {
                                if (report != null)
                                {
                                    WriteFileName(parsed, report);
                                }
                                // Only a strictly higher rank replaces the kept name, so among
                                // equal ranks the earliest one stays.
                                if (!fileName.HasValue || NamespaceRank(parsed.Namespace) > NamespaceRank(fileName.Value.Namespace))
                                {
                                    fileName = parsed;
                                }
                            }
                            break;
                        case AttributeType.Data:
                            // Pieces with the same stream name are grouped, because an attribute
                            // list can spread one stream across several records.
                            if (!dataAttributes.TryGetValue(attribute.Name, out List<MftRecord> parts))
                            {
                                parts = new List<MftRecord>();
                                dataAttributes[attribute.Name] = parts;
                            }
                            parts.Add(attribute);
                            break;
                        case AttributeType.LoggedUtilityStream:
                            // Only the stream named Messages.adu() is read, capped at 256 KiB, and
                            // it sets IsDirty.
                            if (string.Equals(attribute.Name, Messages.adu(), StringComparison.OrdinalIgnoreCase))
                            {
                                record.IsDirty = true;
                                record.Payload = ReadAttributeData(attribute, 262144L);
                            }
                            break;
                        case AttributeType.VolumeName:
                            {
                                // The volume name is decoded only for the report. Nothing is
                                // stored on the record.
                                byte[] raw = ReadAttributeData(attribute, 65536L);
                                string text = Encoding.Unicode.GetString(raw);
                                int terminator = text.IndexOf('\0');
                                if (terminator >= 0)
                                {
                                    text = text.Substring(0, terminator);
                                }
                                report?.Add(Messages.iG(), text);
                                break;
                            }
                        case AttributeType.IndexRoot:
                            // Only the index named Messages.adV() is kept for directory listing.
                            if (attribute.Name == Messages.adV() && attribute.Data != null)
                            {
                                indexRoot = attribute;
                                WriteIndexRoot(attribute.Data, report);
                            }
                            break;
                        case AttributeType.IndexAllocation:
                            if (attribute.Name == Messages.adV() && attribute.Runs != null)
                            {
                                indexAllocations.Add(attribute);
                            }
                            break;
                        case AttributeType.ReparsePoint:
                            ReadReparsePoint(record, attribute, report);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An attribute that throws is logged and skipped, and the remaining attributes
                    // still apply.
                    EndianConverter.Log(Messages.adv() + attribute.RecordType.ToString() + Messages.adW() + record.EndOffset.ToString() + Messages.BQ() + ex.Message);
                }
            }

            if (standardInformation != null)
            {
                byte[] data = standardInformation.Data;
                long created = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 0));
                long modified = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 8));
                long changed = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 16));
                long accessed = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, 24));
                record.CreatedOn = EndianConverter.FromFileTime(created);
                record.ModifiedOn = EndianConverter.FromFileTime(modified);
                record.AccessedOn = EndianConverter.FromFileTime(accessed);
                // CreatedAt takes the value at offset 16, while AccessedOn takes the one at offset
                // 24.
                record.CreatedAt = EndianConverter.FromFileTime(changed);
                // Checksum holds the 32-bit flags word at offset 32. IsDirectory and ExtractStream
                // test bits in it.
                record.Checksum = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 32));
                if (report != null)
                {
                    WriteStandardInformation(data, report);
                }
            }

            if (fileName.HasValue)
            {
                RecordInfo best = fileName.Value;
                // A record built from a directory index already has its name, namespace and
                // parent, and IsActive keeps them from being overwritten here.
                if (!record.IsActive)
                {
                    record.Caption = best.Name;
                    record.Priority = best.Namespace;
                    record.StartTime = best.ParentReference;
                }
                // File-name timestamps and flags are used only when no standard information was
                // found.
                if (standardInformation == null)
                {
                    record.CreatedOn = EndianConverter.FromFileTime(best.CreationTime);
                    record.ModifiedOn = EndianConverter.FromFileTime(best.ModificationTime);
                    record.AccessedOn = EndianConverter.FromFileTime(best.AccessTime);
                    record.CreatedAt = EndianConverter.FromFileTime(best.ChangeTime);
                    record.Checksum = best.Flags;
                }
                // Either of these two reparse tags sets IsHidden2, which IsSymbolicLink returns.
                if (best.ReparseTag == 2684354572u || best.ReparseTag == 2684354563u)
                {
                    record.IsHidden2 = true;
                }
            }

            BuildDataStreams(record, dataAttributes);

            // Bit 1 of the raw header flags.
            bool isDirectory = (record.PortNumber & 2) != 0;
            // GroupKey is null for the main record. Stream entries created by AddAlternateStreams
            // carry their stream name in it.
            if (record.GroupKey == null)
            {
                if (record.Groups != null && record.Groups.TryGetValue(Messages.aC(), out ExtentChain mainStream))
                {
                    // DefaultWeight takes the value BuildDataStreams stored in RunCount.
                    record.Size = mainStream.TotalLength;
                    record.DefaultWeight = (byte)mainStream.RunCount;
                }
                else if (isDirectory)
                {
                    record.Size = 0L;
                }
                else
                {
                    // With no main data stream, the size falls back to the file name's real size.
                    // IsSelected2 then flags bytes that have no runs to read them from, and
                    // MarkConflictingRuns turns that into Missing.
                    record.Size = fileName.HasValue ? fileName.GetValueOrDefault().RealSize : 0L;
                    record.IsSelected2 = record.Size > 0L;
                }
            }
            else
            {
                if (record.Groups != null && record.Groups.TryGetValue(record.GroupKey, out ExtentChain namedStream))
                {
                    record.Size = namedStream.TotalLength;
                }
            }

            // The index is parsed only when requested and after sizes are known. A failure is
            // logged and leaves Children unset.
            if (readIndex && indexRoot != null)
            {
                try
                {
                    ReadDirectoryIndex(record, indexRoot, indexAllocations);
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Messages.adw() + record.EndOffset.ToString() + Messages.BQ() + ex.Message);
                }
            }

            // Collapses the case of one unencrypted main stream in a single fully initialized run
            // into SingleItem and drops the dictionary. GetStream rebuilds a chain from it using
            // record.Size.
            if (record.Groups != null && record.Groups.Count == 1 && record.Groups.TryGetValue(Messages.aC(), out ExtentChain onlyStream) && onlyStream.Runs.Count == 1 && !onlyStream.HasExtraRuns() && !onlyStream.HasData && onlyStream.MinimumOffset >= onlyStream.TotalLength)
            {
                record.SingleItem = onlyStream.Runs[0];
                record.Groups = null;
            }
        }

        /// <summary>
        /// Turns each named group of data attributes into an ExtentChain. A resident piece gives
        /// one byte-addressed run; otherwise the nonresident pieces are ordered by starting VCN and
        /// joined.
        /// </summary>
        private void BuildDataStreams(DataRecord record, Dictionary<string, List<MftRecord>> dataAttributes)
        {
            foreach (KeyValuePair<string, List<MftRecord>> item in dataAttributes)
            {
                List<MftRecord> parts = item.Value;
                ExtentChain chain = new ExtentChain();
                // If any piece is resident with data, the other pieces of that stream are ignored.
                MftRecord resident = parts.Find(x => !x.IsNonResident && x.Data != null);
                if (resident != null)
                {
                    chain.TotalLength = (chain.MinimumOffset = resident.Data.Length);
                    // In resident runs, Length is a byte count rather than clusters, and Lcn is an
                    // absolute disk position. GetRunsLength and WriteRuns rely on this.
                    chain.Runs.Add(new DataRun
                    {
                        IsResident = true,
                        Length = resident.Data.Length,
                        Lcn = resident.PendingBytes + resident.DataOffset,
                        RecordOffset = resident.PendingBytes
                    });
                }
                else
                {
                    // Sorting lets pieces taken from extension records be joined in VCN order.
                    parts.Sort((x, y) => x.StartVcn.CompareTo(y.StartVcn));
                    MftRecord first = (parts[0].StartVcn == 0L) ? parts[0] : null;
                    long nextVcn = 0L;
                    foreach (MftRecord part in parts)
                    {
                        // A piece without runs, or one starting inside the range already covered,
                        // is skipped, so overlapping pieces do not add clusters twice.
                        if (part.Runs != null && part.StartVcn >= nextVcn)
                        {
                            // Gaps become sparse runs. Example: a piece covering VCN 0 to 9 and a
                            // piece starting at VCN 14 produce a 4-cluster run with Lcn = -1
                            // between them.
                            if (part.StartVcn > nextVcn)
                            {
                                chain.Runs.Add(new DataRun
                                {
                                    Length = part.StartVcn - nextVcn,
                                    Lcn = -1L
                                });
                            }
                            long clusters = 0L;
                            foreach (DataRun run in part.Runs)
                            {
                                chain.Runs.Add(run);
                                clusters += run.Length;
                            }
                            nextVcn = part.StartVcn + clusters;
                        }
                    }
                    // Sizes come from the piece starting at VCN 0 when it exists. Without it, the
                    // length is the clusters covered; for example, 10 clusters of 4096 bytes give
                    // 40,960.
                    MftRecord header = first ?? parts[0];
                    if (first != null)
                    {
                        chain.TotalLength = first.RealSize;
                        // MinimumOffset is the initialized length, capped at the real size.
                        // WriteRuns writes zeros past it instead of reading the disk.
                        chain.MinimumOffset = Math.Min(first.InitializedSize, first.RealSize);
                    }
                    else
                    {
                        chain.TotalLength = ClustersToBytes(nextVcn);
                    }
                    // RunCount is the header's ClusterSize only when HasClusterFlags() is true,
                    // and 0 otherwise. DecompressRuns later uses it as the unit size in clusters.
                    chain.RunCount = (header.HasClusterFlags() ? header.ClusterSize : ((byte)0));
                    chain.IsCompressed = (header.Flags & AttributeFlags.Compressed) != 0;
                    // Chains for which HasExtraRuns() is true are written through WriteCompressed,
                    // so their whole length counts as valid.
                    if (chain.HasExtraRuns())
                    {
                        chain.MinimumOffset = chain.TotalLength;
                    }
                }
                // If any piece has the Encrypted flag, the whole stream and the record are marked.
                chain.HasData = parts.Exists(x => (x.Flags & AttributeFlags.Encrypted) != 0);
                if (record.Groups == null)
                {
                    record.Groups = new Dictionary<string, ExtentChain>();
                }
                record.Groups[item.Key] = chain;
                // Any encrypted stream makes the whole record IsReadOnly.
                if (chain.HasData)
                {
                    record.IsReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Reports the four timestamps and the flags word. Three more fields follow only when 12
        /// more bytes exist, and four more only when a further 24 bytes exist.
        /// </summary>
        private static void WriteStandardInformation(byte[] data, PropertyWriter report)
        {
            int position = 0;
            long created = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
            position += 8;
            long modified = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
            position += 8;
            long changed = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
            position += 8;
            long accessed = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
            position += 8;
            uint flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
            position += 4;
            report.Add(Messages.at(), EndianConverter.FromFileTime(created).ToString());
            report.Add(Messages.aU(), EndianConverter.FromFileTime(modified).ToString());
            report.Add(Messages.au(), EndianConverter.FromFileTime(accessed).ToString());
            report.Add(Messages.adD(), EndianConverter.FromFileTime(changed).ToString());
            report.Add(Messages.adt(), (long)flags, true);
            if (data.Length >= position + 12)
            {
                long maxVersions = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                long version = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                long classId = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                report.Add(Messages.adX(), maxVersions, true);
                report.Add(Messages.QK(), version, true);
                report.Add(Messages.adx(), classId, true);
            }
            if (data.Length >= position + 24)
            {
                long ownerId = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                long securityId = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                long quotaCharged = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
                position += 8;
                long updateSequence = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
                position += 8;
                report.Add(Messages.adY(), ownerId, true);
                report.Add(Messages.ady(), securityId, true);
                report.Add(Messages.adZ(), quotaCharged, true);
                report.Add(Messages.adz(), updateSequence, true);
            }
        }

        /// <summary>
        /// Reports the index root header fields at their fixed offsets. Nothing is reported without
        /// a report or with fewer than 32 bytes.
        /// </summary>
        private static void WriteIndexRoot(byte[] data, PropertyWriter report)
        {
            if (report == null || data.Length < 32)
            {
                return;
            }
            report.Add(Messages.aEA(), (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 0)), true);
            report.Add(Messages.aEa(), (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 4)), true);
            report.Add(Messages.aEB(), (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 8)), true);
            report.Add(Messages.aEb(), (long)data[12], true);
            report.Add(Messages.aEC(), (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 16)), true);
            report.Add(Messages.aEc(), (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 20)), true);
            report.Add(Messages.aED(), (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 24)), true);
            report.Add(Messages.aEd(), (long)data[28], true);
        }

        private void ReadReparsePoint(DataRecord record, MftRecord attribute, PropertyWriter report)
        {
            // Reads up to 1 MiB of reparse data. The 8-byte header holds the tag, the data length
            // and two skipped bytes.
            byte[] data = ReadAttributeData(attribute, 1048576L);
            if (data.Length < 8)
            {
                return;
            }
            int position = 0;
            uint tag = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
            position += 4;
            int dataLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
            position += 2;
            position += 2;
            report?.Add(Messages.aEE(), (long)tag, true);
            report?.Add(Messages.aEe(), (long)dataLength, true);
            // A tag with the high bit clear carries a 16-byte GUID right after the header.
            if ((tag & 0x80000000u) == 0 && data.Length >= position + 16)
            {
                Guid guid = EndianConverter.ReadGuid(data, position);
                position += 16;
                if (report != null)
                {
                    report.Add(Messages.aEF(), guid.ToString());
                    return;
                }
            }
            else if (tag == 2684354572u && data.Length >= position + 12)
            {
                // IsHidden2 is set before the names are parsed, so the record counts as a link
                // even if decoding fails.
                record.IsHidden2 = true;
                // The name offsets are relative to the end of the fixed part, which here includes
                // a 4-byte flags word. That is why position is added only after all fields are
                // read.
                int substituteOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                int substituteLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                int printOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                int printLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                uint linkFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                report?.Add(Messages.aEf(), (long)linkFlags, true);
                // A bad offset or length makes GetString throw, and the empty catch then leaves
                // Label unchanged.
                try
                {
                    string substituteName = Encoding.Unicode.GetString(data, substituteOffset + position, substituteLength);
                    string printName = Encoding.Unicode.GetString(data, printOffset + position, printLength);
                    report?.Add(Messages.aEG(), substituteName);
                    report?.Add(Messages.aEg(), printName);
                    record.Label = printName;
                }
                catch { }
            }
            else if (tag == 2684354563u && data.Length >= position + 8)
            {
                record.IsHidden2 = true;
                // Same layout as the tag above but without the flags word, so name offsets count
                // from the end of the four 16-bit fields.
                int substituteOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                int substituteLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                int printOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                int printLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position));
                position += 2;
                try
                {
                    string substituteName = Encoding.Unicode.GetString(data, substituteOffset + position, substituteLength);
                    string printName = Encoding.Unicode.GetString(data, printOffset + position, printLength);
                    report?.Add(Messages.aEH(), substituteName);
                    report?.Add(Messages.aEh(), printName);
                    record.Label = printName;
                }
                catch { }
            }
            else if (tag == 2147483671u && data.Length >= position + 16)
            {
                // Reads the version, provider and provider version, then stores the low byte of
                // the fourth word in Level. ExtractStream compares Level with 3 and passes it to
                // BlockStreamReader.
                uint version = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                uint provider = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                uint providerVersion = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                record.Level = (byte)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                position += 4;
                // IsVisible records that this tag's fields were read.
                record.IsVisible = true;
                report?.Add(Messages.aEI(), (long)version, true);
                report?.Add(Messages.aEi(), (long)provider, true);
                report?.Add(Messages.aEJ(), (long)providerVersion, true);
                report?.Add(Messages.aEj(), (long)record.Level, true);
            }
        }

        /// <summary>
        /// Lists a directory from its index root. Child blocks are followed through the index
        /// allocation runs, which are joined in VCN order as BuildDataStreams does.
        /// </summary>
        private void ReadDirectoryIndex(DataRecord owner, MftRecord indexRoot, List<MftRecord> allocations)
        {
            byte[] data = indexRoot.Data;
            if (data.Length < 32)
            {
                return;
            }
            // Only a root whose first word is 48 is parsed. Otherwise the method returns without
            // setting Children.
            if (EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 0)) != 48U)
            {
                return;
            }
            int blockSize = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 8));
            if (blockSize < 512 || blockSize > 65536 || (blockSize & (blockSize - 1)) != 0)
            {
                blockSize = indexBlockSize;
            }
            // Child VCNs count clusters when a cluster fits in a block, and 512-byte units
            // otherwise. For example, 4096-byte clusters and blocks put VCN 3 at byte 12,288,
            // while 64 KiB clusters with 4096-byte blocks put it at 1536.
            IndexScanContext context = new IndexScanContext
            {
                Owner = owner,
                IndexBlockSize = blockSize,
                BlockUnit = ((GetClusterSize() <= blockSize) ? GetClusterSize() : 512)
            };
            // Gaps between pieces become sparse runs, so VCN byte positions line up in ReadRuns.
            allocations.Sort((x, y) => x.StartVcn.CompareTo(y.StartVcn));
            long nextVcn = 0L;
            foreach (MftRecord allocation in allocations)
            {
                if (allocation.StartVcn >= nextVcn)
                {
                    if (allocation.StartVcn > nextVcn)
                    {
                        context.Runs.Add(new DataRun
                        {
                            Length = allocation.StartVcn - nextVcn,
                            Lcn = -1L
                        });
                    }
                    long clusters = 0L;
                    foreach (DataRun run in allocation.Runs)
                    {
                        context.Runs.Add(run);
                        clusters += run.Length;
                    }
                    nextVcn = allocation.StartVcn + clusters;
                }
            }
            // The node header sits 16 bytes into the root data, after the root's own fields.
            ParseIndexNode(data, 16, data.Length, context, 0);
            owner.Children = context.Children;
        }

        /// <summary>
        /// Walks the entries of one node. The entries offset and size at header bytes 0 and 4 are
        /// relative to the header and are clamped to limit.
        /// </summary>
        private void ParseIndexNode(byte[] data, int offset, int limit, IndexScanContext context, int depth)
        {
            if (offset + 16 > limit)
            {
                return;
            }
            long entriesOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset));
            long entriesSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, offset + 4));
            int position = (int)Math.Min(offset + entriesOffset, (long)limit);
            int end = (int)Math.Min(offset + entriesSize, (long)limit);
            while (position + 16 <= end)
            {
                long reference = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
                int entryLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position + 8));
                int keyLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, position + 10));
                int entryFlags = data[position + 12];
                // An entry shorter than 16 bytes, or one that runs past the node's end, ends the
                // walk.
                if (entryLength < 16 || position + entryLength > end)
                {
                    break;
                }
                bool hasChild = (entryFlags & 1) != 0;
                bool isLast = (entryFlags & 2) != 0;
                // A child block is read before the entry itself, so children come out in index
                // order. Recursion stops at depth 64.
                if (hasChild && entryLength >= 24 && depth < 64)
                {
                    long childVcn = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position + entryLength - 8));
                    ReadIndexBlock(childVcn, context, depth + 1);
                }
                // The last entry carries no key, only an optional child pointer, so the walk ends
                // after following it.
                if (isLast)
                {
                    break;
                }
                // A key of at least 66 bytes is parsed as file name data; shorter keys are
                // skipped.
                if (keyLength >= 66 && 16 + keyLength <= entryLength)
                {
                    AddIndexEntry(context, reference, data, position + 16, keyLength);
                }
                position += entryLength;
            }
        }

        private void ReadIndexBlock(long vcn, IndexScanContext context, int depth)
        {
            // Visited stops the walk from reading a block twice when child pointers repeat or
            // loop.
            if (vcn < 0 || !context.Visited.Add(vcn))
            {
                return;
            }
            byte[] block = new byte[context.IndexBlockSize];
            // ReadRuns fails when the block lies past the runs or past the device end.
            if (!ReadRuns(context.Runs, vcn * context.BlockUnit, block, block.Length))
            {
                return;
            }
            // The block must start with these four signature bytes.
            if (block[0] != 73 || block[1] != 78 || block[2] != 68 || block[3] != 88)
            {
                return;
            }
            // Unlike ReadRecord, a block with mismatched stride tails is still parsed; only an
            // unusable fixup header stops it.
            if (!ApplyUpdateSequence(block, block.Length, out _))
            {
                return;
            }
            // In an index block, the node header starts at offset 24.
            ParseIndexNode(block, 24, block.Length, context, depth);
        }

        private void AddIndexEntry(IndexScanContext context, long reference, byte[] data, int offset, int keySize)
        {
            if (!TryParseFileName(data, offset, keySize, out RecordInfo info))
            {
                return;
            }
            long number = reference & 281474976710655L;
            // Record numbers below 16 are skipped except 11, and so is the directory's own number.
            if (number < 16 && number != 11)
            {
                return;
            }
            if (number == context.Owner.EndOffset)
            {
                return;
            }
            // ByReference groups the entries collected so far by record number, so several names
            // of one record can be compared.
            if (context.ByReference.TryGetValue(number, out List<DataRecord> siblings))
            {
                // A namespace 2 name is dropped once the record already has an entry, and an
                // existing namespace 2 entry is removed in favour of this one. A record therefore
                // shows a namespace 2 name only when it has no other.
                if (info.Namespace == 2)
                {
                    return;
                }
                DataRecord dosEntry = siblings.Find(x => x.Priority == 2);
                if (dosEntry != null)
                {
                    siblings.Remove(dosEntry);
                    context.Children.Remove(dosEntry);
                }
                // Names that differ only in case count as duplicates for the same record.
                if (siblings.Exists(x => string.Equals(x.Caption, info.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
            }
            else
            {
                siblings = new List<DataRecord>();
                context.ByReference[number] = siblings;
            }
            DataRecord entry = CreateRecord(number);
            entry.Caption = info.Name;
            entry.Priority = info.Namespace;
            entry.StartTime = info.ParentReference;
            entry.Size = info.RealSize;
            entry.Checksum = info.Flags;
            // RetryCount takes the index reference's high 16 bits, the same field LoadRecord fills
            // from the record header.
            entry.RetryCount = (int)(reference >>> 48);
            entry.CreatedOn = EndianConverter.FromFileTime(info.CreationTime);
            entry.ModifiedOn = EndianConverter.FromFileTime(info.ModificationTime);
            entry.AccessedOn = EndianConverter.FromFileTime(info.AccessTime);
            // IsActive makes ApplyAttributes keep this name, namespace and parent when the record
            // is loaded later.
            entry.IsActive = true;
            if (info.ReparseTag == 2684354572u || info.ReparseTag == 2684354563u)
            {
                entry.IsHidden2 = true;
            }
            siblings.Add(entry);
            context.Children.Add(entry);
        }

        /// <summary>
        /// Example: cluster 10 with ClustersToBytes(1) = 4096 maps to GetStartOffset() + 40,960.
        /// </summary>
        private long ClusterToOffset(long cluster)
        {
            return GetStartOffset() + cluster * GetClusterSize();
        }

        private long ClustersToBytes(long clusters)
        {
            return clusters * GetClusterSize();
        }

        /// <summary>
        /// Fills buffer with size bytes taken from a byte offset within the joined runs, with zeros
        /// for sparse runs. Returns false when a read would pass the device end or the runs end
        /// before size bytes.
        /// </summary>
        private bool ReadRuns(List<DataRun> runs, long offset, byte[] buffer, int size)
        {
            long runStart = 0L;
            int filled = 0;
            foreach (DataRun run in runs)
            {
                if (filled >= size)
                {
                    break;
                }
                long runBytes = ClustersToBytes(run.Length);
                long wanted = offset + filled;
                // Only runs overlapping the wanted position contribute, while runStart advances on
                // every run.
                if (wanted < runStart + runBytes)
                {
                    long inRun = wanted - runStart;
                    // For example, wanted byte 6000 in a run starting at 4096 with 8192 bytes
                    // reads up to 6288 bytes, starting 1904 bytes into the run.
                    int count = (int)Math.Min((long)(size - filled), runBytes - inRun);
                    if (run.Lcn < 0)
                    {
                        Array.Clear(buffer, filled, count);
                    }
                    else
                    {
                        long position = ClusterToOffset(run.Lcn) + inRun;
                        if (position + count > GetReader().GetLength())
                        {
                            return false;
                        }
                        lock (GetReader())
                        {
                            GetReader().Seek(position);
                            GetReader().Read(buffer, filled, count);
                        }
                    }
                    filled += count;
                }
                runStart += runBytes;
            }
            return filled == size;
        }

        // 将文件内容写入流
        public void ExtractStream(FolderItem item, Stream output, ulong length, string stream)
        {
            // The item must be a DataRecord. It is parsed once if IsLocked is not yet set.
            DataRecord record = (DataRecord)item;
            if (!record.IsLocked)
            {
                LoadRecord(GetReader(), record, false, 0, null);
            }
            // An empty name selects the record's own stream: its GroupKey for a stream entry,
            // otherwise Messages.aC().
            if (string.IsNullOrEmpty(stream))
            {
                stream = record.GroupKey ?? Messages.aC();
            }
            // A length of 0 means no limit.
            long maxLength = ((length > 0UL) ? ((long)length) : long.MaxValue);
            // With an empty stream name, a record with more than one stream, a Messages.aEK()
            // stream and Level of 3 or less is decoded from that stream through BlockStreamReader,
            // sized by record.Size.
            if (stream.Length == 0 && record.Groups != null && record.Groups.Count > 1 && record.Groups.TryGetValue(Messages.aEK(), out ExtentChain packed) && record.Level <= 3)
            {
                try
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The whole packed stream is buffered in memory before decoding. Failures
                        // go to EndianConverter.LogException, and output keeps whatever was written.
                        WriteChain(packed, memoryStream, packed.TotalLength);
                        memoryStream.Seek(0L, SeekOrigin.Begin);
                        using (BlockStreamReader reader = new BlockStreamReader(memoryStream, record.Size, (BlockStreamReader.WindowSize)record.Level))
                        {
                            // length is passed on as given, including 0.
                            reader.WriteTo(output, (long)length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    EndianConverter.LogException(ex);
                }
                output.Flush();
                return;
            }
            // A stream not found in GetStream writes nothing, not even a flush.
            ExtentChain chain = GetStream(record, stream);
            if (chain == null)
            {
                return;
            }
            // Records with the 16384 flag, the encrypted stream, or a payload still go through
            // the plain copy below. Only a message is emitted.
            if ((record.Checksum & 16384u) != 0 || record.IsReadOnly || record.IsDirty)
            {
                EndianConverter.Log(Messages.aEk());
            }
            // The copy is capped at both the stream's total length and the requested length.
            WriteChain(chain, output, Math.Min(chain.TotalLength, maxLength));
            output.Flush();
        }

        private ExtentChain GetStream(DataRecord record, string stream)
        {
            // SingleItem answers only a request for the empty-named stream. Any other name must be
            // found in Groups, or null is returned.
            if (record.SingleItem.HasValue && stream.Length == 0)
            {
                return new ExtentChain
                {
                    TotalLength = record.Size,
                    Runs = { record.SingleItem.Value }
                };
            }
            if (record.Groups != null && record.Groups.TryGetValue(stream, out ExtentChain chain))
            {
                return chain;
            }
            return null;
        }

        private void WriteChain(ExtentChain chain, Stream output, long maxFileSize)
        {
            // A limit of zero or less writes nothing.
            if (maxFileSize <= 0)
            {
                return;
            }
            // HasExtraRuns() selects the compressed path. Otherwise runs are copied with
            // MinimumOffset as the valid length, so bytes past it become zeros.
            if (chain.HasExtraRuns())
            {
                WriteCompressed(chain, output, maxFileSize);
                return;
            }
            WriteRuns(chain.Runs, output, maxFileSize, chain.MinimumOffset);
        }

        private long GetRunsLength(List<DataRun> runs)
        {
            long total = 0L;
            foreach (DataRun run in runs)
            {
                // Resident runs already count bytes, while the other runs count clusters and are
                // converted.
                total += (run.IsResident ? run.Length : ClustersToBytes(run.Length));
            }
            return total;
        }

        private static void WriteZeros(Stream output, long fill)
        {
            // The buffer holds at most 64 KiB and is smaller for small fills. A fill of 0
            // allocates an empty array and writes nothing.
            byte[] zeros = new byte[(int)Math.Min(fill, 65536L)];
            while (fill > 0)
            {
                int count = (int)Math.Min(fill, (long)zeros.Length);
                output.Write(zeros, 0, count);
                fill -= count;
            }
        }

        /// <summary>
        /// Copies runs in order until maxSize bytes are written. Bytes past validSize are written
        /// as zeros rather than read, and a run reaching past the device end stops the copy with
        /// the rest unwritten.
        /// </summary>
        private void WriteRuns(List<DataRun> runs, Stream output, long maxSize, long validSize = long.MaxValue)
        {
            long written = 0L;
            foreach (DataRun run in runs)
            {
                if (written >= maxSize)
                {
                    return;
                }
                if (run.IsResident)
                {
                    // Length of a resident run is a byte count, so it is used without ClustersToBytes.
                    int size = (int)Math.Min(run.Length, maxSize - written);
                    byte[] resident = ReadResidentRun(run, size);
                    output.Write(resident, 0, resident.Length);
                    written += resident.Length;
                    continue;
                }
                long count = Math.Min(ClustersToBytes(run.Length), maxSize - written);
                if (run.Lcn < 0)
                {
                    // Sparse runs write zeros for their full counted length.
                    WriteZeros(output, count);
                }
                else
                {
                    // For example, with 4096 bytes written, a 4096-byte run and validSize 5000,
                    // 904 bytes are copied and 3192 zeros follow.
                    long toCopy = Math.Max(0L, Math.Min(count, validSize - written));
                    long position = ClusterToOffset(run.Lcn);
                    if (position + toCopy > GetReader().GetLength())
                    {
                        return;
                    }
                    if (toCopy > 0)
                    {
                        lock (GetReader())
                        {
                            GetReader().Seek(position);
                            GetReader().CopyTo(output, toCopy);
                        }
                    }
                    WriteZeros(output, count - toCopy);
                }
                written += count;
            }
        }

        /// <summary>
        /// Reads a resident stream's bytes. When the run lies inside its record, the whole record
        /// is reread and fixed up first, because a stride tail inside the data holds the sequence
        /// number on disk instead of the real bytes.
        /// </summary>
        private byte[] ReadResidentRun(DataRun run, int size)
        {
            byte[] buffer = new byte[size];
            long recordStart = run.RecordOffset;
            // If the recorded record start is unusable or the run lies outside that record, the
            // bytes are read raw from Lcn without fixups.
            if (recordStart <= 0 || run.Lcn < recordStart || run.Lcn + size > recordStart + mftRecordSize)
            {
                lock (GetReader())
                {
                    GetReader().Seek(run.Lcn);
                    GetReader().Read(buffer, 0, size);
                }
                return buffer;
            }
            byte[] recordData = new byte[mftRecordSize];
            lock (GetReader())
            {
                GetReader().Seek(recordStart);
                GetReader().Read(recordData, 0, mftRecordSize);
            }
            ApplyUpdateSequence(recordData, mftRecordSize, out _);
            // Lcn minus the record start gives the data's byte position inside the fixed-up copy.
            Array.Copy(recordData, run.Lcn - recordStart, buffer, 0L, (long)size);
            return buffer;
        }

        private void WriteCompressed(ExtentChain chain, Stream output, long maxSize)
        {
            // LoadClusters supplies raw cluster reads, and the chain's RunCount is the unit size
            // in clusters.
            DecompressRuns(chain.Runs, GetClusterSize(), chain.RunCount, LoadClusters, output, maxSize);
        }

        /// <summary>
        /// Processes the runs one unit of unitClusters clusters at a time. A unit with no data
        /// clusters becomes zeros, a unit whose clusters all hold data is copied as is, and a
        /// partly sparse unit is decoded with Lzss4KDecoder from its data clusters. A unitClusters
        /// of 0 writes nothing, because no unit ever fills.
        /// </summary>
        internal static void DecompressRuns(List<DataRun> runs, int clusterSize, int unitClusters, Action<long, int, byte[], int> load, Stream output, long maxSize)
        {
            int unitBytes = unitClusters * clusterSize;
            byte[] compressed = new byte[unitBytes];
            byte[] decompressed = new byte[unitBytes];
            int runIndex = 0;
            long runOffset = 0L;
            long written = 0L;
            while (written < maxSize && runIndex < runs.Count)
            {
                int dataClusters = 0;
                int unitFilled = 0;
                List<(long, long)> pieces = new List<(long, long)>();
                // Gathers pieces until the unit is full, splitting a run across units through
                // runOffset. For example, a 20-cluster run with 16-cluster units gives 16
                // clusters, then 4 that start the next unit.
                while (unitFilled < unitClusters && runIndex < runs.Count)
                {
                    DataRun run = runs[runIndex];
                    // Resident runs take no part in units and are skipped.
                    if (run.IsResident)
                    {
                        runIndex++;
                        continue;
                    }
                    long count = Math.Min(run.Length - runOffset, (long)(unitClusters - unitFilled));
                    pieces.Add(((run.Lcn < 0) ? -1L : (run.Lcn + runOffset), count));
                    unitFilled += (int)count;
                    if (run.Lcn >= 0)
                    {
                        dataClusters += (int)count;
                    }
                    runOffset += count;
                    if (runOffset >= run.Length)
                    {
                        runIndex++;
                        runOffset = 0L;
                    }
                }
                // An empty unit means the remaining runs were all resident, so nothing is left to
                // write.
                if (unitFilled == 0)
                {
                    break;
                }
                int unitLength = unitFilled * clusterSize;
                if (dataClusters == 0)
                {
                    Array.Clear(decompressed, 0, unitLength);
                }
                else
                {
                    // A fully allocated unit is loaded straight into the output buffer; otherwise
                    // it goes into compressed for decoding.
                    byte[] target = ((dataClusters == unitFilled) ? decompressed : compressed);
                    int filled = 0;
                    foreach ((long cluster, long count) in pieces)
                    {
                        if (cluster >= 0)
                        {
                            int length = (int)count * clusterSize;
                            load(cluster, length, target, filled);
                            filled += length;
                        }
                    }
                    if (dataClusters < unitFilled)
                    {
                        Array.Clear(decompressed, 0, unitLength);
                        int outputOffset = 0;
                        // Only the loaded bytes are decoded into the cleared buffer, so output
                        // past the decoded data stays zero.
                        Lzss4KDecoder.Decompress(compressed, filled, decompressed, ref outputOffset);
                    }
                }
                // The final unit is trimmed so that no more than maxSize bytes are written in
                // total.
                int toWrite = (int)Math.Min((long)unitLength, maxSize - written);
                output.Write(decompressed, 0, toWrite);
                written += toWrite;
            }
        }

        // 打开文件读取流
        public override void ExtractEntry(FolderItem item, Stream output, ulong length)
        {
            // Passes Messages.aC() as the stream name, which ExtractStream replaces with the
            // record's GroupKey only when it is null or empty.
            ExtractStream(item, output, length, Messages.aC());
        }

        // 获取文件路径
        public override string GetPath(FolderItem item)
        {
            DataRecord record = (DataRecord)item;
            // The path is built once and kept in DefaultTitle. LinkResolver may already have set
            // it for link files, and then that value is returned.
            if (record.DefaultTitle.Length == 0)
            {
                record.DefaultTitle = BuildPath(record);
            }
            return record.DefaultTitle;
        }

        private string BuildPath(DataRecord record)
        {
            List<string> names = new List<string>();
            // StartTime holds the parent reference taken from the file name.
            long parent = record.StartTime;
            HashSet<long> visited = new HashSet<long>();
            bool rooted = false;
            while (true)
            {
                long number = parent & 281474976710655L;
                int sequence = (int)(parent >>> 48);
                // Reaching record 5 ends the walk and marks the path as rooted.
                if (number == 5L)
                {
                    rooted = true;
                    break;
                }
                // Stops at a loop, at a parent missing from nameEntries, or at a parent whose
                // sequence does not fit the cached one. The path is then unrooted.
                if (!visited.Add(number) || !nameEntries.TryGetValue(number, out CachedNameEntry entry) || (sequence != 0 && entry.Sequence != 0 && !SequenceMatches(sequence, entry.Sequence, entry.IsExpanded)))
                {
                    break;
                }
                // A mounted directory's target path takes the place of its own name and of
                // everything above it.
                if (mountedPaths.TryGetValue(number, out string mountPath))
                {
                    names.Add(mountPath.Trim(EndianConverter.PathSeparator));
                    rooted = true;
                    break;
                }
                names.Add(entry.Name);
                parent = entry.ParentReference;
            }
            // Names are collected child-first. For example, c, b, a become a, b, c, joined by the
            // separator and ending with one.
            names.Reverse();
            string path = string.Join(EndianConverter.PathSeparator.ToString(), names);
            if (names.Count > 0)
            {
                path = path + EndianConverter.PathSeparator;
            }
            // For a rooted chain the result reads separator, a, separator, b, separator. An
            // unrooted one gets Messages.aEL() as its first component.
            if (!rooted)
            {
                path = Messages.aEL() + EndianConverter.PathSeparator + path;
            }
            return EndianConverter.PathSeparator + path;
        }

        // 获取文件起始位置
        public override long GetEntryOffset(FolderItem item)
        {
            DataRecord record = (DataRecord)item;
            List<DataRun> runs = null;
            // For the main record, runs of the Messages.aEK() stream take priority, matching
            // ExtractStream and MarkConflictingRuns.
            if (record.GroupKey == null && record.Groups != null && record.Groups.TryGetValue(Messages.aEK(), out ExtentChain packed))
            {
                runs = packed.Runs;
            }
            else
            {
                runs = record.IsExpanded();
            }
            foreach (DataRun run in runs)
            {
                if (run.IsResident)
                {
                    // A resident run's Lcn is already a disk position, so it is returned as is.
                    return run.Lcn;
                }
                if (run.Lcn >= 0)
                {
                    return ClusterToOffset(run.Lcn);
                }
            }
            // With no located run, the record's own disk position is returned.
            return record.StartOffset;
        }

        // 判断文件是否碎片化
        public override bool IsFragmented(FolderItem item)
        {
            DataRecord record = (DataRecord)item;
            int count = 0;
            // Counts only runs that hold data, so sparse gaps do not count. For example, data,
            // sparse, data gives 2, which reports fragmented.
            foreach (DataRun run in record.IsExpanded())
            {
                if (run.IsResident || run.Lcn >= 0)
                {
                    count++;
                }
            }
            return count > 1;
        }

        // 判断是否为目录
        public override bool IsDirectory(FolderItem item)
        {
            DataRecord record = (DataRecord)item;
            // Stream entries are never directories.
            if (record.GroupKey != null)
            {
                return false;
            }
            // Either header bit 1 or bit 28 of the flags word in Checksum marks a directory.
            return (record.PortNumber & 2) != 0 || (record.Checksum & 0x10000000u) != 0;
        }

        public override bool IsSymbolicLink(FolderItem item)
        {
            return ((DataRecord)item).IsHidden2;
        }

        // 获取重解析点的路径
        public override string GetLinkTarget(FolderItem item)
        {
            DataRecord record = (DataRecord)item;
            // Entries built from a directory index carry no label. The full record is then read
            // through the cache, and its reparse print name is copied over.
            if (IsSymbolicLink(record) && record.Label == null)
            {
                DataRecord loaded = GetEntry(record.EndOffset, 0, false);
                record.Label = loaded.Label;
            }
            return record.Label;
        }

        public override void LoadChildren(FolderItem item)
        {
            DataRecord record = (DataRecord)item;
            if (!record.IsLocked)
            {
                LoadRecord(GetReader(), record, false, 0, null);
            }
            // A directory without children is reread into a separate record with readIndex, so the
            // listed record's own fields are not reset by ApplyAttributes.
            if (IsDirectory(record) && (record.Children == null || record.Children.Count == 0))
            {
                DataRecord indexed = new DataRecord(this, record.StartOffset, record.EndOffset);
                LoadRecord(GetReader(), indexed, true, 0, null);
                // An empty list is stored when the index yields nothing, so later calls see a
                // list.
                record.Children = indexed.Children ?? new List<FolderItem>();
            }
        }

        // 处理$MFT文件名称，用于构建目录结构
        private void CacheName(DataRecord record)
        {
            // Records with no name, or named Messages.gx(), are left out of the name cache.
            if (record.Caption.Length == 0 || record.Caption == Messages.gx())
            {
                return;
            }
            long number = record.EndOffset & 281474976710655L;
            // The first name cached for a record number wins.
            if (nameEntries.ContainsKey(number))
            {
                return;
            }
            nameEntries[number] = new CachedNameEntry
            {
                Name = record.Caption,
                ParentReference = record.StartTime,
                Sequence = record.RetryCount,
                IsExpanded = ((DiskViewModel)record).IsExpanded()
            };
        }

        // 为每个非默认数据流添加单独的条目
        private void AddAlternateStreams(DataRecord record)
        {
            if (record.Groups == null)
            {
                return;
            }
            foreach (KeyValuePair<string, ExtentChain> item in record.Groups)
            {
                // Each stream with a non-empty name outside ignoredStreamNames becomes its own
                // entry, sharing the parent record's position and number.
                if (item.Key.Length != 0 && !ignoredStreamNames.Contains(item.Key))
                {
                    DataRecord entry = new DataRecord(this, record.StartOffset, record.EndOffset)
                    {
                        Caption = record.Caption + Messages.Bh() + item.Key,
                        GroupKey = item.Key,
                        Size = item.Value.TotalLength,
                        StartTime = record.StartTime,
                        Priority = record.Priority,
                        CreatedOn = record.CreatedOn,
                        ModifiedOn = record.ModifiedOn,
                        AccessedOn = record.AccessedOn,
                        CreatedAt = record.CreatedAt
                    };
                    ((DiskViewModel)entry).SetExpanded(((DiskViewModel)record).IsExpanded());
                    // Clears header bit 1 and flag bit 28, so the stream entry cannot pass the
                    // directory tests.
                    entry.PortNumber = (ushort)(record.PortNumber & -3);
                    entry.Checksum = (record.Checksum & 4026531839u);
                    entry.RetryCount = record.RetryCount;
                    entry.Timestamp = record.Timestamp;
                    entry.IsReadOnly = item.Value.HasData;
                    // IsLocked keeps ExtractStream and LoadChildren from reparsing and replacing
                    // this single-stream Groups, and IsActive keeps its caption.
                    entry.IsLocked = true;
                    entry.IsActive = true;
                    entry.AllowFallback = true;
                    entry.Groups = new Dictionary<string, ExtentChain> { [item.Key] = item.Value };
                    AddEntry(entry);
                }
            }
        }

        // 对磁盘进行文件名解析
        public override void ScanVolume()
        {
            progressChanged(Messages.aC(), 0d, DiskDigger.ProgressStage.Started);
            try
            {
                // State from an earlier scan is cleared, so a rescan rebuilds names, results and
                // mount paths.
                nameEntries.Clear();
                ResetEntries();
                mountedPaths.Clear();
                LinkResolver resolver = new LinkResolver();
                try
                {
                    // The loop below starts at 16, so record 11's name is cached here to let paths
                    // through it resolve. AddIndexEntry likewise keeps 11 among the low numbers.
                    CacheName(GetEntry(11L, 0, false));
                }
                catch { }
                long tickCount = Environment.TickCount64;
                // Only record numbers from 16 up to the record count LoadMft computed are visited.
                for (long number = 16L; number < GetPosition(); number++)
                {
                    DataRecord record = null;
                    try
                    {
                        record = GetEntry(number, 0, false);
                    }
                    catch (Exception ex)
                    {
                        // A read failure ends the scan only when cancellation was requested;
                        // otherwise it is logged and the record skipped. Returning here also skips
                        // the completion callback.
                        if (GetReader().GetCancellationToken().IsCancellationRequested)
                        {
                            return;
                        }
                        EndianConverter.LogException(ex);
                    }
                    // Unreadable records and records with a nonzero base reference are skipped.
                    if (record == null || !record.AllowFallback || (record.ByteCount & 281474976710655L) != 0L)
                    {
                        continue;
                    }
                    // Directories only feed the name cache and their named streams. Files with a
                    // name go to AddEntry along with their streams.
                    if (IsDirectory(record))
                    {
                        CacheName(record);
                        if (record.Caption.Length > 0)
                        {
                            AddAlternateStreams(record);
                        }
                    }
                    else if (record.Caption.Length > 0)
                    {
                        AddEntry(record);
                        AddAlternateStreams(record);
                    }
                    // Every named record, directory or not, is passed to the resolver.
                    if (record.Caption.Length > 0)
                    {
                        resolver.Classify(record, IsDirectory(record));
                    }
                    // Progress is reported at most once every 250 ms. A false return from the
                    // handler stops the scan, also without the completion callback.
                    if (Environment.TickCount64 - tickCount > 250L)
                    {
                        tickCount = Environment.TickCount64;
                        // For example, record 640 of 1280 reports 50 percent.
                        if (IsReportingProgress() && !progressChanged(string.Format(Localizer.Translate(Messages.aEl()), number.ToString(), GetPosition().ToString()), number * 100d / GetPosition(), DiskDigger.ProgressStage.Running))
                        {
                            return;
                        }
                    }
                }
                // Links are resolved only after all records are classified, because the entries
                // they depend on may appear later in the table.
                resolver.LinkNamedEntries(this);
                if (mountedPaths.Count > 0)
                {
                    foreach (FolderItem item in GetResults())
                    {
                        // Results under a mounted directory that lack the DiskViewModel flag get
                        // it set and are marked.
                        if (item is DataRecord record && !((DiskViewModel)record).IsExpanded() && IsUnderMountedPath(record))
                        {
                            ((DiskViewModel)record).SetExpanded(true);
                            record.SetMarked(true);
                        }
                    }
                }
                // Conflict marking runs last, after link handling may have set the DiskViewModel
                // flag on more entries.
                MarkConflictingRuns();
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the completion callback still runs with the
                // results gathered so far.
                EndianConverter.Log(Messages.aEM() + ex.Message);
                EndianConverter.Log(ex.StackTrace);
            }
            scanCompleted(GetResults());
            progressChanged(Messages.aC(), 100d, DiskDigger.ProgressStage.Finished);
        }

        private bool IsUnderMountedPath(DataRecord record)
        {
            // Climbs parents through nameEntries for at most 1024 steps, until record 5, a mounted
            // directory or an unknown parent. Unlike BuildPath, it does not check sequences.
            long number = record.StartTime & 281474976710655L;
            for (int i = 0; i < 1024 && number != 5L; i++)
            {
                if (mountedPaths.ContainsKey(number))
                {
                    return true;
                }
                if (!nameEntries.TryGetValue(number, out CachedNameEntry entry))
                {
                    return false;
                }
                number = entry.ParentReference & 281474976710655L;
            }
            return false;
        }

        // 标记簇已被占用或与其他记录重叠的已删除文件
        private void MarkConflictingRuns()
        {
            // Candidates are results that have the DiskViewModel flag set and header bit 0 clear.
            List<DataRecord> candidates = new List<DataRecord>();
            foreach (FolderItem item in GetResults())
            {
                if (((DiskViewModel)item).IsExpanded() && item is DataRecord record && (record.PortNumber & 1) == 0)
                {
                    candidates.Add(record);
                }
            }
            if (candidates.Count == 0)
            {
                return;
            }
            ClusterBitmapReader bitmap = new ClusterBitmapReader(this);
            List<(long Start, long End, DataRecord Record)> spans = new List<(long Start, long End, DataRecord Record)>();
            foreach (DataRecord record in candidates)
            {
                // A record whose size has no runs behind it is marked Missing at once.
                if (record.IsSelected2)
                {
                    record.Kind = EntryKind.Missing;
                    record.Description3 = Messages.aEm();
                    continue;
                }
                List<DataRun> runs;
                // Runs come from SingleItem, from the record's own stream, or, for the main
                // record, from the Messages.aEK() stream if present.
                if (record.SingleItem.HasValue && record.GroupKey == null)
                {
                    runs = new List<DataRun> { record.SingleItem.Value };
                }
                else
                {
                    if (record.Groups == null)
                    {
                        continue;
                    }
                    if (!record.Groups.TryGetValue(record.GroupKey ?? Messages.aC(), out ExtentChain chain))
                    {
                        continue;
                    }
                    runs = chain.Runs;
                    if (record.GroupKey == null && record.Groups.TryGetValue(Messages.aEK(), out ExtentChain packed))
                    {
                        runs = packed.Runs;
                    }
                }
                foreach (DataRun run in runs)
                {
                    if (run.IsResident || run.Lcn < 0L)
                    {
                        continue;
                    }
                    // Once a record is Missing, no more bitmap checks are made for it, but its
                    // spans still take part in the overlap pass.
                    if (record.Kind != EntryKind.Missing && bitmap.IsClusterAllocated(run.Lcn, run.Length))
                    {
                        record.Kind = EntryKind.Missing;
                        record.Description3 = Messages.aEN();
                    }
                    // Spans are cluster ranges with an exclusive end.
                    spans.Add((run.Lcn, run.Lcn + run.Length, record));
                }
            }
            // A sweep over spans sorted by start. claimed holds the spans still open, so each new
            // span is compared only with spans that overlap it.
            spans.Sort((x, y) => x.Start.CompareTo(y.Start));
            List<(long Start, long End, DataRecord Record)> claimed = new List<(long Start, long End, DataRecord Record)>();
            foreach (var span in spans)
            {
                // For example, a claimed [100,110) is dropped when the next span starts at 110, so
                // touching ranges do not conflict.
                claimed.RemoveAll(entry => entry.End <= span.Start);
                foreach (var other in claimed)
                {
                    // Spans of the same object, or of entries sharing a record number such as a
                    // file and its stream entries, are not compared.
                    if (ReferenceEquals(other.Record, span.Record) || other.Record.EndOffset == span.Record.EndOffset)
                    {
                        continue;
                    }
                    // The older record loses, ties going against the earlier span, and it is
                    // marked Missing with the other record's number.
                    DataRecord loser = IsNewer(other.Record, span.Record) ? span.Record : other.Record;
                    if (loser.Kind == EntryKind.Missing)
                    {
                        continue;
                    }
                    loser.Kind = EntryKind.Missing;
                    loser.Description3 = Messages.aEn() + ((loser == other.Record) ? span.Record : other.Record).EndOffset.ToString() + Messages.R();
                }
                claimed.Add(span);
            }
        }

        private static bool IsNewer(DataRecord first, DataRecord second)
        {
            // The log sequence values decide when both are positive and differ; otherwise the
            // latest of CreatedOn, ModifiedOn and CreatedAt decides.
            if (first.Timestamp > 0L && second.Timestamp > 0L && first.Timestamp != second.Timestamp)
            {
                return first.Timestamp > second.Timestamp;
            }
            return LatestTime(first) > LatestTime(second);
        }

        private static DateTime LatestTime(DataRecord record)
        {
            DateTime latest = record.CreatedOn;
            if (record.ModifiedOn > latest)
            {
                latest = record.ModifiedOn;
            }
            if (record.CreatedAt > latest)
            {
                latest = record.CreatedAt;
            }
            return latest;
        }

        private byte[] ReadAttributeData(MftRecord attribute, long limit)
        {
            // Resident data is returned whole, without applying limit.
            if (attribute.Data != null)
            {
                return attribute.Data;
            }
            // The nonresident size is the smaller of the real size and the run bytes, capped by
            // limit when it is positive. For example, a real size of 300,000 under a 262,144 limit
            // reads 262,144 bytes.
            long size = Math.Min(attribute.RealSize, GetRunsLength(attribute.Runs));
            if (limit > 0L && size > limit)
            {
                size = limit;
            }
            using (MemoryStream memoryStream = new MemoryStream())
            {
                WriteRuns(attribute.Runs, memoryStream, size, long.MaxValue);
                return memoryStream.ToArray();
            }
        }

        private void LoadClusters(long cluster, int length, byte[] buffer, int bufferOffset)
        {
            long position = ClusterToOffset(cluster);
            // A read past the device end fills the requested range with zeros instead.
            if (position + length > GetReader().GetLength())
            {
                Array.Clear(buffer, bufferOffset, length);
                return;
            }
            lock (GetReader())
            {
                GetReader().Seek(position);
                GetReader().Read(buffer, bufferOffset, length);
            }
        }

        /// <summary>
        /// Sorts named records into three lists during the scan. Afterwards it resolves link
        /// entries to target paths, either from the records in mountManagerEntries or from the
        /// content of a matching entry in driveEntries.
        /// </summary>
        private class LinkResolver
        {
            /// <summary>
            /// The pattern from Messages.aIW() must yield two groups, which LinkNamedEntries uses
            /// to build its lookup key.
            /// </summary>
            private static readonly Regex MountPattern = new Regex(Messages.aIW(), RegexOptions.CultureInvariant);
            private readonly List<DataRecord> driveEntries = new List<DataRecord>();
            private readonly List<DataRecord> mountManagerEntries = new List<DataRecord>();
            private readonly List<DataRecord> linkEntries = new List<DataRecord>();

            public void Classify(DataRecord record, bool isDirectory)
            {
                string name = record.Caption;
                if (name.Contains('~'))
                {
                    return;
                }
                // The checks run in order, so a record lands in at most one list. A directory with
                // the Messages.aIU() prefix falls through to the later checks.
                if (name.StartsWith(Messages.aIU()) && name.Length >= 8 && !isDirectory)
                {
                    record.SetMarked(true);
                    driveEntries.Add(record);
                }
                else if (name.StartsWith(Messages.aIu()) && name.Length >= 8)
                {
                    record.SetMarked(true);
                    linkEntries.Add(record);
                }
                else if (name.Equals(Messages.aIV(), StringComparison.OrdinalIgnoreCase) && !isDirectory)
                {
                    mountManagerEntries.Add(record);
                }
                else if (MountPattern.IsMatch(name))
                {
                    linkEntries.Add(record);
                }
            }

            public void LinkNamedEntries(FileSystemVolume volume)
            {
                // targets maps a (parent number, key) pair to a target path and to whether it came
                // from a record without the DiskViewModel flag.
                Dictionary<(long, string), (string, bool)> targets = new Dictionary<(long, string), (string, bool)>();
                foreach (DataRecord mount in mountManagerEntries)
                {
                    foreach (var (key, target) in ReadMountEntries(volume, mount))
                    {
                        (long, string) lookup = (mount.StartTime & 281474976710655L, key);
                        // The first target for a key is kept unless a later one comes from a
                        // record without the flag and the kept one does not.
                        if (!targets.TryGetValue(lookup, out var existing) || (!((DiskViewModel)mount).IsExpanded() && !existing.Item2))
                        {
                            targets[lookup] = (target, !((DiskViewModel)mount).IsExpanded());
                        }
                    }
                }
                foreach (DataRecord link in linkEntries)
                {
                    string target = null;
                    try
                    {
                        // Prefix links take the content of the best matching drive entry. Other
                        // links look up their pattern key under the same parent directory.
                        if (link.Caption.StartsWith(Messages.aIu()))
                        {
                            DataRecord match = FindMatchingEntry(link);
                            if (match != null)
                            {
                                target = ReadLinkTarget(volume, match);
                            }
                        }
                        else
                        {
                            Match match = MountPattern.Match(link.Caption);
                            // The key is Messages.aay() plus both captured groups, lower-cased so
                            // that it matches the keys built in ReadMountEntries.
                            string key = (Messages.aay() + match.Groups[1].Value + match.Groups[2].Value).ToLowerInvariant();
                            if (targets.TryGetValue((link.StartTime & 281474976710655L, key), out var found))
                            {
                                target = found.Item1;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        EndianConverter.Log(Messages.aIv() + link.Caption + Messages.BQ() + ex.Message);
                    }
                    if (!string.IsNullOrEmpty(target))
                    {
                        // Backslashes become the platform separator, and a two-character drive
                        // prefix is dropped. For example, C:\data\x becomes /data/x where the
                        // separator is /.
                        target = target.Replace('\\', Path.DirectorySeparatorChar);
                        if (target.Length >= 2 && target[1] == ':')
                        {
                            target = target.Substring(2);
                        }
                        link.SetMarked(true);
                        // A directory's target goes into mountedPaths for BuildPath. A file is
                        // renamed to the target's file name, with DefaultTitle set to its
                        // directory, so GetPath returns that directory.
                        if (volume.IsDirectory(link))
                        {
                            volume.mountedPaths[link.EndOffset & 281474976710655L] = target;
                        }
                        else
                        {
                            ((DiskViewModel)link).SetExpanded(true);
                            link.Caption = Path.GetFileName(target);
                            link.DefaultTitle = Path.GetDirectoryName(target) ?? Messages.aC();
                        }
                    }
                }
            }

            /// <summary>
            /// Matches drive entries whose caption after the first two characters equals this
            /// one's, ignoring case. Preference goes to a candidate with the same parent, then to
            /// one without the DiskViewModel flag.
            /// </summary>
            private DataRecord FindMatchingEntry(DataRecord record)
            {
                string token = record.Caption.Substring(2);
                DataRecord best = null;
                foreach (DataRecord candidate in driveEntries)
                {
                    if (candidate.Caption.Substring(2).Equals(token, StringComparison.OrdinalIgnoreCase))
                    {
                        bool sameParent = (candidate.StartTime & 281474976710655L) == (record.StartTime & 281474976710655L);
                        bool bestSameParent = best != null && (best.StartTime & 281474976710655L) == (record.StartTime & 281474976710655L);
                        if (best == null || (sameParent && !bestSameParent) || (sameParent == bestSameParent && ((DiskViewModel)best).IsExpanded() && !((DiskViewModel)candidate).IsExpanded()))
                        {
                            best = candidate;
                        }
                    }
                }
                return best;
            }

            /// <summary>
            /// Reads the whole entry (28 bytes to 64 KiB) and skips a 24-byte header. The header's
            /// first 8-byte value selects the layout: 1 means the rest is UTF-16 text, and 2 means
            /// a 32-bit character count followed by that many characters.
            /// </summary>
            private static string ReadLinkTarget(FileSystemVolume volume, DataRecord node)
            {
                string text = Messages.aC();
                if (node.Size < 28 || node.Size > 65536)
                {
                    return text;
                }
                byte[] data;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    volume.ExtractEntry(node, memoryStream, (ulong)node.Size);
                    data = memoryStream.ToArray();
                }
                if (data.Length < 28)
                {
                    return text;
                }
                int position = 0;
                long kind = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
                position += 8;
                EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
                position += 8;
                EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, position));
                position += 8;
                if (kind == 1)
                {
                    int length = data.Length - position;
                    if (length > 1)
                    {
                        text = EndianConverter.CleanText(Encoding.Unicode.GetString(data, position, length));
                    }
                }
                else if (kind == 2)
                {
                    int charCount = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, position));
                    position += 4;
                    if (charCount > 1 && position + charCount * 2 <= data.Length)
                    {
                        text = EndianConverter.CleanText(Encoding.Unicode.GetString(data, position, charCount * 2));
                    }
                }
                return text;
            }

            /// <summary>
            /// Parses a table that follows a 20-byte header. The entry size comes from offset 12
            /// and must lie between 280 and 4096.
            /// </summary>
            private static List<(string, string)> ReadMountEntries(FileSystemVolume volume, DataRecord node)
            {
                List<(string, string)> list = new List<(string, string)>();
                if (node.Size < 20 || node.Size > 67108864)
                {
                    return list;
                }
                byte[] data;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    volume.ExtractEntry(node, memoryStream, (ulong)node.Size);
                    data = memoryStream.ToArray();
                }
                if (data.Length < 20)
                {
                    return list;
                }
                int entrySize = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, 12));
                if (entrySize < 280 || entrySize > 4096)
                {
                    return list;
                }
                for (int i = 20; i + entrySize <= data.Length; i += entrySize)
                {
                    // Each entry carries a number at +260 and a letter index at +264, and only
                    // indexes 0 to 25 are used.
                    int number = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, i + 260));
                    int letterIndex = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, i + 264));
                    if (letterIndex >= 0 && letterIndex < 26 && number >= 0)
                    {
                        // The 260-character UTF-16 path at +280 is used when the entry has at
                        // least 800 bytes. If it is missing or shorter than 3 characters, a
                        // Latin-1 name at +1 is used instead, prefixed with the letter; for
                        // example, index 2 gives C.
                        string text = ((entrySize >= 800) ? EndianConverter.CleanText(Encoding.Unicode.GetString(data, i + 280, 520)) : Messages.aC());
                        if (text.Length < 3)
                        {
                            text = EndianConverter.CleanText(Encoding.Latin1.GetString(data, i + 1, 259));
                            if (text.Length < 2)
                            {
                                continue;
                            }
                            text = ((char)(65 + letterIndex)).ToString() + text;
                        }
                        // The key is Messages.aay() followed by the lower-case letter and the
                        // number; for example, index 2 and number 5 end the key in c5.
                        list.Add((Messages.aay() + ((char)(97 + letterIndex)).ToString() + number.ToString(), text));
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// State shared across one directory's recursive index walk: the runs for VCN reads, the
        /// block VCNs already visited, the collected children and the entries grouped by record
        /// number.
        /// </summary>
        private class IndexScanContext
        {
            public DataRecord Owner;
            public int IndexBlockSize;
            public int BlockUnit;
            public readonly List<DataRun> Runs = new List<DataRun>();
            public readonly HashSet<long> Visited = new HashSet<long>();
            public readonly List<FolderItem> Children = new List<FolderItem>();
            public readonly Dictionary<long, List<DataRecord>> ByReference = new Dictionary<long, List<DataRecord>>();
        }

        /// <summary>
        /// Answers whether any cluster in a range is set in record 6's main stream, read in cached
        /// 64 KiB blocks. Bit n of byte k stands for cluster 8k + n.
        /// </summary>
        private class ClusterBitmapReader
        {
            private readonly FileSystemVolume volume;
            private readonly ExtentChain bitmap;
            private readonly Dictionary<long, byte[]> blocks = new Dictionary<long, byte[]>();

            /// <summary>
            /// A failure leaves bitmap null, and every query then reports the range as unallocated.
            /// </summary>
            public ClusterBitmapReader(FileSystemVolume owner)
            {
                volume = owner;
                try
                {
                    DataRecord bitmapRecord = owner.CreateRecord(6L);
                    owner.LoadRecord(owner.GetReader(), bitmapRecord, false, 0, null);
                    bitmap = owner.GetStream(bitmapRecord, Messages.aC());
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Messages.aIw() + ex.Message);
                }
            }

            public bool IsClusterAllocated(long firstCluster, long count)
            {
                if (bitmap == null)
                {
                    return false;
                }
                long cluster = firstCluster;
                while (cluster < firstCluster + count)
                {
                    long byteIndex = cluster >> 3;
                    // Clusters past the end of the bitmap count as allocated.
                    if (byteIndex >= bitmap.TotalLength)
                    {
                        return true;
                    }
                    byte[] block = LoadBlock(byteIndex / 65536);
                    if (block == null)
                    {
                        return false;
                    }
                    byte bits = block[byteIndex % 65536];
                    // Whole aligned bytes are tested at once. For example, the range 16 to 40
                    // tests bytes 2 to 4 whole, while a range starting at 13 checks bits 13 to 15
                    // one at a time first.
                    if ((cluster & 7) == 0 && cluster + 8 <= firstCluster + count)
                    {
                        if (bits != 0)
                        {
                            return true;
                        }
                        cluster += 8;
                    }
                    else
                    {
                        if ((bits & (1 << (int)(cluster & 7))) != 0)
                        {
                            return true;
                        }
                        cluster++;
                    }
                }
                return false;
            }

            private byte[] LoadBlock(long blockIndex)
            {
                if (blocks.TryGetValue(blockIndex, out byte[] cached))
                {
                    return cached;
                }
                long start = blockIndex * 65536;
                byte[] block = new byte[65536];
                // When StartsSparse() is true, the whole bitmap is written out through WriteRuns,
                // which zero-fills sparse runs, for every new block. Otherwise ReadRuns reads just
                // this block.
                if (bitmap.StartsSparse())
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        volume.WriteRuns(bitmap.Runs, memoryStream, bitmap.TotalLength, long.MaxValue);
                        byte[] all = memoryStream.ToArray();
                        Array.Copy(all, start, block, 0L, Math.Max(0L, Math.Min(65536L, all.Length - start)));
                    }
                }
                else if (!volume.ReadRuns(bitmap.Runs, start, block, (int)Math.Min(65536L, Math.Max(0L, bitmap.TotalLength - start))))
                {
                    block = null;
                }
                // A failed block is cached as null as well, so it is not read again.
                blocks[blockIndex] = block;
                return block;
            }
        }

        /// <summary>
        /// File name fields filled by TryParseFileName. Name is already cut at its first NUL.
        /// </summary>
        private struct RecordInfo
        {
            public long ParentReference;
            public long CreationTime;
            public long ModificationTime;
            public long ChangeTime;
            public long AccessTime;
            public long AllocatedSize;
            public long RealSize;
            public uint Flags;
            public uint ReparseTag;
            public byte Namespace;
            public string Name;
        }
    }
}
