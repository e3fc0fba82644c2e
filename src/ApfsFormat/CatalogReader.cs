/*
 * Reads a B-tree file stored as a list of extent runs on an HFS partition, treating the runs laid
 * end to end as one logical byte range. The constructor sums the runs into totalSize and reads the
 * header node at logical offset 0. It keeps that node's SectionLayout, whose RelocationCount then
 * serves as the node size for every later read. GetBlock turns node numbers into cached
 * RecordGroup objects, and MapOffset converts logical offsets to disk offsets. On first use,
 * GetExtentsFor walks the leaf chain once to index extent records by file and fork. Disk access
 * goes through the partition's shared reader, locked around each read.
 */
using System;
using System.Collections.Generic;
using App.Headers;
using App.Views;
using FormatReaders;
using Framework;
using Imaging;

namespace ApfsFormat
{
    public class CatalogReader
    {
        private readonly ViewModels.HfsPartition partition;
        /// <summary>
        /// Parsed nodes keyed by node number, up to 65535 of them, so repeated lookups of the same
        /// node skip the disk.
        /// </summary>
        private readonly DiskDigger.LRU.LRUCache<int, RecordGroup> nodeCache = new DiskDigger.LRU.LRUCache<int, RecordGroup>(65535);
        private readonly List<ExtentRun> extents;
        private readonly long totalSize;
        public SectionLayout Header;
        /// <summary>
        /// Built by the first GetExtentsFor call. It maps (file id, fork byte) to a map from a
        /// record's start block to that record's three runs.
        /// </summary>
        private Dictionary<(uint, byte), Dictionary<long, ExtentRun[]>> overflowIndex;

        public CatalogReader(ViewModels.HfsPartition disk, List<ExtentRun> volExts)
        {
            this.partition = disk;
            this.extents = volExts;

            // The logical size is the sum of all runs; ReadBytes rejects any request that reaches
            // beyond it.
            foreach (var range in volExts)
                this.totalSize += range.BlockCount * disk.VolumeHeader.blockSize;

            // 512 bytes cover the node descriptor plus the header record that follows it at offset
            // 14.
            var buff = new byte[512];
            lock (disk.GetReader())
                this.ReadBytes(0, buff, buff.Length);

            int pos = 0;
            var bTreeNodeDescriptor = new Header(buff, pos);
            pos += 14; // offset to end of node descriptor

            this.Header = new SectionLayout(buff, pos);
            // RelocationCount is used as the node size by ReadNode and GetBlock, so a value below
            // 512 stops construction with an exception.
            if (this.Header.RelocationCount < 512)
                throw new ApplicationException(Messages.IO() + Header.RelocationCount);
        }

        /// <summary>
        /// The caller must hold the GetReader() lock. A request reaching past totalSize throws rather than
        /// reading partially, and a request may span several runs.
        /// </summary>
        private void ReadBytes(long offset, byte[] buff, int len)
        {
            if (offset < 0 || offset + len > this.totalSize)
                throw new ApplicationException(Messages.Io() + len + Messages.IP() + offset + Messages.Ip() + this.totalSize + Messages.IQ() + this.extents.Count + Messages.Iq());

            // buffOfst counts bytes already copied, and volOfst is the logical start of the
            // current run. Example with blockSize 4096, runs of 2 and 3 blocks, offset 6000 and
            // len 4096: the first run spans 0 to 8192, so 2192 bytes are read from position 6000
            // within it. The second run starts at 8192, adjust is 0, and the remaining 1904 bytes
            // come from its start.
            int buffOfst = 0;
            long volOfst = 0;
            foreach (var extent in this.extents)
            {
                long extSize = extent.BlockCount * partition.VolumeHeader.blockSize;
                // Runs that end before the current position are skipped; only their size is added
                // to volOfst.
                if (offset + buffOfst < volOfst + extSize)
                {
                    long adjust = offset + buffOfst - volOfst;
                    int readChunk = (int)Math.Min(len - buffOfst, extSize - adjust);

                    partition.GetReader().Seek(partition.ToAbsoluteOffset(extent.StartBlock) + adjust);
                    partition.GetReader().Read(buff, buffOfst, readChunk);

                    buffOfst += readChunk;
                    if (buffOfst == len)
                        break;
                }
                volOfst += extSize;
            }
        }

        /// <summary>
        /// Returns the absolute disk offset for a logical offset, or -1 when the offset is negative
        /// or at or past the end of the last run. It maps a single position and does not check how
        /// many bytes follow in the same run.
        /// </summary>
        public long MapOffset(long offset)
        {
            long volOffset = 0;
            foreach (var extent in this.extents)
            {
                long extSize = extent.BlockCount * partition.VolumeHeader.blockSize;
                if (offset >= 0 && offset < volOffset + extSize)
                {
                    return partition.ToAbsoluteOffset(extent.StartBlock) + (offset - volOffset);
                }
                volOffset += extSize;
            }

            return -1;
        }

        /// <summary>
        /// Node nodeNum starts at byte nodeNum * RelocationCount and is one node size long. The
        /// lock is taken here because ReadBytes requires it.
        /// </summary>
        private byte[] ReadNode(long nodeNum)
        {
            var retLeafBuff = new byte[this.Header.RelocationCount];
            lock (partition.GetReader())
                this.ReadBytes(nodeNum * this.Header.RelocationCount, retLeafBuff, retLeafBuff.Length);

            return retLeafBuff;
        }

        /// <summary>
        /// A cache miss reads and parses the node, then stores it. A read past the end throws from
        /// ReadBytes before anything is cached.
        /// </summary>
        public RecordGroup GetBlock(int nodeNum)
        {
            RecordGroup bTreeNode = this.nodeCache.Get(nodeNum);
            if (bTreeNode == null)
            {
                bTreeNode = new RecordGroup(partition, nodeNum, ReadNode(nodeNum), 0, this.Header.RelocationCount);
                this.nodeCache.Add(nodeNum, bTreeNode);
            }
            return bTreeNode;
        }

        /// <summary>
        /// Builds the overflow index if needed, then follows the records for one file and fork
        /// starting at startBlock; a key with no records gives an empty list. Each step looks up
        /// the record whose start block equals nextBlock, appends its runs up to the first
        /// zero-length one, and advances nextBlock by their counts. For example, a record at 30
        /// with runs of 10 and 5 blocks moves on to 45. The loop ends when no record starts there
        /// or a record adds no blocks.
        /// </summary>
        public List<ExtentRun> GetExtentsFor(uint fileId, byte forkType, long startBlock)
        {
            if (this.overflowIndex == null)
                this.overflowIndex = this.BuildOverflowIndex();

            if (!this.overflowIndex.TryGetValue((fileId, forkType), out var recordsByStart))
                return new List<ExtentRun>();

            var runs = new List<ExtentRun>();
            long nextBlock = startBlock;
            long previousBlock;
            do
            {
                if (!recordsByStart.TryGetValue(nextBlock, out var record))
                    break;

                previousBlock = nextBlock;
                foreach (var run in record)
                {
                    if (run.BlockCount == 0)
                        break;
                    runs.Add(run);
                    nextBlock += run.BlockCount;
                }
            }
            while (nextBlock != previousBlock);

            return runs;
        }

        /// <summary>
        /// Walks leaf nodes from Header.RawAddress along each descriptor's Address link. It stops
        /// at link 0, at a number not below Header.Alignment, at a node already visited (so a
        /// looping chain ends), at a node that fails to read (logged), or at any non-leaf node.
        /// </summary>
        private Dictionary<(uint, byte), Dictionary<long, ExtentRun[]>> BuildOverflowIndex()
        {
            var index = new Dictionary<(uint, byte), Dictionary<long, ExtentRun[]>>();
            var visitedNodes = new HashSet<long>();
            long nodeNum = this.Header.RawAddress;
            while (nodeNum != 0 && nodeNum < this.Header.Alignment && visitedNodes.Add(nodeNum))
            {
                byte[] nodeBuff;
                try
                {
                    nodeBuff = this.ReadNode(nodeNum);
                }
                catch (Exception ex)
                {
                    EndianConverter.Log(Messages.ic() + nodeNum + Messages.BQ() + ex.Message);
                    break;
                }

                var descriptor = new Header(nodeBuff, 0);
                if (descriptor.Category != TreeWalker.NodeKind.Leaf)
                    break;

                // Record offsets are big-endian 16-bit values stored backwards from the node's
                // end, with slot i at nodeSize - 2(i+1). The bound keeps slots from reaching into
                // the 14-byte descriptor.
                for (int i = 0; i < descriptor.EntryCount && (i + 1) * 2 <= this.Header.RelocationCount - 14; i++)
                {
                    int recordOfst = EndianConverter.Swap(BitConverter.ToUInt16(nodeBuff, this.Header.RelocationCount - (i + 1) * 2));
                    // A record is taken only if it starts after the descriptor, its 8 leading
                    // bytes plus a 12-byte run record fit inside the node, and its first byte is
                    // 7.
                    if (recordOfst >= 14 && recordOfst + 8 + 12 <= this.Header.RelocationCount && nodeBuff[recordOfst] == 7)
                    {
                        (uint, byte) key = (EndianConverter.Swap(BitConverter.ToUInt32(nodeBuff, recordOfst + 2)), nodeBuff[recordOfst + 1]);
                        // The key pairs the big-endian file id at record offset 2 with the fork
                        // byte at offset 1. Each key gets its own start-block map the first time
                        // it is seen.
                        if (!index.TryGetValue(key, out var recordsByStart))
                        {
                            recordsByStart = new Dictionary<long, ExtentRun[]>();
                            index[key] = recordsByStart;
                        }
                        // The start block is the big-endian 16-bit value at offset 6, and the
                        // three runs begin at offset 8. A later record with the same key and start
                        // block replaces an earlier one.
                        recordsByStart[EndianConverter.Swap(BitConverter.ToUInt16(nodeBuff, recordOfst + 6))] = new ExtentRecord(nodeBuff, recordOfst + 8).Extents;
                    }
                }

                // Moves to the next leaf in the chain; 0 ends the loop.
                nodeNum = descriptor.Address;
            }

            return index;
        }
    }
}
