/*
 * Rebuilds a file and folder listing by scanning raw sectors of one partition for B-tree nodes and
 * volume headers, without relying on a working directory structure. The caller feeds every sector
 * to ProcessSector; each candidate node is read, checked for a consistent offset table, and sorted
 * into extents, attributes or catalog records, which fill shared dictionaries keyed by id. Volume
 * headers only cast votes, so SelectVolume must run after scanning to fix VolumeOffset and
 * BlockSize. ResolveLinks should also run after scanning, because GetLinkTarget and GetPath read
 * the link maps it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Errors;
using App.Views;
using Framework;
using FormatReaders;
using Imaging;

namespace App.Headers
{
    internal class CatalogTree
    {
        private readonly VolumeBase volume;
        private readonly DiskReader reader;
        private readonly long partitionStart;
        private readonly long partitionLength;

        /// <summary>
        /// Stays -1 until SelectVolume finds at least one candidate with a vote.
        /// </summary>
        public long VolumeOffset { get; private set; } = -1L;

        public long BlockSize { get; private set; }

        /// <summary>
        /// Vote count of the chosen candidate, which is 0 when none was found.
        /// </summary>
        public int VolumeVotes { get; private set; }

        public int CatalogNodeCount { get; private set; }

        public int ExtentsNodeCount { get; private set; }

        public int AttributesNodeCount { get; private set; }

        /// <summary>
        /// Counts each accepted store in AddFile, including replacements of an existing id, so it
        /// can exceed the number of distinct files.
        /// </summary>
        public int FileCount { get; private set; }

        public int FolderCount { get; private set; }

        public int ThreadCount { get; private set; }

        /// <summary>
        /// Sectors whose header passed the checks in ProcessSector, whether or not ReadNode then
        /// produced a node.
        /// </summary>
        public int CandidateCount { get; private set; }

        public int NodeReadCount { get; private set; }

        public bool HasFiles => FileCount > 0;

        /// <summary>
        /// Keyed by file id; AddFile keeps at most one entry per id.
        /// </summary>
        private readonly Dictionary<uint, IndexEntryRef> files = [];

        /// <summary>
        /// Folder id to (caption, parent id); the parent comes second here but first in the threads
        /// tuple.
        /// </summary>
        private readonly Dictionary<uint, (string, uint)> folders = [];

        /// <summary>
        /// Thread id to (parent id, name).
        /// </summary>
        private readonly Dictionary<uint, (uint, string)> threads = [];

        /// <summary>
        /// Keyed by (file id, fork byte), where the byte is 255 for the resource fork and 0
        /// otherwise, as GetExtents looks it up; the inner maps are filled by
        /// NtfsVolume.IndexRecord.
        /// </summary>
        private readonly Dictionary<(uint, byte), Dictionary<long, Extent2[]>> overflowExtents = [];

        private readonly Dictionary<uint, RawSegment> attributeData = [];

        private readonly Dictionary<uint, IndexEntryRef> hardLinkTargets = [];

        private readonly Dictionary<uint, (string, uint)> directoryLinks = [];

        /// <summary>
        /// Node offsets already parsed, so a sector reached twice is not counted or added again.
        /// </summary>
        private readonly HashSet<long> visitedNodes = [];

        /// <summary>
        /// (volume start, block size) to the number of headers that pointed at it.
        /// </summary>
        private readonly Dictionary<(long, long), int> volumeCandidates = [];

        /// <summary>
        /// Tried in this order by ReadNode, and the first size that gives a valid offset table
        /// wins.
        /// </summary>
        private static readonly int[] NodeSizes = [4096, 8192, 2048, 1024, 512];

        public CatalogTree(VolumeBase volume, long partitionStart, long partitionLength)
        {
            this.volume = volume;
            reader = volume.GetReader();
            this.partitionStart = partitionStart;
            this.partitionLength = partitionLength;
        }

        /// <summary>
        /// Drops short sectors and any sector whose 512 bytes would reach past the partition end. A
        /// sector with the volume header bytes is handled only as a header; otherwise bytes 8, 9,
        /// 12 and 13 must match a leaf node descriptor and the record count must be 1 to 1024
        /// before the full node is read.
        /// </summary>
        public void ProcessSector(long offset, byte[] sector, int length)
        {
            if (length < 48 || offset + 512L > partitionStart + partitionLength)
            {
                return;
            }

            if (sector[0] == 72)
            {
                if (sector[1] == 43 || sector[1] == 88)
                {
                    AddVolumeHeader(offset, sector);
                    return;
                }
            }

            if (sector[8] != byte.MaxValue || sector[9] != 1 || sector[12] != 0 || sector[13] != 0)
            {
                return;
            }

            int recordCount = ReadUInt16(sector, 10);
            if (recordCount < 1 || recordCount > 1024)
            {
                return;
            }

            int candidates = CandidateCount;
            CandidateCount = candidates + 1;
            byte[] node = ReadNode(offset, out var nodeSize);
            if (node != null)
            {
                ParseNode(offset, node, nodeSize);
            }
        }

        /// <summary>
        /// Reads up to 8192 bytes, clipped to the partition end, and returns the buffer together
        /// with the first size in NodeSizes that validates. For example, with 3000 bytes left, 4096
        /// and 8192 are skipped and 2048, 1024 and 512 are tried. Any exception, or fewer than 512
        /// bytes left, gives null with nodeSize 0.
        /// </summary>
        private byte[] ReadNode(long offset, out int nodeSize)
        {
            nodeSize = 0;
            try
            {
                long remaining = partitionStart + partitionLength - offset;
                int length = (int)Math.Min(8192L, remaining);
                if (length < 512)
                {
                    return null;
                }

                // Always 8192 bytes even when less is read, so the tail stays zero.
                byte[] buffer = new byte[8192];
                // Keeps the seek and the read together on the shared reader.
                lock (reader)
                {
                    reader.Seek(offset);
                    reader.Read(buffer, 0, length);
                }

                int reads = NodeReadCount;
                NodeReadCount = reads + 1;
                int[] sizes = NodeSizes;
                foreach (int size in sizes)
                {
                    if (size <= length && IsValidNode(buffer, size))
                    {
                        nodeSize = size;
                        return buffer;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The offset table sits at the end of the node: entry i is at nodeSize - 2*(i+1), and
        /// there are recordCount+1 entries, the last marking free space. The offsets must rise
        /// strictly, stay below the table, and the first record must start at 14, just after the
        /// descriptor. Example: 3 records in 4096 bytes give a table of 8 bytes, a limit of 4088,
        /// and a first entry at 4094 that must read 14.
        /// </summary>
        private static bool IsValidNode(byte[] node, int nodeSize)
        {
            int recordCount = ReadUInt16(node, 10);
            if (recordCount < 1 || 2 * (recordCount + 1) >= nodeSize)
            {
                return false;
            }

            int limit = nodeSize - (2 * (recordCount + 1));
            int previous = -1;
            for (int index = 0; index <= recordCount; index++)
            {
                int recordOffset = ReadUInt16(node, nodeSize - (2 * (index + 1)));
                if (recordOffset <= previous || recordOffset > limit)
                {
                    return false;
                }

                previous = recordOffset;
            }

            return ReadUInt16(node, nodeSize - 2) == 14;
        }

        /// <summary>
        /// Extents and attributes layouts are tried first, and a node is treated as a catalog node
        /// only if both fail. Any entry that is null or carries no file, folder or key rejects the
        /// whole node before anything is stored.
        /// </summary>
        private void ParseNode(long offset, byte[] node, int nodeSize)
        {
            if (!visitedNodes.Add(offset))
            {
                return;
            }

            if (TryParseExtentsNode(node, nodeSize) || TryParseAttributesNode(node, nodeSize))
            {
                return;
            }

            FileRecord record;
            try
            {
                record = new FileRecord(volume, 0, node, 0, nodeSize);
            }
            catch
            {
                return;
            }

            if (record.Entries == null || record.Entries.Length == 0)
            {
                return;
            }

            TreeWalker.NodeEntry[] entries = record.Entries;
            foreach (TreeWalker.NodeEntry entry in entries)
            {
                if (entry == null || (entry.PrimaryRecord == null && entry.SecondaryRecord == null && entry.Key == null))
                {
                    return;
                }
            }

            int nodes = CatalogNodeCount;
            CatalogNodeCount = nodes + 1;
            entries = record.Entries;
            foreach (TreeWalker.NodeEntry entry in entries)
            {
                if (entry.PrimaryRecord is IndexAttribute file)
                {
                    // entry.Depth is passed as the parent id, and the stored offset is the node
                    // offset plus file.LinkCount.
                    AddFile(file, entry.Depth, offset + file.LinkCount);
                }
                else if (entry.SecondaryRecord is StreamAttribute folder)
                {
                    AddFolder(folder, entry.Depth);
                }
                else if (entry.Key != null)
                {
                    AddThread(entry.Depth, entry.Key.ParentId, entry.Key.KeyName);
                }
            }
        }

        /// <summary>
        /// Accepts the node only if every record is exactly 76 bytes, measured as the gap to the
        /// next table entry, and starts with a key length of 10. Only after all records pass are
        /// they handed to NtfsVolume.IndexRecord, so a rejected node adds nothing.
        /// </summary>
        private bool TryParseExtentsNode(byte[] node, int nodeSize)
        {
            int recordCount = ReadUInt16(node, 10);
            for (int index = 0; index < recordCount; index++)
            {
                int recordOffset = ReadUInt16(node, nodeSize - (2 * (index + 1)));
                if (ReadUInt16(node, nodeSize - (2 * (index + 2))) - recordOffset != 76 || ReadUInt16(node, recordOffset) != 10)
                {
                    return false;
                }
            }

            for (int index = 0; index < recordCount; index++)
            {
                NtfsVolume.IndexRecord(overflowExtents, node, (int)ReadUInt16(node, nodeSize - (2 * (index + 1))));
            }

            int count = ExtentsNodeCount;
            ExtentsNodeCount = count + 1;
            return true;
        }

        /// <summary>
        /// A first pass checks every record's layout, and a second pass stores data, so a node that
        /// fails partway stores nothing. A record must be at least 14 bytes, have a zero word at
        /// +2, a key length of 12 plus twice the name length at +12, and room for a 16-byte data
        /// header.
        /// </summary>
        private bool TryParseAttributesNode(byte[] node, int nodeSize)
        {
            int recordCount = ReadUInt16(node, 10);
            for (int index = 0; index < recordCount; index++)
            {
                int recordOffset = ReadUInt16(node, nodeSize - (2 * (index + 1)));
                int nextOffset = ReadUInt16(node, nodeSize - (2 * (index + 2)));
                if (recordOffset + 14 > nextOffset)
                {
                    return false;
                }

                int keyLength = ReadUInt16(node, recordOffset);
                int dataOffset = recordOffset + 2 + keyLength;
                if (ReadUInt16(node, recordOffset + 2) != 0 || keyLength != 12 + 2 * ReadUInt16(node, recordOffset + 12) || dataOffset + 16 > nextOffset)
                {
                    return false;
                }

                // Data size by record type: type 16 is 16 plus the length at +12, types 32 and 48
                // are fixed, and any other type gets int.MaxValue so the size check below rejects
                // the node.
                long dataLength = ReadUInt32(node, dataOffset) switch
                {
                    16u => 16L + ReadUInt32(node, dataOffset + 12),
                    32u => 88,
                    48u => 72,
                    _ => int.MaxValue,
                };

                if (dataLength > nextOffset - dataOffset)
                {
                    return false;
                }
            }

            for (int index = 0; index < recordCount; index++)
            {
                int recordOffset = ReadUInt16(node, nodeSize - (2 * (index + 1)));
                int dataOffset = recordOffset + 2 + ReadUInt16(node, recordOffset);
                uint fileId = ReadUInt32(node, recordOffset + 4);
                // Keeps only records with zero at +8 and the expected name, and only the first
                // record seen for each file id.
                if (ReadUInt32(node, recordOffset + 8) != 0 || RecordAttribute.ReadString(node, recordOffset + 12, false) != Messages.IY() || attributeData.ContainsKey(fileId))
                {
                    continue;
                }

                uint recordType = ReadUInt32(node, dataOffset);
                // Type 16 copies the inline bytes, so a length of 20 takes dataOffset+16 up to
                // dataOffset+36. Type 32 keeps a ForkData read 8 bytes into the data, and type 48
                // passes validation but is not stored.
                if (recordType == 16)
                {
                    attributeData[fileId] = new RawSegment
                    {
                        Payload = node[(dataOffset + 16)..(dataOffset + 16 + (int)ReadUInt32(node, dataOffset + 12))]
                    };
                }
                else if (recordType == 32)
                {
                    attributeData[fileId] = new RawSegment
                    {
                        Segment = new ForkData(node, dataOffset + 8)
                    };
                }
            }

            int count = AttributesNodeCount;
            AttributesNodeCount = count + 1;
            return true;
        }

        /// <summary>
        /// Returns stored data only when the file's Description flag is set.
        /// </summary>
        public RawSegment? GetAttributeData(IndexAttribute file)
        {
            if (!file.Description || !attributeData.TryGetValue(file.Id, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Starts from the extents held in the fork itself, and looks up the overflow runs only
        /// when they cover fewer blocks than the fork declares. Example: inline extents of 800
        /// blocks in a 1000-block fork append CollectRuns(runs, 800).
        /// </summary>
        public List<Extent2> GetExtents(IndexAttribute file, bool resourceFork = false)
        {
            ForkData fork = (resourceFork ? file.AllocationRuns : file.DataRuns);
            List<Extent2> extents = fork.GetExtents();
            long total = 0L;
            foreach (Extent2 extent in extents)
            {
                total += extent.BlockCount;
            }

            if (total < fork.TotalBlocks && overflowExtents.TryGetValue((file.Id, (byte)(resourceFork ? 255 : 0)), out var runs))
            {
                extents.AddRange(NtfsVolume.CollectRuns(runs, total));
            }

            return extents;
        }

        /// <summary>
        /// Runs three passes over the maps. The first maps link ids to files whose caption has the
        /// expected prefix, a number from character 5 on, and a parent named privateFolder. The
        /// second indexes by name the folders and threads whose parent has the expected name. The
        /// third ties each selected file to the folder named after its node id. Later entries
        /// overwrite hardLinkTargets, while directoryLinks keeps the first match.
        /// </summary>
        public void ResolveLinks()
        {
            string privateFolder = Messages.Iy().Replace(Messages.BN(), Messages.aC());
            foreach (IndexEntryRef entry in files.Values)
            {
                string name = entry.Target.Caption;
                if (!name.StartsWith(Messages.IZ()))
                {
                    continue;
                }

                if (!uint.TryParse(name.AsSpan(5), out var linkId))
                {
                    continue;
                }

                if (GetName(entry.Reference) != privateFolder)
                {
                    continue;
                }

                hardLinkTargets[linkId] = entry;
            }

            Dictionary<string, uint> linkFolders = [];
            // Folder and thread ids are merged and de-duplicated, so an id present in both is
            // checked once.
            uint[] ids = folders.Keys.Concat<uint>(threads.Keys).ToArray<uint>();
            foreach (uint id in ids.ToHashSet())
            {
                if (GetName(GetParentId(id)) == Messages.Iz())
                {
                    linkFolders[GetName(id)] = id;
                }
            }

            foreach (IndexEntryRef entry in files.Values)
            {
                if (!entry.Target.IsSelected || !linkFolders.TryGetValue(Messages.iA() + entry.Target.Timestamps.NodeId, out var folderId))
                {
                    continue;
                }

                directoryLinks.TryAdd(folderId, (entry.Target.Caption, entry.Reference));
            }
        }

        /// <summary>
        /// Returns a target only for files flagged IsExpanded, and only once ResolveLinks has
        /// filled hardLinkTargets.
        /// </summary>
        public IndexEntryRef? GetLinkTarget(IndexAttribute file)
        {
            if (!file.IsExpanded || !hardLinkTargets.TryGetValue(file.Timestamps.NodeId, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Skips ids below 16 and sizes above 2^42 bytes. For a repeated id, an entry with data
        /// beats one without, and between equals the strictly newer ModifiedOn wins.
        /// </summary>
        private void AddFile(IndexAttribute file, uint parentId, long offset)
        {
            if (file.Id < 16 || file.Size > 4398046511104L)
            {
                return;
            }

            IndexEntryRef entry = new IndexEntryRef
            {
                Target = file,
                Reference = parentId,
                Offset = offset
            };

            if (files.TryGetValue(file.Id, out var existing))
            {
                if (existing.HasData && !entry.HasData)
                {
                    return;
                }

                if (existing.HasData == entry.HasData && existing.Target.ModifiedOn >= file.ModifiedOn)
                {
                    return;
                }
            }

            files[file.Id] = entry;
            int count = FileCount;
            FileCount = count + 1;
        }

        /// <summary>
        /// The first folder seen for an id is kept and later duplicates are ignored; ids below 16
        /// are skipped.
        /// </summary>
        private void AddFolder(StreamAttribute folder, uint parentId)
        {
            if (folder.Id >= 16 && folders.TryAdd(folder.Id, (folder.Caption, parentId)))
            {
                int count = FolderCount;
                FolderCount = count + 1;
            }
        }

        /// <summary>
        /// The first thread seen for an id is kept.
        /// </summary>
        private void AddThread(uint id, uint parentId, string name)
        {
            if (threads.TryAdd(id, (parentId, name)))
            {
                int count = ThreadCount;
                ThreadCount = count + 1;
            }
        }

        /// <summary>
        /// Picks the candidate with the most votes. Because the comparison is strict, a tie keeps
        /// whichever came first in dictionary order, and a single vote beats the initial 0.
        /// </summary>
        public void SelectVolume()
        {
            foreach (KeyValuePair<(long, long), int> candidate in volumeCandidates)
            {
                if (candidate.Value > VolumeVotes)
                {
                    VolumeVotes = candidate.Value;
                    VolumeOffset = candidate.Key.Item1;
                    BlockSize = candidate.Key.Item2;
                }
            }
        }

        /// <summary>
        /// Only versions 4 and 5 are accepted, with a power-of-two block size from 512 to 65536.
        /// Each header votes for two starts, as if it lay 1024 bytes after the volume start or 1024
        /// bytes before its end. Example: block size 4096 and 1000 blocks give a size of 4,096,000
        /// and starts at offset-1024 and offset+1024-4,096,000.
        /// </summary>
        private void AddVolumeHeader(long offset, byte[] header)
        {
            ushort version = ReadUInt16(header, 2);
            if (version != 4 && version != 5)
            {
                return;
            }

            long blockSize = ReadUInt32(header, 40);
            long totalBlocks = ReadUInt32(header, 44);
            if (blockSize < 512 || blockSize > 65536L || (blockSize & (blockSize - 1)) != 0L || totalBlocks <= 0)
            {
                return;
            }

            long size = totalBlocks * blockSize;
            AddVolumeCandidate(offset - 1024L, blockSize, size);
            AddVolumeCandidate(offset + 1024L - size, blockSize, size);
        }

        /// <summary>
        /// Discards starts that are not 512-aligned or that would put the volume outside the
        /// partition.
        /// </summary>
        private void AddVolumeCandidate(long start, long blockSize, long size)
        {
            if (start < partitionStart || start % 512 != 0 || start + size > partitionStart + partitionLength)
            {
                return;
            }

            ValueTuple<long, long> key = (start, blockSize);
            volumeCandidates.TryGetValue(key, out var votes);
            volumeCandidates[key] = votes + 1;
        }

        public IEnumerable<IndexEntryRef> Files => files.Values;

        /// <summary>
        /// Climbs parent ids from id upward, stopping at 0, 1 or 2, at a repeated id, or at an id
        /// that is its own parent. A directory link replaces the normal name and parent. An empty
        /// name adds a placeholder and stops the walk. Each part, including the last, is followed
        /// by the separator, so a file "b" in folder "a" under id 2 gives "a", then "b", each with
        /// its separator, and ids 0, 1 and 2 give an empty string.
        /// </summary>
        public string GetPath(uint id)
        {
            List<string> parts = [];
            uint current = id;
            HashSet<uint> visited = [];
            while (!(current == 0 || current == 2 || current == 1 || !visited.Add(current)))
            {
                if (directoryLinks.TryGetValue(current, out var link))
                {
                    parts.Add(link.Item1);
                    current = link.Item2;
                    continue;
                }

                string name = GetName(current);
                if (name.Length == 0)
                {
                    parts.Add(Messages.ia());
                    break;
                }

                parts.Add(name);
                uint parentId = GetParentId(current);
                if (parentId == current)
                {
                    break;
                }

                current = parentId;
            }

            parts.Reverse();
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string part in parts)
            {
                stringBuilder.Append(part).Append(EndianConverter.PathSeparator);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Lookup order is thread, then folder, each only if the name is non-empty, then file
        /// caption, and a fixed fallback when nothing matches.
        /// </summary>
        private string GetName(uint id)
        {
            if (threads.TryGetValue(id, out var thread) && thread.Item2.Length > 0)
            {
                return thread.Item2;
            }

            if (folders.TryGetValue(id, out var folder) && folder.Item1.Length > 0)
            {
                return folder.Item1;
            }

            if (!files.TryGetValue(id, out var file))
            {
                return Messages.aC();
            }

            return file.Target.Caption;
        }

        /// <summary>
        /// Uses the same lookup order as GetName. An unknown id returns 0, which ends the walk in
        /// GetPath.
        /// </summary>
        private uint GetParentId(uint id)
        {
            if (threads.TryGetValue(id, out var thread))
            {
                return thread.Item1;
            }

            if (folders.TryGetValue(id, out var folder))
            {
                return folder.Item2;
            }

            if (!files.TryGetValue(id, out var file))
            {
                return 0u;
            }

            return file.Reference;
        }

        /// <summary>
        /// Reads with BitConverter and then applies EndianConverter.Swap, so every multi-byte field
        /// here goes through the same conversion.
        /// </summary>
        private static ushort ReadUInt16(byte[] data, int offset)
        {
            return EndianConverter.Swap(BitConverter.ToUInt16(data, offset));
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
        }
    }
}
