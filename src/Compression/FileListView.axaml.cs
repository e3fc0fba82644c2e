/*
 * Shows file items in a data grid whose data context is a thumbnail list view model, and passes
 * user actions out to an optional host. Selection changes go to the host's ItemSelected. Column
 * header clicks only update the public SortIndex and SortAscending fields and then call the host's
 * Refresh, so any reordering is left to the host. A value converter turns an item or a key string
 * into a bitmap icon for the grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using DiskDigger;
using DiskDigger.Collections;
using ViewModels;

namespace Compression
{
    public partial class FileListView : UserControl
    {
        /// <summary>
        /// Callbacks the view raises; each call is skipped when Host is null.
        /// </summary>
        public interface IFileListHost
        {
            void ItemSelected(ViewModels.FileItem file);
            void Refresh();
        }

        public IFileListHost? Host { get; set; }

        public ThumbnailListViewModel ViewModel = new ThumbnailListViewModel();

        /// <summary>
        /// Sort key code set by FileGrid_Sorting: 0 for path, 2 for size, 4 for date, and -1 for an
        /// untagged or unknown column. Because it starts at 4 with ascending true, the first click
        /// on the date header flips the order to descending.
        /// </summary>
        public int SortIndex = 4;

        public bool SortAscending = true;

        public FileListView()
        {
            InitializeComponent();
            // Set after InitializeComponent so the grid's bindings resolve against ViewModel.
            DataContext = ViewModel;
        }

        public void LoadItems(SemiObservableCollectionWithThumbnail<ViewModels.FileItem> collection)
        {
            ViewModel.SetThumbnailFiles(collection);
        }

        public void SelectAllFiles()
        {
            fileGrid.SelectAll();
        }

        /// <summary>
        /// Appends the grid's current selection to the caller's list without clearing it first; an
        /// item that is not a FileItem makes the cast throw.
        /// </summary>
        public void CopySelected(List<ViewModels.FileItem> selectedItems)
        {
            foreach (var item in fileGrid.SelectedItems)
            {
                selectedItems.Add((ViewModels.FileItem)item!);
            }
        }

        private void FileGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Skipped while the collection reports IsChanging, so the host is not notified during
            // a refill; only the single SelectedItem is passed, even when several rows are
            // selected.
            if (fileGrid.SelectedItem is ViewModels.FileItem file && !ViewModel.GetThumbnailFiles().IsChanging)
            {
                Host?.ItemSelected(file);
            }
        }

        private void FileGrid_Sorting(object? sender, DataGridColumnEventArgs e)
        {
            if (e.Column == null) return;
            // Marking the event handled stops the grid's built-in sort; the fields below are then
            // read back after the host's Refresh.
            e.Handled = true;

            int sortMode = e.Column.Tag as string switch
            {
                StringsGen.COLUMN_TAG_PATH => 0,
                StringsGen.COLUMN_TAG_SIZE => 2,
                StringsGen.COLUMN_TAG_DATE => 4,
                _ => -1
            };

            // Clicking the same column again toggles direction, while a new column starts
            // ascending: with SortIndex 2 ascending, a second size click gives 2 descending, then
            // a path click gives 0 ascending.
            if (SortIndex == sortMode)
            {
                SortAscending = !SortAscending;
            }
            else
            {
                SortIndex = sortMode;
                SortAscending = true;
            }

            Host?.Refresh();
        }
    }

    public class ExtensionIconConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // A found file's icon key is its format's.
            if (value is ViewModels.FileItem file) value = file.IsExpanded();
            // Only a string key gets an icon; any other value returns UnsetValue, so the binding
            // uses its fallback.
            if (value is string extension)
            {
                return GetIcon(extension);
            }
            return AvaloniaProperty.UnsetValue;
        }

        public static Bitmap GetIcon(string extension)
        {
            // Several keys map to the same image, and any key not listed gets the default icon.
            return extension switch
            {
                StringsGen.ICON_KEY_1 => DiskDigger.App.LoadBitmap(ResourceImages.Icon1),
                StringsGen.ICON_KEY_2 => DiskDigger.App.LoadBitmap(ResourceImages.Icon2),
                StringsGen.ICON_KEY_3 => DiskDigger.App.LoadBitmap(ResourceImages.Icon3),
                StringsGen.ICON_KEY_4 => DiskDigger.App.LoadBitmap(ResourceImages.Icon4),
                StringsGen.ICON_KEY_5 => DiskDigger.App.LoadBitmap(ResourceImages.Icon5),
                StringsGen.ICON_KEY_6 => DiskDigger.App.LoadBitmap(ResourceImages.Icon6),
                StringsGen.ICON_KEY_7 => DiskDigger.App.LoadBitmap(ResourceImages.Icon7),
                StringsGen.ICON_KEY_8 => DiskDigger.App.LoadBitmap(ResourceImages.Icon8),
                StringsGen.ICON_KEY_9 => DiskDigger.App.LoadBitmap(ResourceImages.Icon1),
                StringsGen.ICON_KEY_10 => DiskDigger.App.LoadBitmap(ResourceImages.Icon3),
                StringsGen.ICON_KEY_11 => DiskDigger.App.LoadBitmap(ResourceImages.Icon9),
                StringsGen.ICON_KEY_12 => DiskDigger.App.LoadBitmap(ResourceImages.Icon10),
                StringsGen.ICON_KEY_13 => DiskDigger.App.LoadBitmap(ResourceImages.Icon11),
                StringsGen.ICON_KEY_14 => DiskDigger.App.LoadBitmap(ResourceImages.Icon12),
                StringsGen.ICON_KEY_15 => DiskDigger.App.LoadBitmap(ResourceImages.Icon13),
                StringsGen.ICON_KEY_16 => DiskDigger.App.LoadBitmap(ResourceImages.Icon14),
                StringsGen.ICON_KEY_17 => DiskDigger.App.LoadBitmap(ResourceImages.Icon8),
                StringsGen.ICON_KEY_18 => DiskDigger.App.LoadBitmap(ResourceImages.Icon15),
                StringsGen.ICON_KEY_19 => DiskDigger.App.LoadBitmap(ResourceImages.Icon15),
                StringsGen.ICON_KEY_20 => DiskDigger.App.LoadBitmap(ResourceImages.Icon15),
                StringsGen.ICON_KEY_21 => DiskDigger.App.LoadBitmap(ResourceImages.Icon8),
                _ => DiskDigger.App.LoadBitmap(ResourceImages.IconDefault)
            };
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The icon binding is one-way, so converting back always throws.
            throw new NotSupportedException();
        }
    }
}
