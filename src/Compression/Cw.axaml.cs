using Avalonia.Controls;
using Avalonia.Interactivity;
using ViewModels;

namespace Compression
{
    /// <summary>
    /// Asks for the password of an encrypted volume; ShowDialog returns Yes when it is given,
    /// Cancel, or None when the window is closed. The password is read with GetPassword afterwards.
    /// </summary>
    public partial class Cw : Window
    {
        private readonly SourceItem item;

        public Cw()
            : this(Framework.Messages.Empty(), Framework.Messages.Empty())
        {
        }

        public Cw(string message, string title)
        {
            InitializeComponent();
            Title = title;
            item = new SourceItem(message);
            DataContext = item;
        }

        /// <summary>The password typed in the box.</summary>
        public string GetPassword()
        {
            return item.Label;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Close(MessageDialog.DialogResult.Yes);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close(MessageDialog.DialogResult.Cancel);
        }
    }
}
