using App.Errors;
using Avalonia.Controls;
using Imaging;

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
            Title = AppSettings.BasePath;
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
        }
    }
}
