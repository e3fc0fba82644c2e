/*
 * Walks the session's items and tries to open the first protected one it can, stopping the whole
 * method as soon as one opens or the user gives up. Locked encrypted folders are unlocked with a
 * password asked from the user, while other non-file sources are skipped. Each file item is first
 * tried silently with the default password and, failing that, through a repeating password prompt.
 * A volume that opens is stored on the session and passed to the main window, and a scan is then
 * started in the background.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using Volumes;

namespace App.Dialogs;

public partial class DialogFlowView : UserControl
{
    /// <summary>
    /// Any success, and any No or Cancel on a password prompt, returns at once, so items after that
    /// point are never visited.
    /// </summary>
    private async void OpenProtectedItems()
    {
        var collection = _session.GetItems();
        foreach (var item in collection)
        {
            // Non-file sources are handled only when they are encrypted folders still locked;
            // every other such source reaches the continue and is skipped.
            if (item.Source is not FileItem)
            {
                ItemBase source = item.Source;
                if (source is FolderItem folder && folder.IsEncrypted() && !folder.IsUnlocked())
                {
                    // The prompt repeats after each failed unlock. A result other than Yes, No or
                    // Cancel also re-prompts rather than leaving.
                    while (true)
                    {
                        var passwordDialog = new ConfirmDialog(Strings.EnterFolderPassword(), AppSettings.AppTitle);
                        DialogResult folderResult = await passwordDialog.ShowDialog<DialogResult>(GetMainWindow());
                        if (folderResult == DialogResult.Yes)
                        {
                            try
                            {
                                folder.Unlock(passwordDialog.GetInput());
                                // Unlock can fail without throwing, so a still-locked folder is
                                // turned into an exception carrying LastError to reach the same
                                // log-and-report path.
                                if (!folder.IsUnlocked())
                                    throw new Exception(folder.LastError);
                                await new MessageDialog(Strings.VolumeOpened(), AppSettings.AppTitle, DialogIcon.Information, DialogButtons.Ok).ShowDialog(GetMainWindow());
                                return;
                            }
                            catch (Exception ex)
                            {
                                Exception error = ex;
                                ErrorLogger.Log(error);
                                await new MessageDialog(Strings.VolumeOpenFailed() + error.Message, AppSettings.AppTitle, DialogIcon.Error, DialogButtons.Ok).ShowDialog(GetMainWindow());
                            }
                        }
                        else if (folderResult == DialogResult.No || folderResult == DialogResult.Cancel)
                        {
                            return;
                        }
                    }
                }

                continue;
            }

            if (AppSettings.ShowVolumePrompts)
            {
                DialogResult answer = await new MessageDialog(Strings.EncryptedVolumeQuestion(), AppSettings.AppTitle, DialogIcon.Question, DialogButtons.YesNo).ShowDialog<DialogResult>(GetMainWindow());
                // Declining skips only this file; the loop goes on to the next item.
                if (answer != DialogResult.Yes)
                    continue;
            }

            try
            {
                // A first silent attempt with the default password; any exception from opening or
                // loading is swallowed and leads to the password prompt below.
                var volume = ExportService.Open(item.Source.GetPath(), item.Source.GetName(), Strings.DefaultPassword());
                volume.Load();
                // On this silent path the success message appears only when volume prompts are
                // enabled.
                if (AppSettings.ShowVolumePrompts)
                    await new MessageDialog(Strings.VolumeOpened(), AppSettings.AppTitle, DialogIcon.Information, DialogButtons.Ok).ShowDialog(GetMainWindow());
                _session.OpenedVolume = volume;
                GetMainWindow()?.OnVolumeOpened(volume);
                // The scan runs on the thread pool, and its task is kept in _scanTask.
                _scanTask = Task.Run(RunScan);
                return;
            }
            catch
            {
            }

            while (true)
            {
                var passwordDialog = new ConfirmDialog(Strings.EnterVolumePassword(), AppSettings.AppTitle);
                DialogResult result = await passwordDialog.ShowDialog<DialogResult>(GetMainWindow());
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        var volume = ExportService.Open(item.Source.GetPath(), item.Source.GetName(), passwordDialog.GetInput());
                        volume.Load();
                        // Unlike the default-password path, this confirmation is shown whatever
                        // ShowVolumePrompts is set to.
                        await new MessageDialog(Strings.VolumeOpened(), AppSettings.AppTitle, DialogIcon.Information, DialogButtons.Ok).ShowDialog(GetMainWindow());
                        _session.OpenedVolume = volume;
                        GetMainWindow()?.OnVolumeOpened(volume);
                        _scanTask = Task.Run(RunScan);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // A wrong password or load failure is logged and shown, and then the loop
                        // asks for a password again.
                        Exception error = ex;
                        ErrorLogger.Log(error);
                        await new MessageDialog(Strings.VolumeOpenFailed() + error.Message, AppSettings.AppTitle, DialogIcon.Error, DialogButtons.Ok).ShowDialog(GetMainWindow());
                    }
                }
                else if (result == DialogResult.No || result == DialogResult.Cancel)
                {
                    // No or Cancel leaves the whole method, not just this item.
                    return;
                }
            }
        }
    }
}
