/*
 * Lets the user pick a save location, writes the panel's data there through f.A, then confirms
 * with an info dialog. Any exception along the way is shown to the user in a warning dialog and
 * logged.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using App.Text;
using App.Views;
using Core;

namespace App.Export
{
	public partial class ExportPanel : UserControl
	{
		/// <summary>
		/// Because this handler is async void, the try/catch below is the only place its exceptions
		/// are caught.
		/// </summary>
		private async void btnSave_Click(
		#nullable disable
		 object sender, RoutedEventArgs e)
		#nullable enable
		{
			try
			{
				// The suggested name joins a prefix, the current local time and the extension.
				IStorageFile item = await ((TopLevel)dal).StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
				{
					Title = StringTable.aeN(),
					DefaultExtension = StringTable.aen(),
					SuggestedFileName = StringTable.aeO() + DateTime.Now.ToString(StringTable.ael()) + StringTable.aen(),
					FileTypeChoices = new ReadOnlyList<FilePickerFileType>(
						new FilePickerFileType(StringTable.aaR())
						{
							Patterns = new ReadOnlyList<string>(StringTable.aar())
						})
				});
				// A null result means the picker was cancelled, so nothing is written.
				if (item != null)
				{
					string path = ((IStorageItem)item).TryGetLocalPath();
					// dav.arl is passed by ref, so f.A may update it.
					f.A(path, daq, dat, ref dav.arl);
					await new MessageDialog(Localizer.A(StringTable.aeo()), ScanOptions.A, MessageDialog.MessageIcon.Info, MessageDialog.MessageButtons.OK).ShowDialog((Window)dal);
				}
			}
			catch (Exception ex)
			{
				// This covers failures in the picker, the write and the confirmation dialog.
				await new MessageDialog(ex.Message, ScanOptions.A, MessageDialog.MessageIcon.Warning, MessageDialog.MessageButtons.OK).ShowDialog((Window)dal);
				Log.D(StringTable.aeP() + ex.Message);
			}
		}
	}
}
