/*
 * Runs an export on a background thread through an ExportWorker and mirrors its progress and
 * questions in this window. The worker calls ShowProgress, ShowMountedWarning and
 * ErrorShowMsgCallback from the export thread, and each passes its work to Dispatcher.UIThread.
 * The two question callbacks block the export until the user answers. RunAsDialog starts the
 * thread before showing the dialog, and the thread closes the window when it ends. Any error text
 * and the formatted DiskReader.ErrorByteCount message stay in errorMessage and ElapsedText for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FileFormats;
using Imaging;
using ViewModels;

namespace Compression;

public partial class ExportProgressWindow : Window
{
	private Thread _dumpThread;

	private string _folderName;

	private Dictionary<FormatDescriptor, List<ViewModels.FileItem>> _grouped;

	private List<FolderItem> _items;

	private List<DiskViewModel> _snapshot;

	/// <summary>The save code; the window shows its progress and asks its questions.</summary>
	private readonly ExportWorker _worker;

	/// <summary>
	/// Forwards to the worker, so a value set before RunAsDialog is in place when the export thread
	/// starts.
	/// </summary>
	public bool IncludeChildren
	{
		get => _worker.IncludeChildren;
		set => _worker.IncludeChildren = value;
	}

	public bool GroupByType
	{
		get => _worker.GroupByType;
		set => _worker.GroupByType = value;
	}

	public string errorMessage;

	public string ElapsedText;

	public static ContinueCheckDelegate ContinueCheck;

	/// <summary>
	/// When true, empty folders under the export root are removed after the export, whether it
	/// finished or failed.
	/// </summary>
	public bool ClearOutput = true;

	/// <summary>
	/// When true, StartWorker adds a subfolder to _folderName before the worker gets it.
	/// </summary>
	public bool AppendSubfolder = true;

	public ExportProgressWindow(string folderName, List<FolderItem> items,
		Dictionary<FormatDescriptor, List<ViewModels.FileItem>> grouped, List<DiskViewModel>? snapshot,
		DiskReader volume)
	{
		InitializeComponent();
		Title = Framework.Messages.B();
		CancelButton.Content = Framework.Messages.kS();
		StatusText.Text = Framework.Messages.MW();

		_folderName = folderName;
		_items = items;
		_grouped = grouped;
		_snapshot = snapshot;
		_worker = new ExportWorker(volume)
		{
			Progress = ShowProgress,
			MountedWarning = ShowMountedWarning,
			ErrorCallback = ErrorShowMsgCallback,
		};
	}

	protected override void OnClosing(WindowClosingEventArgs e)
	{
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		_worker.Cancel();
	}

	public Task RunAsDialog(Window owner)
	{
		StartWorker();
		return ShowDialog(owner);
	}

	private void StartWorker()
	{
		if (AppendSubfolder)
			_folderName = Path.Combine(_folderName, Framework.Messages.MM());

		_worker.SetRootFolder(_folderName);
		if (_snapshot == null)
		{
			// With items present the folder tree is exported; otherwise the grouped file lists are
			// exported.
			if (_items != null)
				_dumpThread = new Thread(ExportTree, EndianConverter.ThreadStackSize);
			else
				_dumpThread = new Thread(ExportAll, EndianConverter.ThreadStackSize);
		}

		// Null-conditional, because no thread is created when a snapshot was passed.
		_dumpThread?.Start();
	}

	public void ExportAll()
	{
		EndianConverter.Log(Framework.Messages.MO());

		// Exceptions are caught here because an unhandled exception on a plain Thread would end
		// the process.
		try
		{
			_worker.ExportGrouped(_folderName, _grouped);
		}
		catch (ThreadAbortException)
		{
		}
		catch (Exception ex)
		{
			var s = Framework.Messages.Mo() + ex.Message;
			EndianConverter.Log(s);
			EndianConverter.Log(ex.StackTrace);

			errorMessage = s;
		}
		finally
		{
			// The finally block runs on every exit, so the window is closed even after an error,
			// and Close is posted because only the UI thread may touch the window.
			if (ClearOutput)
				EndianConverter.RemoveEmptyFolders(_folderName);

			var directoryBytesSaved = DiskReader.ErrorByteCount();
			if (directoryBytesSaved > 0)
				ElapsedText = string.Format(Localizer.Translate(Framework.Messages.MP()),
					directoryBytesSaved);

			// close self in UI thread
			Dispatcher.UIThread.InvokeAsync(Close);
		}
	}

	private bool ShowMountedWarning()
	{
		// Defaults to true, so dismissing the prompt lets the export go on; only an Ok answer
		// replaces it with vm.VS.IsEnabled.
		var rsl = true;
		// Wait blocks the export thread until the dialog closes, so this must never run on the UI
		// thread or it would deadlock.
		Dispatcher.UIThread
			.Invoke(async () =>
			{
				var vm = new PromptDialog(
					Localizer.Translate(Framework.Messages.aNb()),
					AppSettings.BasePath);
				var result = await vm.ShowDialog<MessageDialog.DialogResult>(this);

				if (result == MessageDialog.DialogResult.Ok)
					rsl = vm.VS.IsEnabled;
			})
			.Wait();
		return rsl;
	}

	private void ShowProgress(string name, int percent)
	{
		Dispatcher.UIThread.InvokeAsync(() => // UI progress update must be in the main thread
		{
			// Updates still queued after a cancel are dropped, so the status text stops changing.
			if (_worker.IsCancelled())
				return;
			StatusText.Text = string.Format(
				Localizer.Translate(Framework.Messages.aGD()),
				name);
			ExportProgress.Value = percent;
		});
	}

	private MessageDialog2.DialogResult ErrorShowMsgCallback(string path, Exception e)
	{
		var rsl = Dispatcher.UIThread
			.Invoke(async () =>
			{
				var md = new MessageDialog2(Framework.Messages.aNC() + path +
				                            Framework.Messages.aNc() + e.Message + Framework.Messages.FA() + e.StackTrace,
					AppSettings.BasePath);
				var resul = await md.ShowDialog<MessageDialog2.DialogResult?>(this);
				return resul;
			})
			.Result;
		// A null result, from a dialog closed without a choice, counts as No.
		return rsl ?? MessageDialog2.DialogResult.No;
	}

	/// <summary>
	/// Same flow as ExportAll, but it exports the _items tree through ExportEntries.
	/// </summary>
	public void ExportTree()
	{
		EndianConverter.Log(Framework.Messages.MS());

		try
		{
			_worker.ExportEntries(_items, _folderName, 0);
		}
		catch (ThreadAbortException)
		{
		}
		catch (Exception ex)
		{
			var s = Framework.Messages.Ms() + ex.Message;
			EndianConverter.Log(s);
			EndianConverter.Log(ex.StackTrace);

			errorMessage = s;
		}
		finally
		{
			if (ClearOutput)
				EndianConverter.RemoveEmptyFolders(_folderName);

			var directoryBytesSaved = DiskReader.ErrorByteCount();
			if (directoryBytesSaved > 0)
				ElapsedText = string.Format(Localizer.Translate(Framework.Messages.MP()),
					directoryBytesSaved);

			// close self in UI thread
			Dispatcher.UIThread.InvokeAsync(Close);
		}
	}

	public delegate Task<bool> ContinueCheckDelegate();
}
