using Avalonia.Controls;
using Avalonia.Interactivity;
using ViewModels;

namespace Compression
{
    /// <summary>
    /// A message with one option to tick; ShowDialog returns Ok or Cancel, or None when the
    /// window is closed. The option's state is read from VS afterwards.
    /// </summary>
    public partial class PromptDialog : Window
    {
        public readonly OptionItem VS;

        public PromptDialog()
            : this(Framework.Messages.Empty(), Framework.Messages.Empty())
        {
        }

        public PromptDialog(string message, string title)
        {
            InitializeComponent();
            Title = title;
            VS = new OptionItem(message);
            DataContext = VS;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Close(MessageDialog.DialogResult.Ok);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close(MessageDialog.DialogResult.Cancel);
        }
    }
}
