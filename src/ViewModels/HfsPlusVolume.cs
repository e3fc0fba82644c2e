/*
 * Presents an HFS Plus volume as a browsable tree and extracts file contents from it. The
 * constructor reads the volume header, opens the catalog B-tree through NtfsVolume, loads the
 * top-level records and locates the private link folders. Those folder ids must be set before any
 * children are collected, because CollectChildren uses them to resolve linked files and folders.
 * The extents-overflow and attributes trees are opened lazily and cached, each with a flag that
 * stops retries after a failure. ScanVolume walks the tree recursively and reports through the
 * progress and completed delegates. File data reads in ReadFromExtents and ExtractEntry hold a
 * lock on the shared reader.
 */
using System;
using DiskDigger;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using App.Errors;
using App.Headers;
using App.Views;
using FormatReaders;
using Imaging;
using Extent2 = App.Headers.Extent2;

namespace ViewModels
{
  public class HfsPlusVolume : TreeWalker
  {
    public VolumeHeader Header;
    public NtfsVolume CatalogTree;

    private uint fileLinksFolderId;

    private uint directoryLinksFolderId;

    private VolumeBase.CompletedHandler completed;

    private VolumeBase.ProgressHandler progress;

    private NtfsVolume attributesTree;

    private bool attributesTreeUnavailable;

    private NtfsVolume extentsTree;

    private bool extentsTreeUnavailable;

    /// <summary>
    /// Adds a handler without taking a lock. The combined delegate is stored only if the field
    /// still holds the snapshot it was built from; otherwise the loop retries with the newer value,
    /// so concurrent additions are not lost.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public override void AddCompletedHandler(VolumeBase.CompletedHandler handler)
    {
      VolumeBase.CompletedHandler current = this.completed;
      VolumeBase.CompletedHandler previous;
      do
      {
        previous = current;
        VolumeBase.CompletedHandler combined = (VolumeBase.CompletedHandler)Delegate.Combine(previous, handler);
        current = System.Threading.Interlocked.CompareExchange(ref this.completed, combined, previous);
      }
      while (current != previous);
    }

    /// <summary>
    /// Uses the same compare-and-swap loop as AddCompletedHandler, here for the progress delegate
    /// that ScanVolume invokes.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    public override void AddProgressHandler(VolumeBase.ProgressHandler handler)
    {
      VolumeBase.ProgressHandler current = this.progress;
      VolumeBase.ProgressHandler previous;
      do
      {
        previous = current;
        VolumeBase.ProgressHandler combined = (VolumeBase.ProgressHandler)Delegate.Combine(previous, handler);
        current = System.Threading.Interlocked.CompareExchange(ref this.progress, combined, previous);
      }
      while (current != previous);
    }

    public HfsPlusVolume(DiskReader reader, long offset) : base(reader, offset)
    {
      this.SetPartitionType(DiskDigger.PartitionType.HFSPlus);
      byte[] buffer = new byte[512];
      // The volume header sits 1024 bytes past base.GetStartOffset(). Every absolute position in this class is
      // built on base.GetStartOffset().
      reader.Seek(base.GetStartOffset() + 1024);
      reader.Read(buffer, 0, 512);
      this.Header = new VolumeHeader(buffer, 0);
      this.SetClusterSize((int)this.Header.BlockSize);
      // The catalog is opened with its full extent list, including any runs held in the
      // extents-overflow tree, so that its nodes can be located wherever they lie on the volume.
      this.CatalogTree = new NtfsVolume(reader, base.GetStartOffset(), this.Header.BlockSize, this.GetCatalogExtents());
      this.CatalogTree.GetRecord(this, this.RootNodeId());
      // In HFS Plus, parent id 1 is the parent of the root folder, so Records receives the root
      // folder record. FindPrivateFolders then reads the root's own children through parent id 2.
      base.CollectRecords(1u, this.Records);
      this.FindPrivateFolders();
      if (this.Records.Count > 0)
      {
        this.VolumeLabel = this.Records[0].Caption;
      }
      // When there is a single root record, the visible list is replaced by the root's children,
      // so browsing starts inside it. If loading them throws or yields none, Records keeps the
      // single root record.
      if (this.Records.Count == 1)
      {
        try
        {
          this.LoadEntryChildren((AttributeRecord)this.Records[0]);
          if (this.Records[0].Children != null && this.Records[0].Children.Count > 0)
          {
            this.Records = this.Records[0].Children;
          }
        }
        catch
        {
        }
      }
    }

    private List<Extent2> GetCatalogExtents()
    {
      // File id 4 and fork type 0 identify the catalog's fork in overflow lookups.
      return this.GetAllExtents(this.Header.CatalogFile, 4u, 0);
    }

    /// <summary>
    /// Adds overflow runs when the inline extents do not cover the fork. For example, inline
    /// extents summing to 900 blocks against a TotalBlocks of 1000 make it ask the overflow tree
    /// for this file id and fork type's runs, starting at block 900. If that tree cannot be opened,
    /// the short inline list is returned.
    /// </summary>
    private List<Extent2> GetAllExtents(ForkData fork, uint fileId, byte forkType = 0)
    {
      List<Extent2> extents = fork.GetExtents();
      long blocks = 0;
      foreach (Extent2 extent in extents)
      {
        blocks += extent.BlockCount;
      }
      if (blocks < fork.TotalBlocks)
      {
        NtfsVolume overflow = this.GetExtentsTree();
        if (overflow != null)
        {
          extents.AddRange(overflow.GetRuns(fileId, forkType, blocks));
        }
      }
      return extents;
    }

    /// <summary>
    /// Treats the extents as consecutive ranges of one logical stream. Example with 4096-byte
    /// blocks, extents (StartBlock 100, 2 blocks) and (StartBlock 500, 1 block), length 12288,
    /// position 6000, count 4000: the first extent spans logical bytes 0 to 8191 and supplies 2192
    /// bytes from volume byte 100×4096+6000. The second spans 8192 to 12287 and supplies the
    /// remaining 1808 bytes from its start. The extents must be in logical order.
    /// </summary>
    private int ReadFromExtents(List<Extent2> extents, long length, long position, byte[] buffer, int count)
    {
      // Clamps the request so it never reaches past length. Length 10000, position 9000 and count
      // 4096 give 1000; a position at or beyond length gives 0.
      count = (int)Math.Max(0L, Math.Min(count, length - position));
      int read = 0;
      long extentStart = 0L;
      // Both calls on base.GetReader() for one extent stay inside this lock, so callers sharing the lock
      // cannot interleave between them.
      lock (base.GetReader())
      {
        foreach (Extent2 extent in extents)
        {
          long extentLength = extent.BlockCount * this.Header.BlockSize;
          long current = position + read;
          if (read < count && current >= extentStart && current < extentStart + extentLength)
          {
            int chunk = (int)Math.Min(count - read, (long)(extentStart + extentLength) - (long)current);
            base.GetReader().Seek(base.GetStartOffset() + extent.StartBlock * this.Header.BlockSize + (current - extentStart));
            base.GetReader().Read(buffer, read, chunk);
            read += chunk;
          }
          extentStart += extentLength;
        }
        return read;
      }
    }

    /// <summary>
    /// Among the root's children, each folder whose IsIndexStream is set is a private link folder.
    /// The one whose caption matches the expected name becomes the file-link folder, and any other
    /// becomes the directory-link folder.
    /// </summary>
    private void FindPrivateFolders()
    {
      List<FolderItem> list = new List<FolderItem>();
      base.CollectRecords(2u, list);
      foreach (FolderItem item in list)
      {
        if (item is StreamAttribute folder && folder.IsIndexStream)
        {
          if (folder.Caption == Framework.Messages.Iy().Replace(Framework.Messages.BN(), Framework.Messages.aC()))
          {
            this.fileLinksFolderId = folder.Id;
          }
          else
          {
            this.directoryLinksFolderId = folder.Id;
          }
        }
      }
    }

    /// <summary>
    /// Collects a folder's children and rewrites them in place: private link folders are dropped,
    /// and linked files and folders are resolved. For every other file, its compression header is
    /// loaded.
    /// </summary>
    private void CollectChildren(uint parentId, List<FolderItem> items)
    {
      base.CollectRecords(parentId, items);
      // The loop runs backwards so that RemoveAt does not shift entries that have not yet been
      // visited.
      for (int i = items.Count - 1; i >= 0; i--)
      {
        if (items[i] is StreamAttribute folder && folder.IsIndexStream)
        {
          items.RemoveAt(i);
          continue;
        }
        if (!(items[i] is IndexAttribute file))
        {
          continue;
        }
        try
        {
          // A linked file is resolved by name inside the file-link folder, using a prefix plus its
          // node id. The entry keeps its own caption but points NextIndex at the target and copies
          // the target's size and timestamps, so listing and extraction both use the target's
          // data.
          if (file.IsExpanded && this.fileLinksFolderId != 0 && this.FindRecord(this.fileLinksFolderId, Framework.Messages.IZ() + file.Timestamps.NodeId.ToString()) is IndexAttribute target)
          {
            this.LoadCompression(target);
            file.NextIndex = target;
            file.Size = target.Size;
            file.CreatedOn = target.CreatedOn;
            file.ModifiedOn = target.ModifiedOn;
            file.AccessedOn = target.AccessedOn;
            continue;
          }
          // A linked folder is replaced in the list by the child of the matching directory-link
          // record that has the same caption.
          if (file.IsSelected() && this.directoryLinksFolderId != 0 && this.FindRecord(this.directoryLinksFolderId, Framework.Messages.iA() + file.Timestamps.NodeId.ToString()) is StreamAttribute linkedFolder)
          {
            items[i] = linkedFolder.FindChild(file.Caption);
            continue;
          }
          this.LoadCompression(file);
        }
        catch (Exception ex)
        {
          // Failures are logged per item, so one bad entry does not stop the rest of the listing.
          EndianConverter.Log(Framework.Messages.aic() + file.Caption + Framework.Messages.BQ() + ex.Message);
        }
      }
    }

    /// <summary>
    /// Runs only for items flagged through Description that have no header yet, so repeated calls
    /// do nothing. On success, the non-null Catalog later switches extraction and fork selection to
    /// the compressed path, and Size becomes the uncompressed size.
    /// </summary>
    private void LoadCompression(IndexAttribute item)
    {
      if (!item.Description || item.Catalog != null)
      {
        return;
      }
      byte[] data = this.ReadAttribute(item.Id, Framework.Messages.IY());
      if (data != null)
      {
        CompressedStreamHeader header = CompressedStreamHeader.Parse(data);
        if (header != null)
        {
          item.Catalog = header;
          item.Size = header.UncompressedSize;
        }
      }
    }

    /// <summary>
    /// Descends the catalog B-tree for the record keyed by parent id and name, and returns null on
    /// a miss, on an unexpected node kind or when the descent limit is reached.
    /// </summary>
    private AttributeRecord FindRecord(uint parentId, string name)
    {
      // A clustersPerRecord value of 188 selects ordinal, case-sensitive name comparison; any
      // other value lowercases both names first. This must match the order the tree was built in,
      // or the descent takes the wrong branch.
      bool caseSensitive = this.CatalogTree.Header.clustersPerRecord == 188;
      HashSet<int> visited = new HashSet<int>();
      int nodeId = this.RootNodeId();
      // visited stops node cycles, and the count test caps the descent at 65 nodes.
      while (visited.Count <= 64 && visited.Add(nodeId))
      {
        App.Views.FileRecord node = this.CatalogTree.GetRecord(this, nodeId);
        if (node.Header.Kind == NodeKind.Leaf)
        {
          foreach (NodeEntry entry in node.Entries)
          {
            if (entry != null && CompareEntry(entry, parentId, name, caseSensitive) == 0 && (entry.PrimaryRecord ?? entry.SecondaryRecord) is AttributeRecord result)
            {
              return result;
            }
          }
          return null;
        }
        if (node.Header.Kind != 0)
        {
          return null;
        }
        // In an index node, the last child whose key is not greater than the target is followed.
        // Keys (2,"a"), (2,"m"), (5,"b") with target (2,"q") lead into the child of (2,"m"). A
        // target below the first key returns null.
        NodeEntry candidate = null;
        foreach (NodeEntry child in node.Entries)
        {
          if (child != null && child.ChildNodeId != 0)
          {
            if (CompareEntry(child, parentId, name, caseSensitive) > 0)
            {
              break;
            }
            candidate = child;
          }
        }
        if (candidate == null)
        {
          return null;
        }
        nodeId = (int)candidate.ChildNodeId;
      }
      return null;
    }

    /// <summary>
    /// A TotalBlocks of 0 or a failure to open marks the tree unavailable, so later calls return
    /// null without retrying. File id 8 is used for its overflow lookup.
    /// </summary>
    private NtfsVolume GetAttributesTree()
    {
      if (this.attributesTree == null && !this.attributesTreeUnavailable)
      {
        try
        {
          this.attributesTreeUnavailable = this.Header.AttributesFile.TotalBlocks == 0;
          if (!this.attributesTreeUnavailable)
          {
            this.attributesTree = new NtfsVolume(base.GetReader(), base.GetStartOffset(), this.Header.BlockSize, this.GetAllExtents(this.Header.AttributesFile, 8u));
          }
        }
        catch (Exception ex)
        {
          this.attributesTreeUnavailable = true;
          EndianConverter.Log(Framework.Messages.aiD() + ex.Message);
        }
      }
      return this.attributesTree;
    }

    /// <summary>
    /// Returns a named attribute's value for a file, or null if the tree, the record or its layout
    /// is missing or malformed.
    /// </summary>
    private byte[] ReadAttribute(uint fileId, string attributeName)
    {
      NtfsVolume tree = this.GetAttributesTree();
      if (tree == null)
      {
        return null;
      }
      (byte[], int)? found = tree.FindInRecordChain((byte[] keyData, int keyStart) => HfsPlusVolume.CompareAttributeKey(keyData, keyStart, fileId, attributeName, 0L));
      if (!found.HasValue)
      {
        return null;
      }
      (byte[], int) entry = found.GetValueOrDefault();
      byte[] data = entry.Item1;
      if (data == null)
      {
        return null;
      }
      int keyOffset = entry.Item2;
      // The record follows the key. A key length of 38 at keyOffset 14 puts the record at 14 + 2 +
      // 38 = 54.
      int recordOffset = keyOffset + 2 + EndianConverter.Swap(BitConverter.ToUInt16(data, keyOffset));
      if (recordOffset + 16 > data.Length)
      {
        return null;
      }
      uint recordType = EndianConverter.Swap(BitConverter.ToUInt32(data, recordOffset));
      // Type 16 records carry the value inline: its 4-byte length sits 12 bytes in and the bytes
      // start at 16, and both must fit in the node buffer.
      if (recordType == 16)
      {
        long inlineLength = EndianConverter.Swap(BitConverter.ToUInt32(data, recordOffset + 12));
        if (recordOffset + 16 + inlineLength > data.Length)
        {
          return null;
        }
        return data[(recordOffset + 16)..(int)(recordOffset + 16 + inlineLength)];
      }
      // Apart from type 16, only type 32 is accepted, with an 80-byte fork descriptor 8 bytes into
      // the record.
      if (recordType != 32 || recordOffset + 8 + 80 > data.Length)
      {
        return null;
      }
      ForkData fork = new ForkData(data, recordOffset + 8);
      List<Extent2> extents = fork.GetExtents();
      long blocks = 0L;
      foreach (Extent2 extent in extents)
      {
        blocks += extent.BlockCount;
      }
      // While the extents fall short of TotalBlocks, it fetches type-48 records keyed by the same
      // file id and name and by the block count reached so far. The lambda reads the current
      // blocks value each time. Each record adds up to eight extents. The loop ends on a miss, a
      // malformed record or a pass that adds no blocks.
      while (blocks < fork.TotalBlocks)
      {
        (byte[], int)? next = tree.FindInRecordChain((byte[] keyData, int keyStart) => HfsPlusVolume.CompareAttributeKey(keyData, keyStart, fileId, attributeName, blocks));
        if (!next.HasValue)
        {
          break;
        }
        (byte[], int) nextEntry = next.GetValueOrDefault();
        byte[] nextData = nextEntry.Item1;
        if (nextData == null)
        {
          break;
        }
        int nextKeyOffset = nextEntry.Item2;
        int nextRecordOffset = nextKeyOffset + 2 + EndianConverter.Swap(BitConverter.ToUInt16(nextData, nextKeyOffset));
        if (nextRecordOffset + 8 + 64 > nextData.Length || EndianConverter.Swap(BitConverter.ToUInt32(nextData, nextRecordOffset)) != 48)
        {
          break;
        }
        long previousBlocks = blocks;
        for (int i = 0; i < 8; i++)
        {
          Extent2 extent = new Extent2(nextData, nextRecordOffset + 8 + i * 8);
          if (extent.BlockCount == 0L)
          {
            break;
          }
          extents.Add(extent);
          blocks += extent.BlockCount;
        }
        if (blocks == previousBlocks)
        {
          break;
        }
      }
      // The read is capped at 16777216 bytes (16 MiB) even when LogicalSize is larger, and the
      // result is trimmed to the byte count ReadFromExtents reports.
      byte[] buffer = new byte[(int)Math.Min(fork.LogicalSize, 16777216uL)];
      int read = this.ReadFromExtents(extents, buffer.Length, 0L, buffer, buffer.Length);
      if (read != buffer.Length)
      {
        return buffer[..read];
      }
      return buffer;
    }

    /// <summary>
    /// Orders a stored key against the target by file id, then by UTF-16 name code units, then by
    /// name length, then by start block. After the 2-byte length, the file id is at +4, the start
    /// block at +8, the name length at +12 and the name at +14. Keys that are too short or run past
    /// the buffer compare as smaller. A stored name "abc" against "ab" ties on two units and
    /// returns 1 by length.
    /// </summary>
    private static int CompareAttributeKey(byte[] data, int offset, uint fileId, string name, long startBlock)
    {
      int keyLength = EndianConverter.Swap(BitConverter.ToUInt16(data, offset));
      if (keyLength < 12 || offset + 2 + keyLength > data.Length)
      {
        return -1;
      }
      uint keyFileId = EndianConverter.Swap(BitConverter.ToUInt32(data, offset + 4));
      if (keyFileId != fileId)
      {
        if (keyFileId >= fileId)
        {
          return 1;
        }
        return -1;
      }
      int nameLength = EndianConverter.Swap(BitConverter.ToUInt16(data, offset + 12));
      // The name must fit inside the key length. Name length 10 needs 14 + 20 = 34 bytes, so a key
      // length below 32 is rejected.
      if (14 + 2 * nameLength > 2 + keyLength)
      {
        return -1;
      }
      for (int i = 0; i < nameLength && i < name.Length; i++)
      {
        int result = EndianConverter.Swap(BitConverter.ToUInt16(data, offset + 14 + 2 * i)).CompareTo((ushort)name[i]);
        if (result != 0)
        {
          return result;
        }
      }
      if (nameLength != name.Length)
      {
        return nameLength.CompareTo(name.Length);
      }
      return ((long)EndianConverter.Swap(BitConverter.ToUInt32(data, offset + 8))).CompareTo(startBlock);
    }

    /// <summary>
    /// Built from the inline extents only. Going through GetAllExtents would call back into this
    /// method while extentsTree is still null and recurse without end. Failure is logged and
    /// remembered, so callers get null from then on.
    /// </summary>
    private NtfsVolume GetExtentsTree()
    {
      if (this.extentsTree == null && !this.extentsTreeUnavailable)
      {
        try
        {
          this.extentsTree = new NtfsVolume(base.GetReader(), base.GetStartOffset(), this.Header.BlockSize, this.Header.ExtentsFile.GetExtents());
        }
        catch (Exception ex)
        {
          this.extentsTreeUnavailable = true;
          EndianConverter.Log(Framework.Messages.aid() + ex.Message);
        }
      }
      return this.extentsTree;
    }

    public override void LoadChildren(FolderItem item)
    {
      if (item is StreamAttribute folder)
      {
        this.LoadEntryChildren(folder);
      }
    }

    public override NodeBase GetNode(int nodeId)
    {
      return this.CatalogTree.GetRecord(this, nodeId);
    }

    [System.Runtime.CompilerServices.SpecialName]
    protected override int RootNodeId()
    {
      // The catalog header's MftStartCluster field supplies the root node number, and every
      // FindRecord descent starts from it.
      return (int)this.CatalogTree.Header.MftStartCluster;
    }

    public void LoadEntryChildren(AttributeRecord record)
    {
      record.Children = new List<FolderItem>();
      this.CollectChildren(record.Id, record.Children);
    }

    /// <summary>
    /// Errors from the walk are logged, not rethrown. completed is then called with GetResults even
    /// when the walk threw, and progress reports Finished.
    /// </summary>
    public override void ScanVolume()
    {
      this.progress(Framework.Messages.aC(), 0.0, ProgressStage.Started);
      try
      {
        this.ResetEntries();
        this.ScanFolders(this.Records, Framework.Messages.aC(), 0, new HashSet<uint>(), new HashSet<uint>());
      }
      catch (Exception ex)
      {
        EndianConverter.Log(Framework.Messages.aiE() + ex.Message);
        EndianConverter.LogException(ex);
      }
      this.completed(this.GetResults());
      this.progress(Framework.Messages.aC(), 100.0, ProgressStage.Finished);
    }

    /// <summary>
    /// Returns false only when the progress handler cancels. That false propagates through every
    /// level, and ScanVolume stops walking.
    /// </summary>
    private bool ScanFolders(List<FolderItem> items, string path, int depth, HashSet<uint> visited, HashSet<uint> openLinks)
    {
      // Beyond depth 64 a branch is skipped, but true is returned so its siblings are still
      // scanned.
      if (depth > 64)
      {
        return true;
      }
      for (int i = 0; i < items.Count; i++)
      {
        AttributeRecord record = (AttributeRecord)items[i];
        // Once inside a linked folder, each item is replaced by what its IsExpanded() call
        // returns, and that value is stored back into the list.
        if (openLinks.Count > 0)
        {
          record = record.IsExpanded();
          items[i] = record;
        }
        record.DefaultTitle = path;
        if (record is StreamAttribute folder)
        {
          HashSet<uint> folderVisited = visited;
          // visited is shared by the whole walk, so a folder id reached twice is scanned once. A
          // linked folder starts a fresh set, so its contents are walked even if seen elsewhere.
          // openLinks skips a linked folder that is already open higher on the current path, which
          // stops link cycles.
          if (folder.IsReplaced)
          {
            if (openLinks.Contains(record.Id))
            {
              continue;
            }
            folderVisited = new HashSet<uint>();
          }
          if (!folderVisited.Add(record.Id))
          {
            continue;
          }
          record.Children = new List<FolderItem>();
          this.CollectChildren(record.Id, record.Children);
          if (this.IsReportingProgress() && !this.progress(Framework.Messages.aax() + record.Caption, (double)i * 100.0 / (double)record.Children.Count, ProgressStage.Running))
          {
            return false;
          }
          try
          {
            if (folder.IsReplaced)
            {
              openLinks.Add(record.Id);
            }
            // A child's path is the parent's path plus its caption and the separator: from the
            // empty root path, "Users" becomes "Users" followed by the separator.
            if (!this.ScanFolders(record.Children, record.DefaultTitle + record.Caption + EndianConverter.PathSeparator, depth + 1, folderVisited, openLinks))
            {
              return false;
            }
          }
          catch (Exception ex)
          {
            EndianConverter.Log(Framework.Messages.aie() + ex.Message);
            EndianConverter.Log(ex.StackTrace);
          }
          finally
          {
            // The id leaves openLinks once its subtree finishes or fails, so a sibling branch may
            // enter the same link again.
            if (folder.IsReplaced)
            {
              openLinks.Remove(record.Id);
            }
          }
        }
        else
        {
          this.AddEntry(record);
        }
      }
      return true;
    }

    /// <summary>
    /// For files reached through a link, data comes from the record in NextIndex. A non-null
    /// Catalog means compressed content: the attribute is read again, and WriteDecompressed pulls
    /// compressed bytes on demand from the AllocationRuns fork through ReadFromExtents, bounded by
    /// that fork's logical size. That fork is looked up in the overflow tree with fork type 255. If
    /// the attribute cannot be read, nothing is written, but the stream is still flushed.
    /// </summary>
    public override void ExtractEntry(FolderItem item, Stream output, ulong maxLength)
    {
      IndexAttribute file = (IndexAttribute)item;
      IndexAttribute target = file.NextIndex ?? file;
      if (target.Catalog != null)
      {
        byte[] data = this.ReadAttribute(target.Id, Framework.Messages.IY());
        if (data != null)
        {
          List<Extent2> compressedExtents = this.GetAllExtents(target.AllocationRuns, target.Id, byte.MaxValue);
          long logicalSize = (long)target.AllocationRuns.LogicalSize;
          target.Catalog.WriteDecompressed(data, (long position, byte[] buffer, int count) => this.ReadFromExtents(compressedExtents, logicalSize, position, buffer, count), logicalSize, output, maxLength);
        }
        output.Flush();
        return;
      }
      List<Extent2> extents = this.GetAllExtents(target.DataRuns, target.Id);
      long remaining = 0L;
      foreach (Extent2 extent in extents)
      {
        remaining += extent.BlockCount * this.Header.BlockSize;
      }
      // The copy length is the extent total capped by Size and by a nonzero maxLength. With
      // 4096-byte blocks, extents of 2 and 1 blocks give 12288 bytes; Size 10000 and maxLength 0
      // then copy 8192 and 1808 bytes.
      if (remaining > file.Size)
      {
        remaining = file.Size;
      }
      if (maxLength > 0 && remaining > (long)maxLength)
      {
        remaining = (long)maxLength;
      }
      lock (base.GetReader())
      {
        foreach (Extent2 extent in extents)
        {
          long position = extent.StartBlock * this.Header.BlockSize + base.GetStartOffset();
          base.GetReader().Seek(position);
          long chunk = extent.BlockCount * this.Header.BlockSize;
          if (chunk > remaining)
          {
            chunk = remaining;
          }
          base.GetReader().CopyTo(output, chunk);
          remaining -= chunk;
          if (remaining <= 0)
          {
            break;
          }
        }
      }
      output.Flush();
    }

    /// <summary>
    /// Returns the absolute byte offset of the first extent of the fork chosen by GetForkData. If
    /// that fork has no first extent, it uses a catalog position computed from ChildCount times the
    /// tree's RecordSize plus LinkCount and converted by ToVolumeOffset. It returns 0 when that
    /// position is negative or when the item is not a file.
    /// </summary>
    public override long GetEntryOffset(FolderItem item)
    {
      if (!(item is IndexAttribute file))
      {
        return 0L;
      }
      IndexAttribute target = file.NextIndex ?? file;
      ForkData fork = GetForkData(target);
      if (fork.Extents != null && fork.Extents.Length != 0 && fork.Extents[0].BlockCount > 0)
      {
        return base.GetStartOffset() + fork.Extents[0].StartBlock * this.Header.BlockSize;
      }
      long offset = this.CatalogTree.ToVolumeOffset((long)target.ChildCount * (long)this.CatalogTree.Header.RecordSize + target.LinkCount);
      if (offset >= 0)
      {
        return offset;
      }
      return 0L;
    }

    /// <summary>
    /// Compressed items, those with a non-null Catalog, locate their data through AllocationRuns;
    /// all others use DataRuns.
    /// </summary>
    private static ForkData GetForkData(IndexAttribute item)
    {
      if (item.Catalog == null)
      {
        return item.DataRuns;
      }
      return item.AllocationRuns;
    }

    /// <summary>
    /// A file counts as fragmented when its chosen fork's second inline extent has a nonzero start
    /// block.
    /// </summary>
    public override bool IsFragmented(FolderItem item)
    {
      if (!(item is IndexAttribute file))
      {
        return false;
      }
      ForkData fork = GetForkData(file.NextIndex ?? file);
      if (fork.Extents == null || fork.Extents.Length < 2)
      {
        return false;
      }
      return fork.Extents[1].StartBlock > 0;
    }

    public override long GetVolumeSize()
    {
      // 4096-byte blocks times 262144 blocks gives 1073741824 bytes.
      return this.Header.BlockSize * this.Header.TotalBlocks;
    }

    public override bool IsDirectory(FolderItem item)
    {
      return item is StreamAttribute;
    }

    public override void WriteProperties(PropertyWriter writer)
    {
      base.WriteProperties(writer);
      this.Header.WriteFields(writer);
      this.CatalogTree.Header.WriteTo(writer);
    }

    /// <summary>
    /// Orders catalog entries by parent id, held in Depth, then by name. Without case sensitivity,
    /// both names are lowercased with the invariant culture before the ordinal comparison.
    /// </summary>
    private static int CompareEntry(NodeEntry entry, uint parentId, string name, bool caseSensitive)
    {
      if (entry.Depth != parentId)
      {
        if (entry.Depth >= parentId)
        {
          return 1;
        }
        return -1;
      }
      if (!caseSensitive)
      {
        return string.CompareOrdinal(entry.Name.ToLowerInvariant(), name.ToLowerInvariant());
      }
      return string.CompareOrdinal(entry.Name, name);
    }
  }
}
