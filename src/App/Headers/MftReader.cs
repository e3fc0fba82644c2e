/*
 * Reads fixed-size records from a record area that is scattered over a partition stream as a list
 * of runs, and parses them into header, entry and attribute objects. NtfsVolume maps record-area
 * byte offsets through the runs to stream positions and reads record 0 first to get the
 * VolumeHeader2. RecordSize, the start records and the record limit from that header drive every
 * later read. Each record has a RecordHeader followed by entries whose offsets are stored as a
 * table growing backwards from the record's end. FindInRecordChain descends from MftStartCluster
 * using a caller-supplied comparison, while GetRuns lazily indexes run lists from a linked chain
 * of records starting at IndexStartRecord and stitches them together. Parsed and raw records are
 * kept in LRU caches, and every seek-then-read pair is done while holding a lock on the stream.
 */
using App.Errors;
using App.Headers;
using App.Views;
using DiskDigger.LRU;
using FormatReaders;
using Framework;
using Imaging;
using System;
using System.Collections.Generic;
using System.Text;

namespace App.Headers
{
    /// <summary>
    /// Owns the stream, the run list and the caches; the constructor must finish reading the header
    /// before any record can be read, since record offsets are record number times
    /// Header.RecordSize.
    /// </summary>
    public class NtfsVolume
    {
        private readonly DiskReader stream;                                          // underlying stream (i.e. partition)
        /// <summary>
        /// Added unscaled to byte positions in the stream, so it is a byte offset, not a block
        /// number.
        /// </summary>
        private readonly long mftStart;                                              // base offset of the record area
        private readonly long sectorSize;                                            // size of one block of a run
        /// <summary>
        /// The order of the runs defines the record area: run N's bytes follow directly after run
        /// N-1's.
        /// </summary>
        private readonly List<Extent2> mftRuns;                                      // location of the record area, as runs
        private readonly long mftSize;                                               // total size of the record area
        /// <summary>
        /// Keyed by the int record number; callers share the same FileRecord instance for a record
        /// as long as it stays cached.
        /// </summary>
        private readonly LRUCache<int, FileRecord> recordCache = new LRUCache<int, FileRecord>(65535);   // parsed record cache
        /// <summary>
        /// Filled and read only by FindInRecordChain; holds unparsed record buffers keyed by record
        /// number.
        /// </summary>
        private readonly LRUCache<long, byte[]> rawRecordCache = new LRUCache<long, byte[]>(256);        // raw record cache
        public VolumeHeader2 Header;
        private Dictionary<(uint frn, byte type), Dictionary<long, Extent2[]>> indexRuns;   // lazily initialized, only when needed

        /// <summary>
        /// Creates a new instance of <see cref="NtfsVolume"/>
        /// </summary>
        /// <param name="stream">partition stream</param>
        /// <param name="mftLCNStart">base offset of the record area</param>
        /// <param name="sectorSize">block size of the runs</param>
        /// <param name="mftRuns">runs of the record area</param>
        public NtfsVolume(DiskReader stream, long mftLCNStart, long sectorSize, List<Extent2> mftRuns)
        {
            this.stream = stream;
            this.mftStart = mftLCNStart;
            this.sectorSize = sectorSize;
            this.mftRuns = mftRuns;

            // Must be computed before the first ReadMft, which bounds-checks against it; for
            // example runs of 2 and 4 blocks with a 512 block size give 3072 bytes.
            this.mftSize = 0;
            foreach (Extent2 run in mftRuns)
                this.mftSize += run.BlockCount * sectorSize;

            var bootSector = new byte[512];
            // The header is not parsed yet, so a fixed 512 bytes are read; a record area smaller
            // than 512 bytes makes ReadMft throw here. The lock keeps another thread's Seek from
            // landing between this Seek and Read.
            lock (stream) { this.ReadMft(0, bootSector, bootSector.Length); }

            // the volume header follows the 14-byte record header
            this.Header = new VolumeHeader2(bootSector, 14);
            // Records smaller than 512 bytes are rejected, so every later read is at least as
            // large as the header area and the entry-offset table bounds (RecordSize - 14) stay
            // positive.
            if (Header.RecordSize < 512)
                throw new ApplicationException(Messages.IO() + Header.RecordSize.ToString());
        }

        /// <summary>
        /// Reads <paramref name="count"/> bytes from the record area, starting from the <paramref name="mftOffset"/>-th byte
        /// </summary>
        /// <param name="mftOffset">offset in the record area (in bytes)</param>
        /// <param name="buffer">output data buffer</param>
        /// <param name="count">number of bytes to read</param>
        private void ReadMft(long mftOffset, byte[] buffer, int count)
        {
            // The whole requested span must lie inside the record area, so a read never runs past
            // the last run.
            if (mftOffset < 0 || mftOffset + count > this.mftSize)
                throw new ApplicationException(Messages.Io() + count + Messages.IP() + mftOffset + Messages.Ip() + this.mftSize + Messages.IQ() + this.mftRuns.Count + Messages.Iq());

            // pos counts bytes already copied into buffer; lcn is the record-area byte offset at
            // which the current run begins.
            var pos = 0;
            var lcn = 0L;
            foreach (Extent2 run in this.mftRuns)
            {
                var runSize = run.BlockCount * this.sectorSize;
                // Runs ending before the wanted position are skipped. Trace with runs (StartBlock
                // 10, 2 blocks) and (StartBlock 50, 4 blocks), block size 512, mftOffset 900,
                // count 300: the first run gives offset 900 and copies min(300, 124) = 124 bytes;
                // the second gives offset 0 and copies the remaining 176.
                if (mftOffset + pos < lcn + runSize)
                {
                    // this part of the record area resides in the current run
                    var offset = mftOffset + pos - lcn;
                    var nbytes = (int)Math.Min(count - pos, runSize - offset);

                    // Stream position is base + run start in bytes + position inside the run; in
                    // the trace above, base + 5120 + 900 and then base + 25600.
                    this.stream.Seek(mftStart + run.StartBlock * this.sectorSize + offset);
                    this.stream.Read(buffer, pos, nbytes);
                    pos += nbytes;

                    // Stops once the request is satisfied; later runs are not touched.
                    if (pos == count)
                        break;
                }
                lcn += runSize;
            }
        }

        /// <summary>
        /// Returns the offset in the partition stream for the <paramref name="mftOffset"/>-th byte of the record area
        /// </summary>
        /// <param name="mftOffset">offset in the record area (in bytes)</param>
        /// <returns>returns the offset in the partition stream, or -1 if the specified offset is out of range</returns>
        public long ToVolumeOffset(long mftOffset)
        {
            // Same run walk as ReadMft but without reading; with the runs above, offset 1500 skips
            // the 1024-byte first run and maps to base + 50 * 512 + 476 = base + 26076.
            var lcn = 0L;
            foreach (Extent2 run in this.mftRuns)
            {
                var runSize = run.BlockCount * this.sectorSize;
                if (mftOffset >= 0 && mftOffset < lcn + runSize)
                    return this.mftStart + run.StartBlock * this.sectorSize + (mftOffset - lcn);
                lcn += runSize;
            }
            // Negative offsets and offsets at or past the end of the last run both land here.
            return -1;
        }

        /// <summary>
        /// Loads the <paramref name="frsID"/>-th record (offset = <paramref name="frsID"/> * <see cref="VolumeHeader2.RecordSize"/>)
        /// </summary>
        /// <param name="frsID">record number</param>
        /// <returns>record buffer</returns>
        private byte[] ReadRecord(long frsID)
        {
            // Record frsID starts at frsID * RecordSize; the long record number keeps that product
            // in 64 bits. A record past the area makes ReadMft throw.
            var frs = new byte[this.Header.RecordSize];

            // Seek and Read must happen as one step, so the stream itself is the lock shared by
            // all readers.
            lock (this.stream)
                this.ReadMft(frsID * this.Header.RecordSize, frs, frs.Length);

            return frs;
        }

        /// <summary>
        /// Returns the <paramref name="frsID"/>-th record as a <see cref="FileRecord"/> object
        /// </summary>
        /// <param name="stripInfo">owning volume</param>
        /// <param name="frsID">record number</param>
        /// <returns>record object</returns>
        public FileRecord GetRecord(VolumeBase stripInfo, int frsID)
        {
            // Cache hit returns the already-parsed object; a miss reads, parses and stores it.
            var mftEntry = this.recordCache.Get(frsID);
            if (mftEntry == null)
            {
                // The record is parsed from its own buffer at offset 0, with the whole record size
                // as the end of its entry-offset table.
                mftEntry = new FileRecord(stripInfo, frsID, this.ReadRecord(frsID), 0, this.Header.RecordSize);
                this.recordCache.Add(frsID, mftEntry);
            }
            return mftEntry;
        }

        /// <summary>
        /// Traverses the record chain, with <paramref name="matcher"/> indicating whether to stop.
        /// </summary>
        /// <param name="matcher">
        /// match function that returns 0 if the match was successful,
        /// a negative value to continue with the next entry,
        /// or a positive value to stop searching the current record.
        /// </param>
        /// <returns>
        /// returns a tuple of the record data and the matching entry offset.
        /// returns null if nothing was found.
        /// </returns>
        public (byte[] File, int Offset)? FindInRecordChain(Func<byte[], int, int> matcher)
        {
            int match;              // matching status
            int aStart;             // last entry start address
            // Records already visited; HashSet.Add returns false on a repeat, which ends the loop
            // if the child links form a cycle.
            var validFRS = new HashSet<long>();

            // Descends one record per iteration: scans the entries of the current record with
            // matcher, returns on a match in a leaf, otherwise follows the child pointer of the
            // last entry the matcher did not reject.
            var frsID = this.Header.MftStartCluster;
            // Record number 0, numbers at or beyond RecordLimit, and repeats all end the walk with
            // null.
            while (frsID != 0 && frsID < this.Header.RecordLimit && validFRS.Add(frsID))
            {
                // Raw buffers are cached separately from parsed FileRecords, since only the bytes
                // are needed here.
                var mftFile = this.rawRecordCache.Get(frsID);
                if (mftFile == null)
                {
                    mftFile = this.ReadRecord(frsID);
                    this.rawRecordCache.Add(frsID, mftFile);
                }
                var file = new RecordHeader(mftFile, 0);

                aStart = -1;
                // The offset table may not reach into the 14-byte header area; with RecordSize 512
                // at most (512 - 14) / 2 = 249 slots are examined even if EntryCount is larger.
                for (var i = 0; i < file.EntryCount && (i + 1) * 2 <= this.Header.RecordSize - 14; i++)
                {
                    // Slot i sits at RecordSize - (i + 1) * 2, so entry 0's offset is the last two
                    // bytes of the record.
                    int offset = EndianConverter.Swap(BitConverter.ToUInt16(mftFile, this.Header.RecordSize - (i + 1) * 2));
                    if (offset < 14 || offset + 2 > this.Header.RecordSize)
                        break;  // prevent endless loops

                    // A positive result ends the scan of this record; aStart keeps the last entry
                    // before it.
                    if ((match = matcher(mftFile, offset)) > 0)
                        break;

                    // A zero result only counts as found in a leaf; in other records the entry is
                    // remembered and scanning continues.
                    if (match == 0 && file.Kind == TreeWalker.NodeKind.Leaf)
                        return (mftFile, offset);

                    // Tracks the last entry the matcher did not reject; its child pointer is
                    // followed below.
                    aStart = offset;
                }

                // Only a record whose kind has numeric value 0 is descended; any other kind,
                // including a leaf with no match, or a record where no entry was accepted, ends
                // the search.
                if (file.Kind != 0 || aStart < 0)
                    return null;

                // The entry starts with a two-byte key length that counts the bytes after it; with
                // aStart 14 and length 6 the child number is read at 22, and the record must be at
                // least 26 bytes long.
                int aLen = EndianConverter.Swap(BitConverter.ToUInt16(mftFile, aStart));
                int pos = aStart + 2 + aLen;

                if (pos + 4 > this.Header.RecordSize)
                    return null;

                // get the next record to check
                frsID = (long)EndianConverter.Swap(BitConverter.ToUInt32(mftFile, pos));
            }

            return null;
        }

        /// <summary>
        /// Returns the runs recorded for the given parent and type, starting from <paramref name="vcn"/>
        /// </summary>
        public List<Extent2> GetRuns(uint frn, byte type, long vcn)
        {
            // The index is built on the first call and reused afterwards; later changes to the
            // records are not picked up.
            if (this.indexRuns == null)
                this.indexRuns = this.BuildIndex();

            Dictionary<long, Extent2[]> runsByVcn;
            // An unknown parent/type pair yields an empty list, not null.
            if (!this.indexRuns.TryGetValue((frn, type), out runsByVcn))
                return new List<Extent2>();

            return CollectRuns(runsByVcn, vcn);
        }

        /// <summary>
        /// Scans the record chain and builds an index of the runs found in it.
        /// </summary>
        /// <returns>
        /// returns a Dictionary keyed by parent and type; each value translates a start position to a set of runs
        /// </returns>
        private Dictionary<(uint frn, byte type), Dictionary<long, Extent2[]>> BuildIndex()
        {
            // Walks a forward-linked chain of records from IndexStartRecord and indexes every
            // qualifying entry of each; records are read directly and do not go through either
            // cache.
            var records = new Dictionary<(uint, byte), Dictionary<long, Extent2[]>>();
            var validFRS = new HashSet<long>();
            var frsID = this.Header.IndexStartRecord;
            // Same stop rules as FindInRecordChain: zero, at or past RecordLimit, or already seen.
            while (frsID != 0 && frsID < this.Header.RecordLimit && validFRS.Add(frsID))
            {
                byte[] frs;
                // A failed read is logged and stops the walk; whatever was indexed so far is still
                // returned.
                try { frs = this.ReadRecord(frsID); }
                catch (Exception ex)
                { EndianConverter.Log(Messages.IR() + frsID + Messages.BQ() + ex.Message); break; }

                var file = new RecordHeader(frs, 0);

                // The chain is expected to contain only leaves; the first record of another kind
                // ends the walk.
                if (file.Kind != TreeWalker.NodeKind.Leaf)
                    break;

                for (var i = 0; i < file.EntryCount && (i + 1) * 2 <= this.Header.RecordSize - 14; i++)
                {
                    var aStart = EndianConverter.Swap(BitConverter.ToUInt16(frs, this.Header.RecordSize - (i + 1) * 2));
                    // 76 bytes is the full entry IndexRecord reads: a 12-byte header plus eight
                    // 8-byte runs; entries that do not fit are skipped, not fatal.
                    if (aStart < 14 || aStart + 76 > this.Header.RecordSize)
                        continue;

                    IndexRecord(records, frs, aStart);
                }
                // Records are chained through the header's NextRecord field, not through child
                // pointers.
                frsID = file.NextRecord;
            }

            return records;
        }

        /// <summary>
        /// Parses the source record into an existing dictionary <paramref name="records"/>
        /// </summary>
        /// <param name="records">in-parsing dictionary</param>
        /// <param name="frs">record</param>
        /// <param name="offset">entry offset</param>
        public static void IndexRecord(Dictionary<(uint, byte), Dictionary<long, Extent2[]>> records, byte[] frs, int offset)
        {
            // only entries of type 10 are interesting
            if (EndianConverter.Swap(BitConverter.ToUInt16(frs, offset)) != 10)
                return;

            // Key is (four-byte value at +4, byte at +2); the fields at +2 through +11 span
            // exactly the 10 bytes the length check expects.
            var current = (EndianConverter.Swap(BitConverter.ToUInt32(frs, offset + 4)), frs[offset + 2]);  // parent and type

            Dictionary<long, Extent2[]> curIndex;
            // One inner dictionary per parent/type pair, created on first sight.
            if (!records.TryGetValue(current, out curIndex))
            {
                curIndex = new Dictionary<long, Extent2[]>();
                records[current] = curIndex;
            }

            // Each entry always carries eight run slots starting at +12; unused slots are expected
            // to have a BlockCount of 0, which CollectRuns treats as the end.
            var runs = new Extent2[8];
            for (var j = 0; j < runs.Length; j++)
                runs[j] = new Extent2(frs, offset + 12 + j * 8);

            // A later entry with the same key and start position replaces the earlier one.
            curIndex[EndianConverter.Swap(BitConverter.ToUInt32(frs, offset + 8))] =   // start position
                runs;
        }

        /// <summary>
        /// Combines fragmented runs, following them from one start position to the next
        /// </summary>
        /// <param name="runsByLCN"><see cref="Extent2"/> arrays indexed by start position</param>
        /// <param name="lcn">the starting position to iterate and combine over</param>
        /// <returns>A list of runs</returns>
        public static List<Extent2> CollectRuns(Dictionary<long, Extent2[]> runsByLCN, long lcn)
        {
            var result = new List<Extent2>();

            // Follows the chain of start positions: each run array ends at start + sum of its
            // block counts, which is the key of the next array. With {0: [4 blocks, 3 blocks, 0],
            // 7: [5 blocks, 0]} starting at 0, the result is three runs and the walk stops at 12
            // when no array is found.
            var curvcn = lcn;
            long pVCN;
            do
            {
                Extent2[] runs;
                // A gap in the chain ends the result; an unknown starting position returns an
                // empty list.
                if (!runsByLCN.TryGetValue(curvcn, out runs))
                    break;

                pVCN = curvcn;
                foreach (Extent2 run in runs)
                {
                    // A zero-length slot ends this array; the remaining slots are ignored.
                    if (run.BlockCount == 0)
                        break;
                    else
                        result.Add(run);
                    // Position advances by each run's length, so the next lookup key is where this
                    // array stops.
                    curvcn += run.BlockCount;
                }
            }
            // prevents an endless loop when no run advanced the position
            while (curvcn != pVCN);

            return result;
        }
    }
}

namespace App.Views
{
    /// <summary>
    /// Parses one record into its kind and an array of RecordAttribute entries, reading entry
    /// offsets from a table that grows backwards from ptrLimit.
    /// </summary>
    public class FileRecord : TreeWalker.NodeBase
    {
        public int RecordNumber;
        public RecordHeader Header;

        public FileRecord(VolumeBase stripInfo, int frsID, byte[] frsHdr, int offset, int ptrLimit)
        {
            this.RecordNumber = frsID;

            var pos = offset;
            this.Header = new RecordHeader(frsHdr, pos);
            pos += 14;

            // header and map nodes carry no entries
            if (this.Header.Kind == TreeWalker.NodeKind.Header || this.Header.Kind == TreeWalker.NodeKind.Map)
            {
                this.Entries  =  Array.Empty<TreeWalker.NodeEntry>();
                return;
            }

            // Needs about 6 bytes per entry; with ptrLimit 4096, 682 entries pass and 683 or more
            // give an empty entry array.
            if (this.Header.EntryCount * 6 > ptrLimit)
            {
                this.Entries  =  Array.Empty<TreeWalker.NodeEntry>();
                return;
            }

            // Slots whose offset is rejected below stay null, so consumers of Entries must allow
            // null elements.
            this.Entries = new RecordAttribute[this.Header.EntryCount];
            for (var i = 0; i < this.Header.EntryCount; i++)
            {
                // entry offsets are stored backwards from the end of the record
                var pAttrOff = EndianConverter.Swap(BitConverter.ToUInt16(frsHdr, ptrLimit - (i + 1) * 2));
                // Offsets pointing into the 14-byte header are treated as empty slots rather than
                // parsed.
                if (pAttrOff < 14)
                    continue;
                // Entries of Index-kind records are parsed as key plus child pointer only; other
                // kinds get the full payload.
                this.Entries[i] = new RecordAttribute(stripInfo, frsID, frsHdr, pAttrOff, this.Header.Kind == TreeWalker.NodeKind.Index);
            }
        }

        public override TreeWalker.NodeKind GetNodeKind()
        {
            return this.Header.Kind;
        }
    }

    /// <summary>
    /// Parses one entry: a length-prefixed key (a four-byte value and a name), then either a child
    /// record number or a type-tagged payload chosen by the two bytes that follow the key.
    /// </summary>
    public class RecordAttribute : TreeWalker.NodeEntry
    {
        public RecordAttribute(VolumeBase stripInfo, int frsID, byte[] mftFile, int offset, bool isIndexRoot)
        {
            var pos = offset;
            var cAttrLen = EndianConverter.Swap(BitConverter.ToUInt16(mftFile, pos));
            pos += 2;
            // Key lengths outside 6..0x204 leave the entry with no fields set.
            if (cAttrLen < 0x06 || cAttrLen > 0x204) return;

            // The first four key bytes after the length are stored in Depth; the stream branch
            // below compares it with 2.
            Depth = EndianConverter.Swap(BitConverter.ToUInt32(mftFile, pos));
            pos += 4;

            // get entry name
            var aName = cAttrLen > 0x05 ? ReadString(mftFile, pos, false) : Messages.aC();
            Name = aName.Replace(Messages.BN(), Messages.aC());
            // Key length counts the bytes after the two-byte length field, so this moves pos to
            // offset + 2 + cAttrLen; a length of 6 puts the payload at offset + 8.
            pos += cAttrLen - 0x04;

            // index entries only carry the child node
            if (isIndexRoot)
            {
                // The child record number follows the key directly; no payload type is read.
                this.ChildNodeId = EndianConverter.Swap(BitConverter.ToUInt32(mftFile, pos));
                pos += 4;
                return;
            }

            // Values 1, 2, 3 and 4 choose the payload class; any other value leaves the entry
            // without a record or key.
            var residentFlag = EndianConverter.Swap(BitConverter.ToUInt16(mftFile, pos));
            if (residentFlag == 0x02)
            {
                // Type 2 becomes an IndexAttribute with its logical size taken from the first
                // fork.
                var index = new IndexAttribute(stripInfo, mftFile, pos);
                PrimaryRecord = index;
                this.PrimaryRecord.Caption = this.Name;
                this.PrimaryRecord.Size  =  (long)index.DataRuns.LogicalSize;
                // ChildCount and LinkCount are reused to hold the record number and this entry's
                // offset inside it.
                this.PrimaryRecord.ChildCount = frsID;
                this.PrimaryRecord.LinkCount = offset;

                return;
            }

            if (residentFlag == 0x01)
            {
                // Type 1 becomes a StreamAttribute; it is marked as an index stream only when
                // Depth is 2 and the name matches one of two fixed strings.
                this.SecondaryRecord = new StreamAttribute(stripInfo, mftFile, pos)
                {
                    IsIndexStream = this.Depth == 0x02 && (aName == Messages.Iy() || aName == Messages.Iz())
                };
                this.SecondaryRecord.Caption  =  this.Name;
                this.SecondaryRecord.ChildCount = frsID;
                this.SecondaryRecord.LinkCount = offset;

                return;
            }

            if (residentFlag == 0x03)
            {
                // Types 3 and 4 are parsed the same way, as an AttributeListEntry key.
                Key = new AttributeListEntry(mftFile, pos);
                return;
            }

            if (residentFlag == 0x04)
                Key = new AttributeListEntry(mftFile, pos);
        }

        /// <summary>
        /// Reads a two-byte character count followed by that many UTF-16 big-endian characters; a
        /// count of 3 reads 6 bytes starting at offset + 2. A zero count returns Messages.aC()
        /// without reading further.
        /// </summary>
        public static string ReadString(byte[] buffer, int offset, bool replaceColon = true)
        {
            var ustr = Messages.aC();
            var pos = offset;

            // get name length
            var fileNameLength = EndianConverter.Swap(BitConverter.ToUInt16(buffer, pos));
            pos += 2;

            if (fileNameLength > 0)
                ustr = Encoding.BigEndianUnicode.GetString(buffer, pos, fileNameLength * 2);

            // When replaceColon is set, every Messages.BN() in the result is replaced by
            // Messages.aC().
            return replaceColon ? ustr.Replace(Messages.BN(), Messages.aC()) : ustr;
        }
    }
}

namespace App.Headers
{
    /// <summary>
    /// Header at the start of every record
    /// </summary>
    public class RecordHeader
    {
        /// <summary>
        /// The constructor reads 12 bytes from offset: two four-byte fields, a kind byte, a
        /// reserved byte and a two-byte entry count.
        /// </summary>
        public uint NextRecord;
        public uint LogSequence;
        public TreeWalker.NodeKind Kind;
        public byte Reserved;
        public int EntryCount;

        public RecordHeader(byte[] buffer, int offset)
        {
            int pos = offset;

            this.NextRecord = EndianConverter.Swap(BitConverter.ToUInt32(buffer, pos));
            pos += 4;

            this.LogSequence = EndianConverter.Swap(BitConverter.ToUInt32(buffer, pos));
            pos += 4;

            // The kind byte is sign-extended through sbyte, so 0xFF becomes kind -1 rather than
            // 255.
            this.Kind  =  (TreeWalker.NodeKind)(sbyte)buffer[pos++];
            this.Reserved  =  buffer[pos++];

            this.EntryCount = EndianConverter.Swap(BitConverter.ToUInt16(buffer, pos));
            pos += 2;
        }
    }

    /// <summary>
    /// The volume header, read from the first record
    /// </summary>
    public class VolumeHeader2
    {
        private int version;
        public long MftStartCluster;
        private long alternateStart;
        public long IndexStartRecord;
        private long reservedStart;
        public int RecordSize;
        private int bufferSize;
        public int RecordLimit;
        private long serialNumber;
        private long flags;
        private byte sizeShift;
        public byte clustersPerRecord;
        private long checksum;

        /// <summary>
        /// Parses the volume header
        /// </summary>
        /// <param name="bootSector">the raw buffer</param>
        /// <param name="offset">header offset</param>
        public VolumeHeader2(byte[] bootSector, int offset)
        {
            // Layout relative to offset: version +0, MftStartCluster +2, alternateStart +6,
            // IndexStartRecord +10, reservedStart +14, RecordSize +18, bufferSize +20, RecordLimit
            // +22, serialNumber +26, two skipped bytes, flags +32, sizeShift +36,
            // clustersPerRecord +37, checksum +38 to +41.
            var pos = offset;

            this.version = EndianConverter.Swap(BitConverter.ToUInt16(bootSector, pos));
            pos += 2;

            this.MftStartCluster = EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;

            this.alternateStart = EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;

            this.IndexStartRecord = EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;

            this.reservedStart = EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;

            this.RecordSize = EndianConverter.Swap(BitConverter.ToUInt16(bootSector, pos));
            pos += 2;

            this.bufferSize = EndianConverter.Swap(BitConverter.ToUInt16(bootSector, pos));
            pos += 2;

            this.RecordLimit = (int)EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
            // Values of 2^31 or more turn negative in the int cast and are clamped to 0, which
            // makes both record-chain walks stop immediately.
            if (this.RecordLimit < 0) this.RecordLimit = 0;

            this.serialNumber = EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;

            // skip padding
            pos += 2;

            this.flags = EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;

            this.sizeShift = bootSector[pos++];
            this.clustersPerRecord = bootSector[pos++];

            this.checksum = EndianConverter.Swap(BitConverter.ToUInt32(bootSector, pos));
            pos += 4;
        }

        /// <summary>
        /// Emits every parsed header field, widened to long, in layout order.
        /// </summary>
        public void WriteTo(PropertyWriter report)
        {
            report.Add(Messages.Ir(), (long)this.version, true);
            report.Add(Messages.IS(), this.MftStartCluster, true);
            report.Add(Messages.Is(), this.alternateStart, true);
            report.Add(Messages.IT(), this.IndexStartRecord, true);
            report.Add(Messages.It(), this.reservedStart, true);

            report.Add(Messages.IU(), (long)this.RecordSize, true);
            report.Add(Messages.Iu(), (long)this.bufferSize, true);
            report.Add(Messages.IV(), (long)this.RecordLimit, true);
            report.Add(Messages.Iv(), this.serialNumber, true);

            report.Add(Messages.IW(), this.flags, true);
            report.Add(Messages.Iw(), (long)this.sizeShift, true);
            report.Add(Messages.IX(), (long)this.clustersPerRecord, true);
            report.Add(Messages.Ix(), this.checksum, true);
        }
    }

    /// <summary>
    /// Reads 14 bytes: four signed 16-bit fields into Extent, an unsigned ClusterIndex, then Start
    /// and Length into Bounds; AttributeRecord still advances 16 bytes past it.
    /// </summary>
    public class AllocationInfo
    {
        public TreeWalker.NodeDescriptor Extent;
        public int ClusterIndex;
        public TreeWalker.Range2 Bounds;

        public AllocationInfo(byte[] file, int offset)
        {
            var pos = offset;
            // Casting to short makes values above 0x7FFF negative; the same holds for every short
            // field below.
            this.Extent.Kind =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;

            this.Extent.Height =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;

            this.Extent.RecordCount =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;

            this.Extent.Reserved =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;


            this.ClusterIndex = EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;


            this.Bounds.Start =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;

            this.Bounds.Length =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;
        }
    }

    /// <summary>
    /// Reads a 16-byte block: Start and Length as signed shorts, four skipped bytes, an unsigned
    /// two-byte AttributeIndex, two skipped bytes and a four-byte DataSize.
    /// </summary>
    public class NameEntry
    {
        public TreeWalker.Range2 Header;
        public int AttributeIndex;
        public int DataSize;

        public NameEntry(byte[] file, int offset)
        {
            var pos = offset;
            this.Header.Start  =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;

            this.Header.Length  =  (short)EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;

            pos += 4;       // padding

            this.AttributeIndex = EndianConverter.Swap(BitConverter.ToUInt16(file, pos));
            pos += 2;

            pos += 2;       // padding

            this.DataSize = (int)EndianConverter.Swap(BitConverter.ToUInt32(file, pos));
            pos += 4;
        }
    }
}

namespace App.Views
{
    /// <summary>
    /// Parses an 88-byte fixed block starting at offset; the inherited Reserved field is used as
    /// the read cursor and is left pointing just past the block so subclasses can keep reading from
    /// there.
    /// </summary>
    public class AttributeRecord : TreeWalker.FileRecord
    {
        public ushort Ordinal;
        public BTreeRecordHeader Timestamps;
        public AllocationInfo Allocation;
        public NameEntry NameInfo;
        public uint LinkCount2;
        private uint extraFlags;
        public AttributeRecord(VolumeBase stripInfo, byte[] buffer, int offset) : base(stripInfo)
        {
            this.Reserved = offset;
            this.Ordinal =  EndianConverter.Swap(BitConverter.ToUInt16(buffer, this.Reserved));
            this.Reserved += 2;

            this.Offset =  EndianConverter.Swap(BitConverter.ToUInt16(buffer, this.Reserved));
            this.Reserved += 2;
            this.Size3 =  EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved));
            this.Reserved += 4;

            this.Id =  EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved));
            this.Reserved += 4;
            // Each timestamp is a 32-bit value widened to ulong and converted by FromHfsTime.
            this.CreatedOn =  EndianConverter.FromHfsTime((ulong)EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved)));
            this.Reserved += 4;

            this.ModifiedOn =  EndianConverter.FromHfsTime((ulong)EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved)));
            this.Reserved += 4;

            this.LinkCount2 = EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved));
            this.Reserved += 4;
            this.AccessedOn =  EndianConverter.FromHfsTime((ulong)EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved)));
            this.Reserved += 4;

            this.ParentId = EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved));
            this.Reserved += 4;

            // Three 16-byte blocks start at +32, +48 and +64.
            this.Timestamps = new BTreeRecordHeader(buffer, this.Reserved);
            this.Reserved += 16;
            this.Allocation = new AllocationInfo(buffer, this.Reserved);
            this.Reserved += 16;
            this.NameInfo = new NameEntry(buffer, this.Reserved);
            this.Reserved += 16;

            this.extraFlags = EndianConverter.Swap(BitConverter.ToUInt32(buffer, this.Reserved));
            this.Reserved += 4;

            // Skips the last four bytes, leaving Reserved at offset + 88.
            this.Reserved += 4;
        }

        /// <summary>
        /// Returns a shallow copy; class-typed members such as Allocation and NameInfo stay shared
        /// with the original.
        /// </summary>
        public AttributeRecord IsExpanded()
        {
            return (AttributeRecord)this.MemberwiseClone();
        }
    }

    public class StreamAttribute : AttributeRecord
    {
        public bool IsIndexStream;
        public bool IsReplaced;

        public StreamAttribute(VolumeBase stripInfo, byte[] buffer, int offset) : base(stripInfo, buffer, offset)
        {
        }

        /// <summary>
        /// Returns a shallow copy renamed to fileName, marked IsReplaced and with Children cleared;
        /// the original object is left unchanged.
        /// </summary>
        public StreamAttribute FindChild(string fileName)
        {
            var pa = (StreamAttribute)this.MemberwiseClone();
            pa.Caption = fileName;
            pa.IsReplaced = true;
            pa.Children = null;
            return pa;
        }
    }

    public class IndexAttribute : AttributeRecord
    {
        public ForkData DataRuns;
        public ForkData AllocationRuns;
        public string PrimaryTag;
        public string SecondaryTag;
        public IndexAttribute NextIndex;
        public CompressedStreamHeader Catalog;

        public IndexAttribute(VolumeBase stripInfo, byte[] buffer, int offset) : base(stripInfo, buffer, offset)
        {
            // The two 80-byte forks follow the base block at +88 and +168, leaving Reserved at
            // offset + 248.
            this.DataRuns = new ForkData(buffer, Reserved);
            this.Reserved += 80;
            this.AllocationRuns = new ForkData(buffer, Reserved);
            this.Reserved += 80;

            // The tags are read from +48 and +52, the same bytes the base class parses as the
            // first 8 bytes of Allocation.
            this.PrimaryTag = Encoding.ASCII.GetString(buffer, offset + 48, 4);
            this.SecondaryTag = Encoding.ASCII.GetString(buffer, offset + 52, 4);
        }

        public bool IsExpanded => this.PrimaryTag == Messages.aoN() && this.SecondaryTag == Messages.aon();

        public bool IsSelected => this.PrimaryTag == Messages.aoO() && this.SecondaryTag == Messages.aoo();

        /// <summary>
        /// True when bit 0x20 of Timestamps.NodeHeight is set.
        /// </summary>
        public bool Description => (Timestamps.NodeHeight & 0x20) != 0;
    }

    /// <summary>
    /// Parses a key entry: a two-byte value that is read and discarded, two skipped bytes, a
    /// four-byte ParentId at +4 and a length-prefixed name at +8.
    /// </summary>
    public class AttributeListEntry : TreeWalker.NodeKey
    {
        public AttributeListEntry(byte[] mftFile, int offset)
        {
            int pos = offset;

            EndianConverter.Swap(BitConverter.ToUInt16(mftFile, pos));
            pos += 2;

            // record length
            pos += 2;

            this.ParentId = EndianConverter.Swap(BitConverter.ToUInt32(mftFile, pos));
            pos += 4;

            // Colon replacement is applied, unlike the entry names read by RecordAttribute.
            this.KeyName = RecordAttribute.ReadString(mftFile, pos, true);
        }
    }
}

namespace App.Headers
{
    internal class IndexEntryRef
    {
        public IndexAttribute Target;
        public uint Reference;
        public long Offset;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when Size and the first data extent
        /// are both non-zero, or when the first allocation extent is non-zero regardless of Size;
        /// both fork arrays must have at least one extent.
        /// </summary>
        public bool HasData => this.Target.Size > 0 && this.Target.DataRuns.Extents[0].BlockCount > 0 || this.Target.AllocationRuns.Extents[0].BlockCount > 0;
    }

    internal class RawSegment
    {
        public byte[] Payload;
        public ForkData Segment;
    }
}
