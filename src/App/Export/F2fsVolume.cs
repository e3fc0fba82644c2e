/*
 * Presents an F2FS volume on a block device as a browsable file tree and copies file contents out
 * of it. The constructor reads the superblock and checkpoint, loads the node address table into
 * `nodeAddresses`, and then lists the root directory. Every later node lookup depends on that
 * table. `ReadNode` turns a node id into a parsed `Inode` through the table and caches the result.
 * `LoadDirectory` and `AddDentries` build child entries. `Run` walks the tree, loads directories
 * lazily and adds files. `WriteContent` follows direct pointers, then node-based pointers, to
 * stream file bytes.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using Support;
using FileSystems;
using FileModel;
using Core;
using App.Text;

namespace App.Export {

    public class F2fsVolume : CachingFileSystem {
        private CompletedHandler finished;
        private ProgressHandler progress;
        private readonly Superblock superblock;
        private Checkpoint checkpoint;
        /// <summary>
        /// Maps a node id, taken as the entry's index in the table, to its block address. Only
        /// entries with a nonzero address are stored, so a missing key means the node is unknown.
        /// </summary>
        private readonly Dictionary<int, int> nodeAddresses;
        private readonly FileEntry2 root;
        /// <summary>
        /// Registers a handler without a lock. The loop combines onto the delegate it last saw and
        /// retries if another thread swapped `finished` in between. When `finished` is still null,
        /// `Delegate.Combine` simply yields `handler`.
        /// </summary>
        public override void AddFinished(CompletedHandler handler) {
            CompletedHandler current = finished;
            CompletedHandler previous;
            do {
                previous = current;
                CompletedHandler combined = (CompletedHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref finished, combined, previous);
            }
            while (current != previous);
        }
        /// <summary>
        /// Uses the same compare-exchange retry loop as `AddFinished`, here applied to `progress`.
        /// </summary>
        public override void AddProgress(ProgressHandler handler) {
            ProgressHandler current = progress;
            ProgressHandler previous;
            do {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref progress, combined, previous);
            }
            while (current != previous);
        }
        /// <summary>
        /// Each step depends on the one before it. The block size and the checkpoint location come
        /// from the superblock. The root listing needs `nodeAddresses`, because `ReadNode` resolves
        /// ids only through that table.
        /// </summary>
        public F2fsVolume(BlockDevice device, long offset) : base(device, offset) {
            SetPartitionType(DiskDigger.PartitionType.F2FS);
            SetFlag(false);
            // The superblock is read as one 4096-byte buffer starting 0x400 bytes into the volume.
            byte[] header = new byte[4096];
            lock (device) {
                device.Seek(GetStartOffset() + 0x400);
                device.Read(header, 0, header.Length);
            }
            superblock = Superblock.Parse(header, 0);
            VolumeLabel = superblock.VolumeName;
            SetBlockSize(superblock.BlockSize);
            byte[] checkpointBlock = new byte[superblock.BlockSize];
            lock (device) {
                // The checkpoint's position is a block number, so it is scaled by the block size
                // from the superblock just parsed.
                device.Seek(GetStartOffset() + superblock.CheckpointBlock * superblock.BlockSize);
                device.Read(checkpointBlock, 0, checkpointBlock.Length);
            }
            checkpoint = Checkpoint.Parse(checkpointBlock, 0);
            nodeAddresses = new Dictionary<int, int>();
            LoadNodeAddressTable();
            // The root entry is named with the path separator and marked as a directory before its
            // children are loaded.
            FileEntry2 rootEntry = new FileEntry2(this, superblock.RootInode);
            rootEntry.Name = Log.PathSeparator.ToString();
            rootEntry.Kind = EntryKind.Directory;
            root = rootEntry;
            LoadDirectory(root);
        }
        /// <summary>
        /// Callers must pass at least 0x800 bytes from the start of the volume, so that the bytes
        /// at 0x400–0x405 exist; shorter or null input gives false.
        /// </summary>
        public static bool HasF2fsMagic(byte[] data) {
            if (data == null || data.Length < 0x800) {
                return false;
            }
            // Four bytes must match exactly, the fifth byte must be below 0x10 and the sixth must
            // be zero.
            if (data[0x400] == 0x10 && data[0x401] == 0x20 && data[0x402] == 0xF5 && data[0x403] == 0xF2 && data[0x404] < 0x10 && data[0x405] == 0) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a standalone file entry from a node id, using a fixed placeholder name. When an
        /// inode is available it copies the size and times. The offset is set only when the first
        /// direct pointer is nonzero: for example, pointer 300 with 4096-byte blocks gives start +
        /// 1,228,800.
        /// </summary>
        public override App.Cleanup.FileEntry CreateItem(long id) {
            FileEntry2 entry = new FileEntry2(this, (int)id);
            entry.Name = StringTable.GetString915();
            entry.Kind = EntryKind.File;
            FileEntry2 item = entry;
            if (item.GetInode() != null) {
                item.Size = item.GetInode().Size;
                item.CreatedTime = item.GetInode().ChangedTime;
                item.AccessedTime = item.GetInode().AccessedTime;
                item.ModifiedTime = item.GetInode().ModifiedTime;
                Inode inode = (Inode)item.GetInode();
                if (inode.DirectPointers != null && inode.DirectPointers.Length > 0 && inode.DirectPointers[0] != 0) {
                    item.Offset = GetStartOffset() + (long)inode.DirectPointers[0] * superblock.BlockSize;
                }
            }
            return item;
        }
        /// <summary>
        /// Reads at most 0x100000 bytes of the table at once. With 4096-byte blocks that cap is 256
        /// table blocks, so node ids beyond the cap are never mapped.
        /// </summary>
        private void LoadNodeAddressTable() {
            long natOffset = superblock.NatBlock * superblock.BlockSize;
            byte[] table = new byte[Math.Min((int)(superblock.NatSegmentCount * superblock.BlocksPerSegment) * superblock.BlockSize, 0x10_0000)];
            lock (GetDevice()) {
                GetDevice().Seek(GetStartOffset() + natOffset);
                GetDevice().Read(table, 0, table.Length);
            }
            int index;
            int natBlockSize = (int)superblock.BlockSize;
            // Entries are 9 bytes and never straddle blocks. For 4096-byte blocks that means 455
            // entries per block, with the last byte of each block unused.
            int entriesPerBlock = natBlockSize / 9;
            for (index = 0; index < table.Length / natBlockSize * entriesPerBlock; index++) {
                // Index 460 with 4096-byte blocks falls in block 1, slot 5, so it is parsed at
                // byte 4096 + 45 = 4141.
                NatEntry natEntry = NatEntry.Parse(table, index / entriesPerBlock * natBlockSize + index % entriesPerBlock * 9);
                if (natEntry.BlockAddress != 0) {
                    nodeAddresses[index] = natEntry.BlockAddress;
                }

            }
            Log.Write($"{StringTable.GetString2977()}{nodeAddresses.Count}{StringTable.GetString2978()}");
        }
        /// <summary>
        /// Results are served from `InodeCache` when present. Only successful parses are cached, so
        /// ids that fail are looked up and read again on every call.
        /// </summary>
        public override CachedInode ReadNode(long id) {
            CachedInode cached;
            if (InodeCache.TryGetValue(id, out cached)) {
                return cached;
            }

            int nodeId = (int)id;
            // An id missing from the table is logged and yields null, and callers treat null as
            // "no inode".
            if (!nodeAddresses.TryGetValue(nodeId, out int blockAddress)) {
                Log.Write($"{StringTable.GetString2979()}{nodeId}");
                return null;
            }

            long position = GetStartOffset() + (long)blockAddress * superblock.BlockSize;
            byte[] block = new byte[superblock.BlockSize];
            lock (GetDevice()) {
                GetDevice().Seek(position);
                GetDevice().Read(block, 0, block.Length);
            }

            // The footer sits in the block's last 24 bytes. It must name the requested id as both
            // the node and the inode; otherwise the block is rejected rather than parsed as an
            // inode.
            NodeFooter footer = NodeFooter.Parse(block, superblock.BlockSize - 24);
            if (footer.NodeId != footer.InodeId || footer.NodeId != nodeId) {
                Log.Write($"{StringTable.GetString2980()}{nodeId}");
                return null;
            }

            Inode inode = Inode.Parse(id, block, 0);
            InodeCache.Add(id, inode);
            return inode;
        }
        /// <summary>
        /// Fills `entry.Children` from the directory's inode. It returns quietly for unreadable or
        /// non-directory nodes. Any exception is logged and leaves whatever children were already
        /// added.
        /// </summary>
        private void LoadDirectory(FileEntry2 entry) {
            Inode inode = (Inode)ReadNode(entry.InodeId);
            if (inode == null) {
                return;
            }

            if (!inode.IsDirectoryNode()) {
                return;
            }

            FileEntry2 target = entry;
            // The list is created only when it is absent. Calling this again on a populated
            // directory therefore appends duplicates, which is why callers check for an empty list
            // first.
            if (target.Children == null) {
                target.Children = new List<App.Cleanup.FileEntry>();
            }

            try {
                Log.Write($"{StringTable.GetString2981()}{entry.InodeId}{StringTable.GetString2982()}{inode.Flags.ToString(StringTable.GetString132())}{StringTable.GetString2983()}{inode.Size}");
                // The outer check already guarantees `IsDirectoryNode`, so this branch is taken
                // when the inode is flagged as a directory or has inline data. Its entries are
                // then read from the inode's own block.
                if (inode.IsDirectory() || (inode.HasInlineData() && inode.IsDirectoryNode())) {
                    Log.Write($"{StringTable.GetString2984()}{entry.InodeId}");
                    // This key is present, because `ReadNode` above succeeded only through it.
                    int blockAddress = nodeAddresses[entry.InodeId];
                    byte[] block = new byte[superblock.BlockSize];
                    lock (GetDevice()) {
                        GetDevice().Seek(GetStartOffset() + (long)blockAddress * superblock.BlockSize);
                        GetDevice().Read(block, 0, block.Length);
                    }

                    int start;
                    int count;
                    // Inline data in a non-directory-flagged node uses the later start and 182
                    // slots. Otherwise the entries start at 0x64 with 214 slots.
                    if (inode.HasInlineData() && !inode.IsDirectory()) {
                        start = 0x16C;
                        count = 0xB6;
                    } else {
                        start = 0x64;
                        count = 0xD6;
                    }

                    DentryBlock dentries = DentryBlock.Parse(block, start, count);
                    AddDentries(dentries, entry);
                } else {
                    // Otherwise each nonzero direct pointer is read as a full dentry block. Zero
                    // pointers are skipped.
                    int blocksRead = 0;
                    if (inode.DirectPointers != null) {
                        int[] pointers = inode.DirectPointers;
                        foreach (int pointer in pointers) {
                            if (pointer != 0) {
                                blocksRead++;
                                Log.Write($"{StringTable.GetString2985()}{pointer}");
                                byte[] dataBlock = new byte[superblock.BlockSize];
                                lock (GetDevice()) {
                                    GetDevice().Seek(GetStartOffset() + (long)pointer * superblock.BlockSize);
                                    GetDevice().Read(dataBlock, 0, dataBlock.Length);
                                }

                                DentryBlock dentries = DentryBlock.Parse(dataBlock, 0);
                                AddDentries(dentries, entry);
                            }
                        }
                    }

                    // Flags a directory that reports a size but has no readable blocks.
                    if (blocksRead == 0 && inode.Size > 0) {
                        Log.Write($"{StringTable.GetString2986()}{inode.Size}{StringTable.GetString2987()}");
                    }
                }

                Log.Write($"{StringTable.GetString2988()}{entry.InodeId}{StringTable.GetString2989()}{entry.Children.Count}{StringTable.GetString2990()}");
            } catch (Exception ex) {
                Log.Write($"{StringTable.GetString2991()}{entry.Name}{StringTable.GetString123()}{ex.Message}");
            }
        }
        /// <summary>
        /// Turns each used slot that has a nonzero inode id and a name into a child entry. The
        /// slot's name is compared against two string-table names, and either one excludes the
        /// slot, as does an empty name. The child's offset is the first nonzero direct pointer.
        /// </summary>
        private void AddDentries(DentryBlock block, FileEntry2 parent) {
            for (int slot = 0; slot < block.Count; slot++) {
                if (block.IsUsed(slot)) {
                    DirEntry dirEntry = block.Entries[slot];
                    if (dirEntry.InodeId != 0) {
                        string name = block.Names[slot];
                        if (!string.IsNullOrEmpty(name) && name != StringTable.GetString278() && name != StringTable.GetString251()) {
                            FileEntry2 entry = new FileEntry2(this, dirEntry.InodeId);
                            entry.Name = name;
                            entry.Kind = dirEntry.Kind;
                            FileEntry2 child = entry;
                            // `GetInode` may return null, and then the child keeps only its name,
                            // kind and id.
                            if (child.GetInode() != null) {
                                child.Size = child.GetInode().Size;
                                child.CreatedTime = child.GetInode().ChangedTime;
                                child.AccessedTime = child.GetInode().AccessedTime;
                                child.ModifiedTime = child.GetInode().ModifiedTime;
                                Inode inode = (Inode)child.GetInode();
                                if (inode.DirectPointers != null) {
                                    int[] pointers = inode.DirectPointers;
                                    foreach (int pointer in pointers) {
                                        if (pointer != 0) {
                                            child.Offset = GetStartOffset() + (long)pointer * superblock.BlockSize;
                                            break;
                                        }
                                    }
                                }
                            }

                            // `LoadDirectory` creates `Children` before it calls this method, so
                            // the conditional add is a no-op only for a parent passed in some
                            // other way.
                            parent.Children?.Add(child);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loads a directory's children on demand, and only when it has none yet. Non-directory
        /// entries are ignored.
        /// </summary>
        public override void Populate(App.Cleanup.FileEntry entry) {
            if (IsContainer(entry)) {
                if (entry.Children == null || entry.Children.Count == 0) {
                    LoadDirectory((FileEntry2)entry);
                }

                return;
            }
        }
        public override void WriteMetadata(MetadataWriter writer) {
            base.WriteMetadata(writer);
            writer.Add(StringTable.GetString2474(), superblock.Magic, true);
            writer.Add(StringTable.GetString2475(), superblock.MajorVersion, true);
            writer.Add(StringTable.GetString2659(), superblock.MinorVersion, true);
            writer.Add(StringTable.GetString624(), superblock.BlockSize, true);
            writer.Add(StringTable.GetString2992(), superblock.BlocksPerSegment, true);
            writer.Add(StringTable.GetString2993(), superblock.SegmentsPerSection, true);
            writer.Add(StringTable.GetString2994(), superblock.SectionsPerZone, true);
            writer.Add(StringTable.GetString602(), superblock.BlockCount, true);
            writer.Add(StringTable.GetString2995(), superblock.SegmentCount, true);
            writer.Add(StringTable.GetString2996(), superblock.RootInode, true);
        }
        /// <summary>
        /// Streams up to `maxLength` bytes of a file. Directories and entries of other types
        /// produce no output. Read errors are logged and leave a partial output.
        /// </summary>
        public override void WriteContent(App.Cleanup.FileEntry entry, Stream output, ulong maxLength) {
            FileEntry2 item = entry as FileEntry2;
            if (item == null || IsContainer(item)) {
                return;
            }

            try {
                Inode inode = (Inode)ReadNode(item.InodeId);
                if (inode == null) {
                    return;
                }

                // With a size of 10,000 and `maxLength` 4,096, only 4,096 bytes are written.
                long length = (long)Math.Min((ulong)inode.Size, maxLength);
                // Inline content is written directly, clipped to the smaller of its buffer length
                // and `length`.
                if (inode.HasInlineData() && inode.InlineData != null) {
                    int inlineLength = (int)Math.Min((long)inode.InlineData.Length, length);
                    output.Write(inode.InlineData, 0, inlineLength);
                } else {
                    long written = 0;
                    byte[] buffer = new byte[superblock.BlockSize];
                    if (inode.DirectPointers != null) {
                        int[] pointers = inode.DirectPointers;
                        foreach (int pointer in pointers) {
                            if (written >= length) {
                                break;
                            }

                            // Zero pointers contribute no bytes. Each nonzero pointer writes a
                            // full block, except the last, which is clipped: with 4096-byte blocks
                            // and length 10,000 the chunks are 4096, 4096 and 1808.
                            if (pointer != 0) {
                                lock (GetDevice()) {
                                    GetDevice().Seek(GetStartOffset() + (long)pointer * superblock.BlockSize);
                                    int chunk = (int)Math.Min((long)superblock.BlockSize, length - written);
                                    GetDevice().Read(buffer, 0, chunk);
                                    output.Write(buffer, 0, chunk);
                                    written += chunk;
                                }
                            }
                        }
                    }

                    // Past the direct pointers: two direct nodes, two indirect nodes and one
                    // double-indirect node, each node holding 1018 entries.
                    if (inode.IndirectPointers != null) {
                        // Levels 0–1 map to depth 0, levels 2–3 to depth 1, and level 4 to depth
                        // 2. Walking stops as soon as `written` reaches `length`.
                        for (int level = 0; level < inode.IndirectPointers.Length && written < length; level++) {
                            written = WriteNodeBlocks(inode.IndirectPointers[level], level < 2 ? 0 : level < 4 ? 1 : 2, buffer, output, written, length);
                        }
                    }
                }
            } catch (Exception ex) {
                Log.Write($"{StringTable.GetString2998()}{item.Name}{StringTable.GetString123()}{ex.Message}");
            }
        }
        /// <summary>
        /// Returns the updated byte count. A zero id or an id not in the table adds nothing. At
        /// depth 0 the node's 1018 four-byte values are data block addresses. At higher depths they
        /// are node ids, which are resolved recursively through `nodeAddresses`.
        /// </summary>
        private long WriteNodeBlocks(int nodeId, int depth, byte[] buffer, Stream output, long written, long length) {
            if (nodeId == 0 || !nodeAddresses.TryGetValue(nodeId, out int blockAddress)) {
                return written;
            }

            byte[] node = new byte[superblock.BlockSize];
            lock (GetDevice()) {
                GetDevice().Seek(GetStartOffset() + (long)blockAddress * superblock.BlockSize);
                GetDevice().Read(node, 0, node.Length);
            }

            for (int index = 0; index < 1018 && written < length; index++) {
                int pointer = (int)Log.ToNative(BitConverter.ToUInt32(node, index * 4));
                // Zero ids at deeper levels are left to the check at the top of the recursive
                // call.
                if (depth > 0) {
                    written = WriteNodeBlocks(pointer, depth - 1, buffer, output, written, length);
                } else if (pointer != 0) {
                    lock (GetDevice()) {
                        GetDevice().Seek(GetStartOffset() + (long)pointer * superblock.BlockSize);
                        int chunk = (int)Math.Min((long)superblock.BlockSize, length - written);
                        GetDevice().Read(buffer, 0, chunk);
                        output.Write(buffer, 0, chunk);
                        written += chunk;
                    }
                }
            }

            return written;
        }
        public override string GetPath(App.Cleanup.FileEntry entry) {
            return entry.Path;
        }
        public override long GetOffset(App.Cleanup.FileEntry entry) {
            return entry.Offset;
        }
        /// <summary>
        /// 262,144 blocks of 4096 bytes give 1,073,741,824 bytes.
        /// </summary>
        public override long GetTotalSize() {
            return superblock.BlockCount * superblock.BlockSize;
        }
        public override bool IsContainer(App.Cleanup.FileEntry entry) {
            return ((FileEntry2)entry).Kind == EntryKind.Directory;
        }
        /// <summary>
        /// The name is read once, limited to 4096, and kept in `CachedName`. If it cannot be read,
        /// a fixed string-table value is returned.
        /// </summary>
        public override string GetName(App.Cleanup.FileEntry entry) {
            FileEntry2 item = (FileEntry2)entry;
            if (CanReadName(item) && item.CachedName == null) {
                item.CachedName = ReadName(item, 4096u);
            }

            return item.CachedName ?? StringTable.GetString59();
        }
        /// <summary>
        /// Reports the start, rebuilds the entry list from the root, and then reports the results
        /// and completion. An exception during the walk is logged and the results gathered so far
        /// are still delivered.
        /// </summary>
        public override void Run() {
            progress(StringTable.GetString59(), 0, ProgressStage.Started);
            ClearEntries();
            try {
                root.Path = StringTable.GetString59();
                BuildPaths(root, 0);
            } catch (Exception ex) {
                Log.Write(StringTable.GetString2999() + ex.Message);
                Log.WriteException(ex);
            }

            finished(GetResults());
            progress(StringTable.GetString59(), 100, ProgressStage.Finished);
        }
        /// <summary>
        /// Assigns each child the path `parent.Path + parent.Name + separator`. Directories are
        /// loaded as they are reached and walked recursively, and files are added to the results.
        /// </summary>
        private void BuildPaths(FileEntry2 parent, int depth) {
            if (parent.Children == null) {
                return;
            }

            // Recursion stops below depth 64, which bounds the walk even if directory entries lead
            // back into themselves.
            if (depth > 64) {
                return;
            }

            for (int index = 0; index < parent.Children.Count; index++) {
                FileEntry2 child = (FileEntry2)parent.Children[index];
                FileEntry2 target = child;
                char separator = Log.PathSeparator;
                target.Path = $"{parent.Path}{parent.Name}{separator}";
                if (IsContainer(child)) {
                    // When progress is enabled and the handler returns false, the loop over the
                    // remaining siblings at this level stops. Parent levels continue.
                    if (ReportsProgress() && !progress($"{StringTable.GetString2435()}{child.Name}", index * 100d / parent.Children.Count, ProgressStage.Running)) {
                        break;
                    }

                    // An empty list is treated the same as an unloaded one, so an empty directory
                    // is read again each time it is reached.
                    if (child.Children == null || child.Children.Count == 0) {
                        LoadDirectory(child);
                    }

                    BuildPaths(child, depth + 1);
                } else {
                    AddFile(child);
                }
            }
        }
        public override void ReadRaw(long position, byte[] buffer, int count) {
        }
    }
}

namespace FileSystems {

    /// <summary>
    /// Parsed node block holding a file's metadata, and either inline content or direct plus
    /// node-based pointers.
    /// </summary>
    public class Inode : CachedInode {
        public byte FileType;
        public byte Flags;
        public long BlockCount;
        public int UserId;
        public int GroupId;
        public int LinkCount;
        public int Generation;
        public int ExtraAttrSize;
        public int[] DirectPointers;
        public int[] IndirectPointers;
        public byte[] InlineData;
        public bool HasInlineData() {
            return (Flags & 1) != 0;
        }
        public bool IsDirectory() {
            return (Flags & 2) != 0;
        }
        /// <summary>
        /// Reads the fixed header fields in order from `offset`, passing each value through
        /// `Log.ToNative`. It then jumps to a fixed pointer area whose start and length depend on
        /// `Flags`. Only one of `InlineData` or the two pointer arrays is filled.
        /// </summary>
        public static Inode Parse(long number, byte[] data, int offset) {
            Inode inode = new Inode();
            inode.Number = number;
            int position = offset;
            inode.Mode = Log.ToNative(BitConverter.ToUInt16(data, position));
            position += 2;
            inode.FileType = data[position++];
            inode.Flags = data[position++];
            inode.Uid = Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            inode.Gid = Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            inode.Links = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            inode.Size = (long)Log.ToNative(BitConverter.ToUInt64(data, position));
            position += 8;
            inode.BlockCount = (long)Log.ToNative(BitConverter.ToUInt64(data, position));
            position += 8;
            long accessSeconds = (long)Log.ToNative(BitConverter.ToUInt64(data, position));
            position += 8;
            long changeSeconds = (long)Log.ToNative(BitConverter.ToUInt64(data, position));
            position += 8;
            long modifySeconds = (long)Log.ToNative(BitConverter.ToUInt64(data, position));
            position += 8;
            int accessNanoseconds = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            int changeNanoseconds = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            int modifyNanoseconds = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            inode.AccessedTime = ToDateTime(accessSeconds, accessNanoseconds);
            inode.ChangedTime = ToDateTime(changeSeconds, changeNanoseconds);
            inode.ModifiedTime = ToDateTime(modifySeconds, modifyNanoseconds);
            inode.UserId = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            inode.GroupId = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            inode.LinkCount = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            inode.Generation = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
            position += 4;
            // With bit 0x10 set, a 2-byte extra-attribute size is read and a further 2 bytes are
            // skipped.
            if ((inode.Flags & 0x10) != 0) {
                inode.ExtraAttrSize = Log.ToNative(BitConverter.ToUInt16(data, position));
                position += 2;
                position += 2;
            } else {
                inode.ExtraAttrSize = 0;
            }

            // The pointer area starts at a fixed position, independent of how many header bytes
            // were read above.
            position = offset + 0x64;
            // Starting from 923 pointers: bit 0x20 removes 50, an extra size S under bit 0x10
            // removes S − 50, and bit 1 or 2 removes 65. For example, flags 0x01 alone leave 858.
            int pointerCount = 0x39B;
            if ((inode.Flags & 0x20) != 0) {
                pointerCount -= 0x32;
            }

            if ((inode.Flags & 0x10) != 0 && inode.ExtraAttrSize > 0) {
                pointerCount -= inode.ExtraAttrSize - 0x32;
            }

            if ((inode.Flags & 1) != 0 || (inode.Flags & 2) != 0) {
                position = offset + 0x168;
                pointerCount -= 0x41;
            }

            // A large extra size could push the count negative, so it is clamped to zero.
            if (pointerCount < 0) {
                pointerCount = 0;
            }

            // Inline content is taken only while fewer than two blocks are counted. With bit 1
            // set, copying begins at `offset` + 0x16C and runs to the end of `data`.
            if (inode.HasInlineData() && inode.BlockCount < 2) {
                position += 4;
                inode.InlineData = new byte[data.Length - position];
                Array.Copy(data, position, inode.InlineData, 0, inode.InlineData.Length);
            } else {
                inode.DirectPointers = new int[pointerCount];
                // The loop also stops at the end of `data`, leaving any remaining pointers as
                // zero.
                for (int index = 0; index < pointerCount && position + 4 <= data.Length; position += 4, index++) {
                    inode.DirectPointers[index] = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
                }

                // The five pointers that follow are the ones `WriteContent` walks after the direct
                // pointers.
                inode.IndirectPointers = new int[5];
                for (int index = 0; index < 5 && position + 4 <= data.Length; position += 4, index++) {
                    inode.IndirectPointers[index] = (int)Log.ToNative(BitConverter.ToUInt32(data, position));
                }
            }

            return inode;
        }
        /// <summary>
        /// Converts seconds since the Unix epoch plus a nanosecond part to a UTC time. For example,
        /// 1,500 ns becomes 15 ticks, because one tick is 100 ns.
        /// </summary>
        public static DateTime ToDateTime(long seconds, int nanoseconds) {
            DateTime epoch;
            DateTime result;
            try {
                epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                result = epoch.AddSeconds((double)seconds);
                result = result.AddTicks(nanoseconds / 100);
            } catch {
                result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }

            return result;
        }

        public Inode() {
        }
    }
}
