/*
 * Handles three actions for the main view: exporting the scan results as a report, saving the
 * scanned state to a file, and shutting down background work. Both save handlers follow the same
 * path. They show a save picker, stop quietly if the user cancels, call HandleStoreChange, pass
 * the chosen local path to an export service and then confirm with a dialog. Any exception ends in
 * an error dialog and a log entry. Shutdown stops the refresh timer, the scan target, the scanner,
 * the scan thread and the thumbnail loader, in that order.
 */
#nullable disable
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ApfsStructures;
using App.Errors;
using Compression;
using Framework;
using Imaging;

namespace App.Views;

public partial class MainView : UserControl, IExportHost, CarouselItemOne.ICarouselItemOneHost, ResultsGridView.IResultsGridHandler, ImageGridView.ISelectionListener, FileListView.IFileListHost, ThumbnailGridView.ISelectionHandler
{
    /// <summary>
    /// The handler is async void, so an exception not caught here would be rethrown on the UI
    /// context; the whole body is therefore wrapped in try/catch.
    /// </summary>
    public async void ExportSelectedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            FilePickerFileType E =
                new(Messages.anF())
                {
                    Patterns = new ReadOnlyListWrapper<string>(Messages.anf())
                };
            IStorageFile B = await this.pageHost
                .StorageProvider
                .SaveFilePickerAsync(
                    new FilePickerSaveOptions
                    {
                        Title = Messages.anG(),
                        DefaultExtension = Messages.ang(),
                        SuggestedFileName = Messages.anH() + DateTime.Now.ToString(Messages.anh()) + Messages.ang(),
                        FileTypeChoices = new ReadOnlyListWrapper<FilePickerFileType>(E)
                    }
                );
            if (B == null)
            {
                return;
            }

            string D = B.TryGetLocalPath();

            // HandleStoreChange runs before the result store's collections are read, so the report
            // uses whatever state it leaves.
            HandleStoreChange();
            ExportTextService.WriteReport(D, this.scanTarget, this.resultStore.FolderItems, this.resultStore.ItemsByFormat);
            await new MessageDialog(Localizer.Translate(Messages.anI()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(this.pageHost);
        }
        catch (Exception F)
        {
            await new MessageDialog(F.Message, AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(this.pageHost);
            EndianConverter.Log(Messages.ani() + F.Message);
        }
    }

    public async void SaveDiskImageAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            FilePickerFileType E =
                new(Messages.aGZ())
                {
                    Patterns = new ReadOnlyListWrapper<string>(Messages.aGz())
                };
            IStorageFile A = await this.pageHost
                .StorageProvider
                .SaveFilePickerAsync(
                    new FilePickerSaveOptions
                    {
                        Title = Messages.anJ(),
                        DefaultExtension = Messages.anj(),
                        SuggestedFileName = Messages.anK() + DateTime.Now.ToString(Messages.anh()) + Messages.anj(),
                        FileTypeChoices = new ReadOnlyListWrapper<FilePickerFileType>(E)
                    }
                );
            if (A == null)
            {
                return;
            }

            string C = A.TryGetLocalPath();

            // Caps the saved length at the target's length. For example, a scanner position of
            // 5000 with a target length of 4096 saves 4096.
            long F = Math.Min(this.scanner.CurrentPosition(), this.scanTarget.GetLength());
            HandleStoreChange();
            // ItemsByFormat is passed by ref, so the service may replace the store's collection
            // itself.
            ExportBinaryService.SaveState(C, this.scanTarget, F, ref this.resultStore.ItemsByFormat);
            await new MessageDialog(Localizer.Translate(Messages.ank()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(this.pageHost);
        }
        catch (Exception G)
        {
            await new MessageDialog(G.Message, AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(this.pageHost);
            EndianConverter.Log(Messages.anL() + G.Message);
        }
    }

    public async Task ShutdownAsync()
    {
        // This flag is set even when there is nothing to stop.
        this.isInitialized = true;

        if (this.scanTarget == null)
        {
            return;
        }

        // The timer is stopped first so no refresh tick runs during the teardown below.
        this.refreshTimer.Stop();
        this.scanTarget.Cancel();
        await this.scanner.StopAsync();

        Thread C = this.scanThread;
        if (C != null)
        {
            // Join blocks, so it runs on a pool thread while the caller awaits instead of freezing
            // the UI thread.
            await Task.Run(C.Join);
        }

        // The thumbnail loader is stopped last, and only if one was created.
        if (this.thumbnailLoader != null)
        {
            await this.thumbnailLoader.StopAsync();
        }
    }
}
