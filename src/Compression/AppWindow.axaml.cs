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

        /// <summary>Next: page 1 opens the chosen disk or image.</summary>
        public async void bjr()
        {
            if (pageHost.Content == diskPage)
            {
                DiskReader reader = await diskPage.ScanAsync();
                if (reader == null)
                {
                    return;
                }
                disk = reader;
                statusText.Text = reader.h() + " " + EndianConverter.A(reader.GetLength());
            }
        }

        /// <summary>About.</summary>
        public void e()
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
