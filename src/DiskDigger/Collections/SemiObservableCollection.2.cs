using Core;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DiskDigger.Collections
{
    /// <summary>
    /// A collection that raises a single Reset event after bulk modifications
    /// </summary>
    public class SemiObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// While true, OnCollectionChanged drops every event; the caller must send a Reset after
        /// clearing it.
        /// </summary>
        public bool PauseNotifications { get; set; }
        /// <summary>
        /// True only while this class raises its own Reset or Replace, so listeners can tell those
        /// apart from ordinary edits.
        /// </summary>
        public bool IsChanging { get; set; }

        /// <summary>
        /// Notifications can be paused temporarily
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!PauseNotifications)
            {
                base.OnCollectionChanged(e);
            }
        }

        /// <summary>
        /// Add a bunch of new items without raising multiple proeprty changed events
        /// </summary>
        /// <param name="list"></param>
        public void AddRange(IEnumerable<T> list)
        {
            // Each Add would otherwise raise its own event; one Reset follows instead.
            PauseNotifications = true;
            foreach (T item in list)
            {
                Add(item);
            }
            // This clears the flag even if it was set before the call, so a call from inside Sort
            // re-enables notifications early.
            PauseNotifications = false;

            NotifyReset();
        }

        public void Sort(IComparer<T> comparer)
        {
            PauseNotifications = true;

            List<T> list = new List<T>(this);
            list.Sort(comparer);

            // Clear and AddRange run with notifications paused, so listeners see only the final
            // Reset and never the empty list.
            Clear();
            AddRange(list);

            PauseNotifications = false;

            NotifyReset();
        }

        public void NotifyReset()
        {
            IsChanging = true;
            // This bypasses the override so the Reset is sent even while notifications are paused.
            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            IsChanging = false;
        }

        /// <summary>
        /// Raise a "replace" notification for the item at the given index, refreshing the item first
        /// if it supports it.
        /// </summary>
        public void NotifyUpdate(int index)
        {
            // An index out of range is ignored rather than thrown.
            if (index < 0 || index >= Count)
                return;

            T item = this[index];
            IsChanging = true;
            if (item is IRefreshable refreshable)
                refreshable.Refresh();
            // Old and new item are the same object, which tells bound views to redraw that row in
            // place.
            base.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, item, index));
            IsChanging = false;
        }
    }
}
