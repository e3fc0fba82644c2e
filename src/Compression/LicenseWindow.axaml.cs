using System;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Imaging;
using ViewModels;

namespace Compression;

/// <summary>
/// The licence text, read from the program's assets by TextAssetViewModel.
/// </summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        Title = AppSettings.BasePath;
        closeButton.Content = Framework.Messages.CloseText();
        try
        {
            DataContext = new TextAssetViewModel();
        }
        catch (Exception e)
        {
            // The asset's address is a hidden string; when no asset is found there the error is
            // logged and the window shows no text.
            EndianConverter.LogException(e);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
