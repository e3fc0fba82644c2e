/*
 * Opens a Btrfs volume on a block device and builds a file tree from its on-disk B-trees. The
 * constructor validates the superblock 64 KiB into the partition and loads the chunk map, which
 * turns logical tree addresses into device offsets. It then finds the file-system tree through the
 * root tree's record for object 5, or through a fallback search, and loads the children of the
 * root directory, object 256. Other directories are filled on demand by LoadDirectory, called from
 * ExpandEntry or ScanDirectory. Each child takes its size, times and first data extent from its
 * inode, and nodes read through ReadNode are cached by address in nodeCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Text;
using App.Views2;
using Core;

namespace FileSystems
{
    public class BtrfsReader : FileSystemBase
    {
        /// <summary>
        /// Parsed primary superblock. It supplies the system chunks, the chunk and root tree
        /// addresses, the total size and the metadata values.
        /// </summary>
        private Superblock superblock;

        /// <summary>
        /// Root of the tree that holds directory items, inodes and extents. It is assigned only in
        /// the constructor, and every directory, inode and extent lookup starts from it.
        /// </summary>
        private readonly TreeNode fsTreeRoot;

        private readonly FileModel.FileEntry rootEntry;

        /// <summary>
        /// Keyed by the device-relative address passed to ReadNode, so a node reached again by a
        /// later lookup is returned without another read or parse.
        /// </summary>
        private readonly Dictionary<long, TreeNode> nodeCache;

        /// <summary>
        /// Logical-to-physical address map filled by LoadChunkTree. While it holds no chunks,
        /// TranslateAddress returns addresses unchanged.
        /// </summary>
        private readonly ChunkMap chunkMap;

        public override event FileSystemBase.CompletedHandler Completed;

        public override event FileSystemBase.ProgressHandler ProgressChanged;

        /// <summary>
        /// Requires at least 65536 + 4096 bytes so that a 4096-byte superblock region at offset
        /// 65536 fits. Null or shorter data returns false instead of throwing.
        /// </summary>
        public static bool IsBtrfsVolume(byte[] data)
        {
            if (data == null || data.Length < 65536 + 4096)
            {
                return false;
            }
            Superblock header = new Superblock(data, 65536);
            if (header.IsValid)
            {
                return true;
            }
            return false;
        }

        public BtrfsReader(BlockDevice device, long offset)
            : base(device, offset)
        {
            SetPartitionType(DiskDigger.PartitionType.BTRFS);
            SetCaseSensitive(true);
            // Reads the same 4096-byte region that IsBtrfsVolume checks. The lock on the shared
            // device keeps another thread from moving its position between Seek and Read.
            byte[] array = new byte[4096];
            lock (device)
            {
                device.Seek(offset + 65536);
                device.Read(array, 0, 4096);
            }
            superblock = new Superblock(array, 0);
            if (!superblock.IsValid)
            {
                throw new Exception(StringTable.GetString2636());
            }
            VolumeLabel = superblock.Label;
            SetBlockSize(16384);
            nodeCache = new Dictionary<long, TreeNode>();
            chunkMap = new ChunkMap();
            // Must run before any tree address is translated, because the root tree address below
            // is logical and maps to a device offset only once chunks are loaded.
            LoadChunkTree();
            long node = TranslateAddress(superblock.RootTreeAddress);
            Log.WriteLine(StringTable.GetString2637() + node.ToString(StringTable.GetString132()));
            if (node <= 0)
            {
                throw new Exception(StringTable.GetString2638());
            }
            TreeNode rootTree = ReadNode(node);
            if (rootTree == null)
            {
                throw new Exception(StringTable.GetString2639());
            }
            Log.WriteLine(StringTable.GetString2640() + rootTree.Header.Owner + StringTable.GetString2641() + rootTree.Header.Generation);
            // Object 5 with type RootItem and offset 0 is the root tree's record for the default
            // file-system tree. Its parsed RootAddress is then translated and read.
            TreeKey rootKey = new TreeKey
            {
                ObjectId = 5L,
                ItemType = ItemType.RootItem,
                Offset = 0L
            };
            TreeItem rootRecord = FindItem(rootTree, rootKey);
            if (rootRecord != null && rootRecord.Data != null && rootRecord.Data.Length != 0)
            {
                Log.WriteLine(StringTable.GetString2642());
                try
                {
                    // A parse or read error here is only logged, which leaves fsTreeRoot null so
                    // that the fallback search below runs.
                    RootItem rootItem = RootItem.Parse(rootRecord.Data);
                    long node2 = TranslateAddress(rootItem.RootAddress);
                    Log.WriteLine(StringTable.GetString2643() + node2.ToString(StringTable.GetString132()));
                    fsTreeRoot = ReadNode(node2);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(StringTable.GetString2644() + ex.Message);
                }
            }
            else
            {
                Log.WriteLine(StringTable.GetString2645());
            }
            // Reached when the record is missing or empty, parsing threw, or ReadNode returned
            // null for its address. The whole root tree is then searched.
            if (fsTreeRoot == null)
            {
                Log.WriteLine(StringTable.GetString2646());
                fsTreeRoot = FindFsTreeRoot(rootTree);
            }
            if (fsTreeRoot == null)
            {
                throw new Exception(StringTable.GetString2647());
            }
            Log.WriteLine(StringTable.GetString2648() + fsTreeRoot.Header.Owner + StringTable.GetString2641() + fsTreeRoot.Header.Generation);
            // Object 256 is the Btrfs root directory inode. Its name is the path separator, and
            // its children are loaded before the constructor returns.
            FileModel.FileEntry root = new FileModel.FileEntry(this)
            {
                ObjectId = 256L,
                Name = Log.PathSeparator.ToString()
            };
            rootEntry = root;
            LoadDirectory(rootEntry);
        }

        public override void WriteMetadata(MetadataWriter writer)
        {
            base.WriteMetadata(writer);
            writer.Add(StringTable.GetString2465(), superblock.Fsid.ToString());
            writer.Add(StringTable.GetString2649(), (long)superblock.ByteNumber, true);
            writer.Add(StringTable.GetString633(), (long)superblock.Flags, true);
            writer.Add(StringTable.GetString2650(), superblock.Generation, true);
            writer.Add(StringTable.GetString2651(), superblock.RootTreeAddress, true);
            writer.Add(StringTable.GetString2652(), superblock.ChunkRootAddress, true);
            writer.Add(StringTable.GetString2653(), superblock.LogRootAddress, true);
            writer.Add(StringTable.GetString2654(), superblock.LogRootTransId, true);
            writer.Add(StringTable.GetString2655(), superblock.TotalBytes, true);
            writer.Add(StringTable.GetString2656(), superblock.BytesUsed, true);
            writer.Add(StringTable.GetString2657(), superblock.RootDirObjectId, true);
            writer.Add(StringTable.GetString2658(), (long)superblock.NumDevices, true);
            writer.Add(StringTable.GetString2659(), (long)superblock.SectorSize, true);
            writer.Add(StringTable.GetString683(), (long)superblock.NodeSize, true);
            writer.Add(StringTable.GetString2660(), (long)superblock.LeafSize, true);
            writer.Add(StringTable.GetString2661(), (long)superblock.StripeSize, true);
        }

        public override long GetTotalSize()
        {
            return superblock.TotalBytes;
        }

        /// <summary>
        /// Loads children only when a directory has none yet, so a loaded directory is not read
        /// again. A directory that is truly empty is queried again on each call because its list
        /// stays empty.
        /// </summary>
        public override void ExpandEntry(App.Cleanup.FileEntry entry)
        {
            if (IsDirectory(entry) && (entry.Children == null || entry.Children.Count == 0))
            {
                LoadDirectory((FileModel.FileEntry)entry);
            }
        }

        /// <summary>
        /// Offset holds the partition offset for entries without a located extent, or the device
        /// position of a file's first regular extent as set by LoadExtents.
        /// </summary>
        public override long GetEntryOffset(App.Cleanup.FileEntry entry)
        {
            return ((FileModel.FileEntry)entry).Offset;
        }

        /// <summary>
        /// Clears earlier results and walks from the root entry. An exception is logged and
        /// reported as finished, but Completed still fires afterwards with the entries gathered so
        /// far, followed by a final 100 percent progress call.
        /// </summary>
        public override void ScanFileSystem()
        {
            ProgressChanged(StringTable.GetString59(), 0.0, ProgressStage.Starting);
            try
            {
                ClearEntries();
                rootEntry.Path = StringTable.GetString59();
                ProgressChanged(StringTable.GetString2662(), 10.0, ProgressStage.Running);
                ScanDirectory(rootEntry, 0);
            }
            catch (Exception ex)
            {
                Log.WriteLine(StringTable.GetString2663() + ex.Message);
                Log.WriteException(ex);
                ProgressChanged(StringTable.GetString2664(), 100.0, ProgressStage.Finished);
            }
            Completed(GetEntries());
            ProgressChanged(StringTable.GetString59(), 100.0, ProgressStage.Finished);
        }

        /// <summary>
        /// Depth-first walk that gives each child the path parent Path + parent Name + separator,
        /// loads directories that have no children yet, and passes non-directories to AddFile.
        /// Recursion stops beyond depth 64, which bounds deep or looping trees. Progress is the
        /// child's index as a share of its siblings; for example, index 3 of 12 children reports
        /// 25.0. A false return from ProgressChanged ends only this directory's loop, and parent
        /// levels carry on with their remaining children.
        /// </summary>
        private void ScanDirectory(FileModel.FileEntry directory, int depth)
        {
            if (directory.Children == null || depth > 64)
            {
                return;
            }
            for (int i = 0; i < directory.Children.Count; i++)
            {
                FileModel.FileEntry child = (FileModel.FileEntry)directory.Children[i];
                child.Path = directory.Path + directory.Name + Log.PathSeparator;
                if (IsDirectory(child))
                {
                    if (ShouldReportProgress() && !ProgressChanged(StringTable.GetString2435() + child.Name, i * 100.0 / directory.Children.Count, ProgressStage.Running))
                    {
                        break;
                    }
                    if (child.Children == null || child.Children.Count == 0)
                    {
                        LoadDirectory(child);
                    }
                    ScanDirectory(child, depth + 1);
                }
                else
                {
                    AddFile(child);
                }
            }
        }

        /// <summary>
        /// Returns the cached node for this address when present; otherwise it reads one block from
        /// partition offset + address, parses it and caches it. A failed read or parse is logged
        /// and returns null without caching, so a later call tries the read again.
        /// </summary>
        private TreeNode ReadNode(long address)
        {
            if (nodeCache.TryGetValue(address, out var value))
            {
                return value;
            }
            try
            {
                byte[] array = new byte[GetBlockSize()];
                lock (GetDevice())
                {
                    GetDevice().Seek(GetPartitionOffset() + address);
                    GetDevice().Read(array, 0, GetBlockSize());
                }
                TreeNode node = TreeNode.Parse(array);
                nodeCache[address] = node;
                return node;
            }
            catch (Exception ex)
            {
                Log.WriteLine(StringTable.GetString2665() + address + StringTable.GetString123() + ex.Message);
                Log.WriteException(ex);
            }
            return null;
        }

        /// <summary>
        /// Address translation is set up in two steps. The system chunks carried in the superblock
        /// come first, because the chunk tree's own address is logical and can be translated only
        /// through them. The chunk tree node read at that translated address then adds its
        /// mappings. If that node cannot be read, only the system chunks are available for later
        /// translation.
        /// </summary>
        private void LoadChunkTree()
        {
            Log.WriteLine(StringTable.GetString2666());
            chunkMap.LoadSystemChunks(superblock.SystemChunkArray);
            long logical = superblock.ChunkRootAddress;
            long physical = chunkMap.Translate(logical);
            Log.WriteLine(StringTable.GetString2667() + logical.ToString(StringTable.GetString132()));
            Log.WriteLine(StringTable.GetString2668() + physical.ToString(StringTable.GetString132()));
            TreeNode node = ReadNodeUncached(physical);
            if (node != null)
            {
                Log.WriteLine(StringTable.GetString2669());
                chunkMap.LoadChunkTree(node);
            }
            else
            {
                Log.WriteLine(StringTable.GetString2670());
            }
        }

        /// <summary>
        /// Does the same block read as ReadNode but bypasses nodeCache entirely. Errors are logged
        /// and give null.
        /// </summary>
        private TreeNode ReadNodeUncached(long address)
        {
            try
            {
                byte[] array = new byte[GetBlockSize()];
                lock (GetDevice())
                {
                    GetDevice().Seek(GetPartitionOffset() + address);
                    GetDevice().Read(array, 0, GetBlockSize());
                }
                return TreeNode.Parse(array);
            }
            catch (Exception ex)
            {
                Log.WriteLine(StringTable.GetString2671() + address + StringTable.GetString123() + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Before chunks are loaded, or when none were found, addresses are taken as already
        /// physical.
        /// </summary>
        private long TranslateAddress(long address)
        {
            if (chunkMap != null && chunkMap.HasChunks())
            {
                return chunkMap.Translate(address);
            }
            return address;
        }

        /// <summary>
        /// Descends from root to a leaf looking for an exact key match. At each internal node it
        /// follows the last pointer whose key is not greater than the target. For example, pointer
        /// keys with object ids 100, 300 and 500 and a target object 350 pick the child of 300; if
        /// even the first key is greater, the first child is used. Returns null when the leaf lacks
        /// the key, a node cannot be read, or the chosen address is not positive.
        /// </summary>
        private TreeItem FindItem(TreeNode root, TreeKey key)
        {
            TreeNode node = root;
            while (node != null)
            {
                if (node.IsLeaf())
                {
                    TreeItem item = node.FindItem(key);
                    if (item == null)
                    {
                        break;
                    }
                    return item;
                }
                long num = 0L;
                for (int i = 0; i < node.KeyPointers.Count; i++)
                {
                    KeyPointer pointer = node.KeyPointers[i];
                    if (pointer.Key.CompareKeys(key) > 0)
                    {
                        break;
                    }
                    num = TranslateAddress(pointer.ChildBlock);
                }
                if (num == 0L && node.KeyPointers.Count > 0)
                {
                    num = TranslateAddress(node.KeyPointers[0].ChildBlock);
                }
                if (num <= 0)
                {
                    break;
                }
                node = ReadNode(num);
            }
            return null;
        }

        /// <summary>
        /// Fallback when the root tree lookup fails: a depth-first search of the root tree for any
        /// RootItem record whose tree passes LooksLikeFsTree. The first such tree is returned
        /// whatever its object id. Every leaf item key is logged, and an error on one record or
        /// subtree is logged and skipped so the search goes on.
        /// </summary>
        private TreeNode FindFsTreeRoot(TreeNode node)
        {
            if (node.IsLeaf())
            {
                Log.WriteLine(StringTable.GetString2672() + node.Items.Count + StringTable.GetString2673());
                {
                    foreach (TreeItem item in node.Items)
                    {
                        Log.WriteLine(StringTable.GetString2674() + item.Key.ObjectId + StringTable.GetString2675() + item.Key.ItemType + StringTable.GetString2676() + item.Key.Offset);
                        if (item.Key.ItemType == ItemType.RootItem && item.Data != null)
                        {
                            try
                            {
                                RootItem rootItem = RootItem.Parse(item.Data);
                                long num = TranslateAddress(rootItem.RootAddress);
                                TreeNode candidate = ReadNode(num);
                                if (candidate != null)
                                {
                                    Log.WriteLine(StringTable.GetString2677() + num.ToString(StringTable.GetString132()) + StringTable.GetString2678() + item.Key.ObjectId);
                                    if (LooksLikeFsTree(candidate))
                                    {
                                        return candidate;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteLine(StringTable.GetString2679() + item.Key.ObjectId + StringTable.GetString123() + ex.Message);
                            }
                        }
                    }
                    return null;
                }
            }
            foreach (KeyPointer pointer in node.KeyPointers)
            {
                try
                {
                    long num2 = TranslateAddress(pointer.ChildBlock);
                    TreeNode child = ReadNode(num2);
                    if (child != null)
                    {
                        TreeNode found = FindFsTreeRoot(child);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Log.WriteLine(StringTable.GetString2680() + ex2.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a tree if a leaf it reaches contains any InodeItem, InodeRef or XattrItem key.
        /// From each internal node only the first three children are tried, recursively, which
        /// bounds the reads on large trees. Errors in a child are ignored and count as no match.
        /// </summary>
        private bool LooksLikeFsTree(TreeNode node)
        {
            if (node.IsLeaf())
            {
                using (List<TreeItem>.Enumerator enumerator = node.Items.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        switch (enumerator.Current.Key.ItemType)
                        {
                            case ItemType.InodeItem:
                            case ItemType.InodeRef:
                            case ItemType.XattrItem:
                                return true;
                        }
                    }
                    return false;
                }
            }
            for (int i = 0; i < Math.Min(3, node.KeyPointers.Count); i++)
            {
                try
                {
                    long num = TranslateAddress(node.KeyPointers[i].ChildBlock);
                    TreeNode child = ReadNode(num);
                    if (child != null && LooksLikeFsTree(child))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a directory's children from its object id, using DirIndex items or, when there
        /// are none, DirItem items. Entries with empty names or either of the two excluded names
        /// are skipped. A child is added only if its inode item (object id, InodeItem, offset 0) is
        /// found; size and times come from the inode, and regular files also get their first
        /// extent. Entries without an inode are logged and omitted, one bad entry is logged without
        /// stopping the rest, and a failed lookup leaves the directory as it was.
        /// </summary>
        private void LoadDirectory(FileModel.FileEntry directory)
        {
            long objectId = directory.ObjectId;
            try
            {
                List<TreeItem> list = FindItems(fsTreeRoot, objectId, ItemType.DirIndex);
                if (list.Count == 0)
                {
                    list = FindItems(fsTreeRoot, objectId, ItemType.DirItem);
                }
                // Callers load only into an empty list: existing children are kept and new ones
                // are appended after them.
                directory.Children ??= new List<App.Cleanup.FileEntry>();
                foreach (TreeItem item in list)
                {
                    if (item.Data != null && item.Data.Length != 0)
                    {
                        try
                        {
                            DirIndexItem dirItem = DirIndexItem.Parse(item.Data);
                            if (string.IsNullOrEmpty(dirItem.Name) || dirItem.Name == StringTable.GetString278() || dirItem.Name == StringTable.GetString251())
                            {
                                continue;
                            }
                            FileModel.FileEntry child = new FileModel.FileEntry(this)
                            {
                                ObjectId = dirItem.Location.ObjectId,
                                EntryType = (byte)dirItem.Type,
                                Name = dirItem.Name,
                                Offset = GetPartitionOffset()
                            };
                            TreeKey key = default(TreeKey);
                            key.ObjectId = dirItem.Location.ObjectId;
                            key.ItemType = ItemType.InodeItem;
                            key.Offset = 0L;
                            TreeItem inodeRecord = FindItem(fsTreeRoot, key);
                            if (inodeRecord != null && inodeRecord.Data != null && inodeRecord.Data.Length != 0)
                            {
                                InodeItem inode = InodeItem.Parse(inodeRecord.Data);
                                child.Size = inode.Size;
                                child.ModifiedTime = inode.ModifyTime.ToDateTime();
                                child.AccessedTime = inode.AccessTime.ToDateTime();
                                child.CreatedTime = inode.CreateTime.ToDateTime();
                                if (inode.IsRegularFile())
                                {
                                    LoadExtents(fsTreeRoot, child);
                                }
                                directory.Children.Add(child);
                            }
                            else
                            {
                                Log.WriteLine(StringTable.GetString2681() + dirItem.Name + StringTable.GetString2682() + dirItem.Location.ObjectId + StringTable.GetString33());
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine(StringTable.GetString2683() + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                Log.WriteLine(StringTable.GetString2684() + objectId + StringTable.GetString123() + ex2.Message);
                Log.WriteException(ex2);
            }
        }

        /// <summary>
        /// Collects every item with this object id and type under startNode, or returns an empty
        /// list when startNode is null. The visited set, keyed by each node's header byte number,
        /// keeps a node reached twice from being scanned twice.
        /// </summary>
        private List<TreeItem> FindItems(TreeNode startNode, long objectId, ItemType type)
        {
            List<TreeItem> list = new List<TreeItem>();
            HashSet<long> visited = new HashSet<long>();
            if (startNode == null)
            {
                return list;
            }
            CollectItems(startNode, objectId, type, list, visited);
            return list;
        }

        /// <summary>
        /// Unlike FindItem, which follows one path, this may enter several children. At an internal
        /// node it descends into every child whose pointer key has an object id not greater than
        /// the target; for example, pointers at object ids 200, 256 and 300 with target 256 visit
        /// the first two children. Leaves add every item whose object id and type both match.
        /// </summary>
        private void CollectItems(TreeNode node, long objectId, ItemType type, List<TreeItem> results, HashSet<long> visited)
        {
            if (node == null || visited.Contains(node.Header.ByteNumber))
            {
                return;
            }
            visited.Add(node.Header.ByteNumber);
            if (node.IsLeaf())
            {
                using (List<TreeItem>.Enumerator enumerator = node.Items.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        TreeItem current = enumerator.Current;
                        if (current.Key.ObjectId == objectId && current.Key.ItemType == type)
                        {
                            results.Add(current);
                        }
                    }
                    return;
                }
            }
            foreach (KeyPointer pointer in node.KeyPointers)
            {
                if (pointer.Key.ObjectId <= objectId)
                {
                    long num = TranslateAddress(pointer.ChildBlock);
                    TreeNode child = ReadNode(num);
                    if (child != null)
                    {
                        CollectItems(child, objectId, type, results, visited);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up only the ExtentData item at file offset 0, so at most one extent is added per
        /// call. When that extent is the entry's first, is regular and has a nonzero disk address,
        /// entry.Offset becomes partition offset + translated (disk byte number + extent offset).
        /// For example, disk byte number 0x100000 with extent offset 0x2000 translates logical
        /// 0x102000. Errors are logged and end the load.
        /// </summary>
        private void LoadExtents(TreeNode fsTreeNode, FileModel.FileEntry entry)
        {
            try
            {
                TreeKey key = new TreeKey
                {
                    ObjectId = entry.ObjectId,
                    ItemType = ItemType.ExtentData,
                    Offset = 0L
                };
                TreeItem record = FindItem(fsTreeNode, key);
                if (record != null && record.Data != null && record.Data.Length != 0)
                {
                    FileExtent extent = FileExtent.Parse(record.Data);
                    entry.Extents ??= new List<FileExtent>();
                    if (entry.Extents.Count == 0 && extent.IsRegular() && extent.DiskByteNumber > 0L)
                    {
                        entry.Offset = GetPartitionOffset() + TranslateAddress(extent.DiskByteNumber + extent.Offset);
                    }
                    entry.Extents.Add(extent);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(StringTable.GetString2685() + entry.ObjectId + StringTable.GetString123() + ex.Message);
            }
        }

        public override void WriteBlock(long position, byte[] buffer, int count)
        {
        }

        /// <summary>
        /// Writes at most min(Size, maxLength) bytes and uses only the first extent. Inline data is
        /// written directly, capped at that length. A regular extent is streamed from its
        /// translated position in pieces of up to 64 KiB; for example, a 150000-byte limit reads
        /// 65536, 65536, then 18928 bytes. The device stays locked for the whole copy so no other
        /// seek intervenes. Non-files, entries without extents and other extent kinds write
        /// nothing, and errors are logged after any bytes already written.
        /// </summary>
        public override void ReadFileContent(App.Cleanup.FileEntry entry, Stream output, ulong maxLength)
        {
            if (!(entry is FileModel.FileEntry file) || IsDirectory(file) || file.Extents == null || file.Extents.Count == 0)
            {
                return;
            }
            long num = (long)Math.Min((ulong)file.Size, maxLength);
            long num2 = 0L;
            try
            {
                FileExtent extent = file.Extents[0];
                if (extent.IsInline() && extent.InlineData != null && extent.InlineData.Length != 0)
                {
                    output.Write(extent.InlineData, 0, (int)Math.Min((long)extent.InlineData.Length, num));
                    return;
                }
                if (extent.IsRegular() && extent.DiskByteNumber > 0L)
                {
                    long num3 = GetPartitionOffset() + TranslateAddress(extent.DiskByteNumber + extent.Offset);
                    byte[] buffer = new byte[Math.Min(num, 65536L)];
                    lock (GetDevice())
                    {
                        GetDevice().Seek(num3);
                        while (num2 < num)
                        {
                            int num4 = (int)Math.Min((long)buffer.Length, num - num2);
                            GetDevice().Read(buffer, 0, num4);
                            output.Write(buffer, 0, num4);
                            num2 += num4;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(StringTable.GetString2686() + file.Name + StringTable.GetString123() + ex.Message);
            }
        }

        /// <summary>
        /// Falls back to a fixed string when the entry is of another class or has no Path yet; Path
        /// is filled in by ScanDirectory.
        /// </summary>
        public override string GetEntryPath(App.Cleanup.FileEntry entry)
        {
            return ((entry as FileModel.FileEntry)?.Path) ?? StringTable.GetString59();
        }

        /// <summary>
        /// Type code 2 marks a directory, and 7, in IsSymbolicLink, a symbolic link, as in the
        /// Btrfs directory-entry file types. Entries of other classes are neither.
        /// </summary>
        public override bool IsDirectory(App.Cleanup.FileEntry entry)
        {
            FileModel.FileEntry file = entry as FileModel.FileEntry;
            return file != null && file.EntryType == 2;
        }

        public override bool IsSymbolicLink(App.Cleanup.FileEntry entry)
        {
            FileModel.FileEntry file = entry as FileModel.FileEntry;
            return file != null && file.EntryType == 7;
        }

        /// <summary>
        /// On the first call for a symbolic link, reads up to 4096 bytes of its content and keeps
        /// them in LinkTarget, so later calls skip the read. The direct cast means an entry of
        /// another class throws InvalidCastException.
        /// </summary>
        public override string GetLinkTarget(App.Cleanup.FileEntry entry)
        {
            FileModel.FileEntry file = (FileModel.FileEntry)entry;
            if (IsSymbolicLink(file) && file.LinkTarget == null)
            {
                file.LinkTarget = base.ReadContentAsString(file, 4096u);
            }
            return file.LinkTarget ?? StringTable.GetString59();
        }
    }
}
