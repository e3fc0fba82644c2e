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

	private bool _exiting;

	private string _folderName;

	private Dictionary<FormatDescriptor, List<FileItem>> _grouped;

	private List<FolderItem> _items;

	private List<DiskViewModel> _snapshot;

	private DiskReader _volume;

	public bool IncludeChildren;

	public bool GroupByType;

	public string errorMessage;

	public string ElapsedText;

	public static ContinueCheckDelegate ContinueCheck;

	private string _rootFolder = Framework.Messages.aC();

	public bool ClearOutput = true;

	public bool AppendSubfolder = true;

	public ExportProgressWindow(string folderName, List<FolderItem> items,
		Dictionary<FormatDescriptor, List<FileItem>> grouped, List<DiskViewModel>? snapshot,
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
		_volume = volume;
	}

	protected override void OnClosing(WindowClosingEventArgs e)
	{
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		_exiting = true;
	}

	public Task RunAsDialog(Window owner)
	{
		StartWorker();
		return ShowDialog(owner);
	}

	private void StartWorker()
	{
		// Appended before _rootFolder is taken, so the containment check covers only the
		// subfolder.
		if (AppendSubfolder)
			_folderName = Path.Combine(_folderName, Framework.Messages.MM());

		_rootFolder = _folderName;
		if (_snapshot == null)
		{
			if (_items != null)
				_dumpThread = new Thread(ExportTree, EndianConverter.ThreadStackSize);
			else
				_dumpThread = new Thread(ExportAll, EndianConverter.ThreadStackSize);
		}

		_dumpThread?.Start();
	}

	/// <summary>
	/// The IOException lands in the caller's per-item catch, so an out-of-root path shows the
	/// retry/skip prompt.
	/// </summary>
	private string EnsureInsideRoot(string path)
	{
		if (!EndianConverter.IsInsideFolder(path, _rootFolder))
			throw new IOException(Framework.Messages.Mm() + path + Framework.Messages.MN() + _rootFolder +
			                      Framework.Messages.Mn());

		return path;
	}

	public void ExportAll()
	{
		EndianConverter.Log(Framework.Messages.MO());

		try
		{
			Directory.CreateDirectory(_folderName);

			foreach (var fromExt in _grouped.Keys)
			{
				if (_grouped[fromExt].Count == 0)
					continue;

				var dir = _folderName;
				// A single format key writes straight into _folderName; two or more give one
				// subfolder per format name.
				if (_grouped.Keys.Count > 1) // only create a subfolder for non-everything so restored files for everything are on root folder
				{
					dir = Path.Combine(_folderName, fromExt.Name());
					Directory.CreateDirectory(dir);
				}

				DumpToDisk(dir, _grouped[fromExt]);
			}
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
			// Runs in finally, so it also happens after a failed or cancelled export.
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
		var rsl = true;
		// Blocks the calling thread until the dialog closes, so call it only from the worker and
		// never from the UI thread. Any result other than Ok keeps true.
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

	private static bool IsMountedFunc()
	{
		// A null ContinueCheck means always continue; otherwise the worker waits on it
		// synchronously before each item.
		if (ContinueCheck != null)
			return ContinueCheck().GetAwaiter().GetResult();

		return true;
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
		// Closing the dialog without a choice counts as No.
		return rsl ?? MessageDialog2.DialogResult.No;
	}

	private void DumpToDisk(string folderName, List<FileItem> items)
	{
		FileItem item = null;

		var retryIntertetMode = true;
		for (var i = 0; i < items.Count; i++)
		{
			if (_exiting || !IsMountedFunc()) break;

			item = items[i];

			// The warning repeats for later items until it returns false. The item is written
			// either way.
			if (!item.CanSelect())
			{
				if (retryIntertetMode)
				{
					retryIntertetMode = ShowMountedWarning();
				}
			}

			Dispatcher.UIThread.InvokeAsync(() => // UI progress update must be in the main thread
				{
					if (_exiting)
						return;
					StatusText.Text = string.Format(
						Localizer.Translate(Framework.Messages.aGD()),
						item.Filter.owner.GetOutputName((DiskViewModel)item));
					// Percent of items started, e.g. i = 3 of 12 gives 25.
					ExportProgress.Value = i * 100 / items.Count;
				});

			// If the cleaned output name is empty, the file is named from item.TotalBytes /
			// _volume.SectorSize() instead.
			var filename = EndianConverter.FileNamePart(item.Filter.owner.GetOutputName((DiskViewModel)item));
			var filepath = Path.Combine(folderName,
				Framework.Messages.Mp() + (item.TotalBytes / _volume.SectorSize()) + Framework.Messages.gx() +
				item.Filter.Name().ToLower());

			if (filename.Length > 0)
			{
				filename = EndianConverter.SafeFileName(filename);
				try
				{
					filepath = Path.Combine(folderName,
						filename + Framework.Messages.gx() + item.Filter.Name().ToLower());
					// Suffixed names start at index 2, so the first duplicate is the second copy.
					var collisionIndex = 1;
					while (File.Exists(filepath))
					{
						collisionIndex++;
						filepath = Path.Combine(folderName,
							filename + Framework.Messages.q() + collisionIndex + Framework.Messages.KC() +
							item.Filter.Name().ToLower());
					}
				}
				catch
				{
					// ignored
				}
			}

			EndianConverter.Log(Framework.Messages.MQ() + filepath);

			try
			{
				// FileMode.Create truncates, so a free name has to be chosen before this point.
				using (var Stream = new FileStream(EnsureInsideRoot(filepath), FileMode.Create))
				{
					EndianConverter.Log(Framework.Messages.Mq());
					FormatHandler.WriteCarved(_volume, item, Stream,
						item.Size > 0 ? item.Size : AppSettings.MaxSize);
				}

				// The single tick value sets both creation and last-write time as UTC. A failure
				// here leaves the written file counted as saved.
				if (item.ModifiedTicks > 0)
				{
					try
					{
						File.SetCreationTimeUtc(filepath, new DateTime(item.ModifiedTicks));
						File.SetLastWriteTimeUtc(filepath, new DateTime(item.ModifiedTicks));
					}
					catch
					{
						// ignored
					}
				}

				if (item.Filter.Name().ToLower().Equals(Framework.Messages.MR()))
				{
					var copyPath = Path.Combine(folderName, filepath + Framework.Messages.Mr());
					try
					{
						File.Copy(filepath, EnsureInsideRoot(copyPath));
					}
					catch
					{
						// ignored
					}
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				EndianConverter.Log(e.Message);
				EndianConverter.Log(e.StackTrace);

				var result = ErrorShowMsgCallback(filename, e);
				// The zero-valued result cancels the whole export. Yes steps i back so the loop
				// retries the same item. Any other value skips it.
				if (result == default)
					_exiting = true;
				else if (result == MessageDialog2.DialogResult.Yes)
					i--;
			}
		}
	}

	public void ExportTree()
	{
		EndianConverter.Log(Framework.Messages.MS());

		try
		{
			ExportEntries(_items, _folderName, 0);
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

	public void ExportEntries(List<FolderItem> items, string folderName, int depth)
	{
		// Entries deeper than 64 levels are skipped without a message.
		if (depth > 64)
			return;

		Directory.CreateDirectory(folderName);

		for (var i = 0; i < items.Count; i++)
		{
			if (_exiting)
				break;

			var item = items[i];

			try
			{
				item.Provider?.LoadChildren(item);
				// Root, failed and provider-flagged entries are not written. With IncludeChildren
				// they become subfolders named by Name, or by Caption when Name is empty.
				if (item.IsRoot() || ((DiskViewModel)item).IsFailed() || (item.Provider?.IsDirectory(item) ?? false))
				{
					if (item.Children != null && item.Children.Count > 0 && IncludeChildren)
					{
						var subfolder = EnsureInsideRoot(Path.Combine(folderName,
							EndianConverter.SafeFileName(string.IsNullOrEmpty(item.Name) ? item.Caption : item.Name)));
						ExportEntries(item.Children, subfolder, depth + 1);
					}

					continue;
				}

				// Checked only for entries that get written, not for folders.
				if (!IsMountedFunc())
					break;

				Dispatcher.UIThread.InvokeAsync(() => // UI progress update must be in the main thread
				{
					if (_exiting)
						return;
					StatusText.Text = string.Format(
						Localizer.Translate(Framework.Messages.aGD()),
						item.Caption);
					ExportProgress.Value = i * 100 / items.Count;
				});

				var filename = EndianConverter.SafeFileName(item.Caption);
				if (filename == item.Caption)
					EndianConverter.Log(Framework.Messages.MT() + item.Caption + Framework.Messages.BR());
				else
					EndianConverter.Log(Framework.Messages.MT() + item.Caption + Framework.Messages.Mt() + filename);

				// With GroupByType each provider label gets its own subfolder under the current
				// folder.
				var dirname = GroupByType && item.Provider != null
					? Path.Combine(folderName, EndianConverter.SafePath(item.Provider.GetPath(item)))
					: folderName;

				// ensure folder exists
				if (!Directory.Exists(dirname))
					Directory.CreateDirectory(EnsureInsideRoot(dirname));

				// Restore filename collision
				var filepath = Path.Combine(dirname,
					Path.GetFileNameWithoutExtension(filename) + Path.GetExtension(filename));
				var collisionIndex = 1;
				while (File.Exists(filepath))
				{
					collisionIndex++;
					filepath = Path.Combine(dirname,
						Path.GetFileNameWithoutExtension(filename) + Framework.Messages.q() + collisionIndex +
						Framework.Messages.R() + Path.GetExtension(filename));
				}

				using (var Stream = new FileStream(EnsureInsideRoot(filepath), FileMode.Create))
				{
					EndianConverter.Log(Framework.Messages.MU() + filepath + Framework.Messages.BR());
					item.Provider?.ExtractEntry(item, Stream, 0ul);
				}

				// Each timestamp is set on its own, so one failure does not block the others.
				try
				{
					File.SetCreationTimeUtc(filepath, item.CreatedOn);
				}
				catch
				{
					// ignored
				}

				try
				{
					File.SetLastWriteTimeUtc(filepath, item.ModifiedOn);
				}
				catch
				{
					// ignored
				}

				try
				{
					File.SetLastAccessTimeUtc(filepath, item.AccessedOn);
				}
				catch
				{
					// ignored
				}
			}
			catch (ThreadAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				EndianConverter.Log(e.Message);
				EndianConverter.Log(e.StackTrace);

				var result = ErrorShowMsgCallback(string.IsNullOrEmpty(item.Caption) ? item.Name : item.Caption, e);
				if (result == default)
					_exiting = true;
				else if (result == MessageDialog2.DialogResult.Yes)
					i--;
			}
		}
	}

	public delegate Task<bool> ContinueCheckDelegate();
}
