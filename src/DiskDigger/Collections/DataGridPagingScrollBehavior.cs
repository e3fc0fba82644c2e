/*
 * Gives a DataGrid's vertical scrollbar page-click behaviour: when the attached
 * EnableVerticalPaging flag is true, the grid's private scrollbar is found by reflection and a
 * shared static Scroll handler is hooked to it. Turning the flag on hooks the grid's Loaded event,
 * because the scrollbar may not exist until the grid is loaded. A private attached property on the
 * scrollbar records its owning grid, so the handler can reach the grid from the event sender
 * alone. Each large-step click moves Value by one page, clamped to the scrollbar range.
 */
using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace DiskDigger.Collections;

/// <summary>
/// Implements page-click semantics on the DataGrid vertical scrollbar:
/// clicking above or below the thumb performs a single page jump.
/// Clicks additionally call DataGrid.VerticalScrollBar_Scroll(Value) so the grid's
/// scrolling logic is triggered immediately.
/// </summary>
public static class DataGridPagingScrollBehavior
{
    /// <summary>
    /// Set this to true on a DataGrid to turn paging on; setting it to false unhooks the handler
    /// again.
    /// </summary>
    public static readonly AttachedProperty<bool> EnableVerticalPagingProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, bool>(
            "EnableVerticalPaging", typeof(DataGridPagingScrollBehavior));

    /// <summary>
    /// Back-reference from the scrollbar to its DataGrid, set by Attach and cleared by Detach.
    /// </summary>
    private static readonly AttachedProperty<DataGrid?> OwnerDataGridProperty =
        AvaloniaProperty.RegisterAttached<ScrollBar, DataGrid?>(
            "OwnerDataGrid", typeof(DataGridPagingScrollBehavior));

    static DataGridPagingScrollBehavior()
    {
        // Registered once for the class, so every DataGrid that changes the flag is routed to
        // OnEnabledChanged.
        EnableVerticalPagingProperty.Changed.AddClassHandler<DataGrid>(OnEnabledChanged);
    }

    /// <summary>
    /// Both lookups use private DataGrid members, so either can be null; the code then skips
    /// attaching or skips the grid call.
    /// </summary>
    private static readonly FieldInfo? _vScrollBarField =
        typeof(DataGrid).GetField("_vScrollBar", BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly MethodInfo? _verticalScrollMethod =
        typeof(DataGrid).GetMethod("VerticalScrollBar_Scroll", BindingFlags.NonPublic | BindingFlags.Instance);

    private static void OnEnabledChanged(DataGrid dataGrid, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            // Removing before adding keeps exactly one subscription when the flag is set to true
            // more than once.
            dataGrid.Loaded -= OnDataGridLoaded;
            dataGrid.Loaded += OnDataGridLoaded;
            // A grid that is already loaded gets no further Loaded event, so it is attached at
            // once.
            if (dataGrid.IsLoaded)
                Attach(dataGrid);
        }
        else
        {
            dataGrid.Loaded -= OnDataGridLoaded;
            Detach(dataGrid);
        }
    }

    private static void OnDataGridLoaded(object? sender, EventArgs e)
    {
        if (sender is DataGrid dataGrid)
            Attach(dataGrid);
    }

    private static void Attach(DataGrid dataGrid)
    {
        // The scrollbar is created with the grid's template, so it can still be null here; the
        // grid is then left unattached until Loaded runs.
        if (_vScrollBarField?.GetValue(dataGrid) is not ScrollBar scrollBar)
            return;

        // The owner is stored first so that OnScroll can find the grid as soon as the handler is
        // hooked.
        scrollBar.SetValue(OwnerDataGridProperty, dataGrid);
        scrollBar.Scroll -= OnScroll;
        scrollBar.Scroll += OnScroll;
    }

    private static void Detach(DataGrid dataGrid)
    {
        if (_vScrollBarField?.GetValue(dataGrid) is not ScrollBar scrollBar)
            return;
        scrollBar.Scroll -= OnScroll;
        scrollBar.SetValue(OwnerDataGridProperty, null);
    }

    private static void OnScroll(object? sender, ScrollEventArgs e)
    {
        // Only clicks on the track above or below the thumb are handled; thumb drags and small
        // steps keep their default behaviour.
        if (e.ScrollEventType != ScrollEventType.LargeIncrement
            && e.ScrollEventType != ScrollEventType.LargeDecrement)
            return;

        if (sender is not ScrollBar scrollBar)
            return;
        var dataGrid = scrollBar.GetValue(OwnerDataGridProperty);
        if (dataGrid is null)
            return;

        double viewportSize = scrollBar.ViewportSize;
        if (viewportSize <= 0)
            return;

        // Page by the viewport size, keeping one LargeChange of overlap between consecutive pages.
        double pageSize = viewportSize - scrollBar.LargeChange;
        // Example: with a viewport of 20 and a LargeChange of 5 the page is 15; with a viewport of
        // 5 and a LargeChange of 5 the page is 0 and the click gets no paging.
        if (pageSize <= 0)
            return;

        int direction = e.ScrollEventType == ScrollEventType.LargeIncrement ? 1 : -1;
        // Example: Value 100, page 15, Maximum 110: an increment gives 115, which is clamped to
        // 110.
        double target = Math.Max(scrollBar.Minimum, Math.Min(scrollBar.Maximum,
            scrollBar.Value + direction * pageSize));

        // At either end of the range the target equals the current value, so nothing is set and
        // the grid is not called.
        if (Math.Abs(target - scrollBar.Value) < 1e-6)
            return;

        scrollBar.Value = target;

        // Always route vertical click through DataGrid so pagination triggers immediately.
        _verticalScrollMethod?.Invoke(dataGrid,
            new object[] { scrollBar, new ScrollEventArgs(ScrollEventType.ThumbTrack, target) });
        // Requests a new arrange pass so the rows are laid out again for the new offset.
        dataGrid.InvalidateArrange();
    }
}
