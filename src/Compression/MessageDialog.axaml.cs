/*
 * Builds a modal message window. The constructor sets the title, binds a TemplateItem holding the
 * message, an icon template and the button choice, then adds one or two buttons according to
 * DialogButtons. Each button closes the window with its own DialogResult, which becomes the
 * dialog's result.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using ViewModels;

namespace Compression
{
    /// <summary>
    /// A message with an icon and a row of buttons; ShowDialog returns the button pressed, or
    /// None when the window is closed.
    /// </summary>
    public partial class MessageDialog : Window
    {
        public enum DialogIconKind
        {
            Information,
            Warning,
            Error,
            Question,
        }

        public enum DialogButtons
        {
            Ok,
            OkCancel,
            YesNo,
        }

        /// <summary>
        /// None is the first member, so it is the enum's default value, which a close without a
        /// button yields.
        /// </summary>
        public enum DialogResult
        {
            None,
            Ok,
            Cancel,
            Yes,
            No,
        }

        public MessageDialog()
            : this(Framework.Messages.Empty(), Framework.Messages.Empty(), DialogIconKind.Information, DialogButtons.Ok)
        {
        }

        public MessageDialog(string message, string title, DialogIconKind icon, DialogButtons buttons)
        {
            InitializeComponent();
            Title = title;
            // The icon template is looked up by the enum member's name, so every DialogIconKind
            // value needs a resource with that exact key.
            DataContext = new TemplateItem(message, (ControlTemplate)Resources[icon.ToString()], buttons);
            switch (buttons)
            {
                case DialogButtons.OkCancel:
                    AddButton("OK", DialogResult.Ok, true);
                    AddButton("Cancel", DialogResult.Cancel, false);
                    break;
                case DialogButtons.YesNo:
                    AddButton("Yes", DialogResult.Yes, true);
                    AddButton("No", DialogResult.No, false);
                    break;
                // Ok and any other value get a single OK button.
                default:
                    AddButton("OK", DialogResult.Ok, true);
                    break;
            }
        }

        private void AddButton(string text, DialogResult result, bool isDefault)
        {
            Button button = new Button
            {
                Content = text,
                IsDefault = isDefault,
                IsCancel = !isDefault,
                MinWidth = 80,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 0, 16, 16),
            };
            button.Click += (sender, e) => Close(result);
            buttonPanel.Children.Add(button);
        }
    }
}
