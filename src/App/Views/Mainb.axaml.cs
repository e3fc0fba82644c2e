/*
 * Runs and shows a disk scan for deleted files. The constructor picks the format handlers that
 * have at least one enabled descriptor. It builds the scanner, the result store and one tab per
 * descriptor, binds the panels to the view model's collections, and AttachHandlers then starts the
 * thumbnail cache and the scan thread. Partition callbacks and IExportHost calls feed items into
 * resultStore from other threads and set the hasNew flags. UI-thread code (ApplyRefresh,
 * UpdateTabCounts, SelectTab) reads the store back into the panels and tabs. isInitialized is
 * shared with the scan thread: OnUnloaded sets it, and every worker path checks it so it can stop
 * before teardown goes on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using ApfsStructures;
using App.Errors;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Compression;
using DiskDigger;
using DiskDigger.Collections;
using FileFormats;
using Framework;
using Imaging;
using ViewModels;
using FileItem = ViewModels.FileItem;

namespace App.Views
{
	public partial class MainView : UserControl, IExportHost, CarouselItemOne.ICarouselItemOneHost, ResultsGridView.IResultsGridHandler, ImageGridView.ISelectionListener, FileListView.IFileListHost, ThumbnailGridView.ISelectionHandler
	{
		private readonly MainViewModel viewModel;
		private readonly AppWindow pageHost;
		private readonly FileListControl fileList;
		/// <summary>
		/// Set to true only by OnUnloaded, and polled by the scan thread and the partition
		/// callbacks so they stop working; volatile so the worker thread sees the write without a
		/// lock.
		/// </summary>
		private volatile bool isInitialized;
		private DiskReader scanTarget;
		private List<VolumeBase> partitions;
		private readonly ScanRunner scanner;
		/// <summary>
		/// Starts as the scan start offset, then holds the scanner's current byte position each
		/// time UpdateProgress runs.
		/// </summary>
		private long bytesScanned;
		private Thread scanThread;
		private readonly Commands resultStore;
		private readonly string statusPrefix;
		private readonly string summaryPrefix;
		/// <summary>
		/// Holds one tab for every descriptor of the chosen handlers; a tab joins
		/// NavigationTabStrip only once its format has items.
		/// </summary>
		private readonly Dictionary<FormatDescriptor, TabStripItem> tabItemsByKind;
		private ThumbnailCache thumbnailLoader;
		private ScanFilter scanFilter;
		/// <summary>
		/// TickCount64 milliseconds at the last HandleStoreChange; starting at 0 lets the first
		/// timer tick handle changes at once.
		/// </summary>
		private long lastRefreshTicks;
		/// <summary>
		/// Set when folder items arrive; ApplyRefresh turns it into the visible StatusEllipse and
		/// clears it.
		/// </summary>
		private bool hasNewItems;
		/// <summary>
		/// Set when single files arrive; UpdateTabCounts turns it into the visible PulseEllipse and
		/// clears it.
		/// </summary>
		private bool hasNewPreviewItems;
		private readonly Cursor busyCursor = new Cursor(StandardCursorType.Wait);
		private readonly DispatcherTimer refreshTimer = new DispatcherTimer();
		
		public MainView(DiskReader drive, List<VolumeBase> partitions, AppWindow statusBar)
		{
			this.InitializeComponent();

			this.scanTarget = drive;
			this.partitions = partitions;
			this.pageHost = statusBar;
			fileList = new FileListControl(drive);
			ContentPanel.Children.Add(fileList);

			viewModel = new MainViewModel(fileList.Context);
			viewModel.PropertyChanged += OnViewModelPropertyChanged;
			this.DataContext = viewModel;

			// With no drive the view keeps only the file list and view model, and scanner,
			// resultStore and the tabs stay null.
			if (drive == null)
			{
				return;
			}

			ScanFilter filter = new ScanFilter();
			filter.SetActive(false);
			filter.SetMinimumSize(1L);
			this.scanFilter = filter;

			// A handler is added once however many of its descriptors are enabled, because the
			// break leaves the inner loop at the first enabled one.
			List<FormatHandler> availableSignatures = new List<FormatHandler>();
			foreach (FormatHandler s in FormatRegistry.Handlers())
			{
				foreach (FormatDescriptor f in s.Descriptors())
				{
					if (f.IsEnabled)
					{
						availableSignatures.Add(s);
						break;
					}
				}
			}

			// A pending override wins once and is then cleared, so the next view falls back to the
			// stored setting.
			this.bytesScanned = ExportBinaryService.StartOffsetOverride ?? AppSettings.Store.ScanStartOffset;
			ExportBinaryService.StartOffsetOverride = null;
			this.scanner = new ScanRunner(drive, partitions, this.bytesScanned, availableSignatures, this);
			this.scanner.AddProgressHandler(ClearPendingState);
			this.resultStore = new Commands(availableSignatures);

			// Every descriptor of each chosen handler gets a tab, enabled or not; Dictionary.Add
			// throws if two handlers share a descriptor.
			NavigationTabStrip.Items.Clear();
			tabItemsByKind = new Dictionary<FormatDescriptor, TabStripItem>();
			foreach (FormatHandler s in availableSignatures)
			{
				foreach (FormatDescriptor f in s.Descriptors())
				{
					TabStripItem tab = new TabStripItem();
					StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
					Image icon = new Image
					{
						Source = ExtensionIconConverter.GetIcon(f.Description()),
						Width = 16,
						Height = 16,
						Margin = new Thickness(4, 0, 4, 0),
						VerticalAlignment = VerticalAlignment.Center
					};
					header.Children.Add(icon);
					TextBlock label = new TextBlock
					{
						Text = f.Name().ToUpper(),
						FontSize = 14,
						FontWeight = FontWeight.Bold,
						VerticalAlignment = VerticalAlignment.Center
					};
					header.Children.Add(label);
					tab.Content = header;
					tab.MinHeight = 0;
					tab.Height = 32;
					tabItemsByKind.Add(f, tab);
				}
			}

			statusPrefix = Localizer.Translate(Messages.ResultsTitle());
			summaryPrefix = Localizer.Translate(Messages.FilesTitle());
			SettingsMenuItem.Header = Localizer.Translate(Messages.SettingsMenuHeader());
			ExitMenuItem.Header = Localizer.Translate(Messages.ExitMenuHeader());
			HelpMenuItem.Header = Localizer.Translate(Messages.HelpMenuHeader());

			// The timer ticks every 500 ms, but OnRefreshTick only pulls store changes every 10
			// seconds.
			refreshTimer.Interval = TimeSpan.FromMilliseconds(500);
			refreshTimer.Tick += OnRefreshTick;

			viewModel.SetDeletedFiles(resultStore.DeletedItems());
			viewModel.SetRecoveredFiles(resultStore.RecoveredItems());
			// The deleted list goes to SecondaryPanel, the recovered list to PrimaryPanel and
			// TertiaryPanel, and the current format's items to SidePanel and ToolbarPanel.
			SecondaryPanel.Host = this;
			SecondaryPanel.SetItems(viewModel.GetDeletedFiles());
			PrimaryPanel.GridHandler = this;
			PrimaryPanel.SetItems(viewModel.GetRecoveredFiles());
			TertiaryPanel.SelectionHandler = this;
			TertiaryPanel.SetItems(viewModel.GetRecoveredFiles());
			SidePanel.Host = this;
			SidePanel.LoadItems(viewModel.GetFolderItems());
			ToolbarPanel.SelectionHandler = this;
			ToolbarPanel.SetItems(viewModel.GetFolderItems());
			StatusEllipse.IsVisible = false;
			PulseEllipse.IsVisible = false;
			this.AttachHandlers();
		}

		private void AttachHandlers()
		{
			if (scanTarget == null)
			{
				return;
			}

			// 140 matches the default size that OnThumbnailSizeChanged falls back to.
			thumbnailLoader = new ThumbnailCache(scanTarget, 140, viewModel.folderIcon, viewModel.placeholderIcon);
			thumbnailLoader.AddReadyHandler(ScheduleItemUpdate);
			viewModel.GetDeletedFiles().ThumbnailHelper = thumbnailLoader;
			viewModel.GetDeletedFiles().PlaceholderThumbnail = viewModel.placeholderIcon;
			viewModel.GetRecoveredFiles().ThumbnailHelper = thumbnailLoader;
			viewModel.GetRecoveredFiles().PlaceholderThumbnail = viewModel.placeholderIcon;
			foreach (IList<FileItem> files in resultStore.ItemsByFormat.Values)
			{
				// Each per-format list must be this collection type for the cast to succeed.
				SemiObservableCollectionWithThumbnail<FileItem> collection = (SemiObservableCollectionWithThumbnail<FileItem>)files;
				collection.ThumbnailHelper = thumbnailLoader;
				collection.PlaceholderThumbnail = viewModel.placeholderIcon;
			}

			LanguageComboBox.SelectedIndex = 0;
			foreach (VolumeBase p in partitions)
			{
				p.AddCompletedHandler(AddFoundItems);
				p.AddProgressHandler(ReportProgress);
			}

			// If any volume is damaged or has no file system, selection index 0 is chosen, which
			// ApplyRefresh reads as includeAll; otherwise index 1.
			bool hasDamagedVolume = false;
			foreach (VolumeBase v in scanTarget.Volumes)
			{
				if (v.IsDamaged || !v.HasFileSystem())
				{
					hasDamagedVolume = true;
				}
			}
			SelectionComboBox.SelectedIndex = !hasDamagedVolume ? 1 : 0;

			thumbnailLoader.Start();
			SecondaryPanel.StartLoading();
			PrimaryPanel.StartLoading();
			TertiaryPanel.SetThumbnailQueue(thumbnailLoader);
			ToolbarPanel.SetItemPresenter(thumbnailLoader);
			// The scan starts only after the cache and panels are loading, so thumbnails can be
			// served as soon as results arrive.
			this.BeginScan();
		}

		protected override void OnUnloaded(RoutedEventArgs e)
		{
			// The flag is set before anything stops, so the scan thread and callbacks bail out
			// instead of touching state that is being torn down.
			isInitialized = true;
			base.OnUnloaded(e);
			viewModel.PropertyChanged -= OnViewModelPropertyChanged;

			if (scanTarget == null)
			{
				return;
			}

			refreshTimer.Stop();
			scanner.Stop();
			// The UI thread sleeps in 100 ms steps until RunScanLoop returns; the thumbnail cache
			// and partitions are released only after that.
			while (scanThread != null && scanThread.IsAlive)
			{
				// wait for the scan thread to cleanly exit
				Thread.Sleep(100);
			}
			scanThread = null;

			thumbnailLoader.Stop();
			SecondaryPanel.StopLoading();
			PrimaryPanel.StopLoading();
			partitions.Clear();
			partitions = null;
			scanTarget = null;
		}

		private void OnHostActionInvoked(object sender, RoutedEventArgs e)
		{
			pageHost.HandleAction();
		}

		private void ClearPendingState()
		{
		}

		/// <summary>
		/// Switches the status text and preview icon between the scanning and finished states.
		/// </summary>
		private void UpdateHeaderText(bool completed)
		{
			StatusTextBlock.Text = Localizer.Translate(completed ? Messages.ScanCompleteStatus() : Messages.ScanningStatus());
			viewModel.PreviewImage = completed ? viewModel.EmptyIcon : viewModel.DefaultIcon;
		}

		private void BeginScan()
		{
			// The store is emptied and the filter and action controls are disabled while the scan
			// runs.
			resultStore.Clear();
			ResetButton.IsEnabled = false;
			ApplyButton.IsEnabled = false;
			SelectionComboBox.IsEnabled = false;
			LanguageComboBox.IsEnabled = false;
			pageHost.Cursor = busyCursor;
			pageHost.SetScanning(true);
			pageHost.SetStopEnabled(true);
			// The scan runs on its own thread with the stack size from EndianConverter and
			// below-normal priority, so the UI stays responsive.
			scanThread = new Thread(RunScanLoop, EndianConverter.ThreadStackSize);
			scanThread.Priority = ThreadPriority.BelowNormal;
			scanThread.Start();
		}

		private void RunScanLoop()
		{
			// Volumes are scanned one after another; a failure while logging properties is only
			// logged and the volume is still scanned.
			foreach (VolumeBase volume in partitions)
			{
				EndianConverter.Log(Messages.VolumeLogPrefix() + volume.GetPartitionType().ToString());
				try
				{
					PropertyWriter writer = new PropertyWriter();
					volume.WriteProperties(writer);
					foreach (PropertyWriter.FilterOption option in writer.Options())
					{
						EndianConverter.Log(option.Name() + Messages.PropertySeparator() + option.Value());
					}
				}
				catch (Exception ex)
				{
					EndianConverter.Log(Messages.VolumePropertiesError() + ex.Message);
				}
				EndianConverter.Log(Messages.VolumeLogSeparator());

				try
				{
					// After each volume the loop stops if the view was unloaded during that scan.
					volume.ScanVolume();
					if (isInitialized)
					{
						break;
					}
				}
				catch (Exception ex)
				{
					ErrorDialogHelper errorDialog = new ErrorDialogHelper();
					errorDialog.owner = this;
					errorDialog.exception = ex;
					EndianConverter.Log(errorDialog.exception.Message);
					EndianConverter.Log(errorDialog.exception.StackTrace);
					if (isInitialized)
					{
						break;
					}
					// Blocks this thread until the error dialog closes, then goes on to the next
					// volume. The view may unload meanwhile: the wait then ends, and the dialog is
					// not shown.
					System.Threading.Tasks.Task shown = Dispatcher.UIThread.InvokeAsync(() => isInitialized ? System.Threading.Tasks.Task.CompletedTask : errorDialog.ShowErrorAsync());
					while (!shown.Wait(100))
					{
						if (isInitialized)
						{
							return;
						}
					}
				}
			}

			// After an unload no results are merged and ResetView is not posted.
			if (isInitialized)
			{
				return;
			}

			// Items queued through ExportBinaryService are merged once, after all volumes are
			// done, and the queue is emptied.
			if (ExportBinaryService.PendingItems.Count > 0)
			{
				resultStore.AddFolderItems(ExportBinaryService.PendingItems);
				ExportBinaryService.PendingItems.Clear();
			}
			Dispatcher.UIThread.InvokeAsync(ResetView);
		}

		/// <summary>
		/// Called from the partitions, usually on the scan thread; items are stored at once but
		/// shown only at the next refresh.
		/// </summary>
		private void AddFoundItems(List<FolderItem> items)
		{
			if (isInitialized)
			{
				return;
			}
			resultStore.AddFolderItems(items);
			hasNewItems = true;
		}

		/// <summary>
		/// Returns false once the view has unloaded and true otherwise. Off the UI thread the
		/// update is posted through ProgressState; progress is cast, so 42.7 shows as 42.
		/// </summary>
		private bool ReportProgress(string message, double progress, ProgressStage stage)
		{
			ProgressState state = new ProgressState();
			state.owner = this;
			state.message = message;
			state.progress = progress;

			if (isInitialized)
			{
				return false;
			}

			if (Dispatcher.UIThread.CheckAccess())
			{
				pageHost.SetStatus(state.message);
				pageHost.SetProgress((int)state.progress);
			}
			else
			{
				Dispatcher.UIThread.InvokeAsync(state.UpdateProgress);
			}
			return true;
		}

		public void OnSortRequested()
		{
			this.ApplyRefresh(Commands.RefreshMode.Sort);
		}

		public void OnItemSelected(FolderItem item)
		{
			fileList.ShowItem(item);
		}

		public void ItemSelected(FileItem item)
		{
			fileList.ShowItem(item);
		}

		/// <summary>
		/// Passes reload and resort, so the current format is selected again and sorted by
		/// SidePanel's column.
		/// </summary>
		public void Refresh()
		{
			this.SelectTab(true, true);
		}

		public void AddItem(FolderItem item)
		{
			resultStore.AddItem(item);
		}

		/// <summary>
		/// Rebuilds the visible results from the store using the category, selection and sort
		/// controls, then updates titles and tab counts.
		/// </summary>
		private void ApplyRefresh(Commands.RefreshMode mode)
		{
			try
			{
				pageHost.Cursor = busyCursor;
				pageHost.SetStatus(Messages.RefreshingStatus());

				List<FormatDescriptor> formats = null;
				// Category indexes 1 to 5 pick a format group; index 0 or any other value leaves
				// formats null.
				if (LanguageComboBox.SelectedIndex == 1)
				{
					formats = FormatRegistry.PictureFormats();
				}
				else if (LanguageComboBox.SelectedIndex == 2)
				{
					formats = FormatRegistry.VideoFormats();
				}
				else if (LanguageComboBox.SelectedIndex == 3)
				{
					formats = FormatRegistry.AudioFormats();
				}
				else if (LanguageComboBox.SelectedIndex == 4)
				{
					formats = FormatRegistry.DocumentFormats();
				}
				else if (LanguageComboBox.SelectedIndex == 5)
				{
					formats = FormatRegistry.OtherFormats();
				}

				bool includeAll = SelectionComboBox.SelectedIndex == 0;
				// The sort settings come from PrimaryPanel when HeaderCarousel shows page 0 and
				// from SecondaryPanel otherwise.
				int sortColumn = HeaderCarousel.SelectedIndex == 0 ? PrimaryPanel.SortColumnIndex : SecondaryPanel.SortColumnIndex;
				bool descending = HeaderCarousel.SelectedIndex == 0 ? PrimaryPanel.sortDescending : SecondaryPanel.SortDescending;
				resultStore.Apply(mode, scanFilter, formats, sortColumn, descending, includeAll);

				string title = statusPrefix;
				// With 12 folders the title reads statusPrefix followed by CountOpen, "12" and
				// CountClose; with none it is just the prefix.
				if (resultStore.FolderCount() > 0)
				{
					title = title + Messages.CountOpen() + resultStore.FolderCount().ToString() + Messages.CountClose();
				}
				TitleTextBlock.Text = title;
				this.UpdateTabCounts();

				if (hasNewItems)
				{
					StatusEllipse.IsVisible = true;
					hasNewItems = false;
				}
			}
			finally
			{
				pageHost.Cursor = Cursor.Default;
				pageHost.ClearStatus();
			}
		}

		private void UpdateTabCounts()
		{
			int total = 0;
			// Tabs are only added here, never removed; Tag lets SelectTab map the selected tab
			// back to its format.
			foreach (FormatDescriptor format in resultStore.ItemsByFormat.Keys)
			{
				IList<FileItem> items = resultStore.ItemsByFormat[format];
				total += items.Count;
				TabStripItem tab = tabItemsByKind[format];
				if (items.Count > 0 && !NavigationTabStrip.Items.Contains(tab))
				{
					tab.Tag = format;
					NavigationTabStrip.Items.Add(tab);
				}
			}

			// Without reload or resort, SelectTab only rebinds the panels if the store now returns
			// another collection.
			this.SelectTab(false, false);

			string caption = summaryPrefix;
			if (total > 0)
			{
				caption = caption + Messages.CountOpen() + total.ToString() + Messages.CountClose();
			}
			CaptionTextBlock.Text = caption;

			if (hasNewPreviewItems)
			{
				PulseEllipse.IsVisible = true;
				hasNewPreviewItems = false;
			}
		}

		private void ScheduleItemUpdate(DiskViewModel item)
		{
			ItemUpdateState state = new ItemUpdateState();
			state.owner = this;
			state.item = item;
			// Items with a negative SortOrder are not posted to the UI thread.
			if (state.item.SortOrder < 0)
			{
				return;
			}
			Dispatcher.UIThread.InvokeAsync(state.OnSelectionChanged);
		}

		public void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
		{
			// pageHost is null while InitializeComponent loads the markup, so selection events
			// raised then are ignored.
			if (pageHost == null)
			{
				return;
			}
			this.ApplyRefresh(Commands.RefreshMode.Filter);
		}

		public void OnKindChanged(object sender, SelectionChangedEventArgs e)
		{
			if (pageHost == null)
			{
				return;
			}
			this.ApplyRefresh(Commands.RefreshMode.Kind);
		}

		public void OnViewFilterChanged(object sender, SelectionChangedEventArgs e)
		{
			if (HeaderCarousel == null)
			{
				return;
			}
			// The header page follows the mode index; modes 0 and 1 show footer page 0 and any
			// higher mode shows page 1.
			HeaderCarousel.SelectedIndex = ModeComboBox.SelectedIndex;
			FooterCarousel.SelectedIndex = ModeComboBox.SelectedIndex == 0 || ModeComboBox.SelectedIndex == 1 ? 0 : 1;
			this.ApplyRefresh(Commands.RefreshMode.Filter);
		}

		private void ResumeScan()
		{
			scanner.Resume();
			pageHost.SetScanning(true);
			pageHost.SetPaused(false);
			pageHost.SetStopEnabled(true);
			ResetButton.IsEnabled = true;
			refreshTimer.Start();
		}

		void IExportHost.ExportStarted()
		{
		}

		void IExportHost.ExportFinished()
		{
			// FinishScanAsync is posted, so this may be called from any thread.
			Dispatcher.UIThread.InvokeAsync(FinishScanAsync);
		}

		public int GetResultCount()
		{
			return resultStore.ResultCount();
		}

		void IExportHost.AddFile(FileItem item)
		{
			hasNewPreviewItems = true;
			resultStore.AddFile(item);
		}

		void IExportHost.AddFolders(List<FolderItem> items)
		{
			hasNewItems = true;
			resultStore.AddFolderItems(items);
		}

		private void HandleStoreChange()
		{
			// Refresh wins over Counts because a full ApplyRefresh already calls UpdateTabCounts.
			Commands.ResultChangeFlags changes = resultStore.TakeChanges();
			if (changes.HasFlag(Commands.ResultChangeFlags.Refresh))
			{
				this.ApplyRefresh(Commands.RefreshMode.Full);
				return;
			}
			if (changes.HasFlag(Commands.ResultChangeFlags.Counts))
			{
				this.UpdateTabCounts();
			}
		}

		private void OnPreviewActionClicked(object sender, RoutedEventArgs e)
		{
			// Page 0 selects in PrimaryPanel, page 1 in SecondaryPanel and any other page in
			// TertiaryPanel.
			if (HeaderCarousel.SelectedIndex == 0)
			{
				PrimaryPanel.SelectAll();
				return;
			}
			if (HeaderCarousel.SelectedIndex == 1)
			{
				SecondaryPanel.SelectAll();
				return;
			}
			TertiaryPanel.SelectAll();
		}

		private void OnTabActionClicked(object sender, RoutedEventArgs e)
		{
			if (FooterCarousel.SelectedIndex == 0)
			{
				SidePanel.SelectAllFiles();
				return;
			}
			ToolbarPanel.SelectAll();
		}

		private void OnRefreshTick(object sender, EventArgs e)
		{
			// Changes are pulled at most every 10 seconds: with the last pull at 0, a tick at
			// 9,800 ms skips it and one at 10,300 ms runs it.
			if (Environment.TickCount64 - lastRefreshTicks > 10000)
			{
				HandleStoreChange();
				lastRefreshTicks = Environment.TickCount64;
			}
			// Progress is shown only while the scanner is running.
			if (!scanner.IsRunning())
			{
				return;
			}
			UpdateProgress();
		}

		private void UpdateProgress()
		{
			bytesScanned = scanner.CurrentPosition();
			// For 250,000,000 of 1,000,000,000 bytes with 512-byte sectors this shows 25 percent
			// and sector 488281.
			pageHost.SetProgress((int)(bytesScanned * 100 / scanTarget.GetLength()));
			pageHost.SetStatus(string.Format(Localizer.Translate(Messages.SectorProgressFormat()), bytesScanned / scanTarget.SectorSize())
				+ Messages.CountOpen() + (bytesScanned * 100d / scanTarget.GetLength()).ToString(Messages.PercentFormat()) + Messages.PercentSuffix());
		}

		public void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (NavigationTabStrip == null)
			{
				return;
			}
			this.SelectTab(true, false);
		}

		/// <summary>
		/// reload clears the thumbnail queue and selects the tab's format in the store; resort also
		/// sorts it with SidePanel's column and order.
		/// </summary>
		private void SelectTab(bool reload, bool resort = false)
		{
			if (NavigationTabStrip.Items.Count == 0)
			{
				return;
			}

			FormatDescriptor format = ((TabStripItem)NavigationTabStrip.SelectedItem)?.Tag as FormatDescriptor;
			if (format == null)
			{
				return;
			}

			// Both flags are evaluated because | does not short-circuit, so either one triggers
			// the reload.
			if (reload | resort)
			{
				thumbnailLoader.Clear(false);
				resultStore.SelectFormat(format);
			}
			if (resort)
			{
				resultStore.Sort(SidePanel.SortIndex, SidePanel.SortAscending);
			}

			SemiObservableCollectionWithThumbnail<FileItem> items = resultStore.GetItems(format);
			// When the panels already show this collection a reset is raised instead, and only for
			// a plain reload; a resorted collection is not reset here.
			if (ReferenceEquals(viewModel.GetFolderItems(), items))
			{
				if (reload && !resort)
				{
					items.NotifyReset();
				}
			}
			else
			{
				// A different collection is swapped into the view model and both item panels.
				viewModel.SetFolderItems(items);
				SidePanel.LoadItems(viewModel.GetFolderItems());
				ToolbarPanel.SetItems(viewModel.GetFolderItems());
			}
		}

		public void OnThumbnailSizeChanged(object sender, SelectionChangedEventArgs e)
		{
			if (ThemeComboBox == null)
			{
				return;
			}

			// Indexes 0 to 3 map to 80, 140, 200 and 320; any other index keeps 140.
			int size = 140;
			switch (ThemeComboBox.SelectedIndex)
			{
				case 0:
					size = 80;
					break;
				case 1:
					size = 140;
					break;
				case 2:
					size = 200;
					break;
				case 3:
					size = 320;
					break;
			}

			TertiaryPanel.Gallery.SetResultSize(size);
			ToolbarPanel.ViewModel.SetThumbnailSize(size);
			// The cache is emptied before the size changes, so no image is kept at the old size;
			// ResetPreviews clears it again and resets every list.
			thumbnailLoader.Clear(true);
			thumbnailLoader.SetSize(size);
			ResetPreviews();
		}

		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == Messages.ThumbnailsPropertyName())
			{
				ResetPreviews();
			}
		}

		private void ResetPreviews()
		{
			// thumbnailLoader is null when the view was built without a drive.
			if (thumbnailLoader == null)
			{
				return;
			}
			thumbnailLoader.Clear(true);
			resultStore.ResetThumbnails();
			resultStore.ResetPreviews();
			viewModel.GetRecoveredFiles().NotifyReset();
			viewModel.GetDeletedFiles().NotifyReset();
			viewModel.GetFolderItems().NotifyReset();
		}

		private void OnThumbnailTapped(object sender, TappedEventArgs e)
		{
			// Hides the marker that ApplyRefresh shows when new folder items arrived.
			StatusEllipse.IsVisible = false;
		}

		private void OnPreviewTapped(object sender, TappedEventArgs e)
		{
			// Hides the marker that UpdateTabCounts shows when new files arrived.
			PulseEllipse.IsVisible = false;
		}

		private void OnCancelClicked(object sender, RoutedEventArgs e)
		{
			pageHost?.CancelScan();
		}
	}
}
