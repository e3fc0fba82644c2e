/*
 * Three checks on the result side. Folder items added to the view model of a CarouselItemOne show
 * up as rows in its grid, both those added before the first read and one added later. Choices made
 * in a SelectDialog reach the ScanFilter it hands back, and Cancel hands back null. A
 * SignatureScanner stops promptly whether it is stopped at once or after running a while. The
 * Avalonia tests drain the UI dispatcher themselves before reading controls, because no layout
 * pass happens otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Errors;
using App.Views;
using ApfsStructures;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Compression;
using FileFormats;
using Imaging;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    public class ResultViewTests
    {
        /// <summary>The texts shown in each row of the grids inside the window, row by row.</summary>
        private static List<List<string>> RowTexts(Window window, DataGrid grid)
        {
            Dispatcher.UIThread.RunJobs();
            // Only visible rows are read, ordered by their Index, so that row i of the result
            // matches item i of the collection whatever order the rows sit in the visual tree.
            return grid.GetVisualDescendants().OfType<DataGridRow>()
                .Where(row => row.IsVisible)
                .OrderBy(row => row.Index)
                .Select(row => row.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList())
                .ToList();
        }

        [AvaloniaFact]
        public void ResultListsShowTheirItems()
        {
            var tree = new CarouselItemOne();
            // The window is large enough for all the rows to be laid out, so none are left out of
            // the visual tree.
            var window = new Window { Width = 1200, Height = 900, Content = tree };
            // Showing the window is what builds its visual tree; before that the grid has no
            // DataGridRow descendants to read.
            window.Show();
            var folders = new[]
            {
                new FolderItem { Caption = "notes.txt", Size = 1536 },
                new FolderItem { Caption = "photo.jpg", Size = 3 * 1048576 },
                new FolderItem { Caption = "empty.bin", Size = 1 },
            };
            foreach (FolderItem item in folders)
                tree.ViewModel.GetFileItems().Add(item);

            List<List<string>> rows = RowTexts(window, tree.GetVisualDescendants().OfType<DataGrid>().Single());
            Assert.Equal(folders.Length, rows.Count);
            for (int i = 0; i < folders.Length; i++)
            {
                Assert.Contains(folders[i].Caption, rows[i]);
                Assert.Contains(EndianConverter.FormatSize(folders[i].Size), rows[i]);
            }
            Assert.Contains("3 MB", rows[1]);

            // A row added later shows too.
            tree.ViewModel.GetFileItems().Add(new FolderItem { Caption = "late.doc", Size = 10 });
            // The grid is read again after the collection changes, so the late item must appear as
            // a fourth row, last by Index.
            rows = RowTexts(window, tree.GetVisualDescendants().OfType<DataGrid>().Single());
            Assert.Equal(4, rows.Count);
            Assert.Contains("late.doc", rows[3]);
            window.Close();
        }

        [AvaloniaFact]
        public async Task FilterDialogChoicesReachItsViewModel()
        {
            var owner = new Window();
            owner.Show();
            var start = new ScanFilter();
            start.SetMinimumSize(10);
            var dialog = new SelectDialog(start);
            // The task completes only when the dialog closes, with the value it closes with; the
            // test keeps driving controls meanwhile.
            Task<ScanFilter> result = dialog.ShowDialog<ScanFilter>(owner);
            Dispatcher.UIThread.RunJobs();

            // The boxes start from the filter handed in.
            Assert.Equal("10", dialog.FindControl<TextBox>("replacementTextBox").Text);
            dialog.FindControl<CheckBox>("ignoreCaseCheckBox").IsChecked = true;
            dialog.FindControl<CheckBox>("rightToLeftCheckBox").IsChecked = true;
            dialog.FindControl<TextBox>("replacementTextBox").Text = "1000";
            dialog.FindControl<CheckBox>("explicitCaptureCheckBox").IsChecked = true;
            dialog.FindControl<TextBox>("inputTextBox").Text = "50000";
            Dispatcher.UIThread.RunJobs();
            // The size box follows its switch.
            Assert.True(dialog.FindControl<TextBox>("inputTextBox").IsEnabled);
            Assert.False(dialog.FindControl<TextBox>("patternTextBox").IsEnabled);
            dialog.FindControl<Button>("okButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // Only after OK is clicked does the awaited task complete.
            ScanFilter filter = await result;
            var view = (ScanOptionsViewModel)dialog.DataContext;
            // The dialog hands back its view model's options object, which is a different object
            // from the filter passed in.
            Assert.Same(view.GetOptions(), filter);
            Assert.NotSame(start, filter);
            Assert.True(filter.IsActive());
            Assert.True(view.GetOptionThree());
            Assert.True(view.GetOptionFour());
            Assert.False(view.GetOptionOne());
            Assert.Equal("1000", view.GetMinSizeText());
            Assert.Equal(50000, filter.MaximumSize());
            // The filter now narrows by size; an unknown size (0) passes.
            Assert.False(filter.Matches(new FolderItem { Size = 999 }));
            Assert.True(filter.Matches(new FolderItem { Size = 4096 }));
            Assert.False(filter.Matches(new FolderItem { Size = 60000 }));
            Assert.True(filter.Matches(new FolderItem { Size = 0 }));
            // Cancel hands back nothing.
            var cancelled = new SelectDialog(filter);
            Task<ScanFilter> none = cancelled.ShowDialog<ScanFilter>(owner);
            cancelled.FindControl<Button>("cancelButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Null(await none);
            owner.Close();
        }

        [Fact]
        public void TheHeaderCheckStopsWhenStoppedAtOnceAndWhenStartedAgain()
        {
            // The flat lists start their header check when they load and stop it when they unload.
            var scanner = new SignatureScanner(new DiskDigger.Collections.SemiObservableCollection<FolderItem>(), false);
            scanner.Start();
            // Stop runs on a pool thread so that a hang fails the 5-second wait instead of
            // blocking the test; the second stop comes after 300 ms of running.
            Assert.True(Task.Run(scanner.Stop).Wait(5000));
            scanner.Start();
            System.Threading.Thread.Sleep(300);
            Assert.True(Task.Run(scanner.Stop).Wait(5000));
            // Stopped, it checks nothing more.
            var item = new FolderItem { Caption = "late.txt", Size = 10 };
            scanner.Enqueue(item);
            // The pause gives a still-running check time to change the item; the Kind must stay
            // Mapped.
            System.Threading.Thread.Sleep(600);
            Assert.Equal(EntryKind.Mapped, item.Kind);
        }
    }
}
