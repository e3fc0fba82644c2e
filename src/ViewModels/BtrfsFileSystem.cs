/*
 * Opens a read-only volume from a superblock stored 64 KiB into the partition, builds a map from
 * logical to physical addresses, and reads B-tree nodes through that map to list subvolumes and
 * directory entries as StorageNode items. LoadChunkMap must fill extentMap before any other
 * ReadNode call, because every node address is translated there. ScanVolume walks the loaded tree
 * depth-first and queues subvolumes that LinkSnapshots tied to a parent. It compares each queued
 * subvolume with its parent and reports entries found only in the subvolume. ExtractEntry later
 * rebuilds file content from each node's extent list, zero-filling gaps and decompressing
 * payloads. Every seek-and-read pair on the shared DiskReader runs under a lock on that reader.
 */
using App.Errors;
using App.Views;
using ApfsFormat;
using Compression;
using DiskDigger;
using FileFormats;
using Framework;
using Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BTreeNode2 = ApfsFormat.BTreeNode2;
using ContainerSuperblock2 = ApfsFormat.ContainerSuperblock2;
using IndexEntry = ApfsFormat.IndexEntry;
using VolumeSuperblock = ApfsFormat.VolumeSuperblock;

#nullable disable

namespace ViewModels
{
  public class BtrfsFileSystem : VolumeBase
  {
    /// <summary>
    /// Multicast delegate built by AddCompletedHandler; ScanVolume invokes it once, with
    /// GetResults(), at the end of every scan, including a failed one.
    /// </summary>
    private CompletedHandler completedHandler;
    private ProgressHandler progressHandler;
    /// <summary>
    /// Parsed once in the constructor; it supplies the label, the tree addresses and, through
    /// Version, the page size used by DecompressLzo.
    /// </summary>
    private BtrfsSuperblock header;
    private readonly StorageNode rootNode;
    /// <summary>
    /// Keyed by the root item's object id; CollectSubvolumes fills it, LinkSnapshots sets ParentId,
    /// and GetFsTree and CreateNode read it.
    /// </summary>
    private readonly Dictionary<long, InodeInfo> subvolumes = new Dictionary<long, InodeInfo>();
    /// <summary>
    /// Keyed by logical address. Only nodes that parsed and passed the address check are stored, so
    /// a failed read is retried on the next request.
    /// </summary>
    private readonly Dictionary<long, BTreeNode2> nodeCache;
    private readonly ExtentMap extentMap;
    /// <summary>
    /// Keyed by subvolume id. Null results are stored as well, so a missing tree is looked up and
    /// logged only once.
    /// </summary>
    private readonly Dictionary<long, BTreeNode2> treeCache = new Dictionary<long, BTreeNode2>();

    /// <summary>
    /// The steps run in a fixed order: superblock, chunk map, root tree, subvolumes, snapshot
    /// links, default tree, then the root directory. Each step needs the state set by the one
    /// before it.
    /// </summary>
    public BtrfsFileSystem(DiskReader e, long j)
      : base(e, j)
    {
      this.SetPartitionType(PartitionType.BTRFS);
      this.SetReadOnly(true);
      byte[] buffer = new byte[4096];
      // The reader may be shared with other volumes, so the seek and the read must happen together
      // under its lock.
      lock (e)
      {
        e.Seek(j + 65536L);
        e.Read(buffer, 0, 4096);
      }
      this.header = new BtrfsSuperblock(buffer, 0);
      if (!this.header.HasValidSignature)
        throw new Exception(Messages.InvalidSuperblock());
      this.VolumeLabel = this.header.VolumeLabel;
      // ReadNode allocates and reads this many bytes for each node, so this value is the node
      // size.
      this.SetClusterSize(16384);
      this.nodeCache = new Dictionary<long, BTreeNode2>();
      this.extentMap = new ExtentMap();
      // Must run before the first ReadNode call, since ReadNode translates every address through
      // extentMap and returns null for unmapped ones.
      this.LoadChunkMap();
      // The root tree's logical address is taken from the superblock's CatalogSize field.
      BTreeNode2 rootTree = this.ReadNode(this.header.CatalogSize) ?? throw new Exception(Messages.RootTreeUnreadable());
      EndianConverter.Log(Messages.RootTreeLevel() + rootTree.Header.Level.ToString() + Messages.ItemCountLabel() + rootTree.Header.EntryCount.ToString());
      // CollectSubvolumes fills the subvolumes map, which LinkSnapshots then needs; GetFsTree(5)
      // depends on both having run.
      this.CollectSubvolumes(rootTree, new HashSet<long>());
      this.LinkSnapshots();
      BTreeNode2 fsTree = this.GetFsTree(5L);
      if (fsTree == null)
      {
        EndianConverter.Log(Messages.SearchingFsTree());
        // Fallback when subvolume 5 has no readable tree. The found tree is cached under 5 so that
        // later GetFsTree(5) calls return it instead of the cached null.
        fsTree = this.FindFsTree(rootTree, (HashSet<long>) null);
        this.treeCache[5L] = fsTree;
      }
      if (fsTree == null)
        throw new Exception(Messages.FsTreeNotFound());
      EndianConverter.Log(Messages.FsTreeLevel() + fsTree.Header.Level.ToString() + Messages.ItemCountLabel() + fsTree.Header.EntryCount.ToString() + Messages.ListSeparator() + this.subvolumes.Count.ToString() + Messages.SubvolumesFound());
      // Offset 256 is the inode object id that LoadEntries and ReadDirectory look up for the top
      // directory.
      this.rootNode = new StorageNode(this)
      {
        Offset = 256L,
        Caption = EndianConverter.PathSeparator.ToString()
      };
      this.LoadEntries(this.rootNode);
    }

    /// <summary>
    /// Lock-free add: if another thread changed the field between the read and the CompareExchange,
    /// the loop retries with the new value, so no concurrently added handler is lost.
    /// </summary>
    public override void AddCompletedHandler(CompletedHandler e)
    {
      CompletedHandler current = this.completedHandler;
      CompletedHandler expected;
      do
      {
        expected = current;
        CompletedHandler combined = (CompletedHandler) Delegate.Combine((Delegate) expected, (Delegate) e);
        current = Interlocked.CompareExchange<CompletedHandler>(ref this.completedHandler, combined, expected);
      }
      while ((object) current != (object) expected);
    }

    /// <summary>
    /// Same compare-and-swap retry loop as AddCompletedHandler, applied to the progress delegate.
    /// </summary>
    public override void AddProgressHandler(ProgressHandler e)
    {
      ProgressHandler current = this.progressHandler;
      ProgressHandler expected;
      do
      {
        expected = current;
        ProgressHandler combined = (ProgressHandler) Delegate.Combine((Delegate) expected, (Delegate) e);
        current = Interlocked.CompareExchange<ProgressHandler>(ref this.progressHandler, combined, expected);
      }
      while ((object) current != (object) expected);
    }

    /// <summary>
    /// The buffer must hold the whole partition head up to the end of the 4096-byte superblock:
    /// 65536 + 4096 = 69632 bytes.
    /// </summary>
    public static bool IsValidSuperblock(byte[] e)
    {
      return e != null && e.Length >= 69632 /*0x011000*/ && new BtrfsSuperblock(e, 65536L /*0x010000*/).HasValidSignature;
    }

    public override void WriteProperties(PropertyWriter e)
    {
      base.WriteProperties(e);
      e.Add(Messages.UuidLabel(), this.header.VolumeGuid.ToString());
      e.Add(Messages.FirstSectorLabel(), (long) this.header.FirstSector, true);
      e.Add(Messages.LastSectorLabel(), (long) this.header.LastSector, true);
      e.Add(Messages.CatalogOffsetLabel(), this.header.CatalogOffset, true);
      e.Add(Messages.CatalogSizeLabel(), this.header.CatalogSize, true);
      e.Add(Messages.BackupCatalogOffsetLabel(), this.header.BackupCatalogOffset, true);
      e.Add(Messages.BackupCatalogSizeLabel(), this.header.BackupCatalogSize, true);
      e.Add(Messages.Region1OffsetLabel(), this.header.Region1Offset, true);
      e.Add(Messages.Region1SizeLabel(), this.header.Region1Size, true);
      e.Add(Messages.Region2OffsetLabel(), this.header.Region2Offset, true);
      e.Add(Messages.Region2SizeLabel(), this.header.Region2Size, true);
      e.Add(Messages.SectorsPerBlockLabel(), (long) this.header.SectorsPerBlock, true);
      e.Add(Messages.VersionLabel(), (long) this.header.Version, true);
      e.Add(Messages.FlagsLabel(), (long) this.header.HeaderFlags, true);
      e.Add(Messages.EncodingLabel(), (long) this.header.Encoding, true);
      e.Add(Messages.AlgorithmLabel(), (long) this.header.Algorithm, true);
      // Reports however many ranges LoadChunkMap managed to load into extentMap.
      e.Add(Messages.ChunkCountLabel(), (long) this.extentMap.RangeCount, true);
      e.Add(Messages.SubvolumeCountLabel(), (long) this.subvolumes.Count, true);
    }

    public long GetRootId() => this.header.Region1Size;

    /// <summary>The file system's size in bytes, from the superblock.</summary>
    public override long GetVolumeSize() => this.header.LastSector;

    /// <summary>
    /// Children load lazily. A directory whose list is still empty is read again on every call, so
    /// empty directories are re-queried each time.
    /// </summary>
    public override void LoadChildren(FolderItem e)
    {
      if (!this.IsDirectory(e))
        return;
      StorageNode en = (StorageNode) e;
      if (en.Children != null && en.Children.Count != 0)
        return;
      this.LoadEntries(en);
    }

    /// <summary>
    /// TotalBytes holds an absolute disk offset, set by CreateNode and possibly moved to the first
    /// data extent by LoadExtents.
    /// </summary>
    public override long GetEntryOffset(FolderItem e) => ((StorageNode) e).TotalBytes;

    /// <summary>
    /// Rebuilds the result set from the tree loaded at construction. First comes a depth-first pass
    /// from the root, then a loop over the subvolumes that pass queued.
    /// </summary>
    public override void ScanVolume()
    {
      this.progressHandler(Messages.EmptyText(), 0.0, ProgressStage.Started);
      try
      {
        this.ResetEntries();
        this.rootNode.DefaultTitle = Messages.EmptyText();
        this.progressHandler(Messages.ReadingDirectories(), 10.0, ProgressStage.Running);
        // Maps subvolume id to the node where that subvolume was reached. The root is registered
        // under id 5 so that children of the default tree find their parent.
        Dictionary<long, StorageNode> dictionary1 = new Dictionary<long, StorageNode>()
        {
          [5] = this.rootNode
        };
        List<StorageNode> en1 = new List<StorageNode>();
        // Seeded with the root's (Priority, Offset) pair so that a link back to the root is not
        // walked a second time.
        HashSet<(long, long)> tupleSet = new HashSet<(long, long)>();
        tupleSet.Add((this.rootNode.Priority, this.rootNode.Offset));
        HashSet<(long, long)> hashSet = tupleSet;
        bool ok = this.ScanDirectory(this.rootNode, 0, hashSet, dictionary1, en1);
        HashSet<(string, long)> tupleSet2 = new HashSet<(string, long)>();
        // en1 can grow while this loop runs, because ScanDirectory below appends newly met
        // subvolumes. Indexing by count therefore picks them up, and a false result stops the
        // loop.
        for (int index = 0; ok && index < en1.Count; ++index)
        {
          StorageNode en2 = en1[index];
          StorageNode en3;
          // Queued nodes always have a subvolumes entry with ParentId >= 0, because ScanDirectory
          // queues only those. When the parent subvolume was reached and loaded, the node is
          // compared against it; otherwise it is scanned like an ordinary directory.
          if (dictionary1.TryGetValue(this.subvolumes[en2.Priority].ParentId, out en3) && en3.Children != null)
          {
            // Path of the parent subvolume's directory, used as the prefix for every entry
            // ScanDeleted reports.
            string container = en3.DefaultTitle + en3.Caption + EndianConverter.PathSeparator.ToString();
            string database = Messages.SubvolumePrefix() + en2.Caption + Messages.ColonSeparator();
            ok = this.ScanDeleted(en2.Priority, en2.Offset, en3, container, database, tupleSet2, 0, new HashSet<long>());
          }
          else
          {
            this.LoadChildren(en2);
            ok = this.ScanDirectory(en2, 0, hashSet, dictionary1, en1);
          }
        }
      }
      catch (Exception ex)
      {
        EndianConverter.Log(Messages.ScanError() + ex.Message);
        EndianConverter.LogException(ex);
        // After a failure the progress handler is told the scan finished with an error. The
        // completed handler below still receives whatever entries were added before the exception.
        this.progressHandler(Messages.ScanFailed(), 100.0, ProgressStage.Finished);
      }
      this.completedHandler(this.GetResults());
      this.progressHandler(Messages.EmptyText(), 100.0, ProgressStage.Finished);
    }

    /// <summary>
    /// Depth-first walk that sets each child's path in DefaultTitle and adds every non-directory
    /// with AddEntry. Directories that belong to a linked subvolume are diverted to
    /// subContainerWork instead of being descended into; returns false only when the progress
    /// handler asks to stop.
    /// </summary>
    private bool ScanDirectory(
      StorageNode parentEntry,
      int depth,
      HashSet<(long, long)> visitedDirectories,
      Dictionary<long, StorageNode> subContainerLookup,
      List<StorageNode> subContainerWork)
    {
      if (parentEntry.Children == null)
        return true;
      // Nesting deeper than 64 levels is silently cut off but still counts as success.
      if (depth > 64 /*0x40*/)
        return true;
      for (int index = 0; index < parentEntry.Children.Count; ++index)
      {
        StorageNode child = (StorageNode) parentEntry.Children[index];
        child.DefaultTitle = parentEntry.DefaultTitle + parentEntry.Caption + EndianConverter.PathSeparator.ToString();
        if (this.IsDirectory((FolderItem) child))
        {
          // A (subvolume, inode) pair is descended into at most once, which stops cycles and
          // repeated paths through the same directory.
          if (visitedDirectories.Add((child.Priority, child.Offset)))
          {
            if (child.Priority != parentEntry.Priority)
            {
              InodeInfo info;
              // Only subvolumes that LinkSnapshots linked to a parent have ParentId >= 0; all
              // other subvolume roots are recorded in the lookup and scanned in place.
              if (this.subvolumes.TryGetValue(child.Priority, out info) && info.ParentId >= 0L)
              {
                subContainerWork.Add(child);
                continue;
              }
              subContainerLookup[child.Priority] = child;
            }
            if (this.IsReportingProgress())
            {
              // Progress is the child's position within this directory, for example index 3 of 12
              // children gives 25 percent.
              double percent = (double) index * 100.0 / (double) parentEntry.Children.Count;
              if (!this.progressHandler(Messages.ScanningPrefix() + child.Caption, percent, ProgressStage.Running))
                return false;
            }
            this.LoadChildren((FolderItem) child);
            if (!this.ScanDirectory(child, depth + 1, visitedDirectories, subContainerLookup, subContainerWork))
              return false;
          }
        }
        else
          this.AddEntry((FolderItem) child);
      }
      return true;
    }

    /// <summary>
    /// Walks a subvolume's directory tree alongside the matching directory of its parent subvolume
    /// (current) and reports entries found only in the subvolume. Recursion is bounded by depth 64
    /// and by tonPointersFollowed, which holds each directory inode id at most once.
    /// </summary>
    private bool ScanDeleted(
      long tonId,
      long tonAddress,
      StorageNode current,
      string container,
      string database,
      HashSet<(string Name, long FileId)> deletedFiles,
      int depth,
      HashSet<long> tonPointersFollowed)
    {
      if (depth > 64 /*0x40*/ || !tonPointersFollowed.Add(tonAddress))
        return true;
      // Parent children indexed by name; TryAdd keeps the first entry when names repeat.
      Dictionary<string, StorageNode> dictionary = new Dictionary<string, StorageNode>();
      List<FolderItem> source = current != null ? current.Children : (List<FolderItem>) null;
      if (source == null)
        source = new List<FolderItem>();
      foreach (FolderItem item in source)
        dictionary.TryAdd(item.Caption, (StorageNode) item);
      List<(string, long)> valueTupleList = new List<(string, long)>();
      // Looks up this directory's inode inside the subvolume's own tree, to compare it with the
      // inode stored on the parent's node.
      IndexEntry inodeEntry = this.FindItem(this.GetFsTree(tonId), new ApfsKey()
      {
        ObjectId = tonAddress,
        KeyType = ItemType2.InodeItem,
        Offset = 0L
      });
      bool unchanged = false;
      // When the inode matches the parent's, the directory is taken as unchanged. Its
      // subdirectories are taken from the parent's loaded children and none of its records are
      // read.
      if (current?.Children != null && current.Category.HasValue && inodeEntry != null)
      {
        ContainerSuperblock2 known = current.Category.GetValueOrDefault();
        // 160 bytes is the minimum inode record length accepted before parsing.
        if (inodeEntry.Data != null && inodeEntry.Data.Length >= 160 /*0xA0*/ && BtrfsFileSystem.SameInode(ContainerSuperblock2.Read(inodeEntry.Data), known))
        {
          foreach (StorageNode en in dictionary.Values)
          {
            if (this.IsDirectory((FolderItem) en) && en.Priority == current.Priority)
              valueTupleList.Add((en.Caption, en.Offset));
          }
          unchanged = true;
        }
      }
      if (!unchanged)
      {
        // Changed or unmatched directory: every record is read from the subvolume's tree.
        foreach (DirectoryRecord ctimeEntry in this.ReadDirectory(tonId, tonAddress))
        {
          if (ctimeEntry.Key.KeyType != ItemType2.InodeItem)
            continue;
          // Records of Kind Level.Standard are queued for recursion by object id; all other
          // records are candidates for reporting.
          if (ctimeEntry.Kind == Level.Standard)
          {
            valueTupleList.Add((ctimeEntry.Name, ctimeEntry.Key.ObjectId));
          }
          else
          {
            StorageNode existing;
            // A candidate is skipped when the parent already has a non-directory of the same name.
            // It is reported when the name is new or the parent's entry of that name is a
            // directory.
            if (!dictionary.TryGetValue(ctimeEntry.Name, out existing) || this.IsDirectory((FolderItem) existing))
            {
              StorageNode en1 = this.CreateNode(tonId, ctimeEntry);
              if (en1 != null)
              {
                en1.DefaultTitle = container;
                // Deduplicated on path plus disk offset across all subvolumes in one scan, so the
                // same file seen in several subvolumes is added once.
                if (deletedFiles.Add((container + en1.Caption, en1.TotalBytes)))
                {
                  ((DiskViewModel) en1).SetExpanded(true);
                  this.AddEntry((FolderItem) en1);
                }
              }
            }
          }
        }
      }
      for (int index = 0; index < valueTupleList.Count; ++index)
      {
        var valueTuple = valueTupleList[index];
        string name = valueTuple.Item1;
        long fileId = valueTuple.Item2;
        if (this.IsReportingProgress())
        {
          double percent = (double) index * 100.0 / (double) valueTupleList.Count;
          if (!this.progressHandler(database + name, percent, ProgressStage.Running))
            return false;
        }
        StorageNode en;
        dictionary.TryGetValue(name, out en);
        // Recursion continues with the parent's same-named directory as the comparison point, or
        // with null when there is none; in that case every file below is a candidate.
        StorageNode current1 = en == null || !this.IsDirectory((FolderItem) en) ? (StorageNode) null : en;
        string container1 = container + name + EndianConverter.PathSeparator.ToString();
        if (!this.ScanDeleted(tonId, fileId, current1, container1, database, deletedFiles, depth + 1, tonPointersFollowed))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Two inode records count as the same when these id, size and two timestamp fields (seconds
    /// and nanoseconds) all match.
    /// </summary>
    private static bool SameInode(ContainerSuperblock2 e, ContainerSuperblock2 j)
    {
      return e.ObjectId == j.ObjectId && e.TransactionId == j.TransactionId && e.ReaperId == j.ReaperId && e.ContainerSize == j.ContainerSize && e.MountedAt.Seconds == j.MountedAt.Seconds && e.MountedAt.Nanoseconds == j.MountedAt.Nanoseconds && e.ModifiedAt.Seconds == j.ModifiedAt.Seconds && e.ModifiedAt.Nanoseconds == j.ModifiedAt.Nanoseconds;
    }

    /// <summary>
    /// Returns the node at a logical address, or null when the address is unmapped, the read
    /// throws, or the parsed node reports a different address.
    /// </summary>
    private BTreeNode2 ReadNode(long e)
    {
      BTreeNode2 j;
      if (this.nodeCache.TryGetValue(e, out j))
        return j;
      long k = this.extentMap.Translate(e);
      if (k < 0L)
      {
        EndianConverter.Log(Messages.UnmappedNode() + e.ToString(Messages.HexFormat()) + Messages.UnmappedNodeSuffix());
        return (BTreeNode2) null;
      }
      try
      {
        byte[] numArray = new byte[this.GetClusterSize()];
        lock (this.GetReader())
        {
          this.GetReader().Seek(this.GetStartOffset() + k);
          this.GetReader().Read(numArray, 0, this.GetClusterSize());
        }
        BTreeNode2 node = BTreeNode2.Parse(numArray, k);
        // The node's Generation field must equal the requested logical address; a mismatch means
        // the block does not hold the expected node and it is rejected.
        if (node.Header.Generation != e)
        {
          EndianConverter.Log(Messages.NodeAddressMismatch() + e.ToString(Messages.HexFormat()) + Messages.NodeAddressFound() + node.Header.Generation.ToString(Messages.HexFormat()) + Messages.Dot());
          return (BTreeNode2) null;
        }
        this.nodeCache[e] = node;
        return node;
      }
      catch (Exception ex)
      {
        EndianConverter.Log(Messages.NodeReadError() + e.ToString() + Messages.ColonSeparator() + ex.Message);
        EndianConverter.LogException(ex);
      }
      return (BTreeNode2) null;
    }

    /// <summary>
    /// Loads the ranges given by the superblock fields first, then extends the map from the chunk
    /// tree. Reading that tree's nodes needs the first ranges to already be present.
    /// </summary>
    private void LoadChunkMap()
    {
      EndianConverter.Log(Messages.LoadingChunkMap());
      this.extentMap.Load(this.header.Checksum, this.header.KeyCount);
      EndianConverter.Log($"{Messages.ChunkTreeAddress()}{this.header.BackupCatalogOffset.ToString(Messages.HexFormat())}");
      BTreeNode2 node = this.ReadNode(this.header.BackupCatalogOffset);
      if (node != null)
      {
        this.extentMap.LoadNodeTree(node, new Func<long, BTreeNode2>(this.ReadNode), (HashSet<long>) null);
        EndianConverter.Log(Messages.LoadedPrefix() + this.extentMap.RangeCount.ToString() + Messages.ChunksSuffix());
      }
      else
        EndianConverter.Log(Messages.ChunkTreeUnreadable());
    }

    private long TranslateAddress(long virtualAddress) => this.extentMap.Translate(virtualAddress);

    /// <summary>
    /// Records every root item in the tree under its object id and attaches RootBackref offsets as
    /// parent references. Internal nodes are followed only to strictly lower levels and only once
    /// per address.
    /// </summary>
    private void CollectSubvolumes(BTreeNode2 parent, HashSet<long> explored)
    {
      if (parent.IsLeaf)
      {
        foreach (IndexEntry entry in parent.Records)
        {
          ulong objectId = (ulong) entry.Key.ObjectId;
          InodeInfo info;
          // A backref is attached only when its subvolume was already recorded earlier in the
          // traversal.
          if (entry.Key.KeyType == ItemType2.RootBackref && this.subvolumes.TryGetValue(entry.Key.ObjectId, out info))
            info.ParentRefs.Add(entry.Key.Offset);
          // Accepted ids are 5 and the range 256 through 0xFFFFFFFFFFFFFF00, compared as unsigned.
          if (entry.Key.KeyType == ItemType2.RootItem && entry.Data != null && (objectId == 5UL || objectId >= 256UL /*0x0100*/ && objectId <= 0xFFFFFFFFFFFFFF00UL))
          {
            try
            {
              this.subvolumes[entry.Key.ObjectId] = new InodeInfo()
              {
                ObjectId = entry.Key.ObjectId,
                InodeData = VolumeSuperblock.Read(entry.Data)
              };
            }
            catch (Exception ex)
            {
              EndianConverter.Log(Messages.RootItemError() + entry.Key.ObjectId.ToString() + Messages.ColonSeparator() + ex.Message);
            }
          }
        }
      }
      else
      {
        foreach (LeafEntry child in parent.LeafEntries)
        {
          if (explored.Add(child.ValueOffset))
          {
            BTreeNode2 node = this.ReadNode(child.ValueOffset);
            // Requiring a lower level guarantees that the descent ends even when a child pointer
            // leads back up the tree.
            if (node != null && node.Header.Level < parent.Header.Level)
              this.CollectSubvolumes(node, explored);
          }
        }
      }
    }

    /// <summary>
    /// For each subvolume flagged IsRestricted, looks up another unflagged subvolume whose
    /// VolumeUuid equals its ChangeUuid and stores that one's id in ParentId. Subvolumes with an
    /// empty VolumeUuid cannot be matched, and for duplicate UUIDs the first one seen wins.
    /// </summary>
    private void LinkSnapshots()
    {
      Dictionary<Guid, InodeInfo> dictionary = new Dictionary<Guid, InodeInfo>();
      foreach (InodeInfo info in this.subvolumes.Values)
      {
        Guid uuid = new Guid(info.InodeData.VolumeUuid);
        if (uuid != Guid.Empty)
          dictionary.TryAdd(uuid, info);
      }
      foreach (InodeInfo info1 in this.subvolumes.Values)
      {
        InodeInfo info2;
        if (info1.InodeData.IsRestricted && dictionary.TryGetValue(new Guid(info1.InodeData.ChangeUuid), out info2) && info2 != info1 && !info2.InodeData.IsRestricted)
          info1.ParentId = info2.ObjectId;
      }
    }

    /// <summary>
    /// Resolves a subvolume id to its tree root through the root item's IncompatFeatures address.
    /// </summary>
    private BTreeNode2 GetFsTree(long tonId)
    {
      BTreeNode2 node;
      if (this.treeCache.TryGetValue(tonId, out node))
        return node;
      InodeInfo info;
      node = this.subvolumes.TryGetValue(tonId, out info) ? this.ReadNode(info.InodeData.IncompatFeatures) : (BTreeNode2) null;
      if (node == null)
        EndianConverter.Log(Messages.FsTreeMissing() + tonId.ToString());
      this.treeCache[tonId] = node;
      return node;
    }

    /// <summary>
    /// Single-path descent to the leaf that may hold key. At each level the last child whose
    /// separator key is &lt;= key is chosen, for example separators 100, 300 and 500 with key 350
    /// choose the child under 300. If even the first separator is larger, the first child is used.
    /// </summary>
    private IndexEntry FindItem(BTreeNode2 leaf, ApfsKey key)
    {
      BTreeNode2 next;
      for (BTreeNode2 child = leaf; child != null; child = next)
      {
        if (child.IsLeaf)
          return child.FindRecord(key);
        long childAddress = -1;
        for (int index = 0; index < child.LeafEntries.Count && child.LeafEntries[index].Key.CompareKeys(key) <= 0; ++index)
          childAddress = child.LeafEntries[index].ValueOffset;
        if (childAddress == -1L && child.LeafEntries.Count > 0)
          childAddress = child.LeafEntries[0].ValueOffset;
        // A zero or negative child address ends the search with no result.
        if (childAddress <= 0L)
          return (IndexEntry) null;
        next = this.ReadNode(childAddress);
        // Each step must go strictly down a level, otherwise the search stops and returns null.
        if (next == null || next.Header.Level >= child.Header.Level)
          return (IndexEntry) null;
      }
      return (IndexEntry) null;
    }

    /// <summary>
    /// Depth-first search over the root tree for the first root item whose tree holds file system
    /// items, as judged by ContainsFsItems. Errors on one candidate are logged and the search
    /// continues.
    /// </summary>
    private BTreeNode2 FindFsTree(BTreeNode2 rootNode, HashSet<long> explored = null)
    {
      if (explored == null)
        explored = new HashSet<long>();
      if (rootNode.IsLeaf)
      {
        EndianConverter.Log(Messages.LeafItemCount() + rootNode.Records.Count.ToString() + Messages.LeafItemCountSuffix());
        foreach (IndexEntry entry in rootNode.Records)
        {
          EndianConverter.Log(Messages.LeafItemPrefix() + entry.Key.ObjectId.ToString() + Messages.LeafItemType() + entry.Key.KeyType.ToString() + Messages.LeafItemOffset() + entry.Key.Offset.ToString());
          if (entry.Key.KeyType == ItemType2.RootItem && entry.Data != null)
          {
            try
            {
              VolumeSuperblock rootItem = VolumeSuperblock.Read(entry.Data);
              BTreeNode2 node = this.ReadNode(rootItem.IncompatFeatures);
              if (node != null)
              {
                EndianConverter.Log(Messages.CandidateFsTree() + rootItem.IncompatFeatures.ToString(Messages.HexFormat()) + Messages.CandidateRootId() + entry.Key.ObjectId.ToString());
                if (this.ContainsFsItems(node, new HashSet<long>()))
                  return node;
              }
            }
            catch (Exception ex)
            {
              EndianConverter.Log(Messages.CandidateError() + entry.Key.ObjectId.ToString() + Messages.ColonSeparator() + ex.Message);
            }
          }
        }
      }
      else
      {
        foreach (LeafEntry child in rootNode.LeafEntries)
        {
          try
          {
            if (!explored.Add(child.ValueOffset))
              continue;
            BTreeNode2 node = this.ReadNode(child.ValueOffset);
            if (node != null && node.Header.Level < rootNode.Header.Level)
            {
              BTreeNode2 found = this.FindFsTree(node, explored);
              if (found != null)
                return found;
            }
          }
          catch (Exception ex)
          {
            EndianConverter.Log(Messages.FsTreeSearchError() + ex.Message);
          }
        }
      }
      return (BTreeNode2) null;
    }

    /// <summary>
    /// Cheap probe: on each internal level only the first three children are examined. A tree whose
    /// matching items sit further right is reported as having none.
    /// </summary>
    private bool ContainsFsItems(BTreeNode2 treeNode, HashSet<long> explored)
    {
      if (treeNode.IsLeaf)
      {
        foreach (IndexEntry entry in treeNode.Records)
        {
          if (entry.Key.KeyType == ItemType2.InodeItem || entry.Key.KeyType == ItemType2.InodeRef || entry.Key.KeyType == ItemType2.XattrItem)
            return true;
        }
      }
      else
      {
        for (int index = 0; index < Math.Min(3, treeNode.LeafEntries.Count); ++index)
        {
          try
          {
            if (!explored.Add(treeNode.LeafEntries[index].ValueOffset))
              continue;
            BTreeNode2 node = this.ReadNode(treeNode.LeafEntries[index].ValueOffset);
            if (node != null && node.Header.Level < treeNode.Header.Level && this.ContainsFsItems(node, explored))
              return true;
          }
          catch
          {
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Appends records to the existing list without clearing it; LoadChildren calls it only when
    /// the list is empty.
    /// </summary>
    private void LoadEntries(StorageNode parentEntry)
    {
      StorageNode en = parentEntry;
      if (en.Children == null)
        en.Children = new List<FolderItem>();
      foreach (DirectoryRecord ctimeEntry in this.ReadDirectory(parentEntry.Priority, parentEntry.Offset))
      {
        StorageNode en1 = this.CreateNode(parentEntry.Priority, ctimeEntry);
        if (en1 != null)
          parentEntry.Children.Add((FolderItem) en1);
      }
    }

    /// <summary>
    /// Returns the named records of one directory. DirIndex items are preferred and DirItem items
    /// are used only when there are none; "." and ".." are dropped. A negative address, as used by
    /// placeholder nodes, gives an empty list.
    /// </summary>
    private List<DirectoryRecord> ReadDirectory(long tonId, long address)
    {
      List<DirectoryRecord> ctimeEntries = new List<DirectoryRecord>();
      if (address < 0L)
        return ctimeEntries;
      try
      {
        BTreeNode2 tree = this.GetFsTree(tonId);
        List<IndexEntry> source = this.FindItems(tree, address, ItemType2.DirIndex);
        if (source.Count == 0)
          source = this.FindItems(tree, address, ItemType2.DirItem);
        foreach (IndexEntry nodeStream in source)
        {
          if (nodeStream.Data != null && nodeStream.Data.Length != 0)
          {
            try
            {
              DirectoryRecord record = DirectoryRecord.Read(nodeStream.Data);
              if (!string.IsNullOrEmpty(record.Name) && record.Name != Messages.Dot() && record.Name != Messages.DotDot())
                ctimeEntries.Add(record);
            }
            catch (Exception ex)
            {
              EndianConverter.Log(Messages.EntryReadError() + ex.Message);
            }
          }
        }
      }
      catch (Exception ex)
      {
        EndianConverter.Log(Messages.DirectoryReadError() + address.ToString() + Messages.ColonSeparator() + ex.Message);
        EndianConverter.LogException(ex);
      }
      return ctimeEntries;
    }

    /// <summary>
    /// Builds a node for one directory record, or returns null when the referenced subvolume or
    /// inode cannot be found or parsing throws.
    /// </summary>
    private StorageNode CreateNode(long tonId, DirectoryRecord ctimeEntry)
    {
      try
      {
        long num = ctimeEntry.Key.ObjectId;
        // A RootItem key means the record points at another subvolume rather than an inode in this
        // tree.
        if (ctimeEntry.Key.KeyType == ItemType2.RootItem)
        {
          InodeInfo info;
          if (!this.subvolumes.TryGetValue(ctimeEntry.Key.ObjectId, out info))
          {
            EndianConverter.Log(Messages.SubvolumeMissing() + ctimeEntry.Name + Messages.OpenParen() + ctimeEntry.Key.ObjectId.ToString() + Messages.CloseParen());
            return (StorageNode) null;
          }
          // When the subvolume lists parent references and none is the current tree, it is shown
          // as an empty directory with Offset -1, so it can never load entries.
          if (info.ParentRefs.Count > 0 && !info.ParentRefs.Contains(tonId))
            return new StorageNode(this)
            {
              Priority = tonId,
              Offset = -1L,
              Type = 2,
              Caption = ctimeEntry.Name,
              TotalBytes = this.GetStartOffset(),
              Children = new List<FolderItem>()
            };
          // Switches to the subvolume's own tree, starting at its ReadOnlyFeatures inode, or at
          // 256 when that field is not positive.
          num = info.InodeData.ReadOnlyFeatures > 0L ? info.InodeData.ReadOnlyFeatures : 256L /*0x0100*/;
          tonId = info.ObjectId;
        }
        StorageNode entry = new StorageNode(this)
        {
          Priority = tonId,
          Offset = num,
          Type = (byte) ctimeEntry.Kind,
          Caption = ctimeEntry.Name,
          TotalBytes = this.GetStartOffset()
        };
        BTreeNode2 tree = this.GetFsTree(tonId);
        ApfsKey key = new ApfsKey()
        {
          ObjectId = num,
          KeyType = ItemType2.InodeItem,
          Offset = 0L
        };
        IndexEntry leaf = this.FindItem(tree, key);
        if (leaf == null || leaf.Data == null || leaf.Data.Length == 0)
        {
          EndianConverter.Log(Messages.InodeMissing() + ctimeEntry.Name + Messages.InodeMissingId() + num.ToString() + Messages.CloseParen());
          return (StorageNode) null;
        }
        ContainerSuperblock2 inode = ContainerSuperblock2.Read(leaf.Data);
        entry.Category = new ContainerSuperblock2?(inode);
        // The inode item's own location on disk becomes the entry's offset until LoadExtents finds
        // a data extent.
        if (leaf.FileOffset >= 0L)
          entry.TotalBytes = this.GetStartOffset() + leaf.FileOffset;
        entry.Size = inode.ContainerSize;
        entry.ModifiedOn = inode.MountedAt.ToDateTime();
        entry.AccessedOn = inode.CreatedAt.ToDateTime();
        entry.CreatedOn = inode.UnmountedAt.ToDateTime();
        // Extent records are loaded only when the inode reports HasExtraFlag; otherwise Children2
        // stays null and ExtractEntry writes only zeros.
        if (inode.HasExtraFlag)
          this.LoadExtents(tree, entry);
        return entry;
      }
      catch (Exception ex)
      {
        EndianConverter.Log(Messages.EntryReadError() + ex.Message);
        return (StorageNode) null;
      }
    }

    /// <summary>
    /// Collects every leaf item with the given object id and type. A null tree yields an empty
    /// list.
    /// </summary>
    private List<IndexEntry> FindItems(BTreeNode2 startNode, long address, ItemType2 type)
    {
      List<IndexEntry> nodeStreams = new List<IndexEntry>();
      HashSet<long> explored = new HashSet<long>();
      if (startNode == null)
        return nodeStreams;
      this.CollectItems(startNode, address, type, nodeStreams, explored);
      return nodeStreams;
    }

    /// <summary>
    /// Unlike FindItem, this may descend into several children, because items with one object id
    /// can span neighbouring leaves. explored is keyed by the node's Generation, which ReadNode has
    /// checked equals its address.
    /// </summary>
    private void CollectItems(
      BTreeNode2 node,
      long address,
      ItemType2 address_type,
      List<IndexEntry> filledLeaves,
      HashSet<long> explored)
    {
      if (node == null || explored.Contains(node.Header.Generation))
        return;
      explored.Add(node.Header.Generation);
      if (node.IsLeaf)
      {
        foreach (IndexEntry entry in node.Records)
        {
          if (entry.Key.ObjectId == address && entry.Key.KeyType == address_type)
            filledLeaves.Add(entry);
        }
      }
      else
      {
        ulong num = (ulong) address;
        for (int index = 0; index < node.LeafEntries.Count; ++index)
        {
          LeafEntry child = node.LeafEntries[index];
          // A child is followed when its key is <= the id and the next key is >= the id, or it is
          // the last child. For example, separators 256, 260, 260 and 270 with id 260 follow the
          // first three children.
          if ((ulong) child.Key.ObjectId <= num && (index + 1 >= node.LeafEntries.Count || (ulong) node.LeafEntries[index + 1].Key.ObjectId >= num))
          {
            BTreeNode2 node1 = this.ReadNode(child.ValueOffset);
            if (node1 != null && node1.Header.Level < node.Header.Level)
              this.CollectItems(node1, address, address_type, filledLeaves, explored);
          }
        }
      }
    }

    /// <summary>
    /// Fills Children2 with the file's extent records in order of file offset and moves TotalBytes
    /// to where the first data is found on disk. Records shorter than 21 bytes are skipped.
    /// </summary>
    private void LoadExtents(BTreeNode2 fsTreeNode, StorageNode entry)
    {
      try
      {
        List<IndexEntry> items = this.FindItems(fsTreeNode, entry.Offset, ItemType2.ExtentData);
        StorageNode en = entry;
        if (en.Children2 == null)
          en.Children2 = new List<ExtendedRecord>();
        bool flag = false;
        foreach (IndexEntry nodeStream in items.OrderBy<IndexEntry, long>((Func<IndexEntry, long>) (x => x.Key.Offset)))
        {
          if (nodeStream.Data != null && nodeStream.Data.Length >= 21)
          {
            ExtendedRecord extent = ExtendedRecord.Read(nodeStream.Data);
            // Changed carries the extent's starting position in the file, taken from the key
            // offset; ExtractEntry uses it to place the data.
            extent.Changed = nodeStream.Key.Offset;
            if (!flag && extent.IsIndirect && extent.Size > 0L)
            {
              // For Type 0 the extent's Created offset is added to its Size address before
              // translation; for other types only the Size address is translated.
              long num = this.TranslateAddress(extent.Size + (extent.Type == (byte) 0 ? extent.Created : 0L));
              if (num >= 0L)
              {
                entry.TotalBytes = this.GetStartOffset() + num;
                flag = true;
              }
            }
            else if (!flag && extent.IsInline && nodeStream.FileOffset >= 0L)
            {
              // An inline extent's data follows its 21-byte record inside the leaf, so the offset
              // points 21 bytes past the item's position.
              entry.TotalBytes = this.GetStartOffset() + nodeStream.FileOffset + 21L;
              flag = true;
            }
            entry.Children2.Add(extent);
          }
        }
      }
      catch (Exception ex)
      {
        EndianConverter.Log(Messages.ExtentReadError() + entry.Offset.ToString() + Messages.ColonSeparator() + ex.Message);
      }
    }

    public override void ProcessRawSector(long e, byte[] j, int k)
    {
    }

    /// <summary>
    /// Writes the file's bytes to stream2 extent by extent, up to its Size or SizeLimitInBytes,
    /// whichever is smaller. Holes before or between extents and any tail not covered become zeros;
    /// errors are logged and leave the stream partly written.
    /// </summary>
    public override void ExtractEntry(FolderItem e, Stream stream2, ulong SizeLimitInBytes)
    {
      StorageNode virtualDir = e as StorageNode;
      if (virtualDir == null || this.IsDirectory((FolderItem) virtualDir))
        return;
      // A limit of 0 means no limit; for example Size 10000 with limit 4096 writes 4096 bytes, and
      // limit 20000 writes all 10000.
      long num1 = SizeLimitInBytes > 0UL && SizeLimitInBytes < (ulong) virtualDir.Size ? (long) SizeLimitInBytes : virtualDir.Size;
      long nPosInSum = 0;
      byte num2 = 0;
      try
      {
        foreach (ExtendedRecord extent in virtualDir.Children2 ?? new List<ExtendedRecord>())
        {
          if (nPosInSum >= num1)
            break;
          // A gap before this extent's file offset is filled with zeros; for example Changed 4096
          // at position 0 writes 4096 zeros first.
          if (extent.Changed > nPosInSum)
          {
            long num3 = Math.Min(extent.Changed, num1) - nPosInSum;
            BtrfsFileSystem.EnsureStreamHasLength(stream2, num3);
            nPosInSum += num3;
          }
          long num4 = nPosInSum - extent.Changed;
          // num4 is how far into this extent the output already is; num5 is the extent's length,
          // taken from ParentId for inline extents and from Modified otherwise.
          long num5 = extent.IsInline ? extent.ParentId : extent.Modified;
          if (num4 < num5)
          {
            long length = Math.Min(num5 - num4, num1 - nPosInSum);
            // Only the last failing extent's type is kept, for the single warning logged below.
            if (!this.WriteExtent(extent, num4, length, stream2))
              num2 = extent.Type;
            nPosInSum += length;
          }
        }
        if (nPosInSum < num1)
          BtrfsFileSystem.EnsureStreamHasLength(stream2, num1 - nPosInSum);
        if (num2 != (byte) 0)
          EndianConverter.Log(Messages.DecompressionFailed() + virtualDir.Caption + Messages.CompressionTypeLabel() + num2.ToString() + Messages.DecompressionFailedSuffix());
      }
      catch (Exception ex)
      {
        EndianConverter.Log(Messages.FileReadError() + virtualDir.Caption + Messages.ColonSeparator() + ex.Message);
      }
    }

    /// <summary>
    /// Writes exactly length bytes for the part of one extent that starts relativeStart bytes in,
    /// padding with zeros whenever data is missing. Returns false only when decompression returned
    /// null.
    /// </summary>
    private bool WriteExtent(ExtendedRecord storageItem, long relativeStart, long length, Stream stream2)
    {
      if (storageItem.IsInline || storageItem.Type != (byte) 0)
      {
        // Compressed and inline extents are handled whole: the full payload is read (at most 128
        // KiB), decompressed, and then sliced.
        byte[] destinationArray = storageItem.IsInline ? storageItem.InlineData : this.ReadDiskBytes(storageItem.Size, storageItem.Allocated);
        bool flag = true;
        if (destinationArray != null && storageItem.Type != (byte) 0)
        {
          destinationArray = this.Decompress(storageItem, destinationArray);
          flag = destinationArray != null;
        }
        long num1 = (storageItem.IsInline ? 0L : storageItem.Created) + relativeStart;
        // The copy is clamped to what the buffer holds; for example a 4096-byte buffer with start
        // 4000 and length 200 copies 96 bytes and pads 104 zeros.
        long length1 = destinationArray == null ? 0L : Math.Clamp((long) destinationArray.Length - num1, 0L, length);
        if (length1 > 0L)
          stream2.Write(destinationArray, (int) num1, (int) length1);
        BtrfsFileSystem.EnsureStreamHasLength(stream2, length - length1);
        return flag;
      }
      if (storageItem.IsIndirect && storageItem.Size > 0L)
      {
        // Uncompressed data is read directly from disk at the translated address of extent start
        // plus Created plus relativeStart. If the address is unmapped, zeros are written instead.
        long num2 = this.TranslateAddress(storageItem.Size + storageItem.Created + relativeStart);
        if (num2 < 0L)
        {
          EndianConverter.Log(Messages.UnmappedExtent() + storageItem.Size.ToString(Messages.HexFormat()) + Messages.UnmappedExtentSuffix());
          BtrfsFileSystem.EnsureStreamHasLength(stream2, length);
          return true;
        }
        lock (this.GetReader())
        {
          this.GetReader().Seek(this.GetStartOffset() + num2);
          // Copied in pieces of at most 64 KiB; each CopyTo continues from where the previous one
          // left the reader.
          for (long num3 = 0; num3 < length; num3 += 65536L /*0x010000*/)
          {
            int num4 = (int) Math.Min(65536L /*0x010000*/, length - num3);
            this.GetReader().CopyTo(stream2, (long) num4);
          }
        }
      }
      else
        BtrfsFileSystem.EnsureStreamHasLength(stream2, length);
      return true;
    }

    /// <summary>
    /// Reads up to 128 KiB at a translated logical address; returns null when the address is
    /// unmapped.
    /// </summary>
    private byte[] ReadDiskBytes(long Address, long Length)
    {
      long num = this.TranslateAddress(Address);
      if (num < 0L)
      {
        EndianConverter.Log(Messages.UnmappedExtent() + Address.ToString(Messages.HexFormat()) + Messages.UnmappedExtentSuffix());
        return (byte[]) null;
      }
      byte[] buffer = new byte[Math.Clamp(Length, 0L, 131072L /*0x020000*/)];
      lock (this.GetReader())
      {
        this.GetReader().Seek(this.GetStartOffset() + num);
        this.GetReader().Read(buffer, 0, buffer.Length);
      }
      return buffer;
    }

    /// <summary>
    /// Type 1 is inflated with the zlib decoder into a buffer of any size. Types 2 and 3 decode
    /// into a buffer sized by ParentId, capped at 128 KiB. Any other type returns null, which
    /// WriteExtent reports as a failure.
    /// </summary>
    private byte[] Decompress(ExtendedRecord storageItem, byte[] compressedData)
    {
      if (storageItem.Type == (byte) 1)
      {
        using (MemoryStream stream2 = new MemoryStream())
        {
          ZlibDecompressor.DecompressStream((Stream) new MemoryStream(compressedData), (Stream) stream2);
          return stream2.ToArray();
        }
      }
      else
      {
        if (storageItem.Type != (byte) 2 && storageItem.Type != (byte) 3)
          return (byte[]) null;
        byte[] destination = new byte[Math.Clamp(storageItem.ParentId, 0L, 131072L /*0x020000*/)];
        bool haveBlocksFailedDecompression;
        // Partial failures still return the buffer; undecoded areas stay zero.
        if (storageItem.Type == (byte) 3)
          ChecksummedDecompressor.Decompress((ReadOnlySpan<byte>) compressedData, (Span<byte>) destination, out haveBlocksFailedDecompression, false);
        else
          this.DecompressLzo(compressedData, destination, out haveBlocksFailedDecompression);
        if (haveBlocksFailedDecompression)
          EndianConverter.Log(Messages.DecompressionError() + storageItem.Size.ToString(Messages.HexFormat()) + Messages.DecompressionErrorSuffix());
        return destination;
      }
    }

    /// <summary>
    /// Decodes a payload that starts with a 4-byte little-endian total length, followed by segments
    /// that each have a 4-byte length prefix and fill one page of output. Stops and sets failed
    /// when a prefix or segment would run past the total length.
    /// </summary>
    private void DecompressLzo(byte[] rawPayload, byte[] decompressedData, out bool failed)
    {
      int basePageSize = this.header.Version;
      // The page size is the superblock's Version when it is between 512 and 65536; otherwise it
      // is 4096.
      int num1 = basePageSize >= 512 /*0x0200*/ && basePageSize <= 65536 /*0x010000*/ ? this.header.Version : 4096 /*0x1000*/;
      failed = rawPayload.Length < 4;
      // The total length is capped at the payload size, so bad headers cannot point past the
      // array.
      long num2 = rawPayload.Length < 4 ? 0L : Math.Min((long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawPayload, 0)), (long) rawPayload.Length);
      int num3 = 4;
      for (int index = 0; index < decompressedData.Length; index += num1)
      {
        if (num2 - (long) num3 < 4L)
        {
          failed = true;
          return;
        }
        long num4 = (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawPayload, num3));
        num3 += 4;
        if (num4 > num2 - (long) num3)
        {
          failed = true;
          return;
        }
        bool segmentFailed;
        SpanLzDecoder.Decompress((ReadOnlySpan<byte>) rawPayload.AsSpan<byte>(num3, (int) num4), decompressedData.AsSpan<byte>(index, Math.Min(num1, decompressedData.Length - index)), out segmentFailed);
        failed |= segmentFailed;
        num3 += (int) num4;
        // A length prefix never straddles a page: with 4096-byte pages and position 4094 only 2
        // bytes remain, so the position jumps to 4096.
        if (num1 - num3 % num1 < 4)
          num3 += num1 - num3 % num1;
      }
    }

    /// <summary>
    /// Writes length zero bytes to the stream in chunks of at most 64 KiB; a length of 0 writes
    /// nothing.
    /// </summary>
    private static void EnsureStreamHasLength(Stream stream, long length)
    {
      byte[] buffer = new byte[(int) Math.Min(length, 65536L /*0x010000*/)];
      for (long index = 0; index < length; index += buffer.LongLength)
        stream.Write(buffer, 0, (int) Math.Min((long) buffer.Length, length - index));
    }

    /// <summary>
    /// The path is the parent folder prefix that the scan stored in DefaultTitle, not including the
    /// entry's own name.
    /// </summary>
    public override string GetPath(FolderItem j) => (j as StorageNode)?.DefaultTitle ?? Messages.EmptyText();

    /// <summary>
    /// Type 2 marks directories throughout this class, including the placeholder nodes built by
    /// CreateNode.
    /// </summary>
    public override bool IsDirectory(FolderItem e) => e is StorageNode en && en.Type == 2;

    public override bool IsSymbolicLink(FolderItem e) => e is StorageNode en && en.Type == 7;

    /// <summary>
    /// The link text is read once, up to 4096 bytes, and cached in Name2; non-links and unreadable
    /// targets give an empty string.
    /// </summary>
    public override string GetLinkTarget(FolderItem e)
    {
      StorageNode entry = (StorageNode) e;
      if (this.IsSymbolicLink((FolderItem) entry) && entry.Name2 == null)
        entry.Name2 = this.ReadLinkText((FolderItem) entry, 4096U /*0x1000*/);
      return entry.Name2 ?? Messages.EmptyText();
    }

    /// <summary>
    /// Per-subvolume state gathered from the root tree: the parsed root item, the parent references
    /// from RootBackref items, and the parent id set by LinkSnapshots.
    /// </summary>
    private class InodeInfo
    {
      public long ObjectId;
      public VolumeSuperblock InodeData;
      public readonly HashSet<long> ParentRefs = new HashSet<long>();
      /// <summary>
      /// Stays -1 unless LinkSnapshots links the subvolume to a parent; ScanDirectory treats &gt;=
      /// 0 as the signal to queue it for comparison.
      /// </summary>
      public long ParentId = -1;
    }
  }
}
