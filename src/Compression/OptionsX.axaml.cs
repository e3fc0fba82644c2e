/*
 * Lists disks from a DiskListViewModel in a sortable grid and lets the user pick either a grid
 * entry or an image file. It then turns that choice into an opened DiskReader. On load it sets the
 * column sort comparers and starts the startup flow: try to install the helper, refresh the disk
 * list under a wait cursor, then warn when no disks were found. OpenFile stores a picked path in
 * selectedImagePath, which ScanAsync checks before the grid selection; CreateOptionsFile clears
 * it. Forward navigation goes through the hosting AppWindow's GoNext, and a view-model property
 * change named Messages.My() reruns the startup flow.
 */
using System.Collections.Generic;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Framework;
using Imaging;
using ViewModels;

namespace Compression
{
    public partial class MainWindow2 : UserControl
    {
        public readonly DiskListViewModel viewModel = new DiskListViewModel();
        /// <summary>
        /// When non-null, ScanAsync opens this file instead of the grid selection. OpenFile sets
        /// it; CreateOptionsFile and a failed file pick reset it to null.
        /// </summary>
        private string selectedImagePath;
        private readonly Avalonia.Input.Cursor waitCursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);

        public MainWindow2()
        {
            InitializeComponent();
            DataContext = viewModel;
            // The subscription comes before the design-mode check, so it is also made in the
            // designer.
            viewModel.PropertyChanged += Update;

            if (Avalonia.Controls.Design.IsDesignMode)
                return;

            firstMenuItem.Header = Localizer.Translate(Messages.Mw());
            secondMenuItem.Header = Localizer.Translate(Messages.MX());
            thirdMenuItem.Header = Localizer.Translate(Messages.Mx());
            // Stays hidden until OnSelectionChanged finds a disk that meets its conditions.
            detailsBorder.IsVisible = false;
        }

        protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);

            if (Avalonia.Controls.Design.IsDesignMode)
                return;

            // Column indexes 0 to 2 assume the grid's column order: name, size, details.
            resultsGrid.Columns[0].CustomSortComparer = Comparer<DiskItem>.Create((x, y) => x.DisplayName.CompareTo(y.DisplayName));

            // Entries without a Disk sort after those with one; for example, x null and y set
            // returns 1, so x goes after y when ascending.
            resultsGrid.Columns[1].CustomSortComparer = Comparer<DiskItem>.Create((x, y) =>
            {
                if (x.Disk == null && y.Disk == null)
                    return 0;
                if (x.Disk == null)
                    return 1;
                if (y.Disk == null)
                    return -1;
                return x.Disk.GetLength().CompareTo(y.Disk.GetLength());
            });

            resultsGrid.Columns[2].CustomSortComparer = Comparer<DiskItem>.Create((x, y) => x.Details.CompareTo(y.Details));

            // StartStartupFlow is async void and not awaited, so OnLoaded returns before the
            // install attempt and refresh finish.
            StartStartupFlow();
        }

        /// <summary>
        /// Runs from OnLoaded, the refresh handler and Update, and each call repeats both the
        /// helper install attempt and the disk refresh.
        /// </summary>
        public async void StartStartupFlow()
        {
            await InstallHelperAsync();

            // Refresh runs synchronously between the two cursor assignments, so the wait cursor
            // spans exactly that call.
            Cursor = waitCursor;
            viewModel.Refresh();
            Cursor = Avalonia.Input.Cursor.Default;

            // Warns when the list is empty or when EndianConverter.cw and ScanOptions.bx are both
            // true. Windows gets one message, other platforms with cw get a PermissionDialog, and
            // the rest get another message.
            if ((viewModel.Disks.Count == 0 || (EndianConverter.cw && ScanOptions.bx)) && (!Avalonia.Controls.Design.IsDesignMode))
            {
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    await new MessageDialog(Messages.aGv(), AppSettings.BasePath,
                        MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.Ok).ShowDialog(MainWindow());
                }
                else if (EndianConverter.cw)
                {
                    await new PermissionDialog().ShowDialog(MainWindow());
                }
                else
                {
                    await new MessageDialog(Messages.aGW(), AppSettings.BasePath,
                        MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.Ok).ShowDialog(MainWindow());
                }
            }
        }

        /// <summary>
        /// Tries Install first and stops on Enabled, RequiresApproval or InstallerUnavailable. Any
        /// other status falls through to InstallDefault, where Enabled is logged, RequiresApproval
        /// stops quietly and every other result shows an error dialog.
        /// </summary>
        private async System.Threading.Tasks.Task InstallHelperAsync()
        {
            if (!DiskDigger.HelperInstaller.IsSupported || Avalonia.Controls.Design.IsDesignMode)
                return;

            var window = MainWindow();
            // Without a top-level AppWindow there is nowhere to show the error dialog, so the
            // install is skipped entirely.
            if (window == null)
                return;

            var installResult = DiskDigger.HelperInstaller.Install();
            EndianConverter.Log(Messages.aGd() + installResult.Status.ToString());

            switch (installResult.Status)
            {
                case DiskDigger.HelperInstallStatus.Enabled:
                case DiskDigger.HelperInstallStatus.RequiresApproval:
                case DiskDigger.HelperInstallStatus.InstallerUnavailable:
                    return;
            }

            var retryResult = DiskDigger.HelperInstaller.InstallDefault();
            switch (retryResult.Status)
            {
                case DiskDigger.HelperInstallStatus.Enabled:
                    EndianConverter.Log(Messages.aGE());
                    return;
                case DiskDigger.HelperInstallStatus.RequiresApproval:
                    return;
            }

            // Uses the retry's standard error text when present, otherwise a fixed fallback
            // message.
            string detail = string.IsNullOrEmpty(retryResult.StdErr) ? Messages.aGe() : retryResult.StdErr;
            await new MessageDialog(Messages.aGF() + detail, AppSettings.BasePath,
                MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(window);
        }

        /// <summary>
        /// Returns null when the control is not attached or its top level is not an AppWindow,
        /// which is why most callers use the null-conditional operator.
        /// </summary>
        private AppWindow? MainWindow() => Avalonia.Controls.TopLevel.GetTopLevel(this) as AppWindow;

        private void OnFourthMenuItemClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            MainWindow()?.ShowAbout();
        }

        private void CreateOptionsFile(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Clearing the path makes ScanAsync use the grid selection instead of a previously
            // picked file.
            selectedImagePath = null;
            MainWindow()?.GoNext();
        }

        private void RefreshDrives(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            StartStartupFlow();
        }

        public void OnGridDoubleTapped(object sender, Avalonia.Input.TappedEventArgs e)
        {
            // Walks up from the tapped element so that double-taps on a column header, which are
            // used for sorting, do not navigate.
            for (var element = e.Source as Avalonia.Controls.Control; element != null; element = element.Parent as Avalonia.Controls.Control)
            {
                if (element is Avalonia.Controls.DataGridColumnHeader)
                    return;
            }
            MainWindow()?.GoNext();
        }

        public void OnSelectionChanged(object sender, Avalonia.Controls.SelectionChangedEventArgs e)
        {
            var selectedDrive = resultsGrid.SelectedItem as DiskItem;
            if (selectedDrive != null)
            {
                // Shows the details only for a disk with TRIM enabled and no seek penalty. When
                // the selection becomes null, the visibility is left as it was.
                detailsBorder.IsVisible = selectedDrive.Disk != null
                    && selectedDrive.Disk.IsTrimEnabled() && !selectedDrive.Disk.HasSeekPenalty();
            }
        }

        private void Update(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Messages.My())
                StartStartupFlow();
        }

        /// <summary>
        /// Returns an opened DiskReader, or null after a dialog has explained why; the caller
        /// treats null as staying on this page.
        /// </summary>
        public async System.Threading.Tasks.Task<DiskReader?> ScanAsync()
        {
            var win = MainWindow();
            string sectorsToReadText = viewModel.StatusText;
            DiskReader? recoveryOptionFile = null;

            try
            {
                if (selectedImagePath != null)
                {
                    // The sector size defaults to 512, or 2048 when the lower-cased path ends with
                    // the Messages.aGf() suffix. A non-empty StatusText overrides both through
                    // ParseSize.
                    int desiredSectorSize = 512;
                    string outputFileType = selectedImagePath;
                    if (outputFileType.ToLower().EndsWith(Messages.aGf()))
                        desiredSectorSize = 2048;

                    if (!string.IsNullOrEmpty(sectorsToReadText))
                    {
                        desiredSectorSize = (int)EndianConverter.ParseSize(sectorsToReadText);

                        // A non-positive size throws here and is reported by the catch below like
                        // any other error.
                        if (desiredSectorSize <= 0)
                            throw new System.Exception(Messages.aGG());
                    }
                    // The last argument is true only when the size came from StatusText.
                    recoveryOptionFile = DiskReader.Create(outputFileType, desiredSectorSize, true,
                        !string.IsNullOrEmpty(sectorsToReadText));
                }
                else
                {
                    var itemsource = resultsGrid.SelectedItem as DiskItem;

                    // Entries flagged IsWmiEntry are refused with a warning before any Disk is
                    // used.
                    if (itemsource?.IsWmiEntry == true)
                    {
                        await new MessageDialog(Localizer.Translate(Messages.aGg()), AppSettings.BasePath,
                            MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.Ok).ShowDialog(win);
                        return null;
                    }

                    recoveryOptionFile = itemsource?.Disk;
                    if (recoveryOptionFile == null)
                    {
                        await new MessageDialog(Localizer.Translate(Messages.aGH()), AppSettings.BasePath,
                            MessageDialog.DialogIconKind.Warning, MessageDialog.DialogButtons.Ok).ShowDialog(win);
                        return null;
                    }
                }

                // Open runs for both the file and the grid source, so its exceptions also reach
                // the error dialog.
                recoveryOptionFile?.Open();
            }
            catch (System.Exception ex)
            {
                await new MessageDialog(ex.Message, AppSettings.BasePath,
                    MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog(win);
                return null;
            }

            return recoveryOptionFile;
        }

        /// <summary>
        /// Each of the three notice handlers shows a translated information message over the main
        /// window.
        /// </summary>
        private async void ShowFirstNotice(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await new MessageDialog(Localizer.Translate(Messages.aGh()), AppSettings.BasePath,
                MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(MainWindow());
        }

        private async void ShowSecondNotice(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await new MessageDialog(Localizer.Translate(Messages.aGI()), AppSettings.BasePath,
                MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(MainWindow());
        }

        private async void ShowThirdNotice(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await new MessageDialog(Localizer.Translate(Messages.aGi()), AppSettings.BasePath,
                MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog(MainWindow());
        }

        private async void OpenFile(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                var cdFileType = new Avalonia.Platform.Storage.FilePickerFileType(Messages.aGJ())
                {

                    Patterns = new[] { Messages.aGj(), Messages.aGK(), Messages.aGk(), Messages.aGL(), Messages.aGl(), Messages.aGM(), Messages.aGm(), Messages.aGN(), Messages.aGn(), Messages.aGO(),
                        Messages.aGo(), Messages.aGP(), Messages.aGp(), Messages.aGQ(), Messages.aGq(), Messages.aGR(), Messages.aGr(), Messages.aGS(), Messages.aGs(), Messages.aGT(), Messages.aGt(), }
                };
                var isoFileType = new Avalonia.Platform.Storage.FilePickerFileType(Messages.aGU())
                {

                    Patterns = new[] { Messages.aGu() }
                };
                var options = new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = Localizer.Translate(Messages.aGV()),
                    FileTypeFilter = EndianConverter.IsWindows ? [cdFileType, isoFileType] : null,
                    AllowMultiple = false,
                };

                // Any exception here, including one from a null window, is caught below, logged,
                // and clears the path.
                var result = await MainWindow().StorageProvider.OpenFilePickerAsync(options);

                if (result.Count >= 1)
                {
                    // TryGetLocalPath yields null for items without a local file path, and in that
                    // case no navigation follows.
                    selectedImagePath = result[0].TryGetLocalPath();
                }
            }
            catch (System.Exception exc)
            {
                EndianConverter.LogException(exc);
                selectedImagePath = null;
            }

            // Navigates only when a local path was obtained, so a cancelled pick leaves the page
            // unchanged.
            if (selectedImagePath != null)
                MainWindow()?.GoNext();
        }
    }
}
