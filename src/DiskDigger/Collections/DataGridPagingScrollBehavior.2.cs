using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;
using System.Reflection;

namespace DiskDigger.Collections
{
    /// <summary>
    /// Attached behaviour that allows DataGrid's vertical ScrollBar to switch from
    /// pixel-by-pixel scrolling to page-by-page scrolling when clicking on the track
    /// (above or below the thumb), instead of the default smooth scroll.
    /// </summary>
    public static class DataGridPagingScrollBehavior
    {
        /// <summary>
        /// Set this on a DataGrid to turn track clicks on its vertical bar into page jumps;
        /// clearing it unhooks the bar again.
        /// </summary>
        public static readonly AttachedProperty<bool> EnableVerticalPagingProperty =
            AvaloniaProperty.RegisterAttached<Avalonia.Controls.DataGrid, bool>(
                "EnableVerticalPaging",
                typeof(DataGridPagingScrollBehavior),
                defaultValue: false);

        // Stores a reference back to the owning DataGrid on the ScrollBar instance
        // so the static Scroll handler can look it up.
        private static readonly AttachedProperty<Avalonia.Controls.DataGrid?> OwnerDataGridProperty =
            AvaloniaProperty.RegisterAttached<ScrollBar, Avalonia.Controls.DataGrid?>(
                "OwnerDataGrid",
                typeof(DataGridPagingScrollBehavior));

        // Avalonia's DataGrid caches the chosen vertical ScrollBar in a private field
        // named "_vScrollBar" - reused here to locate the correct bar.
        private static readonly FieldInfo? _vScrollBarField =
            typeof(Avalonia.Controls.DataGrid).GetField("_vScrollBar",
                BindingFlags.Instance | BindingFlags.NonPublic);

        // The private method that implements the DataGrid's own vertical scrolling.
        // We invoke it after pre-setting the ScrollBar's Value to its page-up/page-down target.
        private static readonly MethodInfo? _verticalScrollMethod =
            typeof(Avalonia.Controls.DataGrid).GetMethod("VerticalScrollBar_Scroll",
                BindingFlags.Instance | BindingFlags.NonPublic);

        static DataGridPagingScrollBehavior()
        {
            // One class handler covers every DataGrid, so each grid's state lives on the grid and
            // its ScrollBar rather than in this class.
            EnableVerticalPagingProperty.Changed.AddClassHandler<Avalonia.Controls.DataGrid>(OnEnabledChanged);
        }

        private static void OnEnabledChanged(Avalonia.Controls.DataGrid dataGrid, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is true)
            {
                // Removing before adding keeps the handler registered once even when the property
                // is set true repeatedly.
                dataGrid.Loaded -= OnDataGridLoaded;
                dataGrid.Loaded += OnDataGridLoaded;

                // Loaded has already fired for a grid that is on screen, so attach now instead of
                // waiting for it.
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
            if (sender is Avalonia.Controls.DataGrid dataGrid)
                Attach(dataGrid);
        }

        private static void Attach(Avalonia.Controls.DataGrid dataGrid)
        {
            // The bar exists only once the template is applied; before that, or if the field
            // cannot be found, nothing is hooked.
            if (_vScrollBarField?.GetValue(dataGrid) is not ScrollBar scrollBar)
                return;

            scrollBar.SetValue(OwnerDataGridProperty, dataGrid);
            // Unsubscribing first means a second Attach, from Loaded plus the IsLoaded path, never
            // doubles the handler.
            scrollBar.Scroll -= OnScroll;
            scrollBar.Scroll += OnScroll;
        }

        private static void Detach(Avalonia.Controls.DataGrid dataGrid)
        {
            if (_vScrollBarField?.GetValue(dataGrid) is not ScrollBar scrollBar)
                return;

            scrollBar.Scroll -= OnScroll;
            // Clearing the owner makes a late Scroll event on this bar return early.
            scrollBar.SetValue(OwnerDataGridProperty, (Avalonia.Controls.DataGrid?)null);
        }

        private static void OnScroll(object? sender, ScrollEventArgs e)
        {
            // LargeDecrement = track click above the thumb (scroll up by one page).
            // LargeIncrement = track click below the thumb (scroll down by one page).
            // Every other event type (thumb drag, arrow buttons, ...) is left
            // to the default DataGrid handler.
            if (e.ScrollEventType != ScrollEventType.LargeIncrement
             && e.ScrollEventType != ScrollEventType.LargeDecrement)
                return;

            if (sender is not ScrollBar scrollBar)
                return;

            if (scrollBar.GetValue(OwnerDataGridProperty) is not Avalonia.Controls.DataGrid dataGrid)
                return;

            // A bar with no visible extent has no page to step by, so the default behaviour
            // stands.
            var viewport = scrollBar.ViewportSize;
            if (viewport <= 0)
                return;

            // Page step = viewport - LargeChange, so consecutive pages overlap slightly.
            var pageStep = viewport - scrollBar.LargeChange;
            // When LargeChange is as large as the viewport the step would be zero or backwards, so
            // nothing is changed.
            if (pageStep <= 0)
                return;

            var direction = e.ScrollEventType == ScrollEventType.LargeIncrement ? 1 : -1;
            // The target is clamped to the bar's range; for example Value 900, step 300, Maximum
            // 1000 gives 1000.
            var newValue = Math.Max(scrollBar.Minimum, Math.Min(scrollBar.Maximum, scrollBar.Value + direction * pageStep));

            // Already at the end of the range, so there is no move to apply and the grid is left
            // alone.
            if (Math.Abs(newValue - scrollBar.Value) < 1e-6)
                return;

            scrollBar.Value = newValue;

            // Run the DataGrid's own vertical-scroll logic with the post-page value.
            _verticalScrollMethod?.Invoke(dataGrid, new object[]
            {
                scrollBar,
                new ScrollEventArgs(ScrollEventType.ThumbTrack, newValue)
            });

            // Forces a new layout pass so the rows reflect the new offset at once.
            dataGrid.InvalidateArrange();
        }
    }
}
