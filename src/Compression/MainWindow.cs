using System;
using System.Net;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using App.Errors;
using Imaging;
using ViewModels;

namespace Compression
{
  public class MainWindow : Avalonia.Controls.Window
  {
    private AboutViewModel viewModel;
    internal Button checkUpdateButton;
    internal Button aboutButton;
    internal TextBlock versionText;
    internal Button quitButton;
    internal Button closeButton;

    public MainWindow()
      {
        viewModel = new AboutViewModel();
        DataContext = viewModel;
        // Must run after viewModel is assigned, since the layout calls its getters and would fail
        // on a null viewModel.
        InitializeComponent(true);
      }

    /// <summary>
    /// With loadLayout false nothing is built and the control fields stay null.
    /// </summary>
    public void InitializeComponent(bool loadLayout = true)
    {
      if (!loadLayout) return;

      Width = 600;
      SizeToContent = SizeToContent.Height;
      CanResize = false;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      ShowInTaskbar = false;
      Title = Framework.Messages.AboutTitle();

      var root = new StackPanel { Orientation = Orientation.Vertical };
      Content = root;

      var header = new DockPanel();
      root.Children.Add(header);

      var logo = new Image
      {
        Source = DiskDigger.App.LoadBitmap(Framework.Messages.LogoPath()),
        Width = 120,
        Height = 120,
        Margin = new Thickness(16, 16, 16, 16),
        VerticalAlignment = VerticalAlignment.Top
      };
      DockPanel.SetDock(logo, Dock.Left);
      header.Children.Add(logo);

      var info = new StackPanel { Margin = new Thickness(16, 16, 16, 16) };
      header.Children.Add(info);

      var nameText = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold };
      nameText.Text = viewModel.GetProductName();
      nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable(Framework.Messages.AccentBrushKey()));
      info.Children.Add(nameText);

      var productVersionText = new TextBlock { FontSize = 14, Margin = new Thickness(0, 8, 0, 0) };
      productVersionText.Text = viewModel.GetVersion();
      info.Children.Add(productVersionText);

      var descriptionText = new TextBlock
      {
        Text = Framework.Messages.DescriptionText(),
        FontSize = 14,
        Margin = new Thickness(0, 8, 0, 0),
        TextWrapping = TextWrapping.Wrap
      };
      info.Children.Add(descriptionText);

      var copyrightText = new TextBlock { FontSize = 14, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
      copyrightText.Text = viewModel.GetCopyright();
      info.Children.Add(copyrightText);

      checkUpdateButton = new Button
      {
        Name = nameof(checkUpdateButton),
        Content = Framework.Messages.CheckForUpdatesText(),
        Margin = new Thickness(0, 16, 0, 0)
      };
      checkUpdateButton.Click += OnCheckForUpdatesClick;
      info.Children.Add(checkUpdateButton);

      aboutButton = new Button
      {
        Name = nameof(aboutButton),
        Content = Framework.Messages.LicenseButtonText(),
        Margin = new Thickness(0, 8, 0, 0)
      };
      aboutButton.Click += OnShowLicenseClick;
      info.Children.Add(aboutButton);

      var websiteLink = new TextBlock
      {
        Text = Framework.Messages.WebsiteUrl(),
        Tag = Framework.Messages.WebsiteUrl(),
        FontSize = 14,
        Margin = new Thickness(16, 8, 0, 0),
        TextDecorations = TextDecorations.Underline,
        Cursor = new Cursor(StandardCursorType.Hand)
      };
      websiteLink.Bind(TextBlock.ForegroundProperty, websiteLink.GetResourceObservable(Framework.Messages.AccentBrushKey()));
      websiteLink.Tapped += OnLinkTapped;
      root.Children.Add(websiteLink);

      var supportLink = new TextBlock
      {
        Text = Framework.Messages.SupportUrl(),
        Tag = Framework.Messages.SupportUrl(),
        FontSize = 14,
        Margin = new Thickness(16, 8, 0, 0),
        TextDecorations = TextDecorations.Underline,
        Cursor = new Cursor(StandardCursorType.Hand)
      };
      supportLink.Bind(TextBlock.ForegroundProperty, supportLink.GetResourceObservable(Framework.Messages.AccentBrushKey()));
      supportLink.Tapped += OnLinkTapped;
      root.Children.Add(supportLink);

      versionText = new TextBlock
      {
        Name = nameof(versionText),
        Text = Framework.Messages.UnregisteredText(),
        FontSize = 14,
        FontWeight = FontWeight.Bold,
        Margin = new Thickness(16, 16, 0, 0),
        TextWrapping = TextWrapping.Wrap
      };
      root.Children.Add(versionText);

      var buttonPanel = new Panel { Margin = new Thickness(16, 16, 16, 16) };
      root.Children.Add(buttonPanel);

      quitButton = new Button
      {
        Name = nameof(quitButton),
        HorizontalAlignment = HorizontalAlignment.Left,
        Content = Framework.Messages.DeregisterButtonText(),
        Padding = new Thickness(16, 8, 16, 8)
      };
      quitButton.Click += OnDeregisterClick;
      quitButton.Bind(TemplatedControl.BackgroundProperty, quitButton.GetResourceObservable(Framework.Messages.DeregisterBrushKey()));
      buttonPanel.Children.Add(quitButton);

      closeButton = new Button
      {
        Name = nameof(closeButton),
        HorizontalAlignment = HorizontalAlignment.Right,
        Content = Framework.Messages.CloseText(),
        IsDefault = true,
        IsCancel = true,
        Padding = new Thickness(32, 8, 32, 8)
      };
      closeButton.Click += OnCloseClick;
      buttonPanel.Children.Add(closeButton);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
      base.OnLoaded(e);
      // The designer previewer skips the platform handle and license lookups.
      if (Avalonia.Controls.Design.IsDesignMode) return;
      var ii = TryGetPlatformHandle();
      // The platform handle may be null, in which case null is passed on.
      WindowUtilities.RemoveMinMaxBoxes(ii?.Handle);

      if (LicenseViewModel.IsLicensed)
      {
        quitButton.IsVisible = EndianConverter.ShowRegistrationInfo;
        versionText.IsVisible = EndianConverter.ShowRegistrationInfo;
        // With an empty LicenseId the text built in the layout is kept.
        if (LicenseViewModel.LicenseId.Length > 0)
        {
          versionText.Text = string.Format(Localizer.Translate(Framework.Messages.RegisteredToFormat()), LicenseViewModel.LicenseId, LicenseViewModel.LicenseHolder);
        }
      }
      else
      {
        // Unlicensed copies hide both the deregister button and the registration line.
        quitButton.IsVisible = false;
        versionText.IsVisible = false;
      }
    }

    private void OnCloseClick(object e, RoutedEventArgs f)
    {
      Close();
    }

    private void OnLinkTapped(object e, TappedEventArgs f)
    {
      // Both link blocks store their URL string in Tag, so the sender is cast back to read it.
      EndianConverter.OpenUrl((string)((Control)e).Tag);
    }

    private void OnShowLicenseClick(object e, RoutedEventArgs f)
    {
      new LicenseWindow().ShowDialog(this);
    }

    private async void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
    {
      Cursor = new Cursor(StandardCursorType.Wait);
      try
      {
        // SECURITY_LATEST_VERSION_URL, when set, replaces the hidden address (tests point it at a
        // loopback server).
        var res = await new HttpClient().GetAsync(Environment.GetEnvironmentVariable("SECURITY_LATEST_VERSION_URL") ?? Framework.Messages.LatestVersionUrl());
        // Any status other than 200, including other 2xx codes, is thrown and reported by the
        // catch block below.
        if(res.StatusCode!=HttpStatusCode.OK)throw new Exception(Framework.Messages.UpdateCheckFailed()+res.ReasonPhrase);
        var txt=await res.Content.ReadAsStringAsync();
        // This is an exact string match, so any extra whitespace in the response is treated as a
        // newer version.
        if(txt==viewModel.GetVersion())
        {
          await new MessageDialog(Localizer.Translate(Framework.Messages.UpToDateMessage()),AppSettings.BasePath,MessageDialog.DialogIconKind.Information,MessageDialog.DialogButtons.Ok).ShowDialog(this);
        }
        else
        {
          var w = await new MessageDialog(Localizer.Translate(Framework.Messages.NewVersionMessage()),AppSettings.BasePath,MessageDialog.DialogIconKind.Question,MessageDialog.DialogButtons.YesNo).ShowDialog<MessageDialog.DialogResult>(this);
          if(w==MessageDialog.DialogResult.Yes)
          {
            EndianConverter.OpenUrl(Framework.Messages.WebsiteUrl());
          }
        }
      }
      catch (Exception ee)
      {
        await new MessageDialog(ee.Message,AppSettings.BasePath,MessageDialog.DialogIconKind.Error,MessageDialog.DialogButtons.Ok).ShowDialog(this);
      }
      finally
      {
        // Restores the cursor on success, on error and after the dialog closes.
        Cursor = Cursor.Default;
      }
    }

    private async void OnDeregisterClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
      var result=await new MessageDialog(Localizer.Translate(Framework.Messages.DeregisterConfirmMessage()),AppSettings.BasePath,MessageDialog.DialogIconKind.Warning,MessageDialog.DialogButtons.YesNo).ShowDialog<MessageDialog.DialogResult>(this);
      if(result==MessageDialog.DialogResult.Yes)
      {
        LicenseViewModel.ResetRegistration();
        // The owner is refreshed only when it is an AppWindow, and the dialog closes either way.
        if(Owner is AppWindow)(Owner as AppWindow)?.UpdateLicenseState();
        Close();
      }
    }
  }
}
