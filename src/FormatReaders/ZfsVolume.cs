/*
 * Reads a ZFS pool from a disk image, exposes each dataset as a browsable file tree, and recovers
 * files that exist only in snapshots or older uberblocks. The constructor parses the label
 * property list and the uberblock array. RecoverDatasetsFromUberblock then walks the meta object
 * set to build a PoolContext of head datasets and snapshot entries. File contents come from
 * walking block pointer trees (ReadNodeData, ReadFile) through ReadBlockData, which reads the
 * shared DiskReader under a lock, decompresses, and can cache blocks in an LRU cache. ScanVolume
 * lists live files, then compares snapshots and older uberblocks against the live tree and emits
 * files that have no same-named non-directory there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Errors;
using App.Views;
using Compression;
using DiskDigger;
using DiskDigger.FileSystem.Zfs;
using DiskDigger.LRU;
using FileFormats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders;

public class ZfsVolume : VolumeBase
{
    /// <summary>
    /// Byte pattern that LooksLikeZfsLabel searches for; the constructor does not check it.
    /// </summary>
    private static readonly byte[] LabelSignature = { 36, 0, 0, 0, 32, 0, 0, 0, 7, 118, 101, 114, 115, 105, 111, 110 };

    /// <summary>
    /// ScanVolume invokes this field and progressHandler directly, so a handler of each kind must
    /// be registered before a scan.
    /// </summary>
    private CompletedHandler completedHandler;
    private ProgressHandler progressHandler;
    /// <summary>
    /// Property list parsed from the 64 KiB read at offset + 16384; WriteProperties prints its
    /// entries.
    /// </summary>
    private readonly PropertyList label;
    private readonly string poolName;
    private readonly PoolContext pool;
    /// <summary>
    /// Every valid uberblock the constructor found, in slot order; ScanVolume rebuilds the pool
    /// from each one other than pool.Uberblock to find older file states.
    /// </summary>
    private readonly List<FileHeader> uberblocks = new List<FileHeader>();
    /// <summary>
    /// Holds up to 512 decompressed blocks keyed by disk offset, physical size and compression
    /// type; only reads with useCache true go through it.
    /// </summary>
    private readonly LRUCache<(long, int, CompressionType), byte[]> blockCache = new LRUCache<(long, int, CompressionType), byte[]>(512);

    /// <summary>
    /// Lock-free registration: if another thread replaces the field between the read and the
    /// exchange, CompareExchange returns that newer value and the loop retries with it, so no
    /// registration is lost.
    /// </summary>
    public override void AddCompletedHandler(CompletedHandler handler)
    {
        CompletedHandler current = completedHandler;
        CompletedHandler previous;
        do
        {
            previous = current;
            var combined = (CompletedHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Same combine-and-retry loop as AddCompletedHandler, applied to progress handlers.
    /// </summary>
    public override void AddProgressHandler(ProgressHandler handler)
    {
        ProgressHandler current = progressHandler;
        ProgressHandler previous;
        do
        {
            previous = current;
            var combined = (ProgressHandler)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
        }
        while (!ReferenceEquals(current, previous));
    }

    /// <summary>
    /// Builds one volume per uberblock slot so the user can browse each pool state separately; each
    /// label gets that uberblock's timestamp and totalSize appended.
    /// </summary>
    public static List<ZfsVolume> ScanUberblocks(DiskReader source, long offset)
    {
        var volumes = new List<ZfsVolume>();
        ZfsVolume newest = null;
        // Slots 0 to 127 match the range the constructor scans when no index is given.
        for (int i = 0; i < 128; i++)
        {
            try
            {
                // An invalid slot or an unreadable tree throws, and the empty catch skips that
                // slot.
                var volume = new ZfsVolume(source, offset, i);
                volume.VolumeLabel = (volume.VolumeLabel == null || volume.VolumeLabel == Messages.aC() ? Messages.aC() : volume.VolumeLabel + Messages.BQ())
                    + Messages.aBa() + volume.pool.Uberblock.timestamp.ToString() + Messages.aBB() + volume.pool.Uberblock.totalSize.ToString();
                // Strict greater-than keeps the earliest slot when totalSize values tie.
                if (newest == null || volume.pool.Uberblock.totalSize > newest.pool.Uberblock.totalSize)
                {
                    newest = volume;
                }
                volumes.Add(volume);
            }
            catch
            {
            }
        }
        if (newest != null)
        {
            // Only the volume with the largest totalSize gets this extra suffix, after all slots
            // are tried.
            newest.VolumeLabel += Messages.aBb();
        }
        return volumes;
    }

    /// <summary>
    /// uberblockIndex -1 scans all 128 slots and picks the valid uberblock with the largest
    /// totalSize; 0 to 127 restricts the scan to that one slot. Throws when the label lacks the
    /// required entries, no slot is valid, or no dataset loads.
    /// </summary>
    public ZfsVolume(DiskReader source, long offset, int uberblockIndex = -1) : base(source, offset)
    {
        SetPartitionType(PartitionType.ZFS);
        byte[] buffer = new byte[65536];
        // Seek and Read must not interleave with other threads using the same reader, so the pair
        // runs under a lock on it.
        lock (source)
        {
            source.Seek(offset + 16384L);
            source.Read(buffer, 0, buffer.Length);
        }
        using (var stream = new MemoryStream(buffer))
        {
            label = new PropertyList(stream, true, 0);
        }

        // Both entries must exist or the label is rejected; their values are not used further
        // here.
        PropertyEntry objectDirectoryEntry = label.Entries.Find(entry => entry.Name == Messages.aL());
        PropertyEntry masterNodeEntry = label.Entries.Find(entry => entry.Name == Messages.aHw());
        if (objectDirectoryEntry == null || masterNodeEntry == null)
            throw new Exception(Messages.aBC());

        string name = label.Entries.Find(entry => entry.Name == Messages.ql())?.Value as string;
        // A missing or empty name falls back to a fixed default.
        poolName = name != null && name.Length > 0 ? name : Messages.oR();
        VolumeLabel = poolName;

        FileHeader newestUberblock = null;
        lock (source)
        {
            int first = uberblockIndex >= 0 ? uberblockIndex : 0;
            // Example: uberblockIndex 5 gives first 5 and end 6, so only slot 5, at offset +
            // 131072 + 5120, is read.
            int end = uberblockIndex >= 0 ? uberblockIndex + 1 : 128;
            for (int i = first; i < end; i++)
            {
                source.Seek(offset + 131072L + i * 1024);
                // Each 1 KiB slot is read into the start of the label buffer, reusing it.
                source.Read(buffer, 0, 1024);
                var uberblock = new FileHeader(buffer, 0);
                if (!uberblock.IsValid)
                    continue;

                uberblocks.Add(uberblock);
                if (newestUberblock == null)
                {
                    newestUberblock = uberblock;
                }
                // Ties keep the earlier slot, as in ScanUberblocks.
                if (uberblock.totalSize > newestUberblock.totalSize)
                {
                    newestUberblock = uberblock;
                }
            }
        }
        if (newestUberblock == null)
            throw new Exception(Messages.aBc());

        // RecoverDatasetsFromUberblock throws when no dataset loads, so a constructed volume has
        // at least one dataset with a Root.
        pool = RecoverDatasetsFromUberblock(newestUberblock);
    }

    /// <summary>
    /// Object 1 of the meta object set must be the object directory, whose index names the root
    /// dataset directory. RecoverDataset collects head datasets and snapshot entries, and each head
    /// dataset's object set is then opened. Heads that fail are logged and dropped. Snapshots stay
    /// unloaded until LoadChildDatasets. ScanVolume also calls this for older uberblocks.
    /// </summary>
    private PoolContext RecoverDatasetsFromUberblock(FileHeader uberblock)
    {
        var context = new PoolContext
        {
            Uberblock = uberblock,
            MetaObjectSet = new MetaObjectSet(this, uberblock.body)
        };

        DnodeRecord directoryDnode = context.MetaObjectSet.GetDnode(1L);
        if (directoryDnode == null || directoryDnode.ObjectKind != ObjectType.DMU_OT_OBJECT_DIRECTORY)
        {
            throw new Exception(Messages.aBD());
        }

        long? rootDirectory = FindEntryValue(RecordIndex.Load(this, directoryDnode), Messages.aBd());
        if (!rootDirectory.HasValue)
        {
            throw new Exception(Messages.aBE());
        }

        // A fresh visited set per pool lets cycles between directory objects end the recursion.
        RecoverDataset(context, rootDirectory.Value, poolName, 0, new HashSet<long>());
        foreach (DatasetEntry dataset in context.Datasets)
        {
            try
            {
                RecoverDatasetObjects(dataset);
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.aBe() + dataset.Name + Messages.BQ() + ex.Message);
            }
        }

        context.Datasets.RemoveAll(ds => ds.Root == null);
        if (context.Datasets.Count == 0)
        {
            throw new Exception(Messages.aBF());
        }
        return context;
    }

    /// <summary>
    /// A head dataset becomes a DatasetEntry named fullname. Its snapshot index children become
    /// ChildDatasets entries with Parent set. Each child directory recurses with an extended name.
    /// Failures log and return instead of throwing, so one bad directory does not stop its
    /// siblings.
    /// </summary>
    private void RecoverDataset(PoolContext context, long dslDirObjectNumber, string fullname, int currentLevel, HashSet<long> visitedObjects)
    {
        const int MAX_LEVEL_CUTOFF = 64;

        //Avoid excessive recursion or cycles
        if (currentLevel > MAX_LEVEL_CUTOFF || !visitedObjects.Add(dslDirObjectNumber))
            return;

        DnodeRecord dslDirDnode = context.MetaObjectSet.GetDnode(dslDirObjectNumber);
        if (dslDirDnode == null || dslDirDnode.BonusKind != ObjectType.DMU_OT_DSL_DIR)
        {
            EndianConverter.Log(Messages.aBf() + fullname + Messages.aBG());
            return;
        }

        var dslDir = new DatasetSummary(dslDirDnode);
        // dslDir.Flags, when nonzero, is used as the object number of the head dataset dnode.
        DnodeRecord headDnode = dslDir.Flags != 0L ? context.MetaObjectSet.GetDnode(dslDir.Flags) : null;

        if (headDnode != null && headDnode.BonusKind == ObjectType.DMU_OT_DSL_DATASET)
        {
            var currentDataset = new DatasetEntry { Name = fullname, Dataset = new ObjectSetHeader(headDnode) };
            context.Datasets.Add(currentDataset);

            try
            {
                // Reserved1, when nonzero, names the snapshot index; each child value must be a
                // long object number whose dnode has a DSL dataset bonus.
                DnodeRecord snapshotsDnode = currentDataset.Dataset.Reserved1 != 0L ? context.MetaObjectSet.GetDnode(currentDataset.Dataset.Reserved1) : null;
                var snapshots = new List<DatasetEntry>();
                foreach (IndexEntry child in snapshotsDnode != null ? RecordIndex.Load(this, snapshotsDnode).Entries : new List<IndexEntry>())
                {
                    DnodeRecord childDnode = child.Value is long childObjectNumber ? context.MetaObjectSet.GetDnode(childObjectNumber) : null;
                    if (childDnode != null && childDnode.BonusKind == ObjectType.DMU_OT_DSL_DATASET)
                    {
                        snapshots.Add(new DatasetEntry
                        {
                            Name = fullname + Messages.aBg() + child.Name,
                            Dataset = new ObjectSetHeader(childDnode),
                            Parent = currentDataset
                        });
                    }
                }

                // Higher Dataset.Version comes first, which is the order ScanVolume compares
                // snapshots in.
                context.ChildDatasets.AddRange(snapshots.OrderByDescending(ds => ds.Dataset.Version));
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.aBH() + fullname + Messages.BQ() + ex.Message);
            }
        }

        // dslDir.Used is used as the object number of the child directory index; zero means there
        // are no children.
        if (dslDir.Used == 0L)
        {
            return;
        }
        List<IndexEntry> childDirectories;
        try
        {
            DnodeRecord zapDnode = context.MetaObjectSet.GetDnode(dslDir.Used);
            childDirectories = zapDnode != null ? RecordIndex.Load(this, zapDnode).Entries : new List<IndexEntry>();
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.aBh() + fullname + Messages.BQ() + ex.Message);
            return;
        }

        foreach (IndexEntry childDirectory in childDirectories)
        {
            // Index values that are not longs are ignored.
            if (childDirectory.Value is long value)
            {
                //The check for '$' here is to avoid infinite recursion
                if (!childDirectory.Name.StartsWith('$'))
                {
                    RecoverDataset(context, value, fullname + Messages.BX() + childDirectory.Name, currentLevel + 1, visitedObjects);
                }
            }
        }
    }

    /// <summary>
    /// Opens a dataset's object set from its root block and fills ObjectSet and Root. Object 1 must
    /// be the master node, whose index names the root object, and that object must be directory
    /// contents. Any failed check throws and leaves both fields unset.
    /// </summary>
    private void RecoverDatasetObjects(DatasetEntry dataset)
    {
        var objectSet = new MetaObjectSet(this, dataset.Dataset.RootBlock);
        // Only Txg 2 is accepted; 3 gets its own message, and any other value is included in the
        // message.
        if (objectSet.Txg != 2L)
        {
            throw new Exception(objectSet.Txg == 3L ? Messages.aBi() : Messages.aBI() + objectSet.Txg.ToString());
        }

        DnodeRecord masterNodeDnode = objectSet.GetDnode(1L);
        if (masterNodeDnode == null || masterNodeDnode.ObjectKind != ObjectType.DMU_OT_MASTER_NODE)
        {
            throw new Exception(Messages.aBJ());
        }

        long? rootObjectNumber = FindEntryValue(RecordIndex.Load(this, masterNodeDnode), Messages.aBj());
        if (!rootObjectNumber.HasValue)
        {
            throw new Exception(Messages.aBK());
        }

        DnodeRecord rootDnode = objectSet.GetDnode(rootObjectNumber.Value) ?? throw new Exception(Messages.aBk());
        if (rootDnode.ObjectKind != ObjectType.DMU_OT_DIRECTORY_CONTENTS)
        {
            throw new Exception(Messages.aBL());
        }

        dataset.ObjectSet = objectSet;
        // The root's DefaultTitle is the separator and its Caption the dataset name, so
        // BuildEntryPath on the root yields separator + dataset name + separator.
        dataset.Root = new ZfsFileEntry(this, rootDnode, rootObjectNumber.Value, objectSet)
        {
            Caption = dataset.Name,
            DefaultTitle = Path.DirectorySeparatorChar.ToString(),
            DatasetName = dataset.Name
        };
    }

    /// <summary>
    /// Opens snapshot object sets once per context. The lock and Loaded flag make concurrent
    /// callers wait, and later calls return at once. A failing snapshot is logged and keeps a null
    /// Root, which ScanVolume skips.
    /// </summary>
    private void LoadChildDatasets(PoolContext context)
    {
        lock (context)
        {
            if (context.Loaded)
            {
                return;
            }
            foreach (DatasetEntry dataset in context.ChildDatasets)
            {
                try
                {
                    RecoverDatasetObjects(dataset);
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Messages.aBl() + dataset.Name + Messages.BQ() + ex.Message);
                }
            }
            context.Loaded = true;
        }
    }

    /// <summary>
    /// Returns the value of the first entry with exactly this name if it is a long; null if the
    /// entry is missing or holds another type.
    /// </summary>
    private static long? FindEntryValue(RecordIndex index, string name)
    {
        if (index.Entries.Find(entry => entry.Name == name)?.Value is long value)
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Walks the pointer tree from the top to the leaf for one logical block. Returns null for an
    /// out-of-range id, a hole, a level mismatch or a short indirect block; blockPointer is set
    /// only on success. Example: levels 2, indirectShift 10, blockId 1500 gives topShift 10 and
    /// index 1. At level 1, slot 1500 &amp; 1023 = 476, read at byte 60928.
    /// </summary>
    public byte[] ReadNodeData(DnodeRecord dnode, long blockId, out BlockPointer blockPointer)
    {
        blockPointer = null;
        int levels = Math.Max(dnode.IndirectionLevels, 1);
        // Each block pointer takes 128 bytes, so an indirect block of 2^IndirectBlockShift bytes
        // holds 2^(IndirectBlockShift - 7) pointers; shift 17 gives 10, or 1024 pointers.
        int indirectShift = dnode.IndirectBlockShift - 7;

        if (blockId < 0L || blockId > dnode.MaxBlockId || dnode.BlockPointers.Count == 0)
            return null;

        if (levels > 1)
        {
            if (indirectShift < 1 || indirectShift > 20)
            {
                throw new Exception(Messages.aBM());
            }
        }
        int topShift = (levels - 1) * indirectShift;
        // C# masks long shift counts to six bits, so a shift of 64 would act as 0; the guard maps
        // such shifts to index 0.
        long index = topShift >= 63 ? 0L : blockId >> topShift;
        if (index >= dnode.BlockPointers.Count)
        {
            return null;
        }

        //Start at the top-most level
        BlockPointer current = dnode.BlockPointers[(int)index];
        for (int level = levels - 1; ; level--)
        {
            if (current.IsHole())
            {
                return null;
            }
            // Each pointer must carry the level expected at its depth; a mismatch is logged and
            // treated as unreadable.
            if (current.Level != level)
            {
                EndianConverter.Log(Messages.aBm() + current.Level.ToString() + Messages.aBN() + level.ToString() + Messages.gx());
                return null;
            }
            if (level == 0)
            {
                break;
            }

            //Not yet at the bottom, so the data is an array of block pointers
            byte[] pointers = ReadBlockData(current, true);
            int shift = (level - 1) * indirectShift;
            long slot = (shift >= 63 ? 0L : blockId >> shift) & ((1L << indirectShift) - 1L);
            // A slot past the end of a short decompressed indirect block yields null.
            if ((slot + 1L) * 128L > pointers.Length)
                return null;

            current = new BlockPointer(pointers, (int)slot * 128, current.ByteOrder);
        }

        blockPointer = current;
        return ReadBlockData(current, true);
    }

    /// <summary>
    /// Writes exactly length bytes of the object: present blocks go at their offsets, and holes and
    /// the tail become zeros.
    /// </summary>
    private void ReadFile(DnodeRecord dnode, Stream outputStream, long length)
    {
        long written = 0L;
        int blockSize = dnode.DataBlockSize();
        if (blockSize > 0 && length > 0L)
        {
            int levels = Math.Max(dnode.IndirectionLevels, 1);
            int indirectShift = dnode.IndirectBlockShift - 7;
            if (levels > 1)
            {
                if (indirectShift < 1 || indirectShift > 20)
                {
                    throw new Exception(Messages.aBM());
                }
            }
            // Ceiling division: length 300000 with blockSize 131072 gives 299999 / 131072 = 2,
            // plus 1, so 3 blocks.
            long blockCount = (length - 1L) / blockSize + 1L;
            // Data blocks covered by each top-level pointer; levels 2 and shift 10 give 1024.
            long blocksPerPointer = Pow2(levels - 1, indirectShift);
            for (int i = 0; i < dnode.BlockPointers.Count; i++)
            {
                // First block id under pointer i, saturating instead of overflowing; the loop
                // stops once it passes blockCount.
                long blockId = Multiply(0L, i, blocksPerPointer);
                if (blockId >= blockCount)
                {
                    break;
                }
                // written is shared by reference so each leaf knows where output ends and how much
                // padding to add.
                ReadFileLevel(dnode.BlockPointers[i], levels - 1, blockId, indirectShift, blockSize, blockCount, outputStream, ref written, length);
            }
        }
        //Pad the output with zeros if the length was more than the blocks we wrote
        if (written < length)
        {
            WritePadding(outputStream, length - written);
        }
    }

    /// <summary>
    /// firstBlock is the first data block id this pointer covers. Holes and level mismatches write
    /// nothing; the next written block's padding or ReadFile's final padding fills the gap with
    /// zeros.
    /// </summary>
    private void ReadFileLevel(BlockPointer blockPointer, int level, long firstBlock, int indirectShift, int blockSize, long blockCount, Stream outputStream, ref long bytesWritten, long length)
    {
        if (blockPointer.IsHole())
            return;

        if (blockPointer.Level != level)
        {
            EndianConverter.Log(Messages.aBm() + blockPointer.Level.ToString() + Messages.aBN() + level.ToString() + Messages.aBn());
            return;
        }

        if (level > 0)
        {
            //The data is an array of block pointers at the next level
            byte[] pointers = ReadBlockData(blockPointer, true);
            long blocksPerPointer = Pow2(level - 1, indirectShift);
            // Caps the slot count at the pointers per indirect block; a shorter decompressed
            // buffer gives fewer slots.
            int pointerCount = Math.Min(pointers.Length / 128, 1 << indirectShift);
            for (int i = 0; i < pointerCount; i++)
            {
                long blockId = Multiply(firstBlock, i, blocksPerPointer);
                if (blockId >= blockCount)
                {
                    break;
                }
                ReadFileLevel(new BlockPointer(pointers, i * 128, blockPointer.ByteOrder), level - 1, blockId, indirectShift, blockSize, blockCount, outputStream, ref bytesWritten, length);
            }
            return;
        }

        long offset = firstBlock * blockSize;
        // The output stream is written forward only, so a block starting before what has been
        // written is skipped rather than rewound.
        if (offset < bytesWritten)
        {
            return;
        }
        WritePadding(outputStream, offset - bytesWritten);
        byte[] blockData = ReadBlockData(blockPointer, false);
        // The last block is trimmed: block 2 at offset 262144 with length 300000 writes 37856
        // bytes, and a short decompressed buffer is padded up to that.
        long toWrite = Math.Min((long)blockSize, length - offset);
        int available = (int)Math.Min(toWrite, (long)blockData.Length);
        outputStream.Write(blockData, 0, available);
        WritePadding(outputStream, toWrite - available);
        bytesWritten = offset + toWrite;
    }

    /// <summary>
    /// Returns 2^(levels × indirectShift), saturated to long.MaxValue at an exponent of 62 or more,
    /// so comparisons with blockCount stay valid; levels 2 and shift 10 give 1048576.
    /// </summary>
    private static long Pow2(int levels, int indirectShift)
    {
        if (levels * indirectShift < 62)
        {
            return 1L << (levels * indirectShift);
        }
        return long.MaxValue;
    }

    /// <summary>
    /// Computes origin + scalar × powerOfTwo, saturating at long.MaxValue; the rearranged check
    /// avoids forming an overflowing product. Scalar 0 returns before the division. Example: 2048,
    /// 3, 1024 gives 5120.
    /// </summary>
    private static long Multiply(long origin, long scalar, long powerOfTwo)
    {
        if (scalar == 0L)
            return origin;

        if (powerOfTwo <= (long.MaxValue - origin) / scalar)
            return origin + scalar * powerOfTwo;

        return long.MaxValue;
    }

    /// <summary>
    /// Writes zeros in chunks of at most 64 KiB: a count of 150000 writes 65536, 65536, then 18928.
    /// A count of zero or less writes nothing.
    /// </summary>
    private static void WritePadding(Stream stream, long count)
    {
        if (count <= 0L)
            return;
        var zeroes = new byte[(int)Math.Min(count, 65536L)];
        long left = 0L;
        while (left < count)
        {
            stream.Write(zeroes, 0, (int)Math.Min((long)zeroes.Length, count - left));
            left += zeroes.Length;
        }
    }

    /// <summary>
    /// Finds the first non-hole leaf pointer depth-first, or null; GetDataOffset uses it to locate
    /// a file's data on disk.
    /// </summary>
    private BlockPointer GetFirstValidBlockPointer(DnodeRecord dnode)
    {
        int levels = Math.Max(dnode.IndirectionLevels, 1);
        foreach (BlockPointer blockPointer in dnode.BlockPointers)
        {
            BlockPointer found = FindFirstDataPointer(blockPointer, levels - 1);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private BlockPointer FindFirstDataPointer(BlockPointer blockPointer, int level)
    {
        if (blockPointer.IsHole() || blockPointer.Level != level)
            return null;

        if (level == 0)
            return blockPointer;

        // Slots are read in 128-byte steps, and a partial trailing slot is ignored.
        byte[] pointers = ReadBlockData(blockPointer, true);
        for (int i = 0; i + 128 <= pointers.Length; i += 128)
        {
            BlockPointer found = FindFirstDataPointer(new BlockPointer(pointers, i, blockPointer.ByteOrder), level - 1);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Holes return an empty array. Embedded pointers decode their own payload, or return zeros of
    /// the logical size when it is absent. Other pointers read the first data address relative to
    /// the volume start.
    /// </summary>
    public byte[] ReadBlockData(BlockPointer blockPointer, bool useCache = false)
    {
        if (blockPointer.IsHole())
        {
            return Array.Empty<byte>();
        }
        if (blockPointer.IsEmbedded)
        {
            if (blockPointer.EmbeddedData == null)
                return new byte[blockPointer.GetByteSize()];
            return Decompress(blockPointer.EmbeddedData, blockPointer.Compression, blockPointer.GetByteSize());
        }

        (long, int, CompressionType) cacheKey = (blockPointer.GetOffset(0), blockPointer.PhysicalSize, blockPointer.Compression);
        if (useCache)
        {
            byte[] cached = blockCache.Get(cacheKey);
            if (cached != null)
            {
                return cached;
            }
        }
        // Gang blocks are only logged; the bytes at the address are still read and decompressed as
        // ordinary data.
        if (blockPointer.DataAddresses[0].IsGang)
        {
            EndianConverter.Log(Messages.aBO());
        }

        // PhysicalSize counts 512-byte sectors minus one: 255 gives 131072 bytes.
        byte[] data = new byte[(blockPointer.PhysicalSize + 1) * 512];
        lock (GetReader())
        {
            GetReader().Seek(GetStartOffset() + blockPointer.GetOffset(0));
            GetReader().Read(data, 0, data.Length);
        }
        byte[] result = Decompress(data, blockPointer.Compression, blockPointer.GetByteSize());

        if (useCache)
        {
            blockCache.Add(cacheKey, result);
        }
        return result;
    }

    /// <summary>
    /// Off returns the input unchanged, including any sector padding, so the result can be longer
    /// than logicalSize.
    /// </summary>
    private byte[] Decompress(byte[] data, CompressionType compression, int logicalSize)
    {
        byte[] outData = data;
        if (compression == CompressionType.On || compression == CompressionType.Lzjb)
        {
            byte[] decompressed = BlockDecompressor.Decompress(outData, logicalSize);
            // An empty result counts as failure, and the raw bytes are kept.
            if (decompressed.Length != 0)
            {
                outData = decompressed;
            }
        }
        else if (compression >= CompressionType.Gzip1 && compression <= CompressionType.Gzip9)
        {
            using (var inStream = new MemoryStream(outData))
            using (var outStream = new MemoryStream())
            {
                ZlibDecompressor.DecompressStream(inStream, outStream);
                outData = outStream.ToArray();
            }
        }
        else if (compression != CompressionType.Off)
        {
            if (compression == CompressionType.Lz4)
            {
                using (var inStream = new MemoryStream(outData))
                {
                    outData = Lz4Codec.ReadLz4Frame(new BinaryReader(inStream), 0);
                }
            }
            else if (compression == CompressionType.Zle)
            {
                // Zle and Zstd decode into a zero-filled buffer of logicalSize; on failure the
                // partly filled buffer is logged and returned.
                outData = new byte[logicalSize];
                RunLengthDecoder.Decompress(data, outData, out bool failed);
                if (failed)
                {
                    EndianConverter.Log(Messages.aBo());
                }
            }
            else if (compression == CompressionType.Zstd)
            {
                outData = new byte[logicalSize];
                // A big-endian 4-byte payload length sits at the start, with the payload from byte
                // 8. With 4096 bytes and a header of 1000, bytes 8 to 1007 are decoded. A larger
                // header clamps to 4088, and input under 8 bytes decodes nothing.
                long length = data.Length < 8 ? 0L : Math.Min((long)EndianConverter.ReadUInt32(data, 0, EndianConverter.Endianness.BigEndian), data.Length - 8L);
                ChecksummedDecompressor.Decompress(data.AsSpan(Math.Min(8, data.Length), (int)length), outData, out bool failed, true);
                if (failed)
                {
                    EndianConverter.Log(Messages.aBP());
                }
            }
            else
            {
                // An unknown type yields zeros of the logical size so callers can continue.
                EndianConverter.Log(Messages.aBp() + compression.ToString() + Messages.aBQ());
                outData = new byte[logicalSize];
            }
        }

        return outData;
    }

    /// <summary>
    /// Needs at least 20480 bytes; the signature search uses bounds 16384 and 20480, starting where
    /// the constructor reads the label.
    /// </summary>
    public static bool LooksLikeZfsLabel(byte[] diskHeader)
    {
        if (diskHeader == null || diskHeader.Length < 20480)
            return false;
        return EndianConverter.IndexOf(diskHeader, LabelSignature, 16384, 20480) >= 0;
    }

    /// <summary>
    /// Seconds since 1970 UTC; a value too large for DateTime makes AddSeconds throw, and the epoch
    /// is returned.
    /// </summary>
    public static DateTime FromUnixTime(ulong timestamp)
    {
        DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        try
        {
            result = result.AddSeconds(timestamp);
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Length of the whole reader, not adjusted for the volume's start offset.
    /// </summary>
    public override long GetVolumeSize()
    {
        return GetReader().GetLength();
    }

    /// <summary>
    /// Adds label entries, the uberblock timestamp, the joined head dataset names and the snapshot
    /// entry count.
    /// </summary>
    public override void WriteProperties(PropertyWriter writer)
    {
        base.WriteProperties(writer);
        label.WriteEntries(writer);
        writer.Add(Messages.aBq(), pool.Uberblock.timestamp.ToString());
        writer.Add(Messages.aBR(), string.Join(Messages.bE(), pool.Datasets.Select(ds => ds.Name)));
        writer.Add(Messages.aBr(), (long)pool.ChildDatasets.Count, true);
    }

    /// <summary>
    /// A limit of 0 means no limit. Resident data is written straight from the entry, capped by the
    /// limit. Otherwise ReadFile pads, so exactly length bytes are written.
    /// </summary>
    public override void ExtractEntry(FolderItem item, Stream outputStream, ulong limit)
    {
        var entry = (ZfsFileEntry)item;
        long length = limit > 0ul ? Math.Min(entry.Size, (long)limit) : entry.Size;
        if (entry.ResidentData != null)
        {
            int count = limit > 0ul ? Math.Min(entry.ResidentData.Length, (int)limit) : entry.ResidentData.Length;
            outputStream.Write(entry.ResidentData, 0, count);
            return;
        }
        ReadFile(entry.Dnode, outputStream, length);
    }

    public override bool IsDirectory(FolderItem item)
    {
        // Mode >> 12 gives the file type nibble; mode 0x41ED gives 4, which passes.
        return (((ZfsFileEntry)item).Mode >> 12 & 4L) == 4L;
    }

    public override bool IsSymbolicLink(FolderItem item)
    {
        // Mode 0xA1FF gives 10, which passes; a regular file's 8 gives 8 & 10 = 8, which fails.
        return (((ZfsFileEntry)item).Mode >> 12 & 10L) == 10L;
    }

    /// <summary>
    /// Reads the link text lazily, up to 4096 bytes, and keeps it in LinkTarget.
    /// </summary>
    public override string GetLinkTarget(FolderItem item)
    {
        var entry = (ZfsFileEntry)item;
        if (IsSymbolicLink(entry) && entry.LinkTarget == null)
        {
            entry.LinkTarget = ReadLinkText(entry, 4096u);
        }
        return entry.LinkTarget;
    }

    /// <summary>
    /// Children are filled once from the directory index. A non-empty list counts as loaded, so an
    /// empty listing is read again on the next call. A read failure is logged and leaves the list
    /// empty.
    /// </summary>
    public override void LoadChildren(FolderItem item)
    {
        var entry = (ZfsFileEntry)item;
        if (!IsDirectory(entry) || entry.ObjectSet == null)
        {
            return;
        }
        if (entry.Children == null)
        {
            entry.Children = new List<FolderItem>();
        }
        if (entry.Children.Count > 0)
        {
            return;
        }
        List<IndexEntry> records;
        try
        {
            records = RecordIndex.Load(this, entry.Dnode).Entries;
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.aBw() + entry.DefaultTitle + entry.Caption + Messages.BQ() + ex.Message);
            return;
        }

        string path = BuildEntryPath(entry);
        foreach (IndexEntry record in records)
        {
            if (record.Value is long value)
            {
                // The low 48 bits are the object number; the upper bits are dropped.
                long objectNumber = value & 0xFFFFFFFFFFFFL;
                DnodeRecord dnode = entry.ObjectSet.GetDnode(objectNumber);
                if (dnode == null)
                {
                    EndianConverter.Log(Messages.aBX() + path + record.Name + Messages.aBx() + objectNumber.ToString() + Messages.aBY());
                }
                else
                {
                    // DefaultTitle holds the parent's path, so DefaultTitle + Caption is the
                    // child's full path.
                    entry.Children.Add(new ZfsFileEntry(this, dnode, objectNumber, entry.ObjectSet)
                    {
                        Caption = record.Name,
                        DefaultTitle = path,
                        DatasetName = entry.DatasetName
                    });
                }
            }
        }
    }

    private static string BuildEntryPath(ZfsFileEntry entry)
    {
        // Example: DefaultTitle "/" and Caption "pool/data" give "/pool/data/" where the separator
        // is '/'.
        return entry.DefaultTitle + entry.Caption.Replace('/', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    public override string GetPath(FolderItem item)
    {
        return item.DefaultTitle;
    }

    /// <summary>
    /// Uses the absolute offset of the first data block. Otherwise it uses the dnode's
    /// CachedOffset, or 4194304 when that is negative, added to the volume start; hole-only or
    /// embedded files take this fallback.
    /// </summary>
    public override long GetEntryOffset(FolderItem item)
    {
        var entry = (ZfsFileEntry)item;
        long offset = GetDataOffset(entry);
        if (offset >= 0L)
        {
            return offset;
        }
        return GetStartOffset() + (entry.Dnode.CachedOffset >= 0L ? entry.Dnode.CachedOffset : 4194304L);
    }

    private long GetDataOffset(ZfsFileEntry entry)
    {
        BlockPointer blockPointer = GetFirstValidBlockPointer(entry.Dnode);
        if (blockPointer == null || blockPointer.IsEmbedded)
        {
            // -1 means no leaf pointer points to disk.
            return -1L;
        }
        return GetStartOffset() + blockPointer.GetOffset(0);
    }

    /// <summary>
    /// The scan runs in three phases: every head dataset's live tree adds all non-directories;
    /// snapshots are compared with their parent's live root; every other uberblock's datasets are
    /// compared with the same-named current dataset. A false from the progress handler skips the
    /// remaining phases. Exceptions in the first two phases are logged and the third still runs.
    /// </summary>
    public override void ScanVolume()
    {
        progressHandler(Messages.aC(), 0.0, ProgressStage.Started);
        ResetEntries();
        // Track emitted (path, offset) so recursion depth across overlapping datasets doesn't re-emit the same blob.
        var emittedDeletedFiles = new HashSet<(string path, long offset)>();
        bool keepGoing = true;
        try
        {
            foreach (var ds in pool.Datasets)
            {
                var current = ds.Root;
                this.LoadChildren(current);
                string pathSoFar = Messages.aBy() + ds.Name + Messages.BQ();
                int currentLevel = 0;
                var visitedObjects = new HashSet<long>();
                // Marks the root so a directory pointing back to it is not entered again.
                visitedObjects.Add(current.GetObjectNumber());
                keepGoing = this.ScanFolder(current, pathSoFar, currentLevel, visitedObjects);
                if (!keepGoing)
                    break;
            }
            if (keepGoing)
            {
                // Snapshot object sets are opened only here, after the live trees are listed.
                this.LoadChildDatasets(pool);
                foreach (var ds in pool.ChildDatasets)
                {
                    if (ds.Root == null) continue;
                    var parentDataset = ds.Parent;
                    // Snapshots whose parent has no loaded root are skipped.
                    if (parentDataset?.Root != null)
                    {
                        keepGoing = this.ScanDeletedFiles(ds, parentDataset.Root, Messages.aBy() + ds.Name + Messages.BQ(), emittedDeletedFiles);
                        if (!keepGoing)
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.aBZ() + ex.Message);
            EndianConverter.Log(ex.StackTrace);
        }
        for (int i = 0; keepGoing && i < uberblocks.Count; i++)
        {
            // Reference comparison skips the uberblock the current pool was built from.
            if (uberblocks[i] == pool.Uberblock)
                continue;
            try
            {
                var olderPool = RecoverDatasetsFromUberblock(uberblocks[i]);
                foreach (var ds in olderPool.Datasets)
                {
                    // With no same-named current dataset, matched is null and every file in that
                    // older dataset counts as missing.
                    var matched = pool.Datasets.Find(x => x.Name == ds.Name);
                    keepGoing = this.ScanDeletedFiles(ds, matched?.Root, Messages.aBz() + i.ToString() + Messages.GE() + uberblocks.Count.ToString() + Messages.BQ(), emittedDeletedFiles);
                    if (!keepGoing)
                        break;
                }
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.abA() + i.ToString() + Messages.BQ() + ex.Message);
            }
        }
        completedHandler(GetResults());
        progressHandler(Messages.aC(), 100.0, ProgressStage.Finished);
    }

    /// <summary>
    /// Adds every non-directory child and recurses into each directory object once per dataset.
    /// Returns false when the progress handler asks to stop, which unwinds every caller. Depth over
    /// 64 stops quietly.
    /// </summary>
    private bool ScanFolder(ZfsFileEntry dir, string currentPathReadable, int currentLevel, HashSet<long> visitedObjects)
    {
        const int MAX_LEVEL_CUTOFF = 64;
        if (dir.Children == null || currentLevel > MAX_LEVEL_CUTOFF)
            return true;

        for (int k = 0; k < dir.Children.Count; k++)
        {
            var child = (ZfsFileEntry)dir.Children[k];
            if (!IsDirectory(child))
            {
                AddEntry(child);
                continue;
            }
            // Progress is reported only for directories, as a percentage of position within the
            // current folder.
            if (IsReportingProgress() && !progressHandler(currentPathReadable + child.Caption, k * 100.0 / dir.Children.Count, ProgressStage.Running))
                return false;
            if (visitedObjects.Add(child.GetObjectNumber()))
            {
                LoadChildren(child);
                if (!ScanFolder(child, currentPathReadable, currentLevel + 1, visitedObjects))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// current is the live counterpart and may be null, in which case the comparison path is built
    /// from the dataset name.
    /// </summary>
    private bool ScanDeletedFiles(DatasetEntry ds, ZfsFileEntry current, string currentPathReadable, HashSet<(string path, long offset)> deletedFiles)
    {
        if (ds.Root == null || ds.ObjectSet == null)
            return true;

        string currentAsPath = current == null
            ? Path.DirectorySeparatorChar + ds.Name.Replace('/', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar
            : BuildEntryPath(current);

        return ScanDeletedFiles(ds, ds.Root.Dnode, ds.Root.GetObjectNumber(), current, currentAsPath, currentPathReadable, deletedFiles, 0, new HashSet<long>());
    }

    /// <summary>
    /// Walks an older directory dnode alongside its live counterpart. Files with no same-named live
    /// non-directory become new entries, deduplicated by path and data offset. Subdirectories
    /// recurse, carrying the live counterpart when it is a directory. Returns false on cancel.
    /// </summary>
    private bool ScanDeletedFiles(
        DatasetEntry ds,
        DnodeRecord dnode,
        long dnodeObjectNumber,
        ZfsFileEntry current,
        string currentAsPath,
        string currentPathReadable,
        HashSet<(string path, long offset)> deletedFiles,
        int currentLevel,
        HashSet<long> visitedObjects)
    {
        const int MAX_LEVEL_CUTOFF = 64;
        if (currentLevel > MAX_LEVEL_CUTOFF || !visitedObjects.Add(dnodeObjectNumber))
            return true;

        var existingChildren = new Dictionary<string, ZfsFileEntry>();
        foreach (FolderItem item in current?.Children ?? new List<FolderItem>())
            existingChildren.TryAdd(item.Caption, (ZfsFileEntry)item);

        var newChilds = new List<(string Name, long ObjectNumber, int Type)>();
        // Identical pointers mean an unchanged listing, so no file here is new. Only live
        // subdirectories are revisited, using loaded children instead of reading the index.
        if (current?.Children != null && HaveSameBlockPointers(dnode, current.Dnode))
        {
            foreach (var oldChild in existingChildren.Values)
            {
                if (IsDirectory(oldChild))
                    newChilds.Add((oldChild.Caption, oldChild.GetObjectNumber(), 4));
            }
        }
        else
        {
            try
            {
                foreach (var entry in RecordIndex.Load(this, dnode).Entries)
                {
                    if (entry.Value is not long v)
                        continue;
                    // Low 48 bits are the object number and the top 4 bits the type; 4 is what the
                    // shortcut above records for directories.
                    newChilds.Add((entry.Name, (long)(v & (((long)1 << 48) - 1)), (int)((ulong)v >> 60)));
                }
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.aBw() + currentAsPath + Messages.GE() + ds.Name + Messages.BQ() + ex.Message);
                return true;
            }
        }

        for (int i = 0; i < newChilds.Count; i++)
        {
            var entry = newChilds[i];
            existingChildren.TryGetValue(entry.Name, out var oldChild);
            bool childIsDirectory = oldChild != null && IsDirectory(oldChild);

            // Skips entries typed neither 4 nor 0 whose name exists live as a non-directory.
            if (entry.Type != 4 && entry.Type != 0 && oldChild != null && !childIsDirectory)
                continue;

            var childDnode = ds.ObjectSet.GetDnode(entry.ObjectNumber);
            if (childDnode == null)
                continue;

            var childEntry = new ZfsFileEntry(this, childDnode, entry.ObjectNumber, ds.ObjectSet)
            {
                Caption = entry.Name,
                DefaultTitle = currentAsPath,
                DatasetName = ds.Name,
            };

            // Whether the child is a directory is decided from the older dnode's mode, not the
            // index type.
            if (IsDirectory(childEntry))
            {
                if (IsReportingProgress() && !progressHandler(currentPathReadable + entry.Name, i * 100.0 / newChilds.Count, ProgressStage.Running))
                    return false;

                // The live counterpart is passed only when it is a directory; otherwise the whole
                // older subtree is compared against nothing.
                if (!this.ScanDeletedFiles(ds, childDnode, entry.ObjectNumber,
                        childIsDirectory ? oldChild : null,
                        currentAsPath + entry.Name + Path.DirectorySeparatorChar,
                        currentPathReadable, deletedFiles, currentLevel + 1, visitedObjects))
                    return false;
            }
            else if ((oldChild == null || childIsDirectory) && deletedFiles.Add((childEntry.DefaultTitle + childEntry.Caption, this.GetDataOffset(childEntry))))
            {
                ((DiskViewModel)childEntry).SetExpanded(true);
                // Emitted only when no live entry has this name or the live one is a directory,
                // and when the (path, offset) pair is new for the whole scan. Files without a
                // disk-backed leaf use offset -1, so they deduplicate by path.
                AddEntry(childEntry);
            }
        }

        return true;
    }

    /// <summary>
    /// Compares the max block id, levels and top-level pointers only. For each pointer it checks
    /// hole, embedded and fill count, then either the embedded bytes or the first address's vdev
    /// and offset; no blocks are read.
    /// </summary>
    private static bool HaveSameBlockPointers(DnodeRecord first, DnodeRecord second)
    {
        if (first.MaxBlockId != second.MaxBlockId || first.IndirectionLevels != second.IndirectionLevels || first.BlockPointers.Count != second.BlockPointers.Count)
            return false;

        for (int i = 0; i < first.BlockPointers.Count; i++)
        {
            BlockPointer ba = first.BlockPointers[i], ab = second.BlockPointers[i];
            if (ba.IsHole() != ab.IsHole() || ba.IsEmbedded != ab.IsEmbedded || ba.FillCount != ab.FillCount)
                return false;
            if (ba.IsEmbedded ? !(ba.EmbeddedData ?? Array.Empty<byte>()).AsSpan().SequenceEqual(ab.EmbeddedData ?? Array.Empty<byte>())
                      : !(ba.IsHole() || (ba.DataAddresses[0].Vdev == ab.DataAddresses[0].Vdev && ba.DataAddresses[0].Offset == ab.DataAddresses[0].Offset)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Parent is set only for snapshot entries; ObjectSet and Root are filled by
    /// RecoverDatasetObjects, and a null Root means loading failed or has not happened.
    /// </summary>
    public class DatasetEntry
    {
        public ObjectSetHeader Dataset;
        public DatasetEntry Parent;
        public MetaObjectSet ObjectSet;
        public ZfsFileEntry Root;
        public string Name = Messages.aC();
    }

    /// <summary>
    /// Datasets holds head datasets and ChildDatasets holds snapshot entries, whose objects
    /// LoadChildDatasets opens once, guarded by Loaded.
    /// </summary>
    private class PoolContext
    {
        public FileHeader Uberblock;
        public MetaObjectSet MetaObjectSet;
        public bool Loaded;
        public readonly List<DatasetEntry> Datasets = new List<DatasetEntry>();
        public readonly List<DatasetEntry> ChildDatasets = new List<DatasetEntry>();
    }
}
