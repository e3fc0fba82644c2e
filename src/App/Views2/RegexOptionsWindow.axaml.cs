/*
 * Edits a ScanFilter in a dialog. The constructor wraps the filter in a view model and copies its
 * values into the controls. OK writes the controls back through the view model's setters and
 * closes with the options, while Cancel closes with no result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.Errors;
using ViewModels;

namespace App.Views
{
    public partial class SelectDialog : Window
    {
        private readonly ScanOptionsViewModel _vm;

        /// <summary>For the XAML loader: the dialog on an empty filter.</summary>
        public SelectDialog()
            : this(new ScanFilter())
        {
        }

        public SelectDialog(ScanFilter options)
        {
            InitializeComponent();
            _vm = new ScanOptionsViewModel(options);
            DataContext = _vm;
            // The view model's values are Get and Set methods, which bindings can't reach: the
            // boxes are filled here and read back on OK.
            ignoreCaseCheckBox.IsChecked = _vm.GetOptions().IsActive();
            multilineCheckBox.IsChecked = _vm.GetOptionOne();
            ignoreWhitespaceCheckBox.IsChecked = _vm.GetOptionTwo();
            rightToLeftCheckBox.IsChecked = _vm.GetOptionThree();
            replacementTextBox.Text = _vm.GetMinSizeText();
            explicitCaptureCheckBox.IsChecked = _vm.GetOptionFour();
            inputTextBox.Text = _vm.GetMaxSizeText();
        }

        private void BtnOk_Click(object? sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so == true turns an unchecked or indeterminate box
            // into false.
            _vm.GetOptions().SetActive(ignoreCaseCheckBox.IsChecked == true);
            _vm.SetOptionOne(multilineCheckBox.IsChecked == true);
            _vm.SetOptionTwo(ignoreWhitespaceCheckBox.IsChecked == true);
            _vm.SetOptionThree(rightToLeftCheckBox.IsChecked == true);
            // The size boxes' raw text is handed over unparsed, so how it is read is left to
            // SetMinSize and SetMaxSize.
            _vm.SetMinSize(replacementTextBox.Text);
            _vm.SetOptionFour(explicitCaptureCheckBox.IsChecked == true);
            _vm.SetMaxSize(inputTextBox.Text);
            // Passing the options to Close returns them to whoever awaits the dialog.
            Close(_vm.GetOptions());
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
