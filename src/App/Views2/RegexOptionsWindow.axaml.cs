using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Core;
using App.Cleanup;

namespace App.Views2
{
    public partial class RegexOptionsWindow : Window
    {
        private readonly ScanOptionsViewModel _vm;

        public RegexOptionsWindow(ScanSettings options)
        {
            InitializeComponent();
            _vm = new ScanOptionsViewModel(options);
            DataContext = _vm;
        }

        /// <summary>
        /// Runs on OK, Cancel and title-bar close alike, so the filters are rebuilt from the
        /// current patterns every time.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // An unchecked case-sensitive box maps to IgnoreCase. A malformed or null pattern
            // makes the Regex constructor throw here.
            _vm.Options.ExcludeFilter = new Regex(_vm.Options.ExcludePattern, _vm.Options.IsExcludePatternCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
            _vm.Options.IncludeFilter = new Regex(_vm.Options.IncludePattern, _vm.Options.IsIncludePatternCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        }

        private void BtnOk_Click(object? sender, RoutedEventArgs e) => Close(_vm.Options);

        /// <summary>
        /// Closes without a result, so the caller receives null.
        /// </summary>
        private void BtnCancel_Click(object? sender, RoutedEventArgs e) => Close();
    }
}
