/*
 * A user control that shows a FolderItem list in a data grid bound to a FileListViewModel, queues
 * entries to a SignatureScanner as their rows load, and forwards selection, taps, expand presses
 * and sort changes to an ICarouselItemOneHost. SetItems should run before StartLoading, because
 * the scanner is built over whatever items the view model holds at that moment. Rows that load
 * while no scanner exists are not queued. The grid's own sorting is suppressed; the sort state
 * lives in the two public fields and the host is told to act on it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using App.Errors;
using DiskDigger.Collections;
using FileFormats;
using Imaging;
using ViewModels;
using System.Collections.Generic;

namespace Compression
{
    public partial class CarouselItemOne : UserControl
    {
        public FileListViewModel ViewModel;
        ICarouselItemOneHost _controller;
        SignatureScanner? fileDownloadController;
        /// <summary>
        /// The default of 4 is the code SortingEventHandle assigns to the HWidthColumn tag.
        /// </summary>
        public int SortColumnIndex = 4;
        public bool SortDescending = false;
        public ICarouselItemOneHost Host
        {
            get { return _controller; }
            set { _controller = value; }
        }

        public CarouselItemOne()
        {
            this.ViewModel = new FileListViewModel();
            // This must come before the event wiring below, because pageGrid only exists once the
            // generated component initialisation has run.
            this.InitializeComponent(true);
            this.DataContext = this.ViewModel;
            this.pageGrid.LoadingRow += RowLoading;
            this.pageGrid.UnloadingRow += RowUnloading;
        }

        /// <summary>
        /// Starts a new FileDownloadController for the current entries, stopping the previous one.
        /// </summary>
        public void StartLoading()
        {
            fileDownloadController?.Stop();

            // The old scanner is stopped before its reference is replaced, so later Enqueue calls
            // from RowLoading reach only the new one.
            fileDownloadController = new SignatureScanner(ViewModel.GetFileItems(), true);
            fileDownloadController.Start();
        }

        /// <summary>
        /// Stop the FileDownloadController if it is running.
        /// </summary>
        public void StopLoading()
        {
            fileDownloadController?.Stop();
        }

        public void SetItems(SemiObservableCollectionWithThumbnail<FolderItem> files)
        {
            ViewModel.SetFileItems(files);
        }

        public void SelectAll()
        {
            pageGrid.SelectAll();
        }

        public void CollectSelectedItems(List<FolderItem> list)
        {
            foreach (FolderItem file in this.pageGrid.SelectedItems)
                list.Add(file);
        }

        //This is called each time the DataGrid encounters a new row
        private void RowLoading(object? sender, DataGridRowEventArgs e)
        {
            if (e.Row.DataContext is not FolderItem)
                return;
            FolderItem file = (FolderItem)e.Row.DataContext;

            // Only Mapped entries are queued. A mapped entry that is not expanded is switched to
            // Skipped, so when its row loads again it is no longer Mapped and is neither checked
            // nor queued.
            if (file.Kind == EntryKind.Mapped) {
                if (!((DiskViewModel)file).IsExpanded()) {
                    file.Kind = EntryKind.Skipped;
                    return;
                }

                // If StartLoading has not been called, nothing is queued here.
                fileDownloadController?.Enqueue(file);
            }
        }

        private void RowUnloading(object? sender, DataGridRowEventArgs e)
        {
        }

        private void DataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (pageGrid.SelectedItem == null)
                return;
            FolderItem file = (FolderItem)pageGrid.SelectedItem;
            if (file != null)
                _controller?.OnItemSelected(file);
        }

        private void DataGridCell_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Control? cell = sender as Control;
            if (cell == null)
                return;
            FolderItem? file = cell.DataContext as FolderItem;
            if (file == null || !file.CanExpand())
                return;

            // Marking the press handled stops it from being routed any further once an expandable
            // item has been hit.
            e.Handled = true;

            _controller?.AddItem(file);

            // Reports the item as changed at its current index so that its bound row can refresh
            // after the host has handled it.
            ViewModel.GetFileItems().NotifyUpdate(file, ViewModel.GetFileItems().IndexOf(file));
        }

        private void DataGridCell_Tapped(object? sender, TappedEventArgs e) 
        {
            // This walks up the parent chain from the tapped element, so a tap that lands inside a
            // column header returns early instead of adding the selected item.
            for (Control? current = e.Source as Control; current != null; current = current.Parent as Control) {
                if (current is DataGridColumnHeader)
                    return;
            }
            FolderItem? file = pageGrid?.SelectedItem as FolderItem;
            if(file != null)
                _controller?.AddItem(file);
        }

        // Called each time the user switches the column being sorted
        private void SortingEventHandle(object? sender, DataGridColumnEventArgs e) {
            if (e.Column == null)
                return;
            // Handling the event keeps the grid from applying its own sort.
            e.Handled = true;

            int newCurrentSortedColumn;
            // Tags map to sort codes 0, 2, 3, 4 and 5, and any other tag gives -1. For example,
            // clicking Size while SortColumnIndex is 4 sets it to 2 with SortDescending true.
            // Clicking Size again flips SortDescending to false.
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
            if (SortColumnIndex == newCurrentSortedColumn)
                SortDescending = !SortDescending;
            else {
                SortColumnIndex = newCurrentSortedColumn;
                SortDescending = true;
            }

            _controller?.OnSortRequested();
        }

        /// <summary>
        /// This is the callback contract the control uses to pass sort requests, item additions and
        /// selection changes to its owner.
        /// </summary>
        public interface ICarouselItemOneHost
        {
            void OnSortRequested();
            void AddItem(FolderItem entry);
            void OnItemSelected(FolderItem entry);
        }
    }
}
