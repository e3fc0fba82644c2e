using Avalonia.Controls;
using Avalonia.Input;
using App.Cleanup;
using Core;
using DiskDigger.Collections;
using Support;
using System.Collections.Generic;

namespace App.Views
{
    public partial class PageListView : UserControl
    {
        public PreviewEntriesViewModel ViewModel;
        IPageListListener _controller;
        FileDownloadController? fileDownloadController;
        public int sortColumn = 4;
        public bool sortDescending = false;
        public IPageListListener Listener
        {
            get { return _controller; }
            set { _controller = value; }
        }

        public PageListView()
        {
            this.ViewModel = new PreviewEntriesViewModel();
            this.InitializeComponent(true);
            this.DataContext = this.ViewModel;
            this.pageGrid.LoadingRow += RowLoading;
            this.pageGrid.UnloadingRow += RowUnloading;
        }

        /// <summary>
        /// Starts a new FileDownloadController for the current entries, stopping the previous one.
        /// </summary>
        public void ReloadPages()
        {
            // Stop the old controller before replacing it so two never download the same entries
            // at once.
            fileDownloadController?.RequestStop();

            fileDownloadController = new FileDownloadController(ViewModel.PreviewEntries(), true);
            fileDownloadController.Start();
        }

        /// <summary>
        /// Stop the FileDownloadController if it is running.
        /// </summary>
        public void UnloadPages()
        {
            fileDownloadController?.RequestStop();
        }

        public void RefreshFileDownloadController(SemiObservableCollectionWithThumbnail<FileEntry> files)
        {
            ViewModel.PreviewEntries(files);
        }

        public void SelectAllPages()
        {
            pageGrid.SelectAll();
        }

        public void CopySelectedPages(List<FileEntry> list)
        {
            // Appends to the caller's list without clearing it.
            foreach (FileEntry file in this.pageGrid.SelectedItems)
                list.Add(file);
        }

        //This is called each time the DataGrid encounters a new row
        private void RowLoading(object? sender, DataGridRowEventArgs e)
        {
            if (e.Row.DataContext is not FileEntry)
                return;
            FileEntry file = (FileEntry)e.Row.DataContext;

            // Only untouched entries are considered. An entry marked ThumbnailNotAvailable here is
            // skipped whenever its row loads again.
            if (file.ThumbnailState == FileOrigin.NotLoaded) {
                if (!file.MayBeAbleToDisplayThumbnail()) {
                    file.ThumbnailState = FileOrigin.ThumbnailNotAvailable;
                    return;
                }

                // Nothing is queued until ReloadPages has created a controller.
                fileDownloadController?.add(file);
            }
        }

        private void RowUnloading(object? sender, DataGridRowEventArgs e)
        {
        }

        private void DataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (pageGrid.SelectedItem == null)
                return;
            FileEntry file = (FileEntry)pageGrid.SelectedItem;
            // Ask for parsing first, so that the tap handler sees a parsed entry when the detector
            // requires one.
            if (file != null && file.Detector != null && file.Detector.NeedsParsing(file))
                _controller?.OnItemRequested(file);
            if (file != null)
                _controller?.HandleItemTapped(file);
        }

        private void DataGridCell_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Control? cell = sender as Control;
            if (cell == null)
                return;
            FileEntry? file = cell.DataContext as FileEntry;
            if (file == null || !file.IsVideoOrAudio())
                return;

            // Handling the press keeps the check-mark click on media entries from reaching the
            // grid.
            e.Handled = true;

            _controller?.OnItemRequested(file);

            // Tell the collection that this entry's media info may have changed so its row
            // refreshes.
            ViewModel.PreviewEntries().NotifyUpdate(file.AudioVideoInfo);
        }

        private void DataGridCell_Tapped(object? sender, TappedEventArgs e) 
        {
            // Ignore double-taps that land anywhere inside a column header, so that sorting clicks
            // do not open the selected entry.
            for (Control? current = e.Source as Control; current != null; current = current.Parent as Control) {
                if (current is DataGridColumnHeader)
                    return;
            }
            FileEntry? file = pageGrid?.SelectedItem as FileEntry;
            if(file != null)
                _controller?.OnItemRequested(file);
        }

        // Called each time the user switches the column being sorted
        private void SortingEventHandle(object? sender, DataGridColumnEventArgs e) {
            if (e.Column == null)
                return;
            // Marking the event handled stops the grid from sorting rows itself. The listener
            // orders the entries in OnSortChanged.
            e.Handled = true;

            int newCurrentSortedColumn;
            // Map the column Tag to the sort index the listener reads. Index 1 is never produced
            // because the status column cannot be sorted. Any unknown Tag yields -1.
            switch(e.Column.Tag as string) {
                case "HDateColumn":
                    newCurrentSortedColumn = 0; break;
                case "HSizeColumn":
                    newCurrentSortedColumn = 2; break;
                case "HModifiedDateColumn":
                    newCurrentSortedColumn = 3; break;
                case "HWidthColumn":
                    newCurrentSortedColumn = 4; break;
                case "HHeightColumn":
                    newCurrentSortedColumn = 5; break;
                default:
                    newCurrentSortedColumn = -1; break;
            }

            //Row Order
            if (sortColumn == newCurrentSortedColumn)
                sortDescending = !sortDescending;
            else {
                sortColumn = newCurrentSortedColumn;
                sortDescending = true;
            }

            _controller?.OnSortChanged();
        }

        public interface IPageListListener
        {
            void OnSortChanged();
            void OnItemRequested(FileEntry entry);
            void HandleItemTapped(FileEntry entry);
        }
    }
}
