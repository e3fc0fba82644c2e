/*
 * Restores the main view's controls once a scan ends, and holds small state objects (owner plus
 * payload) whose single methods show a scan error, report progress, or redraw one item's cell
 * through the owning view's pageHost or viewModel. ResetView does nothing when isInitialized is
 * set.
 */
using ApfsStructures;
using App.Errors;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Compression;
using Framework;
using Imaging;

namespace App.Views
{
    public partial class MainView : UserControl, IExportHost, CarouselItemOne.ICarouselItemOneHost, ResultsGridView.IResultsGridHandler, ImageGridView.ISelectionListener, FileListView.IFileListHost, ThumbnailGridView.ISelectionHandler
    {
        private void ResetView()
        {
            if (isInitialized)
                return;

            pageHost.ClearStatus();
            pageHost.SetProgress(0.0);
            pageHost.SetStatus(Localizer.Translate(Messages.amE()));
            pageHost.SetScanning(false);

            // Pending store changes are taken before the full refresh, so the refresh draws the
            // store's current results.
            resultStore.TakeChanges();
            this.ApplyRefresh(Commands.RefreshMode.Full);
            // Clears the translated status text set above, after the refresh has run.
            pageHost.ClearStatus();
            pageHost.Cursor = Cursor.Default;
            ApplyButton.IsEnabled = true;
            SelectionComboBox.IsEnabled = true;
            LanguageComboBox.IsEnabled = true;
            // The selection is reset to the first entry only when nothing was deleted.
            if (resultStore.DeletedCount == 0)
                SelectionComboBox.SelectedIndex = 0;
            StatusEllipse.IsVisible = resultStore.FolderCount() > 0;
            // Resuming comes last, after every control has been re-enabled.
            this.ResumeScan();
        }

        /// <summary>A volume's scan failed: the error is shown, and the scan thread waits for it.</summary>
        private sealed class ErrorDialogHelper
        {
            public MainView owner;
            public System.Exception exception;

            /// <summary>
            /// Both owner and exception must be set first; the dialog is shown over owner.pageHost.
            /// </summary>
            public System.Threading.Tasks.Task ShowErrorAsync()
            {
                return new MessageDialog(exception.Message, AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(owner.pageHost);
            }
        }

        /// <summary>A volume's progress, posted to the UI thread.</summary>
        private sealed class ProgressState
        {
            public MainView owner;
            public string message;
            public double progress;

            public void UpdateProgress()
            {
                owner.pageHost.SetStatus(message);
                // The cast truncates the fraction, so 42.9 shows as 42.
                owner.pageHost.SetProgress((int)progress);
            }
        }

        /// <summary>
        /// An item's thumbnail is ready: its cell in the shown list (at its SortOrder) is drawn again.
        /// </summary>
        private sealed class ItemUpdateState
        {
            public MainView owner;
            public FileFormats.DiskViewModel item;

            public void OnSelectionChanged()
            {
                // Anything that is not a FolderItem must be a FileItem, or the cast throws
                // InvalidCastException.
                if (item is ViewModels.FolderItem folder)
                    owner.viewModel.GetRecoveredFiles().NotifyUpdate(folder, folder.SortOrder);
                else
                    owner.viewModel.GetFolderItems().NotifyUpdate((ViewModels.FileItem)item, item.SortOrder);
            }
        }
    }
}
