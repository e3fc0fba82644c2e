/*
 * Shows FolderItem rows in an items repeater, queues thumbnails as elements are realized and
 * cancels them as elements are cleared, and marks rows through SetHidden on plain, Shift and Ctrl
 * taps. Each realized element's Tag holds its list index, which the clearing handler and OnTapped
 * read back to find the row. SetThumbnailQueue must run before any element is prepared, because
 * ElementPrepared calls the cache directly.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using DiskDigger.Collections;
using FileFormats;
using Imaging;
using ViewModels;

namespace Compression;

public partial class ImageGridView : UserControl
{
    public interface ISelectionListener
    {
        void OnItemSelected(FolderItem item);
    }

    public ISelectionListener SelectionHandler { get; set; }
    public ResultsGridViewModel Gallery = new ResultsGridViewModel();

    private FolderItem lastClickedPhoto;
    private ThumbnailCache thumbnailCache;

        public void SetThumbnailQueue(ThumbnailCache cache)
        {
            thumbnailCache = cache;
        }

        public void SetItems(SemiObservableCollectionWithThumbnail<FolderItem> list)
        {
            Gallery.SetResultList(list);
            // The old anchor may not belong to the new list, so range taps start fresh.
            lastClickedPhoto = null;
        }

        public void SelectAll()
        {
            foreach(FolderItem row in Gallery.GetResultList()){
                row.SetHidden(true);
            }
            Gallery.GetResultList().NotifyReset();
        }

    public ImageGridView()
    {
        InitializeComponent();
        DataContext = Gallery;
        // Skips the repeater hooks at design time, when no thumbnail cache exists.
        if (Design.IsDesignMode) return;
        itemsRepeater.ElementPrepared += ItemsRepeater_ElementPrepared;
        itemsRepeater.ElementClearing += ItemsRepeater_ElementClearing;
    }

    private void ItemsRepeater_ElementPrepared(object? sender, ItemsRepeaterElementPreparedEventArgs e)
    {
        // The index is stored so later handlers can map the element back to its row.
        e.Element.Tag = e.Index;
        FolderItem row = Gallery.GetResultList()[e.Index];
        thumbnailCache.Enqueue(row);
    }

    private void ItemsRepeater_ElementClearing(object? sender, ItemsRepeaterElementClearingEventArgs e)
    {
        // An index beyond the list can remain on an element after the list shrinks, so it is
        // ignored.
        if (e.Element.Tag is not int index) return;
        if (index < 0 || index >= Gallery.GetResultList().Count) return;
        FolderItem row = Gallery.GetResultList()[index];
        thumbnailCache.Cancel(row);
    }

    public void OnTapped(object sender, TappedEventArgs e)
    {
        // Find the panel under the tap point
        var sp = WindowUtilities.FindPanel(e.Source);
        if (sp?.Tag is not int photoIndex) return;
        if (photoIndex < 0 || photoIndex >= Gallery.GetResultList().Count) return;

        FolderItem row = Gallery.GetResultList()[photoIndex];
        // Validate stale last click index
        int sanitizedLast = lastClickedPhoto?.SortOrder ?? -1;
        // The anchor's SortOrder is used as a list position. It is dropped if that position is out
        // of range or holds another row, for example an anchor at 7 when the list has 5 rows. A
        // Shift tap then acts as a plain tap.
        if (sanitizedLast >= Gallery.GetResultList().Count ||
            (sanitizedLast >= 0 && Gallery.GetResultList()[sanitizedLast] != lastClickedPhoto))
            sanitizedLast = -1;

        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && sanitizedLast >= 0)
        {
            // Shift+click: select range
            int min = Math.Min(sanitizedLast, photoIndex);
            int max = Math.Max(sanitizedLast, photoIndex);
            for (int i = min; i <= max; i++)
                Gallery.GetResultList()[i].SetHidden(true);
            Gallery.GetResultList().NotifyReset();
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl+click: toggle selection
            row.SetHidden(!((DiskViewModel)row).IsHidden());
            Gallery.GetResultList().NotifyUpdate(row, photoIndex);
        }
        else
        {
            // Plain click: select only this one
            foreach (var p in Gallery.GetResultList()) p.SetHidden(false);
            row.SetHidden(true);
            lastClickedPhoto = row;
            Gallery.GetResultList().NotifyReset();
        }

        // The listener is told about every tap that reaches here, in any mode.
        SelectionHandler?.OnItemSelected(row);
    }
}
