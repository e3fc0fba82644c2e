using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App.Errors;
using FileFormats;
using Imaging;
using ViewModels;

namespace Compression;

/// <summary>
/// The save code of ExportProgressWindow, without the window, so that the command-line mode saves
/// with it too: carved files (DumpToDisk) and file-system entries (ExportEntries) are written
/// under the root folder, the licence gate ExportProgressWindow.ContinueCheck asked before each
/// file. What the window shows or asks goes through Progress, MountedWarning and ErrorCallback.
/// </summary>
public class ExportWorker
{
	private bool _exiting;

	private string _rootFolder = Framework.Messages.aC();

	private DiskReader _volume;

	public bool IncludeChildren;

	public bool GroupByType;

	/// <summary>The name of the file being written, and the percent of items started.</summary>
	public Action<string, int> Progress;

	/// <summary>Asked before a file whose end is not known; false stops asking.</summary>
	public Func<bool> MountedWarning;

	/// <summary>Asked when a file fails: Yes retries it, No skips it, None cancels the save.</summary>
	public Func<string, Exception, MessageDialog2.DialogResult> ErrorCallback;

	public ExportWorker(DiskReader volume)
	{
		_volume = volume;
	}

	/// <summary>The folder that no written path may leave.</summary>
	public void SetRootFolder(string folder)
	{
		_rootFolder = folder;
	}

	public bool IsCancelled()
	{
		return _exiting;
	}

	public void Cancel()
	{
		_exiting = true;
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

	private static bool IsMountedFunc()
	{
		// A null ContinueCheck means always continue; otherwise the worker waits on it
		// synchronously before each item.
		if (ExportProgressWindow.ContinueCheck != null)
			return ExportProgressWindow.ContinueCheck().GetAwaiter().GetResult();

		return true;
	}

	/// <summary>The carved files, by format.</summary>
	public void ExportGrouped(string folderName, Dictionary<FormatDescriptor, List<ViewModels.FileItem>> grouped)
	{
		Directory.CreateDirectory(folderName);

		foreach (var fromExt in grouped.Keys)
		{
			if (grouped[fromExt].Count == 0)
				continue;

			var dir = folderName;
			// A single format key writes straight into folderName; two or more give one
			// subfolder per format name.
			if (grouped.Keys.Count > 1) // only create a subfolder for non-everything so restored files for everything are on root folder
			{
				dir = Path.Combine(folderName, fromExt.Name());
				Directory.CreateDirectory(dir);
			}

			DumpToDisk(dir, grouped[fromExt]);
		}
	}

	private void DumpToDisk(string folderName, List<ViewModels.FileItem> items)
	{
		ViewModels.FileItem item = null;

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
					retryIntertetMode = MountedWarning();
				}
			}

			// Percent of items started, e.g. i = 3 of 12 gives 25.
			Progress(item.Filter.owner.GetOutputName((DiskViewModel)item), i * 100 / items.Count);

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

				var result = ErrorCallback(filename, e);
				// The zero-valued result cancels the whole export. Yes steps i back so the loop
				// retries the same item. Any other value skips it.
				if (result == default)
					_exiting = true;
				else if (result == MessageDialog2.DialogResult.Yes)
					i--;
			}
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

				Progress(item.Caption, i * 100 / items.Count);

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

				var result = ErrorCallback(string.IsNullOrEmpty(item.Caption) ? item.Name : item.Caption, e);
				if (result == default)
					_exiting = true;
				else if (result == MessageDialog2.DialogResult.Yes)
					i--;
			}
		}
	}
}
