/*
 * Tests the app's start-up in a headless window. AppWindow shows MainWindow2 in pageHost, whose
 * resultsGrid is bound to the disk list from ScanOptions.ListDisks. ScanAsync opens the image
 * named by the private selectedImagePath field, which the test sets by reflection instead of using
 * a picker. For a missing image it shows a MessageDialog and returns null once the dialog is
 * closed.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Compression;
using Xunit;

namespace Security.Tests
{
    public class StartTests
    {
        [AvaloniaFact]
        public void WindowOpensOnTheDiskList()
        {
            var window = new AppWindow();
            window.Show();
            // RunJobs runs pending UI work so the page is in place before it is looked up.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            var page = window.FindControl<ContentControl>("pageHost").Content as MainWindow2;
            Assert.NotNull(page);
            var grid = page.FindControl<DataGrid>("resultsGrid");
            // Assert.Same requires the grid to show the view model's own collection, not a copy.
            Assert.Same(page.viewModel.Disks, grid.ItemsSource);
            Assert.Equal(ScanOptions.ListDisks().Count, page.viewModel.Disks.Count);
            window.Close();
        }

        [AvaloniaFact]
        public async Task ChosenImageOpensAndAMissingOneIsReported()
        {
            string image = Path.GetTempFileName();
            File.WriteAllBytes(image, new byte[4096]);
            var window = new AppWindow();
            window.Show();
            var page = (MainWindow2)window.FindControl<ContentControl>("pageHost").Content;
            // The field is private, so it is set by reflection; GetField returns null if no such
            // field exists.
            FieldInfo path = typeof(MainWindow2).GetField("selectedImagePath", BindingFlags.NonPublic | BindingFlags.Instance);

            // The sector size box starts with a placeholder text; the user types the size.
            page.viewModel.StatusText = "512";
            path.SetValue(page, image);
            DiskReader disk = await page.ScanAsync();
            // The opened disk's length matches the 4096 bytes written to the image.
            Assert.Equal(4096, disk.GetLength());
            disk.Close();

            // The code's own message is shown, and the page goes on once it is closed.
            path.SetValue(page, image + ".missing");
            // The call is not awaited yet, because it waits on the error dialog.
            Task<DiskReader> missing = page.ScanAsync();
            // Running the queued UI jobs lets the dialog open so it can be found.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var dialogs = window.OwnedWindows.OfType<MessageDialog>().ToList();
            Assert.Contains(dialogs, d => ((ViewModels.TemplateItem)d.DataContext).Title.Contains(image + ".missing"));
            // Closing the dialogs lets ScanAsync finish and return null.
            dialogs.ForEach(d => d.Close());
            Assert.Null(await missing);
            File.Delete(image);
        }
    }
}
