using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Compression
{
    /// <summary>Tells the user (on macOS) that disks can be read only with full disk access.</summary>
    public partial class PermissionDialog : Window
    {
        public PermissionDialog()
        {
            InitializeComponent();
            Title = App.Errors.AppSettings.BasePath;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
