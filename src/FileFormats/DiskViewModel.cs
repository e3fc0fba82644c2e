/*
 * Base view-model for one listed disk entry. It holds sizes, a format filter, a partition state,
 * sort and view modes and a caption. Its boolean states are packed into a single volatile flags
 * field, which each Is/Set pair tests, sets or clears by one bit. Change notification goes through
 * one PropertyChanged event that is always raised with an empty property name. The constructor is
 * protected, so only subclasses create instances.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Avalonia.Media.Imaging;
using App.Errors;
using Framework;
using Imaging;

namespace FileFormats;

public class DiskViewModel : IRefreshable, INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for the PropertyChanged event; the custom add and remove accessors below
    /// replace it with compare-and-swap.
    /// </summary>
    private PropertyChangedEventHandler propertyChanged;

    public long TotalBytes;

    public long Size;

    public FormatDescriptor Filter;

    public EntryState Partition;

    public volatile int SortOrder;

    public volatile int ViewMode;

    /// <summary>
    /// Every state bit lives here, so setting one flag leaves all the other bits unchanged.
    /// </summary>
    private volatile EntryFlags flags;

    /// <summary>
    /// Shared by all instances; Program assigns App.LoadBitmap here before the UI starts.
    /// </summary>
    public static Func<string, Bitmap> BitmapLoader;

    /// <summary>
    /// One empty-name instance is reused for every raise. An empty property name tells bindings
    /// that all properties may have changed.
    /// </summary>
    private static readonly PropertyChangedEventArgs EmptyPropertyChangedArgs = new PropertyChangedEventArgs(string.Empty);

    public string Caption = Messages.DefaultCaption();

    public event PropertyChangedEventHandler PropertyChanged
    {
        add
        {
            // Lock-free add: combine the handler with the current snapshot and swap it in only if
            // the field still holds that snapshot; otherwise retry with the value another thread
            // stored.
            PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
            PropertyChangedEventHandler propertyChangedEventHandler2;
            do
            {
                propertyChangedEventHandler2 = propertyChangedEventHandler;
                PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Combine(propertyChangedEventHandler2, value);
                propertyChangedEventHandler = Interlocked.CompareExchange(ref this.propertyChanged, value2, propertyChangedEventHandler2);
            }
            while ((object)propertyChangedEventHandler != propertyChangedEventHandler2);
        }
        remove
        {
            // The same compare-and-swap retry loop as add, but using Delegate.Remove, so
            // concurrent subscribers are not lost.
            PropertyChangedEventHandler propertyChangedEventHandler = this.propertyChanged;
            PropertyChangedEventHandler propertyChangedEventHandler2;
            do
            {
                propertyChangedEventHandler2 = propertyChangedEventHandler;
                PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Remove(propertyChangedEventHandler2, value);
                propertyChangedEventHandler = Interlocked.CompareExchange(ref this.propertyChanged, value2, propertyChangedEventHandler2);
            }
            while ((object)propertyChangedEventHandler != propertyChangedEventHandler2);
        }
    }

    protected DiskViewModel()
    {
    }

    public void RaisePropertyChanged()
    {
        // The field is read once, so a handler removed on another thread after the null check
        // cannot cause a null call.
        this.propertyChanged?.Invoke(this, EmptyPropertyChangedArgs);
    }

    public bool IsExpanded()
    {
        // The entry counts as expanded only when the Expanded bit is set; other bits do not affect
        // the result.
        return (flags & EntryFlags.Expanded) == EntryFlags.Expanded;
    }

    public void SetExpanded(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Expanded;
        }
        else
        {
            flags &= ~EntryFlags.Expanded;
        }
    }

    public bool IsSelected()
    {
        return (flags & EntryFlags.Selected) == EntryFlags.Selected;
    }

    public void SetSelected(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Selected;
        }
        else
        {
            flags &= ~EntryFlags.Selected;
        }
    }

    public bool IsLoaded()
    {
        return (flags & EntryFlags.Loaded) == EntryFlags.Loaded;
    }

    public void SetLoaded(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Loaded;
        }
        else
        {
            flags &= ~EntryFlags.Loaded;
        }
    }

    public bool IsBusy()
    {
        return (flags & EntryFlags.Busy) == EntryFlags.Busy;
    }

    public void SetBusy(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Busy;
        }
        else
        {
            flags &= ~EntryFlags.Busy;
        }
    }

    /// <summary>
    /// An entry cannot be selected while it is busy. Otherwise it depends on Filter.IsStreamable
    /// when a filter is set, and is selectable when there is none.
    /// </summary>
    public bool CanSelect()
    {
        if (!IsBusy())
        {
            if (Filter != null)
            {
                return Filter.IsStreamable();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Marked is written here but not read by any member of this class.
    /// </summary>
    public void SetMarked(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Marked;
        }
        else
        {
            flags &= ~EntryFlags.Marked;
        }
    }

    public bool IsHidden()
    {
        return (flags & EntryFlags.Hidden) == EntryFlags.Hidden;
    }

    public void SetHidden(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Hidden;
        }
        else
        {
            flags &= ~EntryFlags.Hidden;
        }
    }

    public bool IsCompleted()
    {
        return (flags & EntryFlags.Completed) == EntryFlags.Completed;
    }

    public void SetCompleted(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Completed;
        }
        else
        {
            flags &= ~EntryFlags.Completed;
        }
    }

    public bool IsFailed()
    {
        return (flags & EntryFlags.Failed) == EntryFlags.Failed;
    }

    public void SetFailed(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Failed;
        }
        else
        {
            flags &= ~EntryFlags.Failed;
        }
    }

    /// <summary>
    /// IsFolder is read-only here; the Folder bit is only tested, never set in this class.
    /// </summary>
    public bool IsFolder()
    {
        return (flags & EntryFlags.Folder) == EntryFlags.Folder;
    }

    public bool IsRoot()
    {
        return (flags & EntryFlags.Root) == EntryFlags.Root;
    }

    public void SetRoot(bool h)
    {
        if (h)
        {
            flags |= EntryFlags.Root;
        }
        else
        {
            flags &= ~EntryFlags.Root;
        }
    }

    /// <summary>
    /// The grids' cell colour, which changes as the item is picked: a binding reads it here, where
    /// the item's change notification reaches it.
    /// </summary>
    public string SelectedBackgroundColor => GetStatusText();

    /// <summary>
    /// Returns the visible-status text unless the Hidden bit is set; the binding for
    /// SelectedBackgroundColor reads this result.
    /// </summary>
    public string GetStatusText()
    {
        // The conditional expression reduces to !IsHidden().
        if (!(IsHidden() ? true : false))
        {
            return Messages.VisibleStatusText();
        }
        return Messages.HiddenStatusText();
    }
}
