/*
 * A grid of file thumbnails that tells a thumbnail cache which items to load or cancel as the
 * repeater creates and clears elements. On a tap it changes items' hidden flags using plain, shift
 * or ctrl rules and then passes the tapped item to the selection handler. The cache must be
 * supplied through SetItemPresenter before any element is prepared. The converter returns a
 * thumbnail image for a disk view model from a folder or file thumbnail collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using DiskDigger.Collections;
using FileFormats;
using Imaging;
using ViewModels;

namespace Compression;

public partial class ThumbnailGridView : UserControl
{
    private ISelectionHandler selectionHandler;
    /// <summary>
    /// Item of the last plain tap, used as the fixed end of a shift-tap range.
    /// </summary>
    private ViewModels.FileItem anchorItem;
    private ThumbnailCache thumbnailCache;

    /// <summary>
    /// Receives the file that was picked in the grid.
    /// </summary>
    public ISelectionHandler SelectionHandler
    {
        get { return selectionHandler; }
        set { selectionHandler = value; }
    }

    public ThumbnailGridViewModel ViewModel = new ThumbnailGridViewModel();

    public ThumbnailGridView()
    {
        InitializeComponent();

        DataContext = ViewModel;

        // The designer hooks no repeater events, so it needs no cache.
        if (Design.IsDesignMode)
        {
            return;
        }
        Repeater.ElementPrepared += OnElementPrepared;
        Repeater.ElementClearing += OnElementClearing;
    }

    public void SetItemPresenter(ThumbnailCache e)
    {
        thumbnailCache = e;
    }

    /// <summary>
    /// Replaces the files shown in the grid.
    /// </summary>
    /// <param name="e"></param>
    public void SetItems(SemiObservableCollectionWithThumbnail<ViewModels.FileItem> e)
    {
        ViewModel.SetThumbnailItems(e);
        // The anchor belongs to the old collection, so it is dropped.
        anchorItem = null;
    }

    /// <summary>
    /// Sets every item's flag to true, then sends one reset instead of one update per item.
    /// </summary>
    public void SelectAll()
    {
        foreach (ViewModels.FileItem item in ViewModel.GetThumbnailItems())
        {
            item.SetHidden(true);
        }
        ViewModel.GetThumbnailItems().NotifyReset();
    }

    private void OnElementPrepared(object sender, ItemsRepeaterElementPreparedEventArgs e)
    {
        // The index in Tag lets clearing and tapping find the element's item again.
        e.Element.Tag = e.Index;
        ViewModels.FileItem item = ViewModel.GetThumbnailItems()[e.Index];
        thumbnailCache.Enqueue(item);
    }

    private void OnElementClearing(object sender, ItemsRepeaterElementClearingEventArgs e)
    {
        if (e.Element.Tag is not int index)
        {
            return;
        }
        // The collection may have shrunk since the element was prepared.
        if (index < 0 || index >= ViewModel.GetThumbnailItems().Count)
        {
            return;
        }
        ViewModels.FileItem item = ViewModel.GetThumbnailItems()[index];
        thumbnailCache.Cancel(item);
    }

    /// <summary>
    /// Handles a click on a cell of the grid.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void OnTapped(object sender, TappedEventArgs e)
    {
        Panel panel = WindowUtilities.FindPanel(e.Source);
        if (panel == null || panel.Tag is not int index)
        {
            return;
        }
        var items = ViewModel.GetThumbnailItems();
        if (index < 0 || index >= items.Count)
        {
            return;
        }

        ViewModels.FileItem item = items[index];
        // The anchor's position comes from SortOrder and counts as stale (-1) if it is out of
        // range or another item sits there. For example, SortOrder 5 in a list of 4 gives -1, so a
        // shift-tap then uses the ctrl or plain rule instead.
        int anchorIndex = anchorItem?.SortOrder ?? -1;
        if (anchorIndex >= items.Count || anchorIndex >= 0 && items[anchorIndex] != anchorItem)
        {
            anchorIndex = -1;
        }

        // shift + click
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && anchorIndex >= 0)
        {
            // The range includes both ends, so anchor 7 and tap 3 set items 3 to 7. Flags outside
            // the range and the anchor itself stay as they were.
            for (int i = Math.Min(anchorIndex, index); i <= Math.Max(anchorIndex, index); i++)
            {
                items[i].SetHidden(true);
            }
            items.NotifyReset();
        }
        // ctrl + click
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Toggles only this item and sends a single update; the anchor does not move.
            item.SetHidden(!item.IsHidden());
            items.NotifyUpdate(item, index);
        }
        // normal click
        else
        {
            // A plain tap clears every flag, sets only the tapped item and makes it the new
            // anchor.
            foreach (ViewModels.FileItem other in items)
            {
                other.SetHidden(false);
            }
            item.SetHidden(true);
            anchorItem = item;
            items.NotifyReset();
        }

        // Runs for all three tap kinds, even when a ctrl-tap turned the flag off.
        SelectionHandler?.ItemSelected(item);
    }

    public interface ISelectionHandler
    {
        void ItemSelected(ViewModels.FileItem item);
    }
}

public class ThumbnailImageConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type type, object? parameter, CultureInfo culture)
    {
        // Expects a list first and a DiskViewModel second; any other input gives UnsetValue.
        if (values == null || values[0] is not IList || values[1] is not DiskViewModel)
        {
            return AvaloniaProperty.UnsetValue;
        }

        DiskViewModel item = values[1] as DiskViewModel;

        // Folder collections are tried before file collections. A missing thumbnail gives null,
        // not UnsetValue.
        if (values[0] is SemiObservableCollectionWithThumbnail<FolderItem> folders)
        {
            return folders.GetThumbnail(item)?.TheImage;
        }

        if (values[0] is SemiObservableCollectionWithThumbnail<ViewModels.FileItem> files)
        {
            return files.GetThumbnail(item)?.TheImage;
        }

        return AvaloniaProperty.UnsetValue;
    }
}
