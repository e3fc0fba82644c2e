/*
 * Exposes a plain IList to the DataGrid as a read-only collection view: reads go straight to the
 * source, every mutating member throws, and sorting, grouping and filtering are reported as
 * unsupported. The view subscribes to the source's change events only while it has listeners of
 * its own. By default every source change is turned into a Reset, which keeps the current item if
 * IndexOf can still find it. The current position runs from -1 (before the first item) to Count
 * (after the last), and SetCurrent keeps the before-first and after-last flags consistent with it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using Avalonia.Collections;

namespace DiskDigger.Collections;

public class ListCollectionView : IDataGridCollectionView, IList
{
    /// <summary>
    /// One shared instance is enough because a Reset event carries no items or indexes.
    /// </summary>
    private static readonly NotifyCollectionChangedEventArgs ResetArgs = new(NotifyCollectionChangedAction.Reset);
    private readonly IList source;
    private NotifyCollectionChangedEventHandler? collectionChanged;
    private CultureInfo culture = CultureInfo.CurrentCulture;
    private object? currentItem;
    private int currentPosition = -1;
    private bool isCurrentBeforeFirst;
    private bool isCurrentAfterLast;
    /// <summary>
    /// Set while CurrentChanged handlers run; RaiseCurrentChanging and RaiseCurrentChanged check it
    /// to block nested changes.
    /// </summary>
    private bool raisingCurrentChanged;

    public ListCollectionView(IList source)
    {
        this.source = source;
        // A new view starts on the first item; for an empty source SetCurrent marks it as both
        // before-first and after-last.
        if (source.Count > 0)
            SetCurrent(source[0], 0);
        else
            SetCurrent(null, -1);
    }

    // Implement INotifyCollectionChanged

    public event NotifyCollectionChangedEventHandler? CollectionChanged
    {
        add
        {
            // The source is subscribed only when the first handler arrives, so it holds no
            // reference to this view while nobody is listening.
            if (collectionChanged is null && source is INotifyCollectionChanged incc)
                incc.CollectionChanged += OnSourceCollectionChanged;
            collectionChanged += value;
        }

        remove
        {
            collectionChanged -= value;
            // Unsubscribes once the last handler has gone, mirroring add.
            if (collectionChanged is null && source is INotifyCollectionChanged incc)
                incc.CollectionChanged -= OnSourceCollectionChanged;
        }
    }

    /// <summary>
    /// Virtual so a subclass can handle narrower changes, such as single adds, without a full
    /// reset.
    /// </summary>
    protected virtual void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Reset();
    }

    protected void Reset()
    {
        object? oldCurrentItem = currentItem;
        int oldCurrentPosition = currentPosition;

        // Non-cancelable arguments are used because the reset happens whatever the listeners want.
        RaiseCurrentChanging(new DataGridCurrentChangingEventArgs(false));

        // Example: the current item was at position 3 and has been removed from a five-item list;
        // IndexOf returns -1, so the current item becomes source[0] at position 0.
        if (isCurrentBeforeFirst || Count == 0)
        {
            SetCurrent(null, -1);
        }
        else if (isCurrentAfterLast)
        {
            SetCurrent(null, Count);
        }
        else
        {
            int index = IndexOf(oldCurrentItem);
            if (index >= 0)
                SetCurrent(oldCurrentItem, index);
            else
                SetCurrent(source[0], 0);
        }

        RaiseCollectionChanged(ResetArgs);

        // CurrentChanged is raised only after the Reset event, and only if the item or position
        // actually changed.
        if (!ReferenceEquals(currentItem, oldCurrentItem) || currentPosition != oldCurrentPosition)
            RaiseCurrentChanged();
    }

    protected void RaiseCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        collectionChanged?.Invoke(this, e);
    }

    // Implement IList

    public int Count => source.Count;

    object ICollection.SyncRoot => source.SyncRoot;

    bool ICollection.IsSynchronized => false;

    public object? this[int index]
    {
        get => source[index];
        // The view is read-only; items can be changed only through the source.
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Contains, MoveCurrentTo and Reset all find items through this, so an override such as a
    /// cached lookup speeds up all three.
    /// </summary>
    public virtual int IndexOf(object? item)
    {
        return source.IndexOf(item);
    }

    public bool Contains(object? item)
    {
        return IndexOf(item) >= 0;
    }

    public bool IsReadOnly => true;

    public bool IsFixedSize => false;

    public void CopyTo(Array array, int index)
    {
        source.CopyTo(array, index);
    }

    public IEnumerator GetEnumerator()
    {
        return source.GetEnumerator();
    }

    public int Add(object? value)
    {
        throw new NotSupportedException();
    }

    public void Insert(int index, object? value)
    {
        throw new NotSupportedException();
    }

    public void Remove(object? value)
    {
        throw new NotSupportedException();
    }

    public void RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    public void Clear()
    {
        throw new NotSupportedException();
    }

    // Implement IDataGridCollectionView

    public CultureInfo Culture
    {
        get => culture;
        set => culture = value;
    }

    public IEnumerable SourceCollection => source;

    public bool IsEmpty => source.Count == 0;

    public bool CanFilter => false;

    // Filtering is not supported: the filter is kept but not applied.
    public Func<object, bool>? Filter { get; set; }

    /// <summary>
    /// Only raises a Reset; the current item is not recomputed here.
    /// </summary>
    public void Refresh() => RaiseCollectionChanged(ResetArgs);

    public bool MoveCurrentToFirst() => MoveCurrentToPosition(0);

    /// <summary>
    /// For an empty list this passes -1, which moves the view before the first item and returns
    /// false.
    /// </summary>
    public bool MoveCurrentToLast() => MoveCurrentToPosition(Count - 1);

    /// <summary>
    /// From the last item this moves to Count (after-last) and returns false; once already at Count
    /// it returns false without moving.
    /// </summary>
    public bool MoveCurrentToNext() => currentPosition < Count && MoveCurrentToPosition(currentPosition + 1);

    /// <summary>
    /// From position 0 this moves to -1 (before-first) and returns false.
    /// </summary>
    public bool MoveCurrentToPrevious() => currentPosition >= 0 && MoveCurrentToPosition(currentPosition - 1);

    public DataGridSortDescriptionCollection? SortDescriptions => null;

    public bool CanSort => false;

    public bool CanGroup => false;

    public bool IsGrouping => false;

    public int GroupingDepth => 0;

    public string? GetGroupingPropertyNameAtDepth(int level) => null;

    public IAvaloniaReadOnlyList<object>? Groups => null;

    /// <summary>
    /// Nothing is ever deferred, so one shared no-op disposable serves every caller.
    /// </summary>
    public IDisposable DeferRefresh() => NoDeferral.Instance;

    private sealed class NoDeferral : IDisposable
    {
        public static readonly NoDeferral Instance = new();

        public void Dispose()
        {
        }
    }

    public object? CurrentItem => currentItem;

    public int CurrentPosition => currentPosition;

    public bool IsCurrentAfterLast => isCurrentAfterLast;

    public bool IsCurrentBeforeFirst => isCurrentBeforeFirst;

    public bool MoveCurrentTo(object? item)
    {
        // Selecting the current item again returns at once, unless it is null and out of view; an
        // item IndexOf cannot find resolves to -1, so the view moves before the first item.
        if (Equals(currentItem, item) && (item is not null || IsCurrentInView))
            return IsCurrentInView;
        return MoveCurrentToPosition(IndexOf(item));
    }

    public bool MoveCurrentToPosition(int position)
    {
        // Positions -1 and Count are accepted as before-first and after-last; anything outside
        // that range throws.
        if ((position < -1) || (position > Count))
            throw new ArgumentOutOfRangeException(nameof(position));

        // Even at the same position, a different item now stored at that slot forces a fresh
        // SetCurrent.
        if ((position != currentPosition) || !IsCurrentInSync)
        {
            // If a CurrentChanging handler cancels, the current item stays as it was and the
            // return value reflects the old position.
            if (OkToChangeCurrent())
            {
                if (position < 0)
                    SetCurrent(null, -1);
                else if (position >= Count)
                    SetCurrent(null, Count);
                else
                    SetCurrent(source[position], position);

                RaiseCurrentChanged();
            }
        }

        return IsCurrentInView;
    }

    private bool IsCurrentInView => 0 <= currentPosition && currentPosition < Count;

    /// <summary>
    /// In sync means the stored item still matches the source at that position, or is null when the
    /// position is outside the list.
    /// </summary>
    private bool IsCurrentInSync =>
        IsCurrentInView ?
            Equals(source[currentPosition], currentItem) :
            currentItem is null;

    protected void SetCurrent(object? item, int position)
    {
        // A non-null item clears both flags; an empty list forces position -1 with both flags set;
        // otherwise the flags follow the position.
        if (item is not null)
        {
            isCurrentBeforeFirst = false;
            isCurrentAfterLast = false;
        }
        else if (Count == 0)
        {
            isCurrentBeforeFirst = true;
            isCurrentAfterLast = true;
            position = -1;
        }
        else
        {
            isCurrentBeforeFirst = (position < 0);
            isCurrentAfterLast = (position >= Count);
        }

        currentItem = item;
        currentPosition = position;
    }

    private bool OkToChangeCurrent()
    {
        // The parameterless arguments are cancelable, so handlers can veto the move by setting
        // Cancel.
        DataGridCurrentChangingEventArgs e = new();
        RaiseCurrentChanging(e);
        return !e.Cancel;
    }

    public event EventHandler<DataGridCurrentChangingEventArgs>? CurrentChanging;
    public event EventHandler? CurrentChanged;

    protected void RaiseCurrentChanging(DataGridCurrentChangingEventArgs args)
    {
        // While CurrentChanged handlers run, a cancelable request is cancelled, so moves made from
        // inside those handlers do nothing; non-cancelable notices are not forwarded.
        if (raisingCurrentChanged)
        {
            if (args.IsCancelable)
                args.Cancel = true;
        }
        else
        {
            CurrentChanging?.Invoke(this, args);
        }
    }

    protected void RaiseCurrentChanged()
    {
        // The flag is reset in finally, so an exception thrown by a handler does not leave the
        // view blocked.
        if (CurrentChanged is not null && !raisingCurrentChanged)
        {
            // Avoid recursion when raising event
            raisingCurrentChanged = true;
            try
            {
                CurrentChanged(this, System.EventArgs.Empty);
            }
            finally
            {
                raisingCurrentChanged = false;
            }
        }
    }
}
