/*
 * A modal window whose buttons close it with a dialog result: OK saves the answer box text and
 * returns Yes, Continue returns None, and Close returns Cancel. A license view model is its data
 * context, and its countdown is stopped on closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using App.Errors;
using Imaging;
using ViewModels;


namespace Compression;

public partial class DialogWindow : Window
{
    private readonly LicenseViewModel _licenseViewModel;
    /// <summary>
    /// Static, so the last text confirmed with OK outlives the window and is shared by every
    /// instance.
    /// </summary>
    public static string EnteredText = "";

    public DialogWindow()
    {
        InitializeComponent();
        Title = AppSettings.BasePath;
        _licenseViewModel = new LicenseViewModel();
        DataContext = _licenseViewModel;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        WindowUtilities.RemoveMinMaxBoxes(TryGetPlatformHandle()?.Handle);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Runs whichever button or action closed the window.
        _licenseViewModel.StopCountdown();
    }

    private void OnOkTapped(object e, TappedEventArgs f)
    {
        EnteredText = AnswerBox.Text;
        Close(MessageDialog.DialogResult.Yes);
    }

    private void OnContinueTapped(object e, TappedEventArgs f) => 
        Close(MessageDialog.DialogResult.None);

    private void OnCloseTapped(object e, TappedEventArgs f) => 
        Close(MessageDialog.DialogResult.Cancel);

    private void OnLinkTapped(
        object sender,
        TappedEventArgs e)
    {
        // The URL comes from the tapped TextBlock's Tag; a Tag that isn't a string is passed as
        // null.
        EndianConverter.OpenUrl(((TextBlock)sender).Tag as string);
    }
}
