/*
 * Shows a modal error window whose Cancel, Confirm and default buttons close it with None, Yes or
 * No, and asks the user whether to go on after a read error. ShowMessage may be called from any
 * thread: it builds and logs the message, then runs the dialog on the UI thread. On the UI thread
 * it waits by pumping a nested dispatcher frame; elsewhere it blocks with a timeout and the
 * reader's cancellation token. A shared state flag settles the race between a late dialog and the
 * timeout, and a None result marks the volume aborted and throws.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Framework;
using Imaging;
using ViewModels;

namespace Compression;

public partial class MessageDialog2 : Window
{
    private ToggleViewModel viewModel = null!;
    private static readonly TimeSpan DialogWaitTimeout = TimeSpan.FromSeconds(5);

    public MessageDialog2()
        : this(Messages.Empty(), Messages.Empty())
    {
    }

    public MessageDialog2(string message, string title)
    {
        InitializeComponent();
        Title = title;
        viewModel = new ToggleViewModel(message);
        DataContext = viewModel;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        WindowUtilities.RemoveMinMaxBoxes(TryGetPlatformHandle()?.Handle);
    }

    protected override void OnClosing(WindowClosingEventArgs e) { }

    private void CancelButton_Click(object? sender, RoutedEventArgs args)
    {
        Close(DialogResult.None);
    }

    private void ConfirmButton_Click(object? sender, RoutedEventArgs args)
    {
        Close(DialogResult.Yes);
    }

    private void DefaultButton_Click(object? sender, RoutedEventArgs args)
    {
        Close(DialogResult.No);
    }

    public static bool ShowMessage(Window? owner, DiskReader reader, int errorCode)
    {
        string message;
        if (EndianConverter.IsWindows)
        {
            message = new System.ComponentModel.Win32Exception(errorCode).Message;
        }
        else
        {
            message = SystemInterop.GetLocalizedText(errorCode);
        }
        RangeSet ranges = reader.GetErrorRanges();
        if (ranges.CoveredLength > 0)
        {
            message = message + Messages.Common_Label_Colon() + string.Format(Localizer.Translate(Messages.MyLog_ItemsSoFar()), ranges.CoveredLength, ranges.Describe(5));
        }
        EndianConverter.Log(Messages.MyLog_GotError() + message);
        // With this setting on, no dialog is shown and the caller gets false, the same as a No
        // answer.
        if (AppSettings.UseCache)
        {
            EndianConverter.Log(Messages.MyLog_YouHaveDisabledErrorMessages());
            return false;
        }
        // For error code 27, no dialog is shown once the reader already holds recovered data.
        if (errorCode == 27 && reader.HasRecoveredData())
        {
            EndianConverter.Log(Messages.MyLog_NotShowingAlreadyRecovered());
            return false;
        }
        DialogResult result = DialogResult.None;
        CancellationToken cancelToken = reader.GetCancellationToken();
        // 0 means unclaimed, 1 means the UI callback claimed it, 2 means the waiting thread gave
        // up; only the first CompareExchange from 0 wins.
        int state = 0;
        ManualResetEventSlim shownEvent = new ManualResetEventSlim();
        Task<DialogResult> task = Dispatcher.UIThread.InvokeAsync<DialogResult>(async () =>
        {
            // If the waiter already timed out (state 2), the dialog is never shown.
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0 || cancelToken.IsCancellationRequested)
            {
                return DialogResult.None;
            }
            shownEvent.Set();
            MessageDialog2 dialog = new MessageDialog2(Localizer.Translate(Messages.Dialog_ErrorPrefix()) + Messages.Common_NewLine() + message, AppSettings.BasePath);
            // Cancellation closes the dialog through the dispatcher, and the registration is
            // disposed once the dialog returns.
            using (cancelToken.Register(() => Dispatcher.UIThread.Post(() => dialog.Close())))
            {
                DialogResult? dialogResult = await dialog.ShowDialog<DialogResult?>(owner!);
                // Closing the window without a button yields null, which counts as No unless
                // cancellation caused the close.
                return dialogResult ?? (cancelToken.IsCancellationRequested ? DialogResult.None : DialogResult.No);
            }
        });
        if (Dispatcher.UIThread.CheckAccess())
        {
            EndianConverter.Log(Messages.MyLog_ShowingOnUiThread());
            // Blocking here would deadlock, because the dialog callback needs this same dispatcher
            // to run.
            result = WaitWithFrame(task);
        }
        else
        {
            try
            {
                // After 5 seconds without the dialog starting, claiming state 2 stops it from
                // appearing later; if the callback already claimed state 1, the wait goes on.
                if (!shownEvent.Wait(DialogWaitTimeout, cancelToken) && Interlocked.CompareExchange(ref state, 2, 0) == 0)
                {
                    EndianConverter.Log(Messages.MyLog_DialogTimedOut());
                    return false;
                }
                task.Wait(cancelToken);
                result = task.Result;
            }
            catch (OperationCanceledException)
            {
                result = DialogResult.None;
            }
        }
        // Cancel, cancellation, or a callback that found the flag already claimed all end here.
        if (result == DialogResult.None)
        {
            VolumeBase.IsAborted = true;
            throw new IOException(message);
        }
        return result == DialogResult.Yes;
    }

    private static T WaitWithFrame<T>(Task<T> task)
    {
        if (!task.IsCompleted)
        {
            DispatcherFrame dispatcherFrame = new DispatcherFrame();
            // Ending the frame when the task completes makes PushFrame return, so the result below
            // is ready without blocking.
            _ = task.ContinueWith((Task<T> _, object? f) => ((DispatcherFrame)f!).Continue = false, dispatcherFrame);
            Dispatcher.UIThread.PushFrame(dispatcherFrame);
        }
        return task.GetAwaiter().GetResult();
    }

    public enum DialogResult
    {
        None = 0,
        Yes = 1,
        No = 2,
    }
}
