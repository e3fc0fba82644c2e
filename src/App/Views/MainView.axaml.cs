/*
 * Finishes a scan, handles the filter, notice and stop/resume buttons, and runs the export flow
 * for the main view. FinishScanAsync stops the refresh timer, completes the result store only when
 * the scanner is not paused, and then shows either the paused progress or a summary dialog. Export
 * gathers items from whichever tab and carousel page is selected, asks for a local folder, and
 * confirms if that folder is on the scanned volume. The chosen path and items then go to an export
 * progress window. These methods share state through scanner, scanTarget, resultStore, pageHost,
 * isInitialized and scanFilter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

using ApfsStructures;
using App.Errors;
using Compression;
using FileFormats;
using Framework;
using Imaging;
using ViewModels;
using FileItem = ViewModels.FileItem;

namespace App.Views
{
    public partial class MainView : UserControl, IExportHost, CarouselItemOne.ICarouselItemOneHost, ResultsGridView.IResultsGridHandler, ImageGridView.ISelectionListener, FileListView.IFileListHost, ThumbnailGridView.ISelectionHandler
    {
        private async Task FinishScanAsync()
        {
            // When isInitialized is set, nothing is stopped or shown here; OnStopResumeClicked
            // makes the same check before marking the page paused.
            if (isInitialized)
                return;
            refreshTimer.Stop();
            // HandleStoreChange runs both before and after Complete, so changes made by completing
            // the store are handled as well.
            HandleStoreChange();
            // A paused scan leaves the store uncompleted.
            if (!scanner.IsPaused())
                resultStore.Complete(partitions);

            HandleStoreChange();

            pageHost.UpdateControls();

            if (scanner.IsPaused())
            {
                pageHost.SetIndeterminate(false);
                // The percentage is computed in double and then truncated. For example, a position
                // of 250 in a target of length 1000 gives 25.
                pageHost.SetProgress((int)((double)scanner.CurrentPosition() / scanTarget.GetLength() * 100));
                pageHost.SetPaused(true);
                UpdateHeaderText(true);
            }
            else
            {
                string message = string.Format(Localizer.Translate(Messages.anA()), GetResultCount());
                // With a null scanTarget the ranges are null, so no unreadable-area text is
                // appended.
                RangeSet unreadable = scanTarget?.GetErrorRanges();
                if (unreadable != null && unreadable.CoveredLength > 0L)
                {
                    // Text is added only when the error ranges cover more than zero bytes; the
                    // covered length and Describe(10) are formatted into the translated template.
                    message += (Messages.aMj()) + string.Format(Localizer.Translate(Messages.KO()), unreadable.CoveredLength, unreadable.Describe(10));
                }
                // The dialog is awaited, so the page leaves scanning state only after the user
                // dismisses the summary.
                await new MessageDialog(message, AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
                pageHost.SetScanning(false);
                pageHost.UpdateControls();
                ResetButton.IsVisible = false;
            }

            // The cursor is reset on both the paused and completed paths.
            pageHost.Cursor = Cursor.Default;
        }

        private async void OnFilterClicked(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current filter; a null result, such as from cancelling,
            // keeps the filter and skips the refresh.
            SelectDialog dialog = new SelectDialog(scanFilter);
            ScanFilter result = await dialog.ShowDialog<ScanFilter>(pageHost);
            if (result != null)
            {
                scanFilter = result;
                ApplyRefresh(Commands.RefreshMode.Full);
            }
        }

        private async void ShowFirstNotice(object sender, RoutedEventArgs e)
        {
            // Each of the three notice handlers only shows its own translated information message.
            await new MessageDialog(Localizer.Translate(Messages.anB()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
        }

        private async void ShowSecondNotice(object sender, RoutedEventArgs e)
        {
            await new MessageDialog(Localizer.Translate(Messages.anb()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
        }

        private async void ShowThirdNotice(object sender, RoutedEventArgs e)
        {
            await new MessageDialog(Localizer.Translate(Messages.anC()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
        }

        private async void OnStopResumeClicked(object sender, RoutedEventArgs e)
        {
            if (scanner.IsRunning())
            {
                // The reset button stays disabled while StopAsync is awaited and is enabled again
                // afterwards.
                ResetButton.IsEnabled = false;
                await scanner.StopAsync();
                ResetButton.IsEnabled = true;
                // The paused state and header are applied only when isInitialized is not set.
                if (!isInitialized)
                {
                    pageHost.SetPaused(true);
                    UpdateHeaderText(true);
                }
            }
            else
            {
                ResumeScan();
                UpdateHeaderText(false);
            }
        }

        private async void OnExportClicked(object sender, RoutedEventArgs e)
        {
            List<FolderItem> selectedItems = null;
            bool allowMultiple = false;
            Dictionary<FormatDescriptor, List<FileItem>> groupedItems = null;
            // resultPath starts from this value and is replaced by the picked folder before it is
            // used.
            string resultPath = Messages.aC();
            if (SecondTabItem.IsSelected)
            {
                selectedItems = new List<FolderItem>();
                // Carousel page 0 exports the primary panel's selection. Page 1 exports the
                // secondary panel's selection with IncludeChildren set. Any other page exports
                // every recovered file whose IsHidden returns true.
                if (HeaderCarousel.SelectedIndex == 0)
                {
                    PrimaryPanel.CollectSelectedItems(selectedItems);
                }
                else if (HeaderCarousel.SelectedIndex == 1)
                {
                    SecondaryPanel.CollectSelectedItems(selectedItems);
                    allowMultiple = true;
                }
                else
                {
                    foreach (FolderItem item in viewModel.GetRecoveredFiles())
                    {
                        if (item.IsHidden())
                        {
                            selectedItems.Add(item);
                        }
                    }
                }

                if (selectedItems.Count == 0)
                {
                    await new MessageDialog(Localizer.Translate(Messages.anc()), AppSettings.BasePath, MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
                    return;
                }
            }
            else if (ThirdTabItem.IsSelected)
            {
                List<FileItem> files = new List<FileItem>();

                FormatDescriptor format = null;
                if (FooterCarousel.SelectedIndex == 0)
                {
                    // The format is taken from the first copied item, after which the loop breaks;
                    // every file is still exported.
                    SidePanel.CopySelected(files);

                    foreach (FileItem item in files)
                    {
                        if (format == null)
                        {
                            format = item.Filter;
                            break;
                        }
                    }
                }
                else
                {
                    // On the other footer page, files whose IsHidden returns true are collected,
                    // and the first one supplies the format.
                    foreach (FileItem item in viewModel.GetFolderItems())
                    {
                        if (item.IsHidden())
                        {
                            files.Add(item);
                            if (format == null) format = item.Filter;
                        }
                    }
                }

                if (files.Count == 0)
                {
                    await new MessageDialog(Localizer.Translate(Messages.anc()), AppSettings.BasePath, MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
                    return;
                }

                groupedItems = new Dictionary<FormatDescriptor, List<FileItem>>();
                // The dictionary has a single entry keyed by the first item's format, holding all
                // files even if their filters differ.
                groupedItems.Add(format, files);
            }

            try
            {
                Avalonia.Platform.Storage.IStorageProvider storageProvider = pageHost.StorageProvider;
                Avalonia.Platform.Storage.FolderPickerOpenOptions options = new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = Localizer.Translate(Messages.anD()),
                    AllowMultiple = false
                };
                // Cancelling the picker yields zero folders and ends the export silently.
                var folders = await storageProvider.OpenFolderPickerAsync(options);
                if (folders.Count == 0)
                {
                    return;
                }
                resultPath = folders[0].TryGetLocalPath();
                // TryGetLocalPath returns null for storage without a local path, which is reported
                // as an error.
                if (resultPath == null)
                {
                    await new MessageDialog(Messages.and(), AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
                    return;
                }
            }
            catch (Exception exc)
            {
                // Any exception from the picker is logged with its message, and the export is
                // abandoned.
                EndianConverter.Log(Messages.anE() + exc.Message);
                return;
            }

            // The confirmation is shown only when IsOnSameVolume returns true; any answer other
            // than Yes cancels the export.
            if (DiskReader.IsOnSameVolume(scanTarget, resultPath) == true && await new MessageDialog(Localizer.Translate(Messages.ane()), AppSettings.BasePath, MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.YesNo).ShowDialog<MessageDialog.DialogResult>(pageHost) != MessageDialog.DialogResult.Yes)
            {
                return;
            }

            // Depending on the tab, one of selectedItems and groupedItems is null; if neither tab
            // is selected, both are.
            ExportProgressWindow dialog = new ExportProgressWindow(resultPath, selectedItems, groupedItems, null, scanTarget) { IncludeChildren = allowMultiple };
            await dialog.RunAsDialog(pageHost);
            // An error message takes precedence; otherwise a non-null ElapsedText is shown as a
            // warning.
            if (dialog.errorMessage != null)
            {
                await new MessageDialog(dialog.errorMessage, AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
            }
            else if (dialog.ElapsedText != null)
            {
                await new MessageDialog(dialog.ElapsedText, AppSettings.BasePath, MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.Ok).ShowDialog(pageHost);
            }
        }
    }
}
