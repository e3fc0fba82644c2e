/*
 * Shows a disk's detected volumes and file-type choices in an Avalonia control tree built entirely
 * in code, bound to a DiskDetailViewModel. The constructor starts ScanVolumes on a background
 * task, and ScanVolumes posts OnScanCompleted to the UI thread when it finishes. OnScanCompleted
 * loads the file list, re-enables Start and calls RecoverFiles. RecoverFiles may prompt to unlock
 * BitLocker or APFS volumes, and a reopened BitLocker volume replaces the disk and restarts the
 * scan. The backgroundTask field and the static VolumeBase.IsAborted flag link the scan to
 * ShutdownAsync and OnUnloaded, which both raise the flag and wait for the task.
 * InitializeComponent must run before any named control field is used, because it fills those
 * fields from the name scope that BuildLayout registers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using App.Errors;
using ApfsFormat;
using ApfsRecovery;
using App.Headers;
using DiskDigger.Formats;
using FileFormats;
using Framework;
using Imaging;
using ViewModels;

namespace Compression;

/// <summary>
/// Every Binding created in BuildLayout has no explicit source, so it resolves against the
/// DataContext, which the constructor sets to the view model. Paths such as Files, FileTypes,
/// IsScanning and SectorCount are therefore read from DiskDetailViewModel.
/// </summary>
public class RecoveryView : UserControl
{
    /// <summary>
    /// Created once in the constructor. Its Disk is the reader that scanning, unlocking and
    /// GetRecoveryOptions all use. RecoverFiles replaces Disk when a BitLocker volume is reopened,
    /// and OnUnloaded sets it to null.
    /// </summary>
    private readonly DiskDetailViewModel viewModel;
    /// <summary>
    /// Assigned only when the constructor receives a non-null reader. OnScanCompleted uses it
    /// directly, while the click handlers look up the window through GetAppWindow instead.
    /// </summary>
    private readonly AppWindow appWindow;
    /// <summary>
    /// Holds the scan that is running or last ran. RecoverFiles overwrites it when it restarts the
    /// scan, and ShutdownAsync and OnUnloaded wait on whatever it holds at that moment.
    /// </summary>
    private Task backgroundTask;
    /// <summary>
    /// InitializeComponent fills each internal control field by a name lookup. A field stays null
    /// if no name scope is found or nothing is registered under its key.
    /// </summary>
    internal MenuItem RootMenuItem;
    internal MenuItem SecondaryMenuItem;
    internal TabItem FirstTabItem;
    internal Button PrimaryButton;
    internal Button StartButton;
    internal CheckBox SelectAllCheckBox;
    internal TextBox PathTextBox;
    internal TextBox FilterTextBox;
    internal CheckBox OptionCheckBox;
    internal CheckBox ExtraCheckBox;
    internal StackPanel OptionsPanel;
    internal TextBlock StatusText;
    internal TabControl MainTabControl;
    internal TabItem SecondTabItem;
    internal RadioButton AllTypesRadioButton;
    internal RadioButton CustomTypesRadioButton;
    internal CheckBox PicturesCheckBox;
    internal CheckBox VideoCheckBox;
    internal CheckBox AudioCheckBox;
    internal CheckBox DocumentsCheckBox;
    internal CheckBox OtherCheckBox;
    internal TabItem ThirdTabItem;
    internal DataGrid PreviewGrid;
    internal DataGrid FilesGrid;
    /// <summary>
    /// A single instance is put on the window while the first scan runs. OnScanCompleted swaps it
    /// back to Cursor.Default.
    /// </summary>
    private readonly Cursor waitCursor = new Cursor(StandardCursorType.Wait);

    /// <summary>
    /// Holds the start offsets of BitLocker partitions that have already been offered for
    /// unlocking. HashSet.Add returns false for a repeated offset, so each partition is prompted at
    /// most once for the life of this view, even after a rescan repopulates Files.
    /// </summary>
    private readonly HashSet<long> processedVolumeIds = new HashSet<long>();

    /// <summary>
    /// InitializeComponent must come first, because every named field is null until it runs. With a
    /// null reader, only the view model and DataContext are set: no scan starts, appWindow stays
    /// null and UpdateTypeCheckBoxes is not called.
    /// </summary>
    public RecoveryView(DiskReader basedOnScanResults, AppWindow topLevelWrapper)
    {
        InitializeComponent();
        viewModel = new DiskDetailViewModel(basedOnScanResults);
        base.DataContext = viewModel;
        if (basedOnScanResults != null)
        {
            // A non-empty FormatName shows the panel that InitializeComponent stores as
            // OptionsPanel and puts the name into its text. A null or empty name hides that panel.
            if (!string.IsNullOrEmpty(basedOnScanResults.FormatName()))
            {
                OptionsPanel.IsVisible = true;
                StatusText.Text = basedOnScanResults.FormatName();
            }
            else
            {
                OptionsPanel.IsVisible = false;
            }
            // All types is checked by default, so this call checks and disables all five category
            // boxes. Each check fires OnFormatCheckChanged, which enables every descriptor in that
            // category.
            UpdateTypeCheckBoxes();
            appWindow = topLevelWrapper;
            appWindow.SetStatus(Localizer.Translate(Messages.mu()));
            // Start stays disabled and half transparent until OnScanCompleted restores it, so the
            // user cannot move on before volumes are found.
            StartButton.IsEnabled = false;
            StartButton.Opacity = 0.5;
            appWindow.SetIndeterminate(true);
            appWindow.SetScanning(true);
            // ScanVolumes runs off the UI thread. It must not touch controls directly, which is
            // why it posts its completion through the dispatcher.
            backgroundTask = EndianConverter.RunInBackground(ScanVolumes);
            appWindow.Cursor = waitCursor;
            RootMenuItem.Header = Localizer.Translate(Messages.mV());
        }
    }

    /// <summary>
    /// Columns[0] of FilesGrid is the single template column that BuildLayout adds to the
    /// extensions grid. A template column has no bound value to sort by, so this comparer supplies
    /// the order by comparing each row's Label.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        FilesGrid.Columns[0].CustomSortComparer = Comparer<FileTypeItem>.Create((FileTypeItem left, FileTypeItem right) => left.Label.CompareTo(right.Label));
    }

    /// <summary>
    /// The flag is set before the task is checked, so it is raised even when no scan is running.
    /// Disk.Cancel() is only called for a scan that is still in progress. A scan exception is logged and
    /// not rethrown, so shutdown always finishes.
    /// </summary>
    public async Task ShutdownAsync()
    {
        VolumeBase.IsAborted = true;
        // The task is copied to a local so that a later replacement of backgroundTask by
        // RecoverFiles cannot change which task is checked and awaited below.
        Task task = backgroundTask;
        if (task == null || task.IsCompleted)
        {
            return;
        }
        viewModel.Disk?.Cancel();
        try
        {
            // Awaiting rethrows the task's own exception rather than an AggregateException, so a
            // general catch is enough here.
            await task;
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.agb() + ex.Message);
        }
    }

    /// <summary>
    /// Unlike ShutdownAsync, this waits synchronously and does not call Disk.Cancel. It relies on
    /// the scan seeing IsAborted and stopping on its own.
    /// </summary>
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        VolumeBase.IsAborted = true;
        if (backgroundTask != null && !backgroundTask.IsCompleted)
        {
            try
            {
                backgroundTask.Wait();
            }
            catch (AggregateException ex)
            {
                // Task.Wait wraps a failure in an AggregateException, so the inner exception's
                // message is logged when there is one.
                EndianConverter.Log(Messages.agb() + (ex.InnerException ?? ex).Message);
            }
            // The field is cleared only after a wait. A task that had already completed is left in
            // place.
            backgroundTask = null;
        }
        // With Disk null, a ScanVolumes that finishes later does not post its completion, and an
        // OnScanCompleted that is already queued does nothing.
        viewModel.Disk = null;
    }

    /// <summary>
    /// Returns null when the view is not attached to a top level, or when the top level is not an
    /// AppWindow. The handlers below use ?. so that a click then does nothing.
    /// </summary>
    private AppWindow GetAppWindow()
    {
        return TopLevel.GetTopLevel(this) as AppWindow;
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        GetAppWindow()?.GoNext();
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        GetAppWindow()?.HandleAction();
    }

    /// <summary>
    /// Shows a translated information message with an OK button, owned by the current window.
    /// </summary>
    private async void OnShowInfoClick(object sender, RoutedEventArgs e)
    {
        await new MessageDialog(Localizer.Translate(Messages.aGw()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
    }

    private void OnSecondaryMenuClick(object sender, RoutedEventArgs e)
    {
        GetAppWindow()?.ShowAbout();
    }

    /// <summary>
    /// Runs on the background task started by the constructor or by RecoverFiles. FindVolumes works
    /// on whatever reader Disk holds at that moment, which after a BitLocker reopen is the overlay.
    /// </summary>
    private void ScanVolumes()
    {
        VolumeBase.FindVolumes(viewModel.Disk, false);
        // This is null when OnUnloaded ran during the scan, and then the UI is left untouched.
        // InvokeAsync is not awaited, so the background task finishes without waiting for the UI
        // work.
        if (viewModel.Disk != null)
        {
            Dispatcher.UIThread.InvokeAsync((Action)delegate
            {
                OnScanCompleted();
            });
        }
    }

    /// <summary>
    /// Runs on the UI thread from OnScanCompleted and is not awaited there. It has two phases.
    /// BitLocker partitions come first, and reopening any of them replaces Disk and restarts the
    /// scan. Only when nothing was reopened are encrypted APFS volumes unlocked in place.
    /// </summary>
    private async void RecoverFiles()
    {
        bool reopened = false;
        // A snapshot of Files is iterated, so changes to Files while a dialog is awaited do not
        // affect this loop.
        foreach (FileItem item in viewModel.Files.ToImmutableList())
        {
            // The type test comes before Add, so only BitLocker partitions ever enter the set.
            if (item.Source is BitLockerPartition && processedVolumeIds.Add(item.Source.GetStartOffset()))
            {
                DiskReader reader = await ResolveItemAsync(item.Source.GetStartOffset());
                if (reader != null)
                {
                    // Each successful reopen replaces Disk. With two BitLocker partitions, the
                    // second is therefore resolved against the overlay built for the first.
                    viewModel.Disk = reader;
                    GetAppWindow()?.SetDisk(reader);
                    reopened = true;
                }
            }
        }
        if (reopened)
        {
            // The new scan ends in OnScanCompleted, which calls RecoverFiles again. The offsets
            // already in processedVolumeIds are skipped then, so the second pass goes straight to
            // the APFS phase.
            backgroundTask = EndianConverter.RunInBackground(ScanVolumes);
            return;
        }
        foreach (FileItem item in viewModel.Files)
        {
            ApfsVolume volume = item.Source as ApfsVolume;
            // A prompt appears only for an encrypted ApfsVolume that is still locked and whose
            // NeedsPassword() returns false.
            if (volume == null || !volume.IsEncrypted() || volume.IsUnlocked() || volume.NeedsPassword())
            {
                continue;
            }
            bool done = false;
            // Loops until the unlock works or the result is No or Cancel. Any other result shows the
            // dialog again.
            while (!done)
            {
                // The prompt text joins the volume label between two message parts.
                Cw passwordDialog = new Cw(string.Concat(Messages.aGX(), volume.VolumeLabel, Messages.aGx()), AppSettings.BasePath);
                MessageDialog.DialogResult result = await passwordDialog.ShowDialog<MessageDialog.DialogResult>((Window)GetAppWindow());
                if (result == MessageDialog.DialogResult.Yes)
                {
                    try
                    {
                        volume.Unlock(passwordDialog.GetPassword());
                        // A wrong password may leave the volume locked without throwing. Throwing
                        // its StatusMessage sends that case through the same log-and-report path
                        // as a thrown error.
                        if (!volume.IsUnlocked())
                        {
                            throw new Exception(volume.StatusMessage);
                        }
                        await new MessageDialog(Messages.aGY(), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
                        done = true;
                    }
                    catch (Exception exception)
                    {
                        EndianConverter.LogException(exception);
                        await new MessageDialog(string.Concat(Messages.aGy(), exception.Message), AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
                    }
                }
                else if (result == MessageDialog.DialogResult.No || result == MessageDialog.DialogResult.Cancel)
                {
                    done = true;
                }
            }
        }
    }

    /// <summary>
    /// itemId is the partition's start offset, passed in by RecoverFiles. When
    /// AppSettings.Encrypted is set, the user must first answer Yes to a question, and any other
    /// answer returns null.
    /// </summary>
    private async Task<DiskReader> ResolveItemAsync(long itemId)
    {
        if (AppSettings.Encrypted)
        {
            if (await new MessageDialog(Messages.agC(), AppSettings.BasePath, MessageDialog.DialogIconKind.Question, MessageDialog.DialogButtons.YesNo).ShowDialog<MessageDialog.DialogResult>((Window)GetAppWindow()) != MessageDialog.DialogResult.Yes)
            {
                return null;
            }
        }
        try
        {
            // The first attempt uses the value of Messages.aC() as the password without prompting.
            // A success message is shown only when AppSettings.Encrypted is set.
            DiskReader reader = OpenDecryptedVolume(itemId, Messages.aC());
            if (AppSettings.Encrypted)
            {
                await new MessageDialog(Messages.aGY(), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
            }
            return reader;
        }
        catch
        {
        }
        // Repeats until a password opens the volume or the dialog returns anything other than Yes.
        // Each failure is logged and shown before the dialog reappears.
        while (true)
        {
            Cw passwordDialog = new Cw(Messages.agc(), AppSettings.BasePath);
            if (await passwordDialog.ShowDialog<MessageDialog.DialogResult>((Window)GetAppWindow()) != MessageDialog.DialogResult.Yes)
            {
                return null;
            }
            try
            {
                DiskReader reader = OpenDecryptedVolume(itemId, passwordDialog.GetPassword());
                await new MessageDialog(Messages.aGY(), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
                return reader;
            }
            catch (Exception exception)
            {
                EndianConverter.LogException(exception);
                await new MessageDialog(string.Concat(Messages.aGy(), exception.Message), AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
            }
        }
    }

    /// <summary>
    /// Open() is called on the decrypted reader before it is wrapped, and again on the overlay. Any
    /// exception propagates to ResolveItemAsync, which treats it as a wrong password.
    /// </summary>
    private DiskReader OpenDecryptedVolume(long volumeId, string password)
    {
        // UnlockVolume reads from the current Disk, which may already be an overlay from an
        // earlier reopen. The returned reader is the overlay, not the decrypted volume itself.
        DiskReader decrypted = VolumeDecryptor.UnlockVolume(viewModel.Disk, volumeId, password);
        decrypted.Open();
        OverlayStream overlay = new OverlayStream(viewModel.Disk, volumeId, decrypted);
        overlay.Open();
        return overlay;
    }

    /// <summary>
    /// Selected sources come first, in list order. Whole-disk scanners covering offset 0 to GetLength()
    /// follow. A filesystem-specific scanner is skipped when any listed item, selected or not,
    /// already has that volume type, unless Trace is on. HFS+ and ext4 are always added. With one
    /// ApfsVolume and nothing else selected, the result is six entries: that volume, ReconstructedNtfsVolume, FatVolume,
    /// RecoveryVolume, HfsPlusPartition, Ext4FileSystem. Needs a non-null Disk.
    /// </summary>
    public List<VolumeBase> GetRecoveryOptions()
    {
        List<VolumeBase> list = new List<VolumeBase>();
        // Selected sources keep their list order, and no duplicate check is made.
        for (int i = 0; i < viewModel.Files.Count; i++)
        {
            if (viewModel.Files[i].IsSelected)
            {
                list.Add(viewModel.Files[i].Source);
            }
        }
        ImmutableList<FileItem> immutableList = viewModel.Files.ToImmutableList();
        bool trace = AppSettings.Trace;
        // This test does not look for a volume type. It looks for any FileSystemVolume whose
        // IsIndexed() is true, so an item that is a FileSystemVolume but not indexed still lets
        // the whole-disk ReconstructedNtfsVolume be added.
        if (trace || !immutableList.Exists((FileItem z) => z.Source is FileSystemVolume volume && volume.IsIndexed()))
        {
            list.Add(new ReconstructedNtfsVolume(viewModel.Disk, 0L, viewModel.Disk.GetLength()));
        }
        // In each test the type that is looked for differs from the type that is added. A
        // FatVolume2 item suppresses FatVolume, an ExFatVolume item suppresses RecoveryVolume, and
        // an ApfsVolume item suppresses ApfsFileRecovery. With Trace on, all six whole-disk
        // entries are added.
        if (trace || !immutableList.Exists((FileItem z) => z.Source is FatVolume2))
        {
            list.Add(new FatVolume(viewModel.Disk, 0L, viewModel.Disk.GetLength()));
        }
        if (trace || !immutableList.Exists((FileItem z) => z.Source is ExFatVolume))
        {
            list.Add(new RecoveryVolume(viewModel.Disk, 0L, viewModel.Disk.GetLength()));
        }
        if (trace || !immutableList.Exists((FileItem z) => z.Source is ApfsVolume))
        {
            list.Add(new ApfsFileRecovery(viewModel.Disk, 0L, viewModel.Disk.GetLength()));
        }
        list.Add(new HfsPlusPartition(viewModel.Disk, 0L, viewModel.Disk.GetLength()));
        list.Add(new Ext4FileSystem(viewModel.Disk, 0L, viewModel.Disk.GetLength()));
        return list;
    }

    public void OnToggleAllChanged(object sender, RoutedEventArgs e)
    {
        UpdateTypeCheckBoxes();
    }

    /// <summary>
    /// Choosing the custom radio button only enables the boxes and leaves their checked state as
    /// All left it. Both radio buttons raise IsCheckedChanged on a switch, so this runs twice, and
    /// each run reads the current state of All.
    /// </summary>
    private void UpdateTypeCheckBoxes()
    {
        if (AllTypesRadioButton.IsChecked == true)
        {
            PicturesCheckBox.IsChecked = true;
            VideoCheckBox.IsChecked = true;
            AudioCheckBox.IsChecked = true;
            DocumentsCheckBox.IsChecked = true;
            OtherCheckBox.IsChecked = true;
            PicturesCheckBox.IsEnabled = false;
            VideoCheckBox.IsEnabled = false;
            AudioCheckBox.IsEnabled = false;
            DocumentsCheckBox.IsEnabled = false;
            OtherCheckBox.IsEnabled = false;
        }
        else
        {
            PicturesCheckBox.IsEnabled = true;
            VideoCheckBox.IsEnabled = true;
            AudioCheckBox.IsEnabled = true;
            DocumentsCheckBox.IsEnabled = true;
            OtherCheckBox.IsEnabled = true;
        }
    }

    public void OnFormatCheckChanged(object sender, RoutedEventArgs e)
    {
        // A sender that is none of the five boxes falls back to Other.
        CheckBox checkBox = (CheckBox)sender;
        FormatType filetype = FormatType.Other;
        if (checkBox == PicturesCheckBox)
        {
            filetype = FormatType.Pictures;
        }
        else if (checkBox == VideoCheckBox)
        {
            filetype = FormatType.Video;
        }
        else if (checkBox == AudioCheckBox)
        {
            filetype = FormatType.Audio;
        }
        else if (checkBox == DocumentsCheckBox)
        {
            filetype = FormatType.Documents;
        }
        else if (checkBox == OtherCheckBox)
        {
            filetype = FormatType.Other;
        }
        // Sets IsEnabled on every descriptor of every registered handler whose Category matches.
        // For example, unchecking Video disables all Video descriptors across all handlers at
        // once.
        FormatRegistry.Handlers().ForEach(delegate (FormatHandler handler)
        {
            handler.Descriptors().ForEach(delegate (FormatDescriptor descriptor)
            {
                if (descriptor.Category() == filetype)
                {
                    descriptor.IsEnabled = checkBox.IsChecked.Value;
                }
            });
        });
    }

    public void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // Acts on every FileTypeItem in FileTypes, whatever the grid's current sort order.
        foreach (FileTypeItem item in viewModel.FileTypes)
        {
            item.IsChecked = true;
        }
    }

    public void OnDeselectAllClick(object sender, RoutedEventArgs e)
    {
        foreach (FileTypeItem item in viewModel.FileTypes)
        {
            item.IsChecked = false;
        }
    }

    public void OnInvertSelectionClick(object sender, RoutedEventArgs e)
    {
        foreach (FileTypeItem item in viewModel.FileTypes)
        {
            // Flips each item on its own, so a checked item becomes unchecked and an unchecked
            // item becomes checked.
            item.IsChecked = !item.IsChecked;
        }
    }

    /// <summary>
    /// Picks one file of the allowed pattern and loads it into the current Disk through
    /// ExportBinaryService.LoadState, then reports success and moves to the next step.
    /// </summary>
    private async void OnPickFileClick(object sender, RoutedEventArgs e)
    {
        try
        {
            FilePickerFileType fileType = new FilePickerFileType(Messages.aGZ())
            {
                Patterns = new ReadOnlyListWrapper<string>(Messages.aGz())
            };
            IReadOnlyList<IStorageFile> files = await ((TopLevel)GetAppWindow()).StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Messages.agA(),
                AllowMultiple = false,
                FileTypeFilter = new ReadOnlyListWrapper<FilePickerFileType>(fileType)
            });
            // A cancelled picker returns an empty list, and then nothing else happens.
            if (files.Count >= 1)
            {
                ExportBinaryService.LoadState(files[0].TryGetLocalPath(), viewModel.Disk);
                await new MessageDialog(Localizer.Translate(Messages.aga()), AppSettings.BasePath, MessageDialog.DialogIconKind.Information, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
                GetAppWindow()?.GoNext();
            }
        }
        catch (System.IO.InvalidDataException)
        {
            await new MessageDialog(Localizer.Translate(Messages.agB()), AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
        }
        catch (Exception ex)
        {
            await new MessageDialog(ex.Message, AppSettings.BasePath, MessageDialog.DialogIconKind.Error, MessageDialog.DialogButtons.Ok).ShowDialog((Window)GetAppWindow());
        }
    }

    /// <summary>
    /// With loadXaml false, no controls are built and only the lookup runs. FindNameScope finds the
    /// scope that BuildLayout attaches to this control. Each key here must match the key that
    /// BuildLayout registered. For example, StartButton is found under Messages.mC(), the same key
    /// startButton gets in BuildLayout, and changing only one of the two leaves the field null.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            BuildLayout();
        }
        INameScope nameScope = NameScopeExtensions.FindNameScope(this);
        RootMenuItem = ((nameScope != null) ? NameScopeExtensions.Find<MenuItem>(nameScope, Messages.MZ()) : null);
        SecondaryMenuItem = ((nameScope != null) ? NameScopeExtensions.Find<MenuItem>(nameScope, Messages.ma()) : null);
        FirstTabItem = ((nameScope != null) ? NameScopeExtensions.Find<TabItem>(nameScope, Messages.mv()) : null);
        PrimaryButton = ((nameScope != null) ? NameScopeExtensions.Find<Button>(nameScope, Messages.mW()) : null);
        StartButton = ((nameScope != null) ? NameScopeExtensions.Find<Button>(nameScope, Messages.mC()) : null);
        SelectAllCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.mw()) : null);
        PathTextBox = ((nameScope != null) ? NameScopeExtensions.Find<TextBox>(nameScope, Messages.mX()) : null);
        FilterTextBox = ((nameScope != null) ? NameScopeExtensions.Find<TextBox>(nameScope, Messages.mx()) : null);
        OptionCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.mY()) : null);
        ExtraCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.my()) : null);
        OptionsPanel = ((nameScope != null) ? NameScopeExtensions.Find<StackPanel>(nameScope, Messages.mZ()) : null);
        StatusText = ((nameScope != null) ? NameScopeExtensions.Find<TextBlock>(nameScope, Messages.mz()) : null);
        MainTabControl = ((nameScope != null) ? NameScopeExtensions.Find<TabControl>(nameScope, Messages.NA()) : null);
        SecondTabItem = ((nameScope != null) ? NameScopeExtensions.Find<TabItem>(nameScope, Messages.Na()) : null);
        AllTypesRadioButton = ((nameScope != null) ? NameScopeExtensions.Find<RadioButton>(nameScope, Messages.NB()) : null);
        CustomTypesRadioButton = ((nameScope != null) ? NameScopeExtensions.Find<RadioButton>(nameScope, Messages.Nb()) : null);
        PicturesCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.NC()) : null);
        VideoCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.Nc()) : null);
        AudioCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.ND()) : null);
        DocumentsCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.Nd()) : null);
        OtherCheckBox = ((nameScope != null) ? NameScopeExtensions.Find<CheckBox>(nameScope, Messages.NE()) : null);
        ThirdTabItem = ((nameScope != null) ? NameScopeExtensions.Find<TabItem>(nameScope, Messages.mD()) : null);
        PreviewGrid = ((nameScope != null) ? NameScopeExtensions.Find<DataGrid>(nameScope, Messages.Ne()) : null);
        FilesGrid = ((nameScope != null) ? NameScopeExtensions.Find<DataGrid>(nameScope, Messages.NF()) : null);
    }

    /// <summary>
    /// Runs on the UI thread through the dispatcher. Disk is checked again because OnUnloaded may
    /// have run between the post and this call.
    /// </summary>
    private void OnScanCompleted()
    {
        if (viewModel.Disk != null)
        {
            // LoadFiles must run before RecoverFiles, because RecoverFiles reads Files.
            // RecoverFiles is not awaited, so its dialogs appear after this method returns.
            viewModel.LoadFiles();
            appWindow.ClearStatus();
            appWindow.SetScanning(false);
            StartButton.IsEnabled = true;
            StartButton.Opacity = 1.0;
            appWindow.Cursor = Cursor.Default;
            RecoverFiles();
        }
    }

    /// <summary>
    /// Builds the whole control tree in code. Every control that is later looked up goes through
    /// RegisterElement into one NameScope, which is attached to this control and completed only
    /// after all registrations.
    /// </summary>
    private void BuildLayout()
    {
        NameScope nameScope = new NameScope();

        // The first style sets a background on every Button. The second targets the
        // ContentPresenter inside the template of Buttons carrying the class from Messages.n(),
        // and gives it a dynamic resource background.
        Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class(Messages.n()).Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension(Messages.F())) }
        });

        MenuFlyout menuFlyout = new MenuFlyout();
        MenuItem infoMenuItem = new MenuItem { Header = Messages.mg() };
        // This item becomes RootMenuItem, and the constructor overwrites its Header with a
        // translated message once a scan starts.
        RegisterElement(nameScope, infoMenuItem, Messages.MZ());
        infoMenuItem.Click += OnShowInfoClick;
        menuFlyout.Items.Add(infoMenuItem);
        menuFlyout.Items.Add(new Separator());
        MenuItem secondaryMenuItem = new MenuItem { Header = Messages.mI() };
        RegisterElement(nameScope, secondaryMenuItem, Messages.ma());
        secondaryMenuItem.Click += OnSecondaryMenuClick;
        menuFlyout.Items.Add(secondaryMenuItem);
        // The same flyout is stored in Resources and also attached directly to menuButton below.
        Resources.Add(Messages.mG(), menuFlyout);

        DockPanel root = new DockPanel();
        Content = root;

        // ZIndex 1 draws this border and its box shadow over siblings left at the default ZIndex
        // of 0.
        Border toolbar = new Border { MinHeight = 140.0, BoxShadow = BoxShadows.Parse(Messages.ad()), ZIndex = 1 };
        DockPanel.SetDock(toolbar, Dock.Top);
        BindResource(toolbar, Border.BackgroundProperty, Messages.b());
        root.Children.Add(toolbar);

        TabControl toolbarTabs = new TabControl { Margin = new Thickness(0.0, 0.0, 0.0, 4.0) };
        toolbar.Child = toolbarTabs;

        TabItem firstTab = new TabItem { Header = Messages.NG(), FontSize = 13.0, MinHeight = 32.0 };
        RegisterElement(nameScope, firstTab, Messages.mv());
        toolbarTabs.Items.Add(firstTab);
        StackPanel firstTabPanel = new StackPanel { Orientation = Orientation.Horizontal };
        firstTab.Content = firstTabPanel;

        Button primaryButton = CreateToolButton(Messages.Ng(), Messages.NH(), false);
        RegisterElement(nameScope, primaryButton, Messages.mW());
        primaryButton.Click += OnPrimaryClick;
        firstTabPanel.Children.Add(primaryButton);

        // The bold Start button is the control that the constructor disables and OnScanCompleted
        // enables again.
        Button startButton = CreateToolButton(Messages.mJ(), Messages.mj(), true);
        RegisterElement(nameScope, startButton, Messages.mC());
        startButton.Click += OnStartClick;
        firstTabPanel.Children.Add(startButton);

        firstTabPanel.Children.Add(CreateSeparator());

        Button menuButton = CreateToolButton(Messages.mL(), Messages.ml(), false);
        menuButton.Flyout = menuFlyout;
        firstTabPanel.Children.Add(menuButton);

        firstTabPanel.Children.Add(CreateSeparator());

        TabItem optionsTab = new TabItem { Header = Messages.mM(), FontSize = 13.0, MinHeight = 32.0 };
        toolbarTabs.Items.Add(optionsTab);
        StackPanel optionsTabPanel = new StackPanel { Orientation = Orientation.Horizontal };
        optionsTab.Content = optionsTabPanel;

        Button pickFileButton = CreateToolButton(Messages.Nh(), Messages.NI(), false);
        pickFileButton.Click += OnPickFileClick;
        optionsTabPanel.Children.Add(pickFileButton);

        optionsTabPanel.Children.Add(CreateSeparator());

        StackPanel scanOptions = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(4.0, 0.0, 0.0, 0.0) };
        optionsTabPanel.Children.Add(scanOptions);
        // Option check boxes and number boxes bind to DataContext properties by path. IsChecked
        // and Text bind two-way by default, so edits flow back to the view model.
        CheckBox autoSkipCheckBox = CreateOptionCheckBox(Messages.Ni(), "IsScanning");
        RegisterElement(nameScope, autoSkipCheckBox, Messages.mw());
        scanOptions.Children.Add(autoSkipCheckBox);
        // CreateNumberRow registers the TextBox itself, not its row, so PathTextBox and
        // FilterTextBox refer to these text boxes.
        scanOptions.Children.Add(CreateNumberRow(nameScope, Messages.mX(), 80.0, "SectorsPercent", Messages.NJ(), 2.0));
        scanOptions.Children.Add(CreateNumberRow(nameScope, Messages.mx(), 120.0, "SectorCount", Messages.Nj(), 6.0));

        optionsTabPanel.Children.Add(CreateSeparator());

        StackPanel deepOptions = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(4.0, 0.0, 0.0, 0.0) };
        optionsTabPanel.Children.Add(deepOptions);
        deepOptions.Children.Add(CreateOptionCheckBox(Messages.NK(), "AutoSelectFileTypes"));
        CheckBox contentsCheckBox = CreateOptionCheckBox(Messages.Nk(), "IsDeepScan");
        RegisterElement(nameScope, contentsCheckBox, Messages.mY());
        deepOptions.Children.Add(contentsCheckBox);
        CheckBox mp3CheckBox = CreateOptionCheckBox(Messages.NL(), "StopRequested");
        RegisterElement(nameScope, mp3CheckBox, Messages.my());
        deepOptions.Children.Add(mp3CheckBox);

        Border banner = new Border { Background = new ImmutableSolidColorBrush(4278221516u) };
        DockPanel.SetDock(banner, Dock.Top);
        banner.Child = new TextBlock
        {
            Text = Messages.Nl(),
            Foreground = new ImmutableSolidColorBrush(uint.MaxValue),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12.0)
        };
        root.Children.Add(banner);

        StackPanel statusPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12.0, 0.0, 12.0, 12.0) };
        // Registered under the key InitializeComponent uses for OptionsPanel, so this is the panel
        // that the constructor shows or hides. statusText below becomes StatusText.
        RegisterElement(nameScope, statusPanel, Messages.mZ());
        DockPanel.SetDock(statusPanel, Dock.Bottom);
        root.Children.Add(statusPanel);
        Avalonia.Controls.Shapes.Path statusIcon = new Avalonia.Controls.Shapes.Path
        {
            Width = 12.0,
            Height = 16.0,
            Data = Geometry.Parse(Messages.NM()),
            Stretch = Stretch.Fill
        };
        BindResource(statusIcon, Avalonia.Controls.Shapes.Shape.FillProperty, Messages.I());
        statusPanel.Children.Add(statusIcon);
        TextBlock statusText = new TextBlock
        {
            Text = Messages.Nm(),
            FontSize = 12.0,
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        RegisterElement(nameScope, statusText, Messages.mz());
        statusPanel.Children.Add(statusText);

        // As the last child of a DockPanel, whose LastChildFill defaults to true, these tabs fill
        // the space left after the toolbar, banner and status panel.
        TabControl mainTabs = new TabControl { Margin = new Thickness(0.0, 8.0, 0.0, 0.0) };
        DockPanel.SetDock(mainTabs, Dock.Top);
        RegisterElement(nameScope, mainTabs, Messages.NA());
        root.Children.Add(mainTabs);

        TabItem typesTab = new TabItem { Header = Messages.NN(), FontSize = 20.0 };
        RegisterElement(nameScope, typesTab, Messages.Na());
        mainTabs.Items.Add(typesTab);
        DockPanel typesDock = new DockPanel();
        typesTab.Content = typesDock;
        StackPanel typesPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(8.0, 8.0, 0.0, 0.0) };
        typesDock.Children.Add(typesPanel);

        // IsChecked is set before the handler is attached, so no event fires during the build, and
        // the constructor calls UpdateTypeCheckBoxes itself. Both radio buttons share a parent, so
        // checking one unchecks the other.
        RadioButton allTypesRadioButton = new RadioButton
        {
            Content = Messages.Nn(),
            IsChecked = true,
            Margin = new Thickness(8.0),
            FontSize = 16.0,
            FontWeight = FontWeight.Bold
        };
        RegisterElement(nameScope, allTypesRadioButton, Messages.NB());
        allTypesRadioButton.IsCheckedChanged += OnToggleAllChanged;
        typesPanel.Children.Add(allTypesRadioButton);

        RadioButton customTypesRadioButton = new RadioButton
        {
            Content = Messages.NO(),
            Margin = new Thickness(8.0),
            FontSize = 16.0,
            FontWeight = FontWeight.Bold
        };
        RegisterElement(nameScope, customTypesRadioButton, Messages.Nb());
        customTypesRadioButton.IsCheckedChanged += OnToggleAllChanged;
        typesPanel.Children.Add(customTypesRadioButton);

        // Each name is the key that InitializeComponent uses for Pictures, Video, Audio, Documents
        // and Other. OnFormatCheckChanged compares against those fields by reference.
        AddTypeOption(nameScope, typesPanel, Messages.NC(), Messages.No(), Messages.NP());
        AddTypeOption(nameScope, typesPanel, Messages.Nc(), Messages.Np(), Messages.NQ());
        AddTypeOption(nameScope, typesPanel, Messages.ND(), Messages.Nq(), Messages.NR());
        AddTypeOption(nameScope, typesPanel, Messages.Nd(), Messages.Nr(), Messages.NS());
        AddTypeOption(nameScope, typesPanel, Messages.NE(), Messages.gL(), Messages.Ns());

        TabItem advancedTab = new TabItem { Header = Messages.mM(), FontSize = 20.0 };
        RegisterElement(nameScope, advancedTab, Messages.mD());
        mainTabs.Items.Add(advancedTab);
        DockPanel advancedDock = new DockPanel();
        advancedTab.Content = advancedDock;

        TextBlock partitionsLabel = new TextBlock { Text = Messages.NT(), Margin = new Thickness(0.0, 8.0, 0.0, 0.0), FontSize = 12.0 };
        DockPanel.SetDock(partitionsLabel, Dock.Top);
        advancedDock.Children.Add(partitionsLabel);

        // Registered as PreviewGrid and bound to Files. Its cell check box binds IsSelected, the
        // flag that GetRecoveryOptions reads.
        DataGrid partitionsGrid = new DataGrid
        {
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 320.0,
            Height = 160.0
        };
        DockPanel.SetDock(partitionsGrid, Dock.Top);
        RegisterElement(nameScope, partitionsGrid, Messages.Ne());
        ConfigureGrid(partitionsGrid, "Files");
        partitionsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = Messages.Nt(),
            Width = ParseLength(Messages.ku()),
            CellTemplate = new FuncDataTemplate<object>((item, scope) => CreateItemCell("IsSelected", "Name"))
        });
        advancedDock.Children.Add(partitionsGrid);

        TextBlock extensionsLabel = new TextBlock { Text = Messages.NU(), Margin = new Thickness(0.0, 20.0, 0.0, 0.0), FontSize = 12.0 };
        DockPanel.SetDock(extensionsLabel, Dock.Top);
        advancedDock.Children.Add(extensionsLabel);

        // Registered as FilesGrid and bound to FileTypes. OnLoaded attaches the sort comparer to
        // its only column.
        DataGrid extensionsGrid = new DataGrid { Margin = new Thickness(0.0, 8.0, 0.0, 12.0) };
        RegisterElement(nameScope, extensionsGrid, Messages.NF());
        DockPanel.SetDock(extensionsGrid, Dock.Top);
        ConfigureGrid(extensionsGrid, "FileTypes");
        extensionsGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = Messages.az(),
            CanUserSort = true,
            Width = ParseLength(Messages.Nu()),
            CellTemplate = new FuncDataTemplate<object>((item, scope) => CreateItemCell("IsChecked", "Label"))
        });
        ContextMenu extensionsMenu = new ContextMenu();
        MenuItem selectAllItem = new MenuItem { Header = Messages.NV() };
        selectAllItem.Click += OnSelectAllClick;
        extensionsMenu.Items.Add(selectAllItem);
        MenuItem deselectAllItem = new MenuItem { Header = Messages.Nv() };
        deselectAllItem.Click += OnDeselectAllClick;
        extensionsMenu.Items.Add(deselectAllItem);
        MenuItem invertItem = new MenuItem { Header = Messages.NW() };
        invertItem.Click += OnInvertSelectionClick;
        extensionsMenu.Items.Add(invertItem);
        extensionsGrid.ContextMenu = extensionsMenu;
        advancedDock.Children.Add(extensionsGrid);

        // Completing the scope comes last, because a completed NameScope does not accept further
        // registrations.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Sets Name and registers the element under the same string. A second registration of a name
    /// already in use fails.
    /// </summary>
    private static void RegisterElement(NameScope nameScope, StyledElement element, string name)
    {
        element.Name = name;
        nameScope.Register(name, element);
    }

    /// <summary>
    /// GetResourceObservable looks the key up again as the control joins the tree or as resources
    /// change, so the property follows the resource the way a dynamic resource reference would.
    /// </summary>
    private static void BindResource(Control control, StyledProperty<IBrush> property, object key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static IImage LoadBitmap(string path)
    {
        // The art is not shipped: a missing picture is the blank placeholder App.LoadBitmap gives.
        return DiskDigger.App.LoadBitmap(path);
    }

    /// <summary>
    /// Accepts the string forms that DataGridLength's converter parses, such as Auto, a pixel count
    /// or a star value.
    /// </summary>
    private static DataGridLength ParseLength(string value)
    {
        return (DataGridLength)new DataGridLengthConverter().ConvertFrom(value);
    }

    /// <summary>
    /// The label wraps to at most three lines within a width of 80 to 120. Anything beyond that is
    /// trimmed with a word ellipsis. Only Start passes bold as true.
    /// </summary>
    private static Button CreateToolButton(string imagePath, string text, bool bold)
    {
        StackPanel content = new StackPanel { Orientation = Orientation.Vertical };
        content.Children.Add(new Image
        {
            Source = LoadBitmap(imagePath),
            Width = 40.0,
            Height = 40.0,
            Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
        });
        TextBlock label = new TextBlock
        {
            Text = text,
            FontSize = 14.0,
            MaxLines = 3,
            MinWidth = 80.0,
            MaxWidth = 120.0,
            TextWrapping = TextWrapping.WrapWithOverflow,
            TextTrimming = TextTrimming.WordEllipsis,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(8.0, 4.0, 8.0, 4.0)
        };
        if (bold)
        {
            label.FontWeight = FontWeight.Bold;
        }
        content.Children.Add(label);
        return new Button { Content = content };
    }

    private static Panel CreateSeparator()
    {
        // A one-pixel-wide Panel. Inside a horizontal StackPanel it stretches to the row's height,
        // and its themed background draws the line.
        Panel separator = new Panel { Width = 1.0, Margin = new Thickness(8.0) };
        BindResource(separator, Panel.BackgroundProperty, Messages.C());
        return separator;
    }

    private static CheckBox CreateOptionCheckBox(string text, string bindingPath)
    {
        // The binding uses bindingPath on the inherited DataContext, which is the view model.
        CheckBox checkBox = new CheckBox { Content = text, FontSize = 12.0 };
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(bindingPath));
        return checkBox;
    }

    private static StackPanel CreateNumberRow(NameScope nameScope, string name, double width, string bindingPath, string label, double topMargin)
    {
        // topMargin spaces the rows, 2 for the first and 6 for the second in BuildLayout.
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0.0, topMargin, 0.0, 0.0) };
        TextBox textBox = new TextBox { Width = width, FontSize = 12.0, Padding = new Thickness(4.0) };
        RegisterElement(nameScope, textBox, name);
        textBox.Classes.Add(Messages.l());
        textBox.Bind(TextBox.TextProperty, new Binding(bindingPath));
        row.Children.Add(textBox);
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12.0,
            Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        });
        return row;
    }

    /// <summary>
    /// This method is not static because it attaches the instance handler OnFormatCheckChanged. The
    /// description is indented 16 further than its check box, at 48 against 32.
    /// </summary>
    private void AddTypeOption(NameScope nameScope, Panel panel, string name, string text, string description)
    {
        CheckBox checkBox = new CheckBox { Content = text, Margin = new Thickness(32.0, 8.0, 0.0, 0.0) };
        RegisterElement(nameScope, checkBox, name);
        checkBox.IsCheckedChanged += OnFormatCheckChanged;
        panel.Children.Add(checkBox);
        panel.Children.Add(new TextBlock
        {
            Text = description,
            Margin = new Thickness(48.0, 4.0, 0.0, 8.0),
            FontSize = 12.0
        });
    }

    private static void ConfigureGrid(DataGrid grid, string itemsPath)
    {
        // The items path resolves on the view model. With AutoGenerateColumns off, only the
        // template column that BuildLayout adds is shown.
        grid.Bind(DataGrid.ItemsSourceProperty, new Binding(itemsPath));
        grid.AutoGenerateColumns = false;
        grid.IsReadOnly = true;
        grid.CanUserReorderColumns = true;
        grid.CanUserResizeColumns = true;
        grid.CanUserSortColumns = true;
        grid.GridLinesVisibility = DataGridGridLinesVisibility.Vertical;
        grid.RowHeight = 24.0;
        grid.BorderThickness = new Thickness(1.0);
        BindResource(grid, TemplatedControl.BorderBrushProperty, Messages.C());
    }

    /// <summary>
    /// The checkbox binds checkedPath, and the icon and text bind Icon and textPath, all on the
    /// row item.
    /// </summary>
    private static Control CreateItemCell(string checkedPath, string textPath)
    {
        // FuncDataTemplate calls this for each cell it creates, so every row gets its own
        // controls, bound to that row's item.
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        CheckBox checkBox = new CheckBox { FontSize = 12.0, Margin = new Thickness(8.0, 0.0, 0.0, 0.0) };
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
        row.Children.Add(checkBox);
        StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
        checkBox.Content = content;
        Image icon = new Image
        {
            Width = 18.0,
            Height = 18.0,
            Margin = new Thickness(0.0, 0.0, 2.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Both grids use this cell, so Icon is read from Files items and from FileTypes items
        // alike.
        icon.Bind(Image.SourceProperty, new Binding("Icon"));
        content.Children.Add(icon);
        TextBlock description = new TextBlock
        {
            Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center
        };
        description.Bind(TextBlock.TextProperty, new Binding(textPath));
        content.Children.Add(description);
        return row;
    }
}
