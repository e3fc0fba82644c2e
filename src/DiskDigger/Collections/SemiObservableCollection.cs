/*
 * Extends ObservableCollection with a pause switch for change notifications, a Version counter
 * bumped on every structural change, a bulk add and a sort that each raise a single Reset, and an
 * update notice for one row. When UseDirectDataGridView is set, a DataGrid asking for a view gets
 * a DirectCollectionView, which relies on Version to know when its cached indexes are stale.
 * IsChanging is true only while NotifyReset or NotifyUpdate is raising its event.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using App.Errors;
using Avalonia.Collections;
using FileFormats;

namespace DiskDigger.Collections;

public class SemiObservableCollection<T> : ObservableCollection<T>, IDataGridCollectionViewFactory
{
    public bool PauseNotifications { get; set; }

    // True while a reset or update notification is being raised.
    public bool IsChanging { get; set; }

    /// <summary>
    /// init-only, so the choice of view is fixed when the collection is created.
    /// </summary>
    public bool UseDirectDataGridView { get; init; }

    public int Version { get; private set; }

    IDataGridCollectionView? IDataGridCollectionViewFactory.CreateView()
    {
        // Returning null lets the DataGrid build its default view instead.
        return UseDirectDataGridView ? new DirectCollectionView<T>(this) : null;
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Events raised while paused are dropped, not queued, so the caller must follow up with
        // NotifyReset.
        if (!PauseNotifications)
            base.OnCollectionChanged(e);
    }

    protected override void InsertItem(int index, T item)
    {
        Version++;
        base.InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        Version++;
        base.RemoveItem(index);
    }

    protected override void SetItem(int index, T item)
    {
        Version++;
        base.SetItem(index, item);
    }

    protected override void ClearItems()
    {
        Version++;
        base.ClearItems();
    }

    public void AddRange(IEnumerable<T> list)
    {
        // The earlier pause state is restored afterwards, so a nested call does not resume
        // notifications early; only an unpaused caller raises the Reset. Example: adding 1000
        // items raises one Reset instead of 1000 Add events.
        bool oldPause = PauseNotifications;
        PauseNotifications = true;
        foreach (var item in list)
            Add(item);

        PauseNotifications = oldPause;
        if (!oldPause)
            NotifyReset();
    }

    public void Sort(IComparer<T> comparer)
    {
        // Throws if called from a CollectionChanged handler while several handlers are attached,
        // as ObservableCollection's own changes do.
        CheckReentrancy();
        Version++;
        ((List<T>)Items).Sort(comparer);
        if (!PauseNotifications)
        {
            NotifyReset();
        }
    }

    public void NotifyReset()
    {
        IsChanging = true;
        // Calls the base method directly, so this Reset is raised even while PauseNotifications is
        // true.
        base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        IsChanging = false;
    }

    /// <summary>
    /// The uint cast turns a negative index into a large value, so one comparison checks both
    /// bounds.
    /// </summary>
    public void NotifyUpdate(T item, int index)
    {
        // The item may have moved or been removed in the meantime.
        // A replace notification for a different row would update the wrong row.
        if ((uint)index >= (uint)Count || !Equals(this[index], item))
            return;

        IsChanging = true;
        if (item is IRefreshable observableItem)
            observableItem.RaisePropertyChanged();
        // Old and new item are the same object; Version is not bumped, and DirectCollectionView
        // ignores this form of Replace.
        base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(
            NotifyCollectionChangedAction.Replace,
            item,
            item,
            index
        ));
        IsChanging = false;
    }
}
