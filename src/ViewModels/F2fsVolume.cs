/*
 * Reads an F2FS volume through a shared DiskReader, turning node IDs into block addresses and
 * building a directory tree. The constructor parses the header at volume offset 1024 and keeps the
 * newer valid checkpoint copy. It then loads the node bitmap and the journal, and reads the root
 * directory; that order is required because inode lookups go through LookupNat. LookupNat tries
 * the journal first, then reads cached table blocks. ReadNode checks each node's footer, and
 * GetEntry caches parsed inodes. Directory names come from inline trailer data or from data blocks
 * found through direct and indirect pointers. ExtractEntry streams file contents and decompresses
 * clusters. ScanVolume builds paths by walking the tree.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using App.Errors;
using App.Headers;
using App.Views;
using DiskDigger;
using Compression;
using FormatReaders;
using Framework;
using Imaging;

namespace ViewModels
{
    // F2FS file system parser
    public class F2fsVolume : FileContentReader
    {
        /// <summary>
        /// These hold multicast delegates combined by the Add methods. ScanVolume invokes both
        /// without a null check, so at least one handler of each kind must be added before
        /// scanning.
        /// </summary>
        private CompletedHandler completedHandlers;
        private ProgressHandler progressHandlers;

        private readonly SuperBlock superBlock;

        private readonly DataEntry checkpoint;
        /// <summary>
        /// This is the block address of the chosen checkpoint copy. It is the base for reading the
        /// checkpoint pack and for locating the journal block.
        /// </summary>
        private readonly long checkpointAddress;
        private readonly FileEntry3 root;
        /// <summary>
        /// One bit per table block, most significant bit first. A set bit selects the second copy
        /// of that block in LookupNat.
        /// </summary>
        private readonly byte[] natBitmap;
        /// <summary>
        /// Table block count, used as the upper bound on the block index in LookupNat.
        /// </summary>
        private readonly long natBlockCount;
        /// <summary>
        /// Journal records keyed by node ID. They take precedence over the on-disk table.
        /// </summary>
        private readonly Dictionary<uint, SlotRecord> natJournal = [];
        /// <summary>
        /// Raw table blocks keyed by block address. They are added on first read and never removed
        /// here.
        /// </summary>
        private readonly Dictionary<long, byte[]> natBlockCache = [];

        public override void AddCompletedHandler(CompletedHandler handler) => completedHandlers += handler;
        public override void AddProgressHandler(ProgressHandler handler) => progressHandlers += handler;

        public F2fsVolume(DiskReader reader, long offset) : base(reader, offset)
        {
            SetPartitionType(DiskDigger.PartitionType.F2FS);
            base.SetReadOnly(false);

            // The 4096 bytes read start at volume offset 1024 and are parsed from index 0.
            // IsF2fsSuperBlock checks the same magic at index 1024 of a buffer that starts at the
            // volume itself.
            byte[] sbData = new byte[4096];
            lock (reader)
            {
                reader.Seek(GetStartOffset() + 1024);
                reader.Read(sbData, 0, sbData.Length);
            }

            superBlock = SuperBlock.Parse(sbData, 0);
            // Every address calculation below multiplies by a literal 4096, so other block sizes
            // are rejected here.
            if (superBlock.BlockSize != 4096)
                throw new Exception(Messages.UnsupportedBlockSize() + superBlock.BlockSize);
            VolumeLabel = superBlock.VolumeName;
            SetClusterSize(superBlock.BlockSize);

            DataEntry latest = null;
            for (int copy = 0; copy < 2; ++copy)
            {
                // The second copy starts one segment after the first. For example, a start block
                // of 512 and 512 blocks per segment give addresses 512 and 1024.
                long address = superBlock.CheckpointStartBlock + (long)copy * superBlock.BlocksPerSegment;
                DataEntry cp = DataEntry.Parse(ReadBlockAt(address), 0);
                // A copy is accepted only if BaseOffset lies in [2, BlocksPerSegment] and the
                // block at address + BaseOffset - 1 parses to the same Address. Among accepted
                // copies, the larger Address wins; on a tie the first copy is kept, because the
                // comparison is strict.
                if (cp.BaseOffset >= 2 && cp.BaseOffset <= superBlock.BlocksPerSegment &&
                    DataEntry.Parse(ReadBlockAt(address + cp.BaseOffset - 1), 0).Address == cp.Address)
                {
                    if (latest == null || latest.Address < cp.Address)
                    {
                        latest = cp;
                        checkpointAddress = address;
                    }
                }
            }

            checkpoint = latest ?? throw new Exception(Messages.NoValidCheckpoint());
            EndianConverter.Log($"{Messages.CheckpointVersionLabel()}{checkpoint.Address}{Messages.CheckpointAddressLabel()}{checkpointAddress}{Messages.CheckpointFlagsLabel()}{checkpoint.Flags.ToString(Messages.HexFormat())}");

            // The payload blocks sit between the checkpoint header and its footer block.
            long cpPackSize = (1L + superBlock.NodeBitmapBlocks) * 4096;
            // The header, NodeBitmapBlocks payload blocks and the footer must fit within
            // BaseOffset, and the pack must be allocatable. For example, NodeBitmapBlocks = 1
            // gives an 8192-byte pack and needs BaseOffset ≥ 3.
            if ((long)superBlock.NodeBitmapBlocks + 2 > (long)checkpoint.BaseOffset || cpPackSize > Array.MaxLength)
                throw new Exception(Messages.NoValidCheckpoint());

            byte[] cpPack = new byte[(int)cpPackSize];
            lock (reader)
            {
                // The header block and the payload blocks are read as one contiguous run from the
                // chosen checkpoint address.
                reader.Seek(GetStartOffset() + checkpointAddress * 4096);
                reader.Read(cpPack, 0, cpPack.Length);
            }

            natBitmap = checkpoint.ExtractData(cpPack, superBlock.NodeBitmapBlocks);
            // Same formula as SuperBlock.GetMaxFileSize without the 455 factor: the number of
            // table blocks LookupNat may address.
            natBlockCount = superBlock.SsaSegmentCount / 2 * superBlock.BlocksPerSegment;
            LoadNatJournal();

            root = new FileEntry3(this, superBlock.RootInodeId){ Caption = EndianConverter.PathSeparator.ToString(), Kind = F2fsFileType.Directory };
            LoadDirectory(root);
        }

        public static bool IsF2fsSuperBlock(byte[] data)
        {
            if (data == null || data.Length < 2048)
                return false;
            // Superblock at offset 1024: magic 0xF2F52010, followed by the major version
            if (data[1024] == 0x10 && data[1025] == 0x20 && data[1026] == 0xF5 && data[1027] == 0xF2 &&
                data[1028] < 16 && data[1029] == 0)
                return true;
            return false;
        }

        /// <summary>
        /// The block address is scaled by 4096 from the volume start. Seek and Read stay under one
        /// lock so another thread using the same reader cannot move the position between them.
        /// </summary>
        private byte[] ReadBlockAt(long address) {
            byte[] data = new byte[4096];
            lock (GetReader())
            {
                GetReader().Seek(GetStartOffset() + address * 4096);
                GetReader().Read(data, 0, data.Length);
            }

            return data;
        }

        /// <summary>
        /// Zero and the two highest values mean there is no block. ExtractEntry also treats
        /// 0xFFFFFFFE in a cluster's first slot as the compressed-cluster marker.
        /// </summary>
        private static bool IsValidAddress(uint addr) => addr != 0 &&
                                            addr != uint.MaxValue &&
                                            addr != 0xFFFFFFFE;

        public override int GetBlockCount() => superBlock.GetMaxFileSize();

        /// <summary>
        /// Builds an entry for any ID with the orphan caption and the regular-file kind. It is
        /// filled only if the inode resolves; otherwise it is returned with just its ID.
        /// </summary>
        public override FolderItem GetRecord(long id)
        {
            FileEntry3 dentry = new(this, (int)id){ Caption = Messages.OrphanEntryName(), Kind = F2fsFileType.RegularFile };

            if (dentry.GetInode() != null)
                FillEntry(dentry);

            return dentry;
        }

        private void LoadNatJournal()
        {
            try
            {
                // The journal block lies ExtraOffset blocks past the checkpoint header. Checkpoint
                // flag bit 4 selects offset 0; otherwise the journal starts at 3584.
                byte[] block = ReadBlockAt(checkpointAddress + checkpoint.ExtraOffset);
                int dentOffset = (checkpoint.Flags & 4) != 0 ? 0 : 3584;
                // At most 38 entries of 13 bytes are read: a 4-byte ID and a 9-byte record. For
                // example, 38 entries from 3584 end at 3584+2+494 = 4080, inside the block. A
                // duplicate ID overwrites the earlier record.
                int n = Math.Min((int)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(block, dentOffset)), 38);
                for (int i = 0; i < n; ++i)
                {
                    int e = dentOffset + 2 + i * 13;
                    natJournal[EndianConverter.FromLittleEndian(BitConverter.ToUInt32(block, e))] = SlotRecord.Parse(block, e + 4);
                }
                EndianConverter.Log($"{Messages.LogPrefix()}{natJournal.Count}{Messages.NatJournalSuffix()}");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. Entries read before the failure stay in use,
                // and lookups fall back to the table.
                EndianConverter.Log(Messages.NatJournalError() + ex.Message);
            }
        }

        private SlotRecord? LookupNat(uint nid)
        {
            if (natJournal.TryGetValue(nid, out SlotRecord v))
                return v;

            // Each table block holds 455 nine-byte records (4095 bytes), so the block index is
            // nid/455 and the record sits at (nid%455)*9.
            long off = nid / 455;
            if (off >= natBlockCount)
                return null;
            // Table blocks are laid out as two copies per segment pair; BlocksPerSegment is a
            // power of two from Parse, so the mask works. For example, with 512 and off = 600, the
            // address is base + 1200 - 88 = base + 1112. A set bitmap bit adds 512, giving base +
            // 1624. If the bitmap is too short, the first copy is used.
            var addr = superBlock.NatStartBlock + (off << 1) -
                       (off & superBlock.BlocksPerSegment - 1);
            if (off / 8 < natBitmap.Length && (natBitmap[off / 8] & 0x80 >> (int)(off % 8)) != 0)
                addr += superBlock.BlocksPerSegment;
            if (!natBlockCache.TryGetValue(addr, out byte[] block))
            {
                block = ReadBlockAt(addr);
                natBlockCache[addr] = block;
            }

            return SlotRecord.Parse(block, (int)(nid % 455) * 9);
        }

        /// <summary>
        /// The record's Count field is used as the block address. Node ID 0, a missing record or an
        /// invalid address returns null.
        /// </summary>
        private byte[] ReadNode(uint nid, bool validate = false)
        {
            if (nid == 0)
                return null;

            // Read the node block for this NID
            // NID is a node ID (index in NAT table), not necessarily the block address
            SlotRecord? ni = LookupNat(nid);
            if (!ni.HasValue || !IsValidAddress(ni.Value.Count))
                return null;

            byte[] blockData = ReadBlockAt(ni.Value.Count);

            // Validate: the node's nid field in footer should match our NID
            ExtentRecord2 footer = ExtentRecord2.Parse(blockData, 4072);
            if (footer.Index != nid || (validate && footer.Size != nid))
            {
                EndianConverter.Log($"{Messages.NodeFooterMismatch()}{nid}");
                return null;
            }

            return blockData;
        }

        public override FileEntry2 GetEntry(long id)
        {
            // Cached entries are returned before the range check. Failed lookups are not cached,
            // so they are retried on the next call.
            if (EntryCache.TryGetValue(id, out FileEntry2 inode))
                return inode;
            if (id <= 0 || id > uint.MaxValue)
                return null;
            byte[] nodeData = ReadNode((uint)id, true);
            if (nodeData == null)
                return null;

            // Header flag bit 0x40 is passed to InodeRecord.Load as its last argument.
            InodeRecord ino = InodeRecord.Load(id, nodeData,(superBlock.Flags & 0x40) != 0);
            EntryCache.Add(id, ino);
            return ino;
        }

        private IEnumerable<uint> EnumerateDataBlocks(InodeRecord ino)
        {
            // The group size is BlockSize when IsDirectory() holds and 1 otherwise. Direct
            // pointers are truncated to a whole number of groups; for example, 923 slots with a
            // group size of 4 give 920.
            int clusterSize = ino.IsDirectory() ? ino.BlockSize : 1;
            for (int i = 0; i < ino.Blocks.Length / clusterSize * clusterSize; ++i)
                yield return ino.Blocks[i];
            for (int level = 0; level < ino.Checksums.Length; ++level)
            {
                // Levels 0–1 are read at depth 0, levels 2–3 at depth 1, and level 4 and above at
                // depth 2. Each leaf yields 1018 entries rounded down to whole groups; with groups
                // of 4 that is 1016. The sequence is lazy, and callers stop it once they have
                // enough blocks.
                int depth = level >= 2 ? level >= 4 ? 2 : 1 : 0;
                foreach (uint n in EnumerateIndirect(ino.Checksums[level], depth, 1018 / clusterSize * clusterSize))
                    yield return n;
            }
        }

        /// <summary>
        /// An unreadable node yields zeros for every slot it would cover, so later positions stay
        /// aligned. At depth 0 it yields max pointers; higher depths recurse over 1018 children.
        /// </summary>
        private IEnumerable<uint> EnumerateIndirect(uint node, int depth, int max)
        {
            byte[] data = ReadNode(node);
            if (depth == 0)
            {
                for (int i = 0; i < max; ++i)
                    yield return data != null ? EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, i * 4)) : 0;
                yield break;
            }
            for (int i = 0; i < 1018; ++i)
            {
                uint child = data != null ? EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, i * 4)) : 0;
                foreach (uint n in EnumerateIndirect(child, depth - 1, max))
                    yield return n;
            }
        }

        private void LoadDirectory(FileEntry3 parent)
        {
            InodeRecord ni = (InodeRecord)GetEntry(parent.InodeId);

            if (ni == null)
                return;

            // The cast selects the IsDirectory of FileEntry2 for the inode record.
            if (!((FileEntry2)ni).IsDirectory())
                return;

            parent.Children ??= [];

            try
            {
                EndianConverter.Log($"{Messages.ReadingDirectoryLabel()}{parent.InodeId}{Messages.DirectoryFlagsLabel()}{ni.Flags2.ToString(Messages.HexFormat())}{Messages.DirectorySizeLabel()}{ni.Size}");

                // Entries come from the inline trailer when IsRegularFile() holds and a trailer
                // exists; otherwise they come from the data blocks.
                if (ni.IsRegularFile() && ni.Trailer != null)
                    AddEntries(NameTableReader.ReadNames(ni.Trailer, 0, ni.Trailer.Length), parent);
                else
                {
                    // Despite its name, maxBytes is a block count: Size rounded up to whole
                    // 4096-byte blocks. For example, 10000 gives 3. Invalid addresses still use up
                    // the budget.
                    long maxBytes = (ni.Size + 4096 - 1) / 4096;
                    long emitted = 0;
                    foreach (uint addr in EnumerateDataBlocks(ni))
                    {
                        if (emitted++ >= maxBytes) break;
                        if (IsValidAddress(addr))
                            AddEntries(NameTableReader.ReadNames(ReadBlockAt(addr), 0, 4096), parent);
                    }
                }
                EndianConverter.Log($"{Messages.DirectoryReadLabel()}{parent.InodeId}{Messages.ChildCountLabel()}{parent.Children.Count}{Messages.ChildrenSuffix()}");
            }
            catch (Exception ex)
            {
                // Children added before the exception are kept in parent.Children.
                EndianConverter.Log(Messages.DirectoryReadError() + parent.Caption + Messages.Separator() + ex.Message);
            }
        }

        private void AddEntries(List<(NameRecord dentry, string name)> dentries, FileEntry3 parent)
        {
            foreach ((NameRecord dentry, string name) in dentries)
            {
                // Index 0 is skipped, as is any index above int.MaxValue, which could not fit the
                // int inode ID.
                if (dentry.Index == 0 || dentry.Index > int.MaxValue)
                    continue;
                // Empty names and the two names from Messages.CurrentDirectoryName and
                // ParentDirectoryName are skipped.
                if (string.IsNullOrEmpty(name) || name == Messages.CurrentDirectoryName() || name == Messages.ParentDirectoryName())
                    continue;

                FileEntry3 child = new(this, (int)dentry.Index){ Caption = name, Kind = dentry.Kind };

                if (child.GetInode() != null)
                    FillEntry(child);

                parent.Children?.Add(child);
            }
        }

        private void FillEntry(FileEntry3 file)
        {
            InodeRecord node = (InodeRecord)file.GetInode();
            file.Size = node.Size;
            // ModifiedOn takes ChangeTime and CreatedOn takes ModifyTime.
            file.ModifiedOn = node.ChangeTime;
            file.AccessedOn = node.AccessTime;
            file.CreatedOn = node.ModifyTime;

            SlotRecord? mapping = LookupNat((uint)file.InodeId);
            long nodeOffset = mapping.HasValue && IsValidAddress(mapping.Value.Count)
                ? GetStartOffset() + mapping.Value.Count * 4096L
                : 0;

            if (node.FileType() || node.IsRegularFile())
            {
                // Gives the byte position inside the node block past 360 bytes, ExtraSize and 4
                // more bytes. For example, node block 2000, start offset 0 and ExtraSize 36 give
                // 8192000 + 400 = 8192400. It is 0 when the node address is unknown.
                file.TotalBytes = nodeOffset > 0 ? nodeOffset + 360 + node.ExtraSize + 4 : 0;
                return;
            }

            // Otherwise the first valid direct block is used; if there is none, the node's own
            // offset (or 0) is used.
            foreach (uint addr in node.Blocks)
            {
                if (IsValidAddress(addr))
                {
                    file.TotalBytes = GetStartOffset() + addr * 4096L;
                    return;
                }
            }

            file.TotalBytes = nodeOffset;
        }

        #region Exposed Methods

        public override void LoadChildren(FolderItem dentry)
        {
            // A directory loaded with zero children is read again on every call.
            if (IsDirectory(dentry) && (dentry.Children == null || dentry.Children.Count == 0))
                LoadDirectory((FileEntry3)dentry);
        }

        public override void ExtractEntry(FolderItem dentry, Stream output, ulong maxLength)
        {
            if (dentry is not FileEntry3 f || IsDirectory(f))
                return;

            try
            {
                InodeRecord ni = (InodeRecord)GetEntry(f.InodeId);
                if (ni == null) return;

                // The limit is maxLength when it is nonzero and below Size, and Size otherwise.
                // For example, Size 10000 gives 10000 for maxLength 0 and 5000 for maxLength 5000.
                ulong extraOffset = maxLength > 0 && maxLength < (ulong)ni.Size ? maxLength : (ulong)ni.Size;

                if (ni.IsSymbolicLink())
                    EndianConverter.Log(Messages.LogPrefix() + f.Caption + Messages.UnsupportedFileSuffix());

                if (ni.FileType() && ni.Trailer != null)
                {
                    int len = (int)Math.Min(ni.Trailer.Length, (long)extraOffset);
                    output.Write(ni.Trailer, 0, len);
                }
                else
                {
                    // Addresses are consumed in groups of BlockSize when IsDirectory() holds, and
                    // one at a time otherwise.
                    int isComp = ni.IsDirectory() ? ni.BlockSize : 1;
                    uint[] addrs = new uint[isComp];
                    byte[] buf = new byte[4096];
                    bool failedClusterChecksum = false;

                    long totalWritten = 0;

                    using IEnumerator<uint> enumerator = EnumerateDataBlocks(ni).GetEnumerator();
                    while (totalWritten < (long)extraOffset)
                    {
                        int n = 0;
                        while (n < isComp && enumerator.MoveNext())
                            addrs[n++] = enumerator.Current;
                        if (n == 0)
                            break;

                        if (ni.IsDirectory() && addrs[0] == 0xFFFFFFFE)
                        {
                            // Compressed cluster
                            int contentLen = (int)Math.Min(isComp * 4096L, (long)extraOffset - totalWritten);
                            // The marker slot is excluded. The cluster writes min(group bytes,
                            // remaining) bytes even if decoding fails, which keeps the output
                            // positions aligned.
                            failedClusterChecksum |= !WriteCompressedCluster(ni, addrs.AsSpan(1, n - 1), contentLen, output);
                            totalWritten += contentLen;
                            continue;
                        }

                        for (int i = 0; i < n && totalWritten < (long)extraOffset; ++i)
                        {
                            int toRead = (int)Math.Min(4096L, (long)extraOffset - totalWritten);
                            // Invalid addresses are written as zero bytes from the never-filled
                            // buf.
                            if (IsValidAddress(addrs[i]))
                            {
                                lock (GetReader()) // lock reading
                                {
                                    GetReader().Seek(GetStartOffset() + addrs[i] * 4096L);
                                    GetReader().CopyTo(output, toRead);
                                }
                            }
                            else
                                output.Write(buf, 0, toRead);
                            totalWritten += toRead;
                        }
                    }

                    if (failedClusterChecksum)
                        EndianConverter.Log($"{Messages.LogPrefix()}{f.Caption}{Messages.ChecksumAlgorithmLabel()}{ni.ExtraShift}{Messages.CurrentDirectoryName()}");
                }
            }
            catch (Exception ex)
            {
                // Bytes already written to output stay there after an error.
                EndianConverter.Log(Messages.FileReadError() + f.Caption + Messages.Separator() + ex.Message);
            }
        }

        private bool WriteCompressedCluster(InodeRecord node, ReadOnlySpan<uint> addresses, int contentLength, Stream output)
        {
            int readCount = 0;
            // Only the leading run of valid addresses is read; everything from the first invalid
            // one onward is ignored.
            while (readCount < addresses.Length && IsValidAddress(addresses[readCount]))
                ++readCount;

            byte[] compressed = new byte[readCount * 4096];
            for (int i = 0; i < readCount; ++i)
                ReadBlockAt(addresses[i]).CopyTo(compressed, i * 4096);

            byte[] decompressed = new byte[node.BlockSize * 4096];
            bool clusterFailed = true;

            if (compressed.Length >= 24)
            {
                // A 24-byte header precedes the payload, and its first word is the payload length,
                // clamped to the bytes read. For example, three blocks give 12288 bytes, so at
                // most 12264 bytes of payload.
                long csize = Math.Min((long)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(compressed, 0)), (long)compressed.Length - 24);
                var payload = compressed.AsSpan(24, (int)csize);
                // ExtraShift selects the decoder. Other values, and clusters shorter than 24
                // bytes, leave clusterFailed true, and the zero-filled buffer is written.
                switch (node.ExtraShift)
                {
                    case 0:
                    case 3:
                        SpanLzDecoder.Decompress(payload, decompressed, out clusterFailed);
                        break;
                    case 1:
                        _ = Lz4Codec.DecodeLz4Block(payload, decompressed, out clusterFailed);
                        break;
                    case 2:
                        ChecksummedDecompressor.Decompress(payload, decompressed, out clusterFailed, false);
                        break;
                }
            }

            // contentLength never exceeds the buffer, because ExtractEntry bounds it by the same
            // BlockSize*4096.
            output.Write(decompressed, 0, contentLength);
            return !clusterFailed;
        }

        /// <summary>
        /// DefaultTitle is the parent path that Walk assigns.
        /// </summary>
        public override string GetPath(FolderItem dentry) => dentry.DefaultTitle;
        /// <summary>
        /// TotalBytes holds the byte offset that FillEntry computed.
        /// </summary>
        public override long GetEntryOffset(FolderItem dentry) => dentry.TotalBytes;

        public override long GetVolumeSize() => superBlock.BlockCount * superBlock.BlockSize;

        public override bool IsDirectory(FolderItem dentry)
        {
            var file = (FileEntry3)dentry;
            // Kind 0 defers the decision to the base class.
            return file.Kind == F2fsFileType.Directory || (byte)file.Kind == 0 && base.IsDirectory(dentry);
        }

        public override string GetLinkTarget(FolderItem dentry)
        {
            var file = (FileEntry3)dentry;
            if (IsSymbolicLink(file) && file.LinkTarget == null)
                file.LinkTarget = ReadLinkText(file, 4096);

            return file.LinkTarget ?? Messages.EmptyText();
        }

        #endregion

        public override void ScanVolume()
        {
            progressHandlers(Messages.EmptyText(), 0, ProgressStage.Started);
            ResetEntries();

            try
            {
                root.DefaultTitle = Messages.EmptyText();
                // The root's empty title and its inode already in the visited set start the walk.
                Walk(root, 0, [root.InodeId]);
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.TreeBuildError() + ex.Message);
                EndianConverter.LogException(ex);
            }

            // Completion and the Finished report run even after a logged exception, with whatever
            // entries were added.
            completedHandlers(GetResults());
            progressHandlers(Messages.EmptyText(), 100, ProgressStage.Finished);
        }

        /// <summary>
        /// Returns false only when the progress callback asks to stop. That result propagates up
        /// and ends the whole walk.
        /// </summary>
        private bool Walk(FileEntry3 parent, int depth, HashSet<int> visited)
        {
            if (parent.Children == null)
                return true;
            // Deeper levels are silently left unvisited.
            if (depth > 64)
                return true;

            for (int i = 0; i < parent.Children.Count; ++i)
            {
                var dentry = (FileEntry3)parent.Children[i];
                // A child's title is the parent's title plus the parent's caption and a separator;
                // for example, a directory a titled T gives its children T + "a" + separator.
                dentry.DefaultTitle = parent.DefaultTitle + parent.Caption + EndianConverter.PathSeparator;
                if (IsDirectory(dentry))
                {
                    // A directory whose inode was already seen is skipped, which prevents loops
                    // through repeated directory inodes.
                    if (!visited.Add(dentry.InodeId))
                        continue;
                    // Progress is the child's index over the sibling count. For example, child 5
                    // of 20 reports 25.
                    if (IsReportingProgress() && !progressHandlers(Messages.ScanningPrefix() + dentry.Caption, (double)i * 100 / parent.Children.Count, ProgressStage.Running))
                        return false;
                    LoadChildren(dentry);
                    if (!Walk(dentry, depth + 1, visited))
                        return false;
                }
                else
                    AddEntry(dentry);
            }

            return true;
        }

        public override void ProcessRawSector(long offset, byte[] buffer, int count)
        {
        }
    }
}
