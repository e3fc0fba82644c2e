using System.Collections.Generic;
using App.Errors;
using Avalonia.Controls;
using Imaging;
using ViewModels;

namespace Compression
{
    /// <summary>
    /// The main window: a wizard whose first page picks the disk or image, with a status bar.
    /// </summary>
    public partial class AppWindow : Window
    {
        private readonly MainWindow2 diskPage = new MainWindow2();
        private DiskReader disk;
        private bool scanning;
        private bool paused;
        private bool stopEnabled;

        public AppWindow()
        {
            InitializeComponent();
            UpdateLicenseState();
            // The licence check asked before each saved file.
            ExportProgressWindow.ContinueCheck = () => LicenseViewModel.ShowActivationAsync(this);
            pageHost.Content = diskPage;
        }

        /// <summary>The disk chosen on page 1, open for reading.</summary>
        public DiskReader Disk => disk;

        /// <summary>
        /// Next: page 1 opens the chosen disk or image and shows its volumes on page 2; page 2
        /// starts the scan of the volumes and carving passes it chose on page 3.
        /// </summary>
        public async void GoNext()
        {
            if (pageHost.Content == diskPage)
            {
                DiskReader reader = await diskPage.ScanAsync();
                if (reader == null)
                {
                    return;
                }
                disk = reader;
                statusText.Text = reader.DevicePath() + " " + EndianConverter.FormatSize(reader.GetLength());
                pageHost.Content = new RecoveryView(reader, this);
            }
            else if (pageHost.Content is RecoveryView volumePage)
            {
                List<VolumeBase> partitions = volumePage.GetRecoveryOptions();
                pageHost.Content = new App.Views.MainView(disk, partitions, this);
            }
        }

        /// <summary>Swaps in the disk that page 2 reopened through an unlocked volume.</summary>
        public void SetDisk(DiskReader reader)
        {
            disk = reader;
        }

        /// <summary>Back: the page ends its work, and the disk page shows again.</summary>
        public async void HandleAction()
        {
            if (pageHost.Content is App.Views.MainView page)
            {
                await page.ShutdownAsync();
            }
            else if (pageHost.Content is RecoveryView volumePage)
            {
                await volumePage.ShutdownAsync();
            }
            pageHost.Content = diskPage;
            SetScanning(false);
            ClearStatus();
        }

        public void SetStatus(string text)
        {
            statusText.Text = text;
        }

        public void ClearStatus()
        {
            statusText.Text = Framework.Messages.Empty();
        }

        /// <summary>Percent, 0 to 100.</summary>
        public void SetProgress(double percent)
        {
            progressBar.Value = percent;
        }

        public void SetIndeterminate(bool indeterminate)
        {
            progressBar.IsIndeterminate = indeterminate;
        }

        /// <summary>The progress bar and the stop button show while a scan runs.</summary>
        public void SetScanning(bool value)
        {
            scanning = value;
            UpdateControls();
        }

        public void SetPaused(bool value)
        {
            paused = value;
            UpdateControls();
        }

        public void SetStopEnabled(bool value)
        {
            stopEnabled = value;
            UpdateControls();
        }

        /// <summary>A paused scan can't be stopped from the status bar; it is resumed first.</summary>
        public void UpdateControls()
        {
            progressBar.IsVisible = scanning;
            stopButton.IsVisible = scanning;
            stopButton.IsEnabled = stopEnabled && !paused;
        }

        /// <summary>Ends the scan of the disk for good: its reads are cancelled.</summary>
        public void CancelScan()
        {
            disk?.Cancel();
            SetStopEnabled(false);
        }

        private void OnStopClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            CancelScan();
        }

        /// <summary>About.</summary>
        public void ShowAbout()
        {
            new MainWindow().ShowDialog(this);
        }

        /// <summary>
        /// Shows the licence state in the title: the registered name where About shows it, the
        /// unregistered text when there is no licence.
        /// </summary>
        public void UpdateLicenseState()
        {
            if (!LicenseViewModel.IsLicensed)
            {
                Title = AppSettings.BasePath + " - " + Localizer.Translate(Framework.Messages.UnregisteredText());
            }
            else if (EndianConverter.ShowRegistrationInfo && LicenseViewModel.LicenseId.Length > 0)
            {
                Title = AppSettings.BasePath + " - " + string.Format(Localizer.Translate(Framework.Messages.RegisteredToFormat()), LicenseViewModel.LicenseId, LicenseViewModel.LicenseHolder);
            }
            else
            {
                Title = AppSettings.BasePath;
            }
        }
    }
}
