using System;
using System.Collections.Generic;
using App.Errors;
using DiskDigger.Collections;
using FileFormats;
using Imaging;
using ViewModels;

namespace App.Views
{
    /// <summary>
    /// The result store of a scan: the file-system pass's files (a flat list and a folder tree)
    /// and the carving pass's files by format. The scan threads add; the UI thread takes the
    /// additions in through TakeChanges and Apply, so the bound collections change only there.
    /// </summary>
    public class Commands
    {
        public enum RefreshMode { Full, Sort, Filter, Kind }

        [Flags]
        public enum ResultChangeFlags { None = 0, Refresh = 1, Counts = 2 }

        /// <summary>Carved files by format; replaced by the scan-state service when it saves.</summary>
        public Dictionary<FormatDescriptor, IList<FileItem>> ItemsByFormat = new Dictionary<FormatDescriptor, IList<FileItem>>();

        /// <summary>The file-system pass's files, in the order they were added.</summary>
        public SortedDictionary<long, FolderItem> FolderItems = new SortedDictionary<long, FolderItem>();

        private readonly List<FileItem> pendingFiles = new List<FileItem>();
        private readonly List<FolderItem> roots = new List<FolderItem>();
        private readonly HashSet<FolderItem> openFolders = new HashSet<FolderItem>();
        private readonly SemiObservableCollectionWithThumbnail<FolderItem> tree = new SemiObservableCollectionWithThumbnail<FolderItem>();
        private readonly SemiObservableCollectionWithThumbnail<FolderItem> list = new SemiObservableCollectionWithThumbnail<FolderItem>();
        private FormatDescriptor selectedFormat;
        private ResultChangeFlags changes;
        private long nextKey;

        /// <summary>One list per descriptor of each handler.</summary>
        public Commands(List<FormatHandler> handlers)
        {
            foreach (FormatHandler handler in handlers)
            {
                foreach (FormatDescriptor format in handler.Descriptors())
                {
                    ItemsByFormat[format] = new SemiObservableCollectionWithThumbnail<FileItem>();
                }
            }
        }

        /// <summary>Deleted files among the file-system pass's files.</summary>
        public int DeletedCount { get; private set; }

        public SemiObservableCollectionWithThumbnail<FolderItem> DeletedItems() => tree;

        public SemiObservableCollectionWithThumbnail<FolderItem> RecoveredItems() => list;

        /// <summary>Files shown in the flat list.</summary>
        public int FolderCount() => list.Count;

        public int ResultCount()
        {
            lock (this)
            {
                int count = FolderItems.Count + pendingFiles.Count;
                foreach (IList<FileItem> files in ItemsByFormat.Values)
                {
                    count += files.Count;
                }
                return count;
            }
        }

        public void Clear()
        {
            lock (this)
            {
                FolderItems.Clear();
                pendingFiles.Clear();
                roots.Clear();
                openFolders.Clear();
                DeletedCount = 0;
                nextKey = 0;
                changes = ResultChangeFlags.None;
            }
            tree.Clear();
            list.Clear();
            foreach (IList<FileItem> files in ItemsByFormat.Values)
            {
                files.Clear();
            }
        }

        /// <summary>A carved file; any thread.</summary>
        public void AddFile(FileItem item)
        {
            lock (this)
            {
                pendingFiles.Add(item);
                changes |= ResultChangeFlags.Counts;
            }
        }

        /// <summary>Carved files read back from a saved scan.</summary>
        public void AddFolderItems(List<FileItem> items)
        {
            foreach (FileItem item in items)
            {
                AddFile(item);
            }
        }

        /// <summary>A volume's files; any thread. Their top folders become the tree's roots.</summary>
        public void AddFolderItems(List<FolderItem> items)
        {
            lock (this)
            {
                foreach (FolderItem item in items)
                {
                    FolderItems.Add(nextKey++, item);
                    if (((DiskViewModel)item).IsExpanded())
                    {
                        DeletedCount++;
                    }
                    FolderItem top = item;
                    while (top.Parent != null)
                    {
                        top = top.Parent;
                    }
                    if (!roots.Contains(top))
                    {
                        roots.Add(top);
                    }
                }
                changes |= ResultChangeFlags.Refresh;
            }
        }

        /// <summary>Opens a folder of the tree, or closes an open one (the row was tapped).</summary>
        public void AddItem(FolderItem item)
        {
            int index = tree.IndexOf(item);
            if (index < 0)
            {
                return;
            }
            if (openFolders.Remove(item))
            {
                while (index + 1 < tree.Count && tree[index + 1].Depth > item.Depth)
                {
                    openFolders.Remove(tree[index + 1]);
                    tree.RemoveAt(index + 1);
                }
                NumberTree();
                return;
            }
            if (item.Children == null)
            {
                item.Provider?.LoadChildren(item);
            }
            if (item.Children == null)
            {
                return;
            }
            openFolders.Add(item);
            foreach (FolderItem child in item.Children)
            {
                child.Depth = item.Depth + 1;
                tree.Insert(++index, child);
            }
            NumberTree();
        }

        /// <summary>
        /// A row's place in the tree (ViewMode), as a list row's is its SortOrder: the rows' header
        /// check and the thumbnails report a changed row by it.
        /// </summary>
        private void NumberTree()
        {
            for (int i = 0; i < tree.Count; i++)
            {
                tree[i].ViewMode = i;
            }
        }

        /// <summary>
        /// Rebuilds the flat list (all files, or only deleted ones; the filter and the formats'
        /// extensions narrow it) and the tree's roots, sorted by the column.
        /// </summary>
        public void Apply(RefreshMode mode, ScanFilter filter, List<FormatDescriptor> formats, int column, bool descending, bool includeAll)
        {
            List<FolderItem> files = new List<FolderItem>();
            List<FolderItem> top;
            lock (this)
            {
                foreach (FolderItem item in FolderItems.Values)
                {
                    if (!includeAll && !((DiskViewModel)item).IsExpanded())
                    {
                        continue;
                    }
                    if (filter != null && !filter.Matches(item))
                    {
                        continue;
                    }
                    if (formats != null && !formats.Exists(f => item.Caption != null && item.Caption.EndsWith(Framework.Messages.Dot() + f.Name(), StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    files.Add(item);
                }
                top = new List<FolderItem>(roots);
            }
            Comparison<FolderItem> order = FolderOrder(column);
            if (order != null)
            {
                files.Sort(descending ? (a, b) => order(b, a) : order);
            }
            for (int i = 0; i < files.Count; i++)
            {
                files[i].SortOrder = i;
            }
            list.Clear();
            list.AddRange(files);

            if (mode != RefreshMode.Sort)
            {
                openFolders.Clear();
                tree.Clear();
                tree.AddRange(top);
                NumberTree();
            }
        }

        private static Comparison<FolderItem> FolderOrder(int column)
        {
            switch (column)
            {
                case 0: return (a, b) => string.Compare(a.Caption, b.Caption, StringComparison.OrdinalIgnoreCase);
                case 2: return (a, b) => a.Size.CompareTo(b.Size);
                case 3: return (a, b) => a.CreatedOn.CompareTo(b.CreatedOn);
                case 4: return (a, b) => a.ModifiedOn.CompareTo(b.ModifiedOn);
                case 5: return (a, b) => string.Compare(a.PathText(), b.PathText(), StringComparison.OrdinalIgnoreCase);
                default: return null;
            }
        }

        /// <summary>Moves the carved files added since the last call into their lists.</summary>
        public ResultChangeFlags TakeChanges()
        {
            List<FileItem> added;
            ResultChangeFlags taken;
            lock (this)
            {
                added = new List<FileItem>(pendingFiles);
                pendingFiles.Clear();
                taken = changes;
                changes = ResultChangeFlags.None;
            }
            foreach (FileItem item in added)
            {
                if (!ItemsByFormat.TryGetValue(item.Filter, out IList<FileItem> files))
                {
                    files = new SemiObservableCollectionWithThumbnail<FileItem>();
                    ItemsByFormat[item.Filter] = files;
                }
                item.SortOrder = files.Count;
                files.Add(item);
            }
            return taken;
        }

        public SemiObservableCollectionWithThumbnail<FileItem> GetItems(FormatDescriptor format)
        {
            return (SemiObservableCollectionWithThumbnail<FileItem>)ItemsByFormat[format];
        }

        /// <summary>The format whose list Sort orders.</summary>
        public void SelectFormat(FormatDescriptor format)
        {
            selectedFormat = format;
        }

        /// <summary>Orders the selected format's files: 0 name, 2 size, 4 date, else offset.</summary>
        public void Sort(int column, bool ascending)
        {
            if (selectedFormat == null)
            {
                return;
            }
            Comparison<FileItem> order;
            switch (column)
            {
                case 0: order = (a, b) => string.Compare(a.IsSelected(), b.IsSelected(), StringComparison.OrdinalIgnoreCase); break;
                case 2: order = (a, b) => a.Size.CompareTo(b.Size); break;
                case 4: order = (a, b) => a.ModifiedTicks.CompareTo(b.ModifiedTicks); break;
                default: order = (a, b) => a.TotalBytes.CompareTo(b.TotalBytes); break;
            }
            SemiObservableCollectionWithThumbnail<FileItem> files = GetItems(selectedFormat);
            files.Sort(Comparer<FileItem>.Create(ascending ? order : (a, b) => order(b, a)));
            for (int i = 0; i < files.Count; i++)
            {
                files[i].SortOrder = i;
            }
        }

        /// <summary>Forgets failed thumbnails, so they are asked for again.</summary>
        public void ResetThumbnails()
        {
            foreach (DiskViewModel item in AllItems())
            {
                if (item.Partition == EntryState.Failed)
                {
                    item.Partition = EntryState.NotLoaded;
                }
            }
        }

        /// <summary>Puts checked and skipped files back to unchecked, so their rows check them again.</summary>
        public void ResetPreviews()
        {
            foreach (DiskViewModel item in AllItems())
            {
                if (item is FolderItem folder && folder.Kind != EntryKind.Orphaned)
                {
                    folder.Kind = EntryKind.Mapped;
                }
            }
        }

        private List<DiskViewModel> AllItems()
        {
            List<DiskViewModel> items = new List<DiskViewModel>();
            lock (this)
            {
                items.AddRange(FolderItems.Values);
            }
            foreach (IList<FileItem> files in ItemsByFormat.Values)
            {
                items.AddRange(files);
            }
            return items;
        }

        /// <summary>
        /// The scan has ended: the carving volumes list the entries they rebuilt, leaving out
        /// those whose data the file-system pass already listed, and the view refreshes in full.
        /// </summary>
        public void Complete(List<VolumeBase> partitions)
        {
            List<FileItem> carved = new List<FileItem>();
            HashSet<long> known = new HashSet<long>();
            HashSet<long> excluded = new HashSet<long>();
            lock (this)
            {
                carved.AddRange(pendingFiles);
                foreach (IList<FileItem> files in ItemsByFormat.Values)
                {
                    carved.AddRange(files);
                }
                foreach (FolderItem item in FolderItems.Values)
                {
                    if (item.Provider == null || item.Provider.IsReconstructed)
                    {
                        continue;
                    }
                    try
                    {
                        excluded.Add(item.Provider.GetEntryOffset(item));
                    }
                    catch (Exception ex)
                    {
                        EndianConverter.LogException(ex);
                    }
                }
            }
            foreach (FileItem item in carved)
            {
                known.Add(item.TotalBytes);
            }
            foreach (VolumeBase volume in partitions ?? new List<VolumeBase>())
            {
                if (volume is not IPartition partition)
                {
                    continue;
                }
                try
                {
                    partition.SetExclusions(known, excluded);
                    List<FolderItem> entries = partition.RecoverEntries(carved);
                    if (entries != null && entries.Count > 0)
                    {
                        AddFolderItems(entries);
                    }
                }
                catch (Exception ex)
                {
                    EndianConverter.LogException(ex);
                }
            }
            lock (this)
            {
                changes |= ResultChangeFlags.Refresh;
            }
        }
    }
}
