using System.Collections.Generic;
using System.Collections.Specialized;
using Avalonia.Collections;

namespace DiskDigger.Collections;

/// <summary>
/// A view rooted directly at a mutable live collection.
/// Item indexes are cached per collection version, which avoids an expensive IndexOf
/// on every lookup and is carried forward on single adds.
/// </summary>
public sealed class DirectCollectionView<T> : ListCollectionView
{
    private readonly SemiObservableCollection<T> source;
    /// <summary>
    /// Item to first index, valid only while indexesVersion equals source.Version; null items are
    /// never stored.
    /// </summary>
    private Dictionary<object, int>? indexes;
    private int indexesVersion;

    public DirectCollectionView(SemiObservableCollection<T> source)
        : base(source)
    {
        this.source = source;
    }

    protected override void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Replace
            && e.NewItems?.Count == 1
            && e.OldItems?.Count == 1
            && Equals(e.NewItems[0], e.OldItems[0]))
        {
            // SemiObservableCollection sends this instance-only notification after updating an
            // item. The item itself didn't change, so there is nothing to forward.
            return;
        }

        // A single add with a known index is forwarded as an Add; every other change becomes a
        // Reset.
        if (e.Action == NotifyCollectionChangedAction.Add
            && e.NewItems?.Count == 1
            && e.NewStartingIndex >= 0)
        {
            Added(e);
            return;
        }

        Reset();
    }

    private void Added(NotifyCollectionChangedEventArgs e)
    {
        int index = e.NewStartingIndex;
        // Only an append keeps existing indexes valid. An insert in the middle shifts later rows,
        // so the cache is left stale and rebuilt on the next lookup.
        if (indexes is not null && indexesVersion == source.Version - 1 && index == Count - 1)
        {
            // The version was bumped by this single add, so carry the local index cache forward
            // instead of rebuilding the whole dictionary on every added row.
            if (e.NewItems![0] is not null)
            {
                indexes.TryAdd(e.NewItems[0]!, index);
                indexesVersion = source.Version;
            }
        }

        object? previousItem = CurrentItem;
        int previousPosition = CurrentPosition;

        // Adding to an empty list leaves nothing current rather than selecting the new row.
        if (Count == 1)
        {
            if (CurrentItem is not null || CurrentPosition != -1)
                RaiseCurrentChanging(new DataGridCurrentChangingEventArgs(false));
            SetCurrent(null, -1);
        }
        else if (index <= CurrentPosition)
        {
            RaiseCurrentChanging(new DataGridCurrentChangingEventArgs(false));
            // An insert at or before the current row shifts it down by one, so the same item stays
            // current.
            int newIndex = System.Math.Min(CurrentPosition + 1, Count - 1);
            SetCurrent(source[newIndex], newIndex);
        }

        // The collection change is raised before CurrentChanged.
        RaiseCollectionChanged(e);
        if (!ReferenceEquals(CurrentItem, previousItem) || CurrentPosition != previousPosition)
            RaiseCurrentChanged();
    }

    public override int IndexOf(object? item)
    {
        if (item is null)
            return -1;

        // Rebuild costs one pass per version. Duplicates keep their first index, as IList.IndexOf
        // would return.
        if (indexes is null || indexesVersion != source.Version)
        {
            indexes = new Dictionary<object, int>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                if (source[i] is not null)
                    indexes.TryAdd(source[i]!, i);
            }
            indexesVersion = source.Version;
        }

        return indexes.TryGetValue(item, out int index) ? index : -1;
    }
}
