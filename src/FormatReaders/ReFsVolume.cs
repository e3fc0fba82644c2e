/*
 * Reads a ReFS volume through a shared DiskReader, builds a tree of FileNode items from its
 * on-disk record tables, and copies file contents out to streams. The constructor reads the boot
 * sector for geometry and version, then probes blocks 1 to 255; for major version 3 or later it
 * finds a block map and hands it to LoadCheckpoint, which fills containerMap, builds the object
 * table and loads the label and root directory. Every block number becomes a byte offset through
 * TranslateAddress, so containerMap and containerBlocks must be set before later reads land
 * correctly. RecordTable parses every page and recurses through pointer pages, and its
 * DirectoryEntry records add FileNodes to whatever list they are given. ScanVolume walks that
 * tree, loading subdirectories on demand through FindObject, and ExtractEntry writes a node's
 * inline bytes or extents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using App.Errors;
using DiskDigger;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FormatReaders
{
    /// <summary>
    /// All disk access goes through the base class reader, locked around each seek and read, so
    /// several threads can share that reader.
    /// </summary>
    public class ReFsVolume : VolumeBase
    {
        /// <summary>
        /// ScanVolume invokes this directly with GetResults(), so a handler must be added before a
        /// scan starts.
        /// </summary>
        private CompletedHandler completed;

        /// <summary>
        /// Called with a message, a percentage and a stage; in EnumerateItems a false return stops
        /// the whole walk. ScanVolume invokes it without checking, so a handler must be added
        /// first.
        /// </summary>
        private ProgressHandler progress;

        /// <summary>
        /// Holds one sector while the boot sector is parsed, then is replaced in the constructor by
        /// a cluster-sized buffer that the probe loop and LoadCheckpoint reuse for single-block
        /// reads.
        /// </summary>
        private readonly byte[] buffer;

        /// <summary>
        /// Read from byte 24 of the boot sector; GetVolumeSize multiplies it by the reader's sector
        /// size, not by the boot sector's own bytes-per-sector value.
        /// </summary>
        private readonly long sectorCount;

        /// <summary>
        /// Four ASCII bytes from byte 16 of the boot sector; the code only reports them in
        /// WriteProperties and does not compare them to anything.
        /// </summary>
        private readonly string signature;

        /// <summary>
        /// Bytes 40 and 41 of the boot sector. A major value of 3 or more selects the block-map
        /// path in the constructor and makes RecordTable keep only the low 16 bits of entry
        /// offsets; AttributeRecord also tests the minor value.
        /// </summary>
        private readonly byte majorVersion;
        private readonly byte minorVersion;

        /// <summary>
        /// Eight bytes from byte 56 of the boot sector, only reported in WriteProperties.
        /// </summary>
        private readonly long serialNumber;

        /// <summary>
        /// Starts as the boot sector value at byte 64; LoadCheckpoint overwrites it whenever an
        /// allocation record's block count times the cluster size differs, and then derives
        /// containerBlocks from it.
        /// </summary>
        private long containerSize;

        /// <summary>
        /// Assigned in LoadCheckpoint; FindObject scans it on a cache miss, so it must be set
        /// before any lookup that misses objectCache.
        /// </summary>
        private RecordTable<ObjectRecord> objectTable;

        /// <summary>
        /// Per-thread nesting count of RecordTable constructors; RecordGuard instances raise and
        /// lower it, and tables refuse to parse at depth 32.
        /// </summary>
        [ThreadStatic]
        private static int recursionDepth;
        /// <summary>
        /// Per-thread set of first block numbers of pointer pages already followed, shared by every
        /// nested table of one outermost parse and discarded when that parse finishes.
        /// </summary>
        [ThreadStatic]
        private static HashSet<long> visitedBlocks;
        /// <summary>
        /// Per-thread flag set while a DirectoryEntry resolves a link target, so entries parsed
        /// during that resolution do not start another one.
        /// </summary>
        [ThreadStatic]
        private static bool resolvingLink;

        /// <summary>
        /// Blocks per container, the divisor in TranslateAddress. The constructor first sets a very
        /// large value so that block numbers during the probe fall in container 0, which maps to 0,
        /// giving plain block times cluster size; LoadCheckpoint then sets it to containerSize
        /// divided by the cluster size.
        /// </summary>
        private long containerBlocks;

        /// <summary>
        /// Set only for major version 3 or later, from the first probed block whose header carries
        /// the expected signature; WriteProperties reports it only when it is not null.
        /// </summary>
        private readonly BlockMap blockMap;

        /// <summary>
        /// Receives the top-level FileNodes that DirectoryEntry constructors create while
        /// LoadCheckpoint reads the root directories; ScanVolume walks it.
        /// </summary>
        private readonly List<FolderItem> rootItems = new List<FolderItem>();
        /// <summary>
        /// Remembers FindObject hits by key. Misses are not stored, so looking up an absent id
        /// rescans the whole object table each time.
        /// </summary>
        private readonly Dictionary<long, ObjectRecord> objectCache = new Dictionary<long, ObjectRecord>();
        /// <summary>
        /// Maps a container index to the block where that container starts. TranslateAddress treats
        /// a missing key as 0, and the constructor seeds indexes 0 to 2 with 0 before any
        /// allocation records are read.
        /// </summary>
        private readonly Dictionary<long, long> containerMap = new Dictionary<long, long>();

        /// <summary>
        /// Adds the handler without a lock: it combines the delegate it last saw with the new one
        /// and installs the result only if the field still holds what it saw, retrying with the
        /// newer value otherwise, so concurrent adds never drop a handler.
        /// </summary>
        public override void AddCompletedHandler ( CompletedHandler handler )
        {
            CompletedHandler current = this.completed;
            CompletedHandler previous;
            do
            {
                previous = current;
                CompletedHandler combined = (CompletedHandler)Delegate.Combine( previous , handler );
                current = Interlocked.CompareExchange( ref this.completed , combined , previous );
            } while ((object)current != (object)previous);
        }

        /// <summary>
        /// Same compare-and-retry loop as AddCompletedHandler, applied to the progress delegate.
        /// </summary>
        public override void AddProgressHandler ( ProgressHandler handler )
        {
            ProgressHandler current = this.progress;
            ProgressHandler previous;
            do
            {
                previous = current;
                ProgressHandler combined = (ProgressHandler)Delegate.Combine( previous , handler );
                current = Interlocked.CompareExchange( ref this.progress , combined , previous );
            } while ((object)current != (object)previous);
        }

        /// <summary>
        /// Parses the boot sector at offset, sets the cluster size, then probes blocks 1 to 255 for
        /// metadata. Cluster size is sectors per cluster times bytes per sector, so 8 and 512 give
        /// 4096.
        /// </summary>
        public ReFsVolume ( DiskReader reader , long offset ) : base( reader , offset )
        {
            base.SetPartitionType( DiskDigger.PartitionType.ReFS );
            this.buffer = new byte[ reader.SectorSize() ];
            int pos;

            // The reader is shared, so the seek and read must happen under one lock or another
            // thread could move the position between them.
            lock (reader)
            {
                reader.Seek( offset );
                reader.Read( this.buffer , 0 , reader.SectorSize() );
            }

            pos = 16;
            this.signature = Encoding.ASCII.GetString( this.buffer , pos , 4 );
            pos = 24;
            this.sectorCount = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.buffer , pos ) );
            pos += 8;
            int bytesPerSector = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( this.buffer , pos ) );
            pos += 4;
            int sectorsPerCluster = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( this.buffer , pos ) );
            pos += 4;

            // A zero bytes-per-sector field falls back to the reader's sector size, so 8 sectors
            // per cluster on a 512-byte reader still gives 4096.
            if (bytesPerSector == 0)
            {
                bytesPerSector = reader.SectorSize();
            }

            this.SetClusterSize( sectorsPerCluster * bytesPerSector );
            this.majorVersion = this.buffer[ pos++ ];
            this.minorVersion = this.buffer[ pos++ ];

            pos = 56;
            this.serialNumber = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.buffer , pos ) );
            pos += 8;
            this.containerSize = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.buffer , pos ) );

            // Until LoadCheckpoint runs, every ordinary block number divides to container 0, so
            // TranslateAddress returns start offset plus block times cluster size.
            this.containerBlocks = 17592186044416L;
            this.containerMap[ 0L ] = 0L;
            this.containerMap[ 1L ] = 0L;
            this.containerMap[ 2L ] = 0L;
            // Must follow SetClusterSize because the probe and LoadCheckpoint read whole clusters
            // into this buffer.
            this.buffer = new byte[ this.GetClusterSize() ];

            // Any exception in one probe is swallowed and the next block is tried. On major
            // version 3 or later the loop stops after the first block whose header signature
            // equals Messages.abp() and whose checkpoint loads; if LoadCheckpoint throws, probing
            // continues and a later block can replace blockMap.
            for (int block = 1 ; block < 256 ; block++)
            {
                this.ReadBlock( block , this.buffer );

                try
                {
                    if (this.majorVersion >= 3)
                    {
                        BlockHeader header = new BlockHeader( this.buffer , 0 );
                        if (header.Signature != Messages.abp())
                        {
                            continue;
                        }

                        // ReadBlocks stops at the first zero pointer, so a header listing fewer
                        // than four blocks still yields a four-cluster buffer whose tail stays
                        // zero.
                        byte[] data = this.ReadBlocks( header.Pointers );
                        this.blockMap = new BlockMap( data , 0 );
                        this.blockMap.SlotIndex = block;
                        this.LoadCheckpoint( this.blockMap );
                        break;
                    }

                    new ContainerPointer( this.buffer , 0 );

                    // For versions below 3 there is no break: every probed block is parsed as a
                    // record table at byte 48, and each entry keyed 1296 overwrites VolumeLabel,
                    // so the last match wins.
                    foreach (RecordEntry entry in new RecordTable<RecordEntry>( this , this.buffer , 48 , this.rootItems ).Records)
                    {
                        if (entry.Key == 1296L)
                        {
                            this.VolumeLabel = Encoding.Unicode.GetString( entry.Payload );
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Splits a block number into container and position within it, then adds that container's
        /// start. With containerBlocks 16384, block 40000 gives container 2 and position 7232; if
        /// containerMap[2] is 50000 the result is start offset plus 57232 times the cluster size.
        /// </summary>
        private long TranslateAddress ( long block )
        {
            long blockInContainer = block % this.containerBlocks;
            long container = block / this.containerBlocks;
            this.containerMap.TryGetValue( container , out long containerStart );
            return this.GetStartOffset() + (blockInContainer + containerStart) * this.GetClusterSize();
        }

        /// <summary>
        /// Reads exactly one cluster, so target must hold at least GetClusterSize() bytes.
        /// </summary>
        private void ReadBlock ( long block , byte[] target )
        {
            lock (this.GetReader())
            {
                this.GetReader().Seek( this.TranslateAddress( block ) );
                this.GetReader().Read( target , 0 , this.GetClusterSize() );
            }
        }

        /// <summary>
        /// Allocates one cluster per listed block and fills slots in order, stopping at the first
        /// zero block number. Pointers 10, 11, 0, 0 yield four clusters with only the first two
        /// read; all reads happen under one lock.
        /// </summary>
        private byte[] ReadBlocks ( long[] blocks )
        {
            byte[] data = new byte[ blocks.Length * this.GetClusterSize() ];

            lock (this.GetReader())
            {
                for (int i = 0 ; i < blocks.Length ; i++)
                {
                    if (blocks[ i ] == 0L)
                    {
                        break;
                    }

                    this.GetReader().Seek( this.TranslateAddress( blocks[ i ] ) );
                    this.GetReader().Read( data , i * this.GetClusterSize() , this.GetClusterSize() );
                }
            }

            return data;
        }

        /// <summary>
        /// Tries each block-map offset in turn and uses the first whose header signature is
        /// Messages.abQ() and whose index child 0 passes the signature check. Child 7 is read under
        /// the provisional mapping, and its allocation records must update containerMap and
        /// containerBlocks before child 0 and the object pages are read, because those addresses go
        /// through the new mapping.
        /// </summary>
        private void LoadCheckpoint ( BlockMap map )
        {
            for (int i = 0 ; i < map.Offsets.Length ; i++)
            {
                this.ReadBlock( map.Offsets[ i ] , this.buffer );
                BlockHeader header = new BlockHeader( this.buffer , 0 );

                if (header.Signature != Messages.abQ())
                {
                    continue;
                }

                byte[] data = this.ReadBlocks( header.Pointers );
                IndexNode node = new IndexNode( data , 0 );
                data = this.ReadBlocks( node.Children[ 7 ].Blocks );

                // Each allocation record maps its logical block, taken as a container index, to a
                // physical start block; a later record with the same key overwrites an earlier
                // one.
                foreach (AllocationRecord allocation in new RecordTable<AllocationRecord>( this , data , 80 , this.rootItems ).Records)
                {
                    // A size mismatch replaces containerSize, so with several differing records
                    // the last one decides the value.
                    if (allocation.BlockCount * this.GetClusterSize() != this.containerSize)
                    {
                        EndianConverter.Log( Messages.abq() );
                        this.containerSize = allocation.BlockCount * this.GetClusterSize();
                    }

                    this.containerMap[ allocation.LogicalBlock ] = allocation.PhysicalBlock;
                }

                // Recomputed after all records are read; a 64 MiB container with 4096-byte
                // clusters gives 16384.
                this.containerBlocks = this.containerSize / this.GetClusterSize();
                data = this.ReadBlocks( node.Children[ 0 ].Blocks );
                header = new BlockHeader( data , 0 );

                if (header.Signature != Messages.abR())
                {
                    EndianConverter.Log( Messages.abr() );
                    continue;
                }

                // The table starts 80 bytes into the page, past the block header, as for every
                // other page parsed here.
                this.objectTable = new RecordTable<ObjectRecord>( this , data , 80 , this.rootItems );

                ObjectRecord record = this.FindObject( 1280L );
                if (record != null)
                {
                    this.ReadVolumeLabel( record.Pointer );
                }

                record = this.FindObject( 1536L );
                if (record != null)
                {
                    // ReadDirectory's DirectoryEntry records append the root FileNodes straight
                    // into rootItems.
                    this.ReadDirectory( record.Pointer , this.rootItems );
                }

                // A failure reading this second directory is swallowed so the label and root
                // directory already loaded are kept.
                try
                {
                    record = this.FindObject( 1312L );
                    if (record != null)
                    {
                        this.ReadDirectory( record.Pointer , this.rootItems );
                    }
                }
                catch
                {
                }

                // Only one checkpoint is processed; candidates whose child-0 signature fails are
                // skipped by the continue above.
                break;
            }
        }

        /// <summary>
        /// Returns the first object-table record whose key equals objectId, caching hits; returns
        /// null when none matches.
        /// </summary>
        private ObjectRecord FindObject ( long objectId )
        {
            ObjectRecord cached;

            if (this.objectCache.TryGetValue( objectId , out cached ))
            {
                return cached;
            }

            foreach (ObjectRecord record in this.objectTable.Records)
            {
                if (record.Key == objectId)
                {
                    this.objectCache[ objectId ] = record;
                    return record;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the pages behind the pointer, checks the signature Messages.abR(), and sets
        /// VolumeLabel from each entry keyed 1296 as UTF-16 text, so the last such entry wins.
        /// </summary>
        private void ReadVolumeLabel ( BlockPointer pointer )
        {
            byte[] data = this.ReadBlocks( pointer.Blocks );
            if (new BlockHeader( data , 0 ).Signature != Messages.abR())
            {
                EndianConverter.Log( Messages.abr() );
                return;
            }

            foreach (RecordEntry entry in new RecordTable<RecordEntry>( this , data , 80 , this.rootItems ).Records)
            {
                if (entry.Key == 1296L)
                {
                    this.VolumeLabel = Encoding.Unicode.GetString( entry.Payload );
                }
            }
        }

        /// <summary>
        /// Parses a directory page into items as a side effect of building DirectoryEntry records,
        /// passing the page's block list so each entry can record its disk offset. Returns null on
        /// a signature mismatch, leaving items untouched.
        /// </summary>
        private RecordTable<DirectoryEntry> ReadDirectory ( BlockPointer pointer , List<FolderItem> items )
        {
            byte[] data = this.ReadBlocks( pointer.Blocks );
            if (new BlockHeader( data , 0 ).Signature != Messages.abR())
            {
                EndianConverter.Log( Messages.abr() );
                return null;
            }

            return new RecordTable<DirectoryEntry>( this , data , 80 , items , pointer.Blocks );
        }

        /// <summary>
        /// Converts a byte position inside a multi-block page buffer to an absolute disk offset.
        /// With 4096-byte clusters, blocks 100 and 250 and offset 5000, index is 1 and the result
        /// is the translated start of block 250 plus 904; null blocks, a negative offset, an index
        /// past the list or a zero block give -1.
        /// </summary>
        private long GetRecordOffset ( long[] blocks , int offset )
        {
            if (blocks == null || offset < 0)
            {
                return -1L;
            }

            int index = offset / this.GetClusterSize();

            if (index >= blocks.Length || blocks[ index ] == 0L)
            {
                return -1L;
            }

            return this.TranslateAddress( blocks[ index ] ) + offset % this.GetClusterSize();
        }

        /// <summary>
        /// Loads a directory's children only once: files and directories that already have children
        /// return at once. If no object record matches, the list stays empty and a later call tries
        /// again.
        /// </summary>
        public override void LoadChildren ( FolderItem item )
        {
            FileNode node = (FileNode)item;

            if (!this.IsDirectory( node ) || node.Children != null && node.Children.Count > 0)
            {
                return;
            }

            if (node.Children == null)
            {
                node.Children = [];
            }

            ObjectRecord record = this.FindObject( node.ObjectId );

            if (record != null)
            {
                this.ReadDirectory( record.Pointer , node.Children );
            }
        }

        public override long GetVolumeSize()
        {
            return this.sectorCount * this.GetReader().SectorSize();
        }

        /// <summary>
        /// Writes base properties first, then the boot-sector fields and, when a block map exists,
        /// its slot index and every offset under the same label.
        /// </summary>
        public override void WriteProperties ( PropertyWriter writer )
        {
            base.WriteProperties( writer );
            writer.Add( Messages.HR() , this.signature );
            writer.Add( Messages.ar() , this.sectorCount , true );
            writer.Add( Messages.abS() , (long)this.GetClusterSize() , true );
            writer.Add( Messages.abs() , (long)this.majorVersion , true );
            writer.Add( Messages.abT() , (long)this.minorVersion , true );
            writer.Add( Messages.abt() , this.serialNumber , true );
            writer.Add( Messages.abU() , this.containerSize , true );

            if (this.blockMap != null)
            {
                writer.Add( Messages.abu() , this.blockMap.SlotIndex , true );

                for (int i = 0 ; i < this.blockMap.Offsets.Length ; i++)
                {
                    writer.Add( Messages.abV() , this.blockMap.Offsets[ i ] , true );
                }
            }
        }

        /// <summary>
        /// Inline data wins over extents. Otherwise the total is the sum of positive extent block
        /// counts times the cluster size, capped by Size and by maxLength, where 0 means no cap.
        /// Extents 3 and 2 clusters long at 4096 bytes give 20480; with Size 18000 the copies are
        /// 12288 and then 5712 bytes.
        /// </summary>
        public override void ExtractEntry ( FolderItem item , Stream stream , ulong maxLength )
        {
            FileNode node = (FileNode)item;
            long remaining = 0L;

            if (node.InlineData != null)
            {
                remaining = node.InlineData.Length;

                // maxLength of 0 means no limit, so only a positive value can shorten the written
                // data.
                if (maxLength > 0UL && remaining > (long)maxLength)
                {
                    remaining = (long)maxLength;
                }

                stream.Write( node.InlineData , 0 , (int)remaining );
                return;
            }

            if (node.Extents == null)
            {
                return;
            }

            for (int i = 0 ; i < node.Extents.Count ; i++)
            {
                if (node.Extents[ i ].BlockCount > 0L)
                {
                    remaining += node.Extents[ i ].BlockCount * this.GetClusterSize();
                }
            }

            if (remaining > node.Size)
            {
                remaining = node.Size;
            }

            if (maxLength > 0UL && remaining > (long)maxLength)
            {
                remaining = (long)maxLength;
            }

            // The lock covers the whole copy so that no other thread moves the shared reader
            // between each seek and its copy.
            lock (this.GetReader())
            {
                for (int i = 0 ; i < node.Extents.Count ; i++)
                {
                    long chunk = node.Extents[ i ].BlockCount * this.GetClusterSize();

                    if (chunk > remaining)
                    {
                        chunk = remaining;
                    }

                    // An extent with block address 0 has no disk blocks, so its share of the
                    // output is written as zeros.
                    if (node.Extents[ i ].IsSparse())
                    {
                        WriteZeros( stream , chunk );
                    }
                    else
                    {
                        this.GetReader().Seek( this.TranslateAddress( node.Extents[ i ].BlockAddress ) );
                        this.GetReader().CopyTo( stream , chunk );
                    }

                    remaining -= chunk;
                    // Stops once the capped total is reached, so trailing extents beyond Size are
                    // never read.
                    if (remaining <= 0L)
                    {
                        break;
                    }
                }
            }

            stream.Flush();
        }

        /// <summary>
        /// Writes count zero bytes in pieces of at most 65536; 150000 is written as 65536, 65536
        /// and 18928. A count of 0 allocates an empty array and writes nothing.
        /// </summary>
        private static void WriteZeros ( Stream stream , long count )
        {
            byte[] zeros = new byte[ (int)Math.Min( count , 65536L ) ];

            while (count > 0L)
            {
                int length = (int)Math.Min( count , (long)zeros.Length );
                stream.Write( zeros , 0 , length );
                count -= length;
            }
        }

        /// <summary>
        /// Returns the parent path plus separator that EnumerateItems stored, so it is filled only
        /// after a scan has reached the item.
        /// </summary>
        public override string GetPath ( FolderItem item )
        {
            return ((FileNode)item).DefaultTitle;
        }

        /// <summary>
        /// Prefers the translated address of the first extent that is not sparse, then the
        /// directory-entry position stored in StartAddress when it is not negative, and otherwise
        /// 0.
        /// </summary>
        public override long GetEntryOffset ( FolderItem item )
        {
            FileNode node = (FileNode)item;
            Extent2 extent = node.Extents?.Find( candidate => !candidate.IsSparse() );

            if (extent != null)
            {
                return this.TranslateAddress( extent.BlockAddress );
            }

            if (node.StartAddress >= 0L)
            {
                return node.StartAddress;
            }

            return 0L;
        }

        /// <summary>
        /// More than one extent counts as fragmented, even when some of them are sparse.
        /// </summary>
        public override bool IsFragmented ( FolderItem item )
        {
            FileNode node = (FileNode)item;
            return node.Extents != null && node.Extents.Count > 1;
        }

        /// <summary>
        /// Tests bit 268435456 of the flags read from the entry's data.
        /// </summary>
        public override bool IsDirectory ( FolderItem item )
        {
            return (((FileNode)item).Flags & 268435456) != 0;
        }

        /// <summary>
        /// A null item is not a link; otherwise bit 1024 of the flags decides.
        /// </summary>
        public override bool IsSymbolicLink ( FolderItem item )
        {
            return item != null && (((FileNode)item).Flags & 1024) != 0;
        }

        /// <summary>
        /// Falls back to Messages.aC() when no target was recorded.
        /// </summary>
        public override string GetLinkTarget ( FolderItem item )
        {
            return ((FileNode)item).LinkTarget ?? Messages.aC();
        }

        /// <summary>
        /// Reports start, clears earlier results and walks the tree from rootItems. An exception
        /// stops the walk but is logged, and the completed and finished notifications still run
        /// with whatever entries were added.
        /// </summary>
        public override void ScanVolume()
        {
            this.progress( Messages.aC() , 0.0 , ProgressStage.Started );

            try
            {
                this.ResetEntries();
                // The visited set is seeded with 1536 so that a directory node carrying that
                // object id is not descended again.
                this.EnumerateItems( this.rootItems , Messages.aC() , 0 , [ 1536L ] );
            }
            catch (Exception ex)
            {
                EndianConverter.Log( Messages.abX() + ex.Message );
                EndianConverter.Log( ex.StackTrace );
            }

            this.completed( this.GetResults() );
            this.progress( Messages.aC() , 100.0 , ProgressStage.Finished );
        }

        /// <summary>
        /// Depth-first walk that adds each non-directory through AddEntry and descends into each
        /// directory at most once per object id. Returns false only when the progress handler asks
        /// to stop, and that false is passed up through every level; depth beyond 64 ends that
        /// branch quietly.
        /// </summary>
        private bool EnumerateItems ( List<FolderItem> items , string path , int depth , HashSet<long> visited )
        {
            if (items == null)
            {
                return true;
            }

            if (depth > 64)
            {
                return true;
            }

            for (int i = 0 ; i < items.Count ; i++)
            {
                FileNode node = (FileNode)items[ i ];
                // DefaultTitle holds the parent path plus separator; a child's path is this value
                // plus the node's Caption, so a folder named docs under path P passes P,
                // separator, docs to its children.
                node.DefaultTitle = path + EndianConverter.PathSeparator;

                if (!this.IsDirectory( node ))
                {
                    this.AddEntry( node );
                    continue;
                }

                // A repeated object id means the directory was already walked, so it is skipped to
                // avoid cycles and duplicates.
                if (!visited.Add( node.ObjectId ))
                {
                    continue;
                }

                // The percentage is the directory's position in its own list, so 3 of 12 items
                // reports 25 regardless of depth.
                if (this.IsReportingProgress() && !this.progress( Messages.aax() + node.Caption , (double)i * 100.0 / (double)items.Count , ProgressStage.Running ))
                {
                    return false;
                }

                if (node.Children == null)
                {
                    node.Children = [];
                }

                // Children are read only when none are loaded yet; a read failure is logged and
                // the walk continues with whatever entries were added before the failure.
                if (node.Children.Count == 0)
                {
                    ObjectRecord record = this.FindObject( node.ObjectId );

                    if (record != null)
                    {
                        try
                        {
                            this.ReadDirectory( record.Pointer , node.Children );
                        }
                        catch (Exception ex)
                        {
                            EndianConverter.Log( Messages.abx() + node.DefaultTitle + node.Caption + Messages.BQ() + ex.Message );
                        }
                    }
                }

                if (!this.EnumerateItems( node.Children , node.DefaultTitle + node.Caption , depth + 1 , visited ))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Used in a using block so the depth is restored even when parsing throws; the outermost
        /// guard creates the visited set and clears it on dispose, so each top-level parse starts
        /// with an empty set.
        /// </summary>
        private readonly struct RecursionGuard : IDisposable
        {
            public RecursionGuard()
            {
                recursionDepth++;

                if (visitedBlocks == null)
                {
                    visitedBlocks = new HashSet<long>();
                }
            }

            public void Dispose()
            {
                if (--recursionDepth == 0)
                {
                    visitedBlocks = null;
                }
            }
        }

        /// <summary>
        /// Reads the list of candidate checkpoint blocks. The list position and count are 32-bit
        /// values 112 bytes past offset; the position is relative to offset, and each entry is a
        /// 64-bit block number.
        /// </summary>
        private class BlockMap
        {
            public long[] Offsets;

            /// <summary>
            /// The probed block number at which the map was found.
            /// </summary>
            public long SlotIndex;

            public BlockMap ( byte[] data , int offset )
            {
                int pos = offset;
                pos += 80;
                pos += 16;
                pos += 8;
                pos += 8;
                int offsetsStart = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;
                int count = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;
                _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;
                _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;
                pos = offset + offsetsStart;

                // A negative count or more entries than could fit in data is rejected before
                // allocating.
                if (count < 0 || count > data.Length / 8)
                {
                    throw new InvalidDataException();
                }

                this.Offsets = new long[ count ];

                for (int i = 0 ; i < count ; i++)
                {
                    this.Offsets[ i ] = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos ) );
                    pos += 8;
                }
            }
        }

        /// <summary>
        /// Reads a node's list of child pointers. Type and level are 16-bit values at bytes 84 and
        /// 86, the count sits at byte 144, and each list entry is a 32-bit offset, relative to
        /// offset, of a four-block pointer.
        /// </summary>
        private class IndexNode
        {
            public int Type;
            public int Level;
            public BlockPointer[] Children;

            public IndexNode ( byte[] data , int offset )
            {
                int pos = offset;
                pos += 80;
                pos += 4;
                this.Type = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                pos += 2;
                this.Level = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                pos += 2;
                _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;
                _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;
                pos += 48;
                int count = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;

                if (count < 0 || count > data.Length / 4)
                {
                    throw new InvalidDataException();
                }

                this.Children = new BlockPointer[ count ];

                // For type 3 at level 12 or higher, a 32-bit value after the count gives the list
                // position directly within data, not relative to offset; otherwise the list
                // follows the count.
                if (this.Type == 3 && this.Level >= 12)
                {
                    uint listOffset = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                    pos += 4;
                    pos = (int)listOffset;
                }

                for (int i = 0 ; i < count ; i++)
                {
                    int childOffset = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                    pos += 4;
                    this.Children[ i ] = new BlockPointer( data , offset + childOffset );
                }
            }
        }

        /// <summary>
        /// Parses one page of records into Records, choosing the record class from T; flag bit 1
        /// marks a page of pointers to child pages and bit 4 a page of extents.
        /// </summary>
        private class RecordTable<T> where T : RecordEntry
        {
            public List<T> Records;
            public byte[] TrailingData;

            private readonly int flags;

            public bool IsPointerPage()
            {
                return (this.flags & 1) != 0;
            }

            public bool IsExtentPage()
            {
                return (this.flags & 4) != 0;
            }

            /// <summary>
            /// The first 32-bit value is the table start relative to offset, and the next 16-bit
            /// value locates trailing data. At the table start, the flags byte is at byte 13, the
            /// entries-offset at 16 and the entry count at 20; each entry is a 32-bit offset
            /// relative to the table start.
            /// </summary>
            public RecordTable ( ReFsVolume volume , byte[] data , int offset , List<FolderItem> items , long[] blocks = null )
            {
                this.Records = [];

                // Deep nesting returns an empty table instead of recursing further.
                if (recursionDepth >= 32)
                {
                    EndianConverter.Log( Messages.ahY() );
                    return;
                }

                using (new RecursionGuard())
                {
                    int pos = offset;
                    int tableStart = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );

                    // A table start below 4 or above 65536 yields an empty record list and no
                    // trailing data.
                    if (tableStart < 4 || tableStart > 65536)
                    {
                        return;
                    }

                    tableStart += pos;
                    pos += 4;
                    int trailingOffset = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                    pos += 2;

                    // Up to 512 bytes from the trailing offset are kept; DirectoryEntry reads file
                    // times, flags and size from them.
                    if (trailingOffset > 0)
                    {
                        int start = offset + trailingOffset;

                        if (data.Length > start)
                        {
                            int length = Math.Min( data.Length - start , 512 );
                            this.TrailingData = new byte[ length ];
                            Array.Copy( data , start , this.TrailingData , 0 , length );
                        }
                    }

                    pos = tableStart;
                    _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                    pos += 4;
                    _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                    pos += 4;
                    pos += 4; // Skip over unknown data
                    _ = data[ pos++ ];
                    this.flags = data[ pos++ ];
                    pos += 2; // Skip over unknown data
                    int entriesOffset = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                    pos += 4;
                    int entryCount = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                    pos += 4;
                    _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                    pos += 4;
                    pos += 4; // Skip over unknown data

                    pos = tableStart + entriesOffset;
                    int failures = 0;

                    for (int i = 0 ; i < entryCount ; i++)
                    {
                        // Stops when the offset array runs past the buffer, even if fewer than
                        // entryCount entries were read.
                        if (pos < 0 || pos + 4 > data.Length)
                        {
                            break;
                        }

                        int entryOffset = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                        pos += 4;

                        // On version 3 or later only the low 16 bits count: a value of 65624
                        // becomes 88, so with the table at 120 the record starts at 208.
                        if (volume.majorVersion >= 3)
                        {
                            entryOffset &= 65535;
                        }

                        entryOffset += tableStart;

                        try
                        {
                            // The entry's payload is a four-block pointer to a child page; the
                            // child is parsed recursively with the same items and block list rules
                            // and its records are appended, so callers see one flat list.
                            if (this.IsPointerPage())
                            {
                                BlockPointer pointer = new BlockPointer( new RecordEntry( volume , data , entryOffset ).Payload , 0 );

                                // Pages are identified by their first block; one already followed
                                // anywhere in the current outermost parse is skipped.
                                if (!visitedBlocks.Add( pointer.Blocks[ 0 ] ))
                                {
                                    EndianConverter.Log( Messages.ahy() + pointer.Blocks[ 0 ].ToString() + Messages.ahZ() );
                                    continue;
                                }

                                byte[] childData = volume.ReadBlocks( pointer.Blocks );
                                if (new BlockHeader( childData , 0 ).Signature != Messages.abR())
                                {
                                    EndianConverter.Log( Messages.ahy() + pointer.Blocks[ 0 ].ToString() + Messages.ahz() );
                                    continue;
                                }

                                RecordTable<T> childTable = new RecordTable<T>( volume , childData , 80 , items , pointer.Blocks );
                                this.Records.AddRange( childTable.Records );
                                continue;
                            }

                            // Extent records are created as Extent2; the cast leaves null unless T
                            // accepts Extent2, so extents are kept only in tables of RecordEntry
                            // or Extent2.
                            if (this.IsExtentPage())
                            {
                                T extent = new Extent2( data , entryOffset ) as T;
                                if (extent != null)
                                {
                                    this.Records.Add( extent );
                                }

                                continue;
                            }

                            T record;

                            // The runtime type of the list, fixed by T, picks which record class
                            // is built for each entry.
                            if (this.Records is List<ObjectRecord>)
                            {
                                record = new ObjectRecord( volume , data , entryOffset ) as T;
                            }
                            else if (this.Records is List<DirectoryEntry>)
                            {
                                // The disk offset of the entry comes from the page's block list,
                                // or -1 when the table was built without one.
                                record = new DirectoryEntry( volume , data , entryOffset , items , volume.GetRecordOffset( blocks , entryOffset ) ) as T;
                            }
                            else if (this.Records is List<AllocationRecord>)
                            {
                                record = new AllocationRecord( volume , data , entryOffset ) as T;
                            }
                            else if (this.Records is List<AttributeRecord>)
                            {
                                record = new AttributeRecord( volume , data , entryOffset ) as T;
                            }
                            else
                            {
                                record = new RecordEntry( volume , data , entryOffset ) as T;
                            }

                            if (record != null)
                            {
                                this.Records.Add( record );
                            }
                        }
                        catch (Exception)
                        {
                            // A malformed entry is counted and skipped rather than abandoning the
                            // page; the count is logged once after the loop.
                            failures++;
                        }
                    }

                    if (failures > 0)
                    {
                        EndianConverter.Log( Messages.aIA() + failures.ToString() + Messages.aIa() );
                    }
                }
            }
        }

        private class ContainerPointer
        {
            public long ContainerId;

            public ContainerPointer ( byte[] data , int offset )
            {
                int pos = offset;
                this.ContainerId = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos ) );
            }
        }

        /// <summary>
        /// Reads a page header: a four-character signature passed through
        /// EndianConverter.CleanText, then four 64-bit block numbers starting at byte 32.
        /// </summary>
        private class BlockHeader
        {
            public string Signature;

            public long[] Pointers = new long[ 4 ];

            public BlockHeader ( byte[] data , int offset )
            {
                int pos = offset;
                this.Signature = EndianConverter.CleanText( Encoding.ASCII.GetString( data , pos , 4 ) );
                pos += 4;
                pos += 28;

                for (int i = 0 ; i < this.Pointers.Length ; i++)
                {
                    this.Pointers[ i ] = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos ) );
                    pos += 8;
                }
            }
        }

        /// <summary>
        /// Four consecutive 64-bit block numbers; ReadBlocks treats a zero as the end of the list.
        /// </summary>
        private class BlockPointer
        {
            public long[] Blocks = new long[ 4 ];

            public BlockPointer ( byte[] data , int offset )
            {
                int pos = offset;

                for (int i = 0 ; i < this.Blocks.Length ; i++)
                {
                    this.Blocks[ i ] = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos ) );
                    pos += 8;
                }
            }
        }

        /// <summary>
        /// Common record header: a 32-bit value, then 16-bit key offset, key length, kind, payload
        /// offset and payload length, with both offsets relative to the record start.
        /// </summary>
        private class RecordEntry
        {
            public long Key;
            public int Kind;
            public byte[] Payload;

            protected int KeyOffset;
            protected int KeyLength;
            protected int PayloadOffset;
            protected int PayloadLength;

            public byte[] KeyBytes = Array.Empty<byte>();

            /// <summary>
            /// Used by Extent2, which reads its own fields and keeps empty key and payload arrays.
            /// </summary>
            public RecordEntry()
            {
                this.KeyBytes = Array.Empty<byte>();
                this.Payload = Array.Empty<byte>();
            }

            public RecordEntry ( ReFsVolume volume , byte[] data , int offset )
            {
                int pos = offset;
                _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                pos += 4;
                this.KeyOffset = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                pos += 2;
                this.KeyLength = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                pos += 2;
                this.Kind = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                pos += 2;
                this.PayloadOffset = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                pos += 2;
                this.PayloadLength = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                pos += 2;
                pos = offset + this.KeyOffset;

                if (this.KeyLength > 0)
                {
                    this.KeyBytes = new byte[ this.KeyLength ];
                    Array.Copy( data , pos , this.KeyBytes , 0 , this.KeyLength );
                }

                // Only keys of 1, 2, 4 or 8 bytes become a numeric Key; any other length leaves
                // Key at 0 for subclasses to set from KeyBytes.
                if (this.KeyLength == 1)
                {
                    this.Key = this.KeyBytes[ 0 ];
                }
                else if (this.KeyLength == 2)
                {
                    this.Key = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( this.KeyBytes , 0 ) );
                }
                else if (this.KeyLength == 4)
                {
                    this.Key = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( this.KeyBytes , 0 ) );
                }
                else if (this.KeyLength == 8)
                {
                    this.Key = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.KeyBytes , 0 ) );
                }

                // A payload that runs past data makes Array.Copy throw, which the enclosing
                // RecordTable counts as a failed entry.
                pos = offset + this.PayloadOffset;
                this.Payload = new byte[ this.PayloadLength ];
                Array.Copy( data , pos , this.Payload , 0 , this.PayloadLength );
            }
        }

        /// <summary>
        /// LogicalBlock comes from the first 8 key bytes; PhysicalBlock and BlockCount are the last
        /// 16 payload bytes, so a 40-byte payload gives them at 24 and 32.
        /// </summary>
        private class AllocationRecord : RecordEntry
        {
            public long LogicalBlock;
            public long PhysicalBlock;
            public long BlockCount;

            public AllocationRecord ( ReFsVolume volume , byte[] data , int offset ) : base( volume , data , offset )
            {
                int pos = 0;
                this.LogicalBlock = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.KeyBytes , pos ) );
                pos = this.Payload.Length - 16;
                this.PhysicalBlock = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
                pos += 8;
                this.BlockCount = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
            }

            /// <summary>
            /// Joins the three numbers, each formatted with Messages.Bu(), separated by
            /// Messages.aNg().
            /// </summary>
            public override string ToString()
            {
                return this.LogicalBlock.ToString( Messages.Bu() ) + Messages.aNg() + this.PhysicalBlock.ToString( Messages.Bu() ) + Messages.aNg() + this.BlockCount.ToString( Messages.Bu() );
            }
        }

        /// <summary>
        /// For a 16-byte key, Key becomes its second 8 bytes; any other length is logged and keeps
        /// the base value. Pointer is the four block numbers starting 32 bytes into the payload.
        /// </summary>
        private class ObjectRecord : RecordEntry
        {
            public BlockPointer Pointer;

            public ObjectRecord ( ReFsVolume volume , byte[] data , int offset ) : base( volume , data , offset )
            {
                int pos = offset + this.KeyOffset;

                if (this.KeyLength == 16)
                {
                    this.Key = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos + 8 ) );
                }
                else
                {
                    EndianConverter.Log( Messages.aNH() + this.KeyLength.ToString() );
                }

                this.Pointer = new BlockPointer( this.Payload , 32 );
            }
        }

        /// <summary>
        /// With a key of at least 12 bytes, the first 8 are recordKey. On version 3 with minor
        /// below 7 the type is the 32-bit value at key byte 8; otherwise it is the 16-bit value at
        /// key byte 12. Shorter keys leave AttributeType 0.
        /// </summary>
        private class AttributeRecord : RecordEntry
        {
            private long recordKey;
            public long AttributeType;

            public AttributeRecord ( ReFsVolume volume , byte[] data , int offset ) : base( volume , data , offset )
            {
                int pos = offset + this.KeyOffset;

                if (this.KeyLength >= 12)
                {
                    this.recordKey = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos ) );
                    pos += 8;

                    if (volume.majorVersion == 3 && volume.minorVersion < 7)
                    {
                        this.AttributeType = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
                        return;
                    }

                    pos += 4;
                    this.AttributeType = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , pos ) );
                }
            }
        }

        /// <summary>
        /// The first 16 key bits choose the entry kind: 16, 32 and 48 are parsed, anything else is
        /// logged. Only kind 48 creates a FileNode.
        /// </summary>
        private class DirectoryEntry : RecordEntry
        {
            public string Title;
            private readonly int entryType;

            private readonly string name = Messages.aC();
            private readonly int valueType;

            public DirectoryEntry ( ReFsVolume volume , byte[] data , int offset , List<FolderItem> items , long address = -1L ) : base( volume , data , offset )
            {
                // A missing or short key leaves the entry without a title, name or node.
                if (this.KeyBytes == null || this.KeyBytes.Length < 4)
                {
                    return;
                }

                int pos = 0;
                this.entryType = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( this.KeyBytes , pos ) );
                pos += 2;

                // For kind 16, a payload longer than 48 bytes is itself a record table of
                // attributes, and each type-192 attribute longer than 33 bytes sets Title, so the
                // last one wins.
                if (this.entryType == 16)
                {
                    pos += 2;

                    if (this.Payload.Length > 48)
                    {
                        foreach (AttributeRecord attribute in new RecordTable<AttributeRecord>( volume , this.Payload , 0 , items ).Records)
                        {
                            if (attribute.AttributeType == 192L && attribute.Payload.Length > 33)
                            {
                                this.Title = ReadReparseTarget( attribute.Payload , 0 );
                            }
                        }
                    }
                }
                else if (this.entryType == 32)
                {
                    pos += 8;
                    pos += 16;

                    if (this.Payload != null && this.Payload.Length > 11)
                    {
                        // The name length at payload byte 10 counts bytes of UTF-16 text starting
                        // at byte 12, so 10 gives 5 characters.
                        int nameLength = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( this.Payload , 10 ) );

                        if (this.Payload.Length >= 12 + nameLength)
                        {
                            this.name = Encoding.Unicode.GetString( this.Payload , 12 , nameLength );
                        }
                    }
                }
                else if (this.entryType == 48)
                {
                    this.valueType = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( this.KeyBytes , pos ) );
                    pos += 2;
                    // For kind 48 the name is the key after its first 4 bytes, as UTF-16; a
                    // 20-byte key gives 16 bytes, 8 characters.
                    int nameLength = this.KeyLength - 4;

                    if (nameLength > 0)
                    {
                        this.name = Encoding.Unicode.GetString( this.KeyBytes , pos , nameLength );
                        pos += nameLength;
                    }

                    // The node is added before its details are parsed, so it stays listed even if
                    // later parsing throws.
                    FileNode node = new FileNode( volume );
                    node.Caption = this.name;
                    node.StartAddress = address;
                    items.Add( node );

                    // Value type 1 is handled as a file, with its attributes parsed from the
                    // payload.
                    if (this.valueType == 1)
                    {
                        RecordTable<AttributeRecord> attributes = new RecordTable<AttributeRecord>( volume , this.Payload , 0 , items );

                        // The trailing data holds four 64-bit file times, of which created,
                        // modified and the fourth are kept, then flags at byte 32 and size at byte
                        // 48.
                        if (attributes.TrailingData != null && attributes.TrailingData.Length >= 128)
                        {
                            pos = 0;

                            try
                            {
                                long time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( attributes.TrailingData , pos ) );
                                pos += 8;
                                node.CreatedOn = EndianConverter.FromFileTime( time );
                                time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( attributes.TrailingData , pos ) );
                                pos += 8;
                                node.ModifiedOn = EndianConverter.FromFileTime( time );
                                time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( attributes.TrailingData , pos ) );
                                pos += 8;
                                time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( attributes.TrailingData , pos ) );
                                pos += 8;
                                node.AccessedOn = EndianConverter.FromFileTime( time );
                            }
                            catch
                            {
                            }

                            node.Flags = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( attributes.TrailingData , pos ) );
                            pos += 4;
                            pos += 4; // Skip over unknown data
                            pos += 8; // Skip over unknown data
                            node.Size = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( attributes.TrailingData , pos ) );
                        }

                        // Set to an empty list even when no extent attribute is found, so
                        // ExtractEntry writes nothing rather than returning early.
                        node.Extents = [];

                        foreach (AttributeRecord attribute in attributes.Records)
                        {
                            // An attribute whose payload is longer than 64 bytes and has bytes 3
                            // to 5 equal to 0, 40 and 0 is parsed as a nested table; only records
                            // that come back as Extent2 are kept.
                            if (attribute.Payload.Length > 64 && attribute.Payload[ 3 ] == 0 && attribute.Payload[ 4 ] == 40 && attribute.Payload[ 5 ] == 0)
                            {
                                RecordTable<RecordEntry> extents = new RecordTable<RecordEntry>( volume , attribute.Payload , 0 , items );

                                for (int i = 0 ; i < extents.Records.Count ; i++)
                                {
                                    Extent2 extent = extents.Records[ i ] as Extent2;
                                    if (extent != null)
                                    {
                                        node.Extents.Add( extent );
                                    }
                                }
                            }
                            else if (attribute.AttributeType == 128L && (long)attribute.Payload.Length >= 60L + node.Size)
                            {
                                uint dataLength = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( attribute.Payload , 32 ) );
                                if ((long)dataLength == node.Size)
                                {
                                    node.InlineData = new byte[ node.Size ];
                                    Array.Copy( attribute.Payload , 60L , node.InlineData , 0L , node.Size );
                                }
                                else
                                {
                                    EndianConverter.Log( Messages.aNh() + dataLength.ToString() + Messages.aNI() + node.Size.ToString() );
                                }
                            }
                            else if ((node.Flags & 1024) != 0 && attribute.AttributeType == 192L && attribute.Payload.Length > 33)
                            {
                                this.Title = ReadReparseTarget( attribute.Payload , 0 );
                                node.LinkTarget = this.Title;
                            }
                        }
                    }
                    else if (this.valueType == 2)
                    {
                        // Value type 2 is handled as a directory; its children start empty and are
                        // read later from the object whose id is at payload byte 8.
                        node.Children = [];
                        pos = 0;
                        _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
                        pos += 8;
                        node.ObjectId = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
                        pos += 8;

                        try
                        {
                            long time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
                            pos += 8;
                            node.CreatedOn = EndianConverter.FromFileTime( time );
                            time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
                            pos += 8;
                            node.ModifiedOn = EndianConverter.FromFileTime( time );
                            time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
                            pos += 8;
                            time = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( this.Payload , pos ) );
                            pos += 8;
                            node.AccessedOn = EndianConverter.FromFileTime( time );
                        }
                        catch
                        {
                        }

                        // After the four times at bytes 16 to 47, 16 bytes are passed over, so the
                        // flags come from byte 64.
                        pos += 16; // Skip over unknown data
                        node.Flags = (int)EndianConverter.FromLittleEndian( BitConverter.ToUInt32( this.Payload , pos ) );

                        // For a directory with flag bit 1024 set, the target comes from parsing
                        // that object's directory into a throwaway list and taking the last entry
                        // that has a Title.
                        if ((node.Flags & 1024) != 0 && !resolvingLink)
                        {
                            ObjectRecord target = volume.FindObject( node.ObjectId );
                            if (target != null)
                            {
                                // Raised before the nested read so entries parsed inside it do not
                                // resolve their own links, and cleared in finally even when the
                                // read throws.
                                resolvingLink = true;

                                try
                                {
                                    List<FolderItem> linkItems = [];
                                    RecordTable<DirectoryEntry> entries = volume.ReadDirectory( target.Pointer , linkItems );
                                    if (entries != null)
                                    {
                                        foreach (DirectoryEntry entry in entries.Records)
                                        {
                                            if (entry.Title != null)
                                            {
                                                node.LinkTarget = entry.Title;
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    resolvingLink = false;
                                }
                            }
                        }
                    }
                    else if (this.valueType != 0)
                    {
                        EndianConverter.Log( Messages.aNi() + this.valueType.ToString() );
                    }
                }
                else
                {
                    EndianConverter.Log( Messages.aNJ() + this.entryType.ToString() );
                }
            }

            /// <summary>
            /// The 16-bit name length and offset at bytes 20 and 24 are byte counts, and the name
            /// starts 32 bytes in plus that offset; offset 0 and length 12 give 6 UTF-16 characters
            /// from byte 32. Any out-of-range read returns null.
            /// </summary>
            private static string ReadReparseTarget ( byte[] data , int offset )
            {
                try
                {
                    int nameLength = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , offset + 20 ) );
                    _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , offset + 22 ) );
                    int nameOffset = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , offset + 24 ) );
                    _ = EndianConverter.FromLittleEndian( BitConverter.ToUInt16( data , offset + 26 ) );
                    return Encoding.Unicode.GetString( data , offset + 32 + nameOffset , nameLength );
                }
                catch
                {
                }

                return null;
            }
        }

        private class FileNode : FolderItem
        {
            public int Flags;
            public long ObjectId;
            public string LinkTarget;
            public List<Extent2> Extents;
            public byte[] InlineData;
            /// <summary>
            /// -1 means no disk position is known; GetEntryOffset uses the value only when it is 0
            /// or more.
            /// </summary>
            public long StartAddress = -1L;

            public FileNode ( ReFsVolume volume ) : base( volume )
            {
            }
        }

        /// <summary>
        /// Layout: 64-bit block address, 64-bit logical offset, 4 bytes passed over, then a 32-bit
        /// block count at byte 20. ExtractEntry copies extents in list order rather than by
        /// LogicalOffset.
        /// </summary>
        private class Extent2 : RecordEntry
        {
            public long BlockAddress;
            public long BlockCount;
            public long LogicalOffset;

            public bool IsSparse()
            {
                // A zero address marks an extent with no disk blocks, written out as zeros.
                return this.BlockAddress == 0L;
            }

            public Extent2 ( byte[] data , int offset )
            {
                int pos = offset;
                this.BlockAddress = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos ) );
                pos += 8;
                this.LogicalOffset = (long)EndianConverter.FromLittleEndian( BitConverter.ToUInt64( data , pos ) );
                pos += 8;
                pos += 4; // Skip over unknown data
                this.BlockCount = EndianConverter.FromLittleEndian( BitConverter.ToUInt32( data , pos ) );
            }
        }
    }
}
