/*
 * Drives the whole program in the headless platform: page 1, Next to page 2 through OpenPageTwo,
 * then Next to page 3 over a 20 MiB FAT16 image built with mkfs.fat and mtools. The image holds
 * one live text file, two deleted pictures and a JPEG written 16 MiB in. Picker answers Avalonia's
 * storage-provider calls with paths the test queues, so the save, report and state buttons run
 * without anyone choosing. Until pumps the dispatcher while it polls a condition. The main test
 * walks the flat list, tree, photo grid, per-format tabs, filter, saving, report and scan state,
 * then loads that state back through page 2; the last test checks a countdown dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ApfsStructures;
using App.Errors;
using App.Views;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Compression;
using ImageMagick;
using ViewModels;
using Xunit;
using static Security.Tests.Tools;
using FileItem = ViewModels.FileItem;

namespace Security.Tests
{
    /// <summary>
    /// Page 3's result views, filter, preview and saving, from the program's start: page 1 → Next →
    /// page 2 → Next.
    /// </summary>
    public class ResultsPageTests
    {
        /// <summary>
        /// The windows' file and folder pickers (TestApp hands them to Avalonia): each answers
        /// with the next path a test queues, or as no choice when none is queued.
        /// </summary>
        public class Picker : DispatchProxy, IStorageProviderFactory
        {
            /// <summary>
            /// Shared by all Picker proxies; a test enqueues a path before the click, and the next
            /// pick that offers a choice dequeues it.
            /// </summary>
            public static readonly Queue<string> Answers = new Queue<string>();
            /// <summary>
            /// Set only on proxies made by Answer, which act as the picked file or folder and
            /// return it from Path.
            /// </summary>
            private string path;

            /// <summary>
            /// Each TopLevel gets a fresh proxy; the answers live in the static queue.
            /// </summary>
            public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Picker>();

            private static T Answer<T>()
            {
                // DispatchProxy.Create makes an object implementing T whose every call reaches
                // Invoke; casting it back to Picker reaches its private path.
                T item = DispatchProxy.Create<T, Picker>();
                ((Picker)(object)item).path = Answers.Dequeue();
                return item;
            }

            /// <summary>
            /// Calls are told apart by method name only, and any member not listed throws
            /// NotSupportedException, so an unexpected storage call ends the test with an error.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                switch (method.Name)
                {
                    // Uri needs an absolute path; the queued temp paths are absolute.
                    case "get_Path": return new Uri(path);
                    // An empty queue answers with an empty list, which the program sees as no file
                    // chosen.
                    case "OpenFilePickerAsync": return Task.FromResult<IReadOnlyList<IStorageFile>>(Answers.Count == 0 ? Array.Empty<IStorageFile>() : new[] { Answer<IStorageFile>() });
                    case "OpenFolderPickerAsync": return Task.FromResult<IReadOnlyList<IStorageFolder>>(Answers.Count == 0 ? Array.Empty<IStorageFolder>() : new[] { Answer<IStorageFolder>() });
                    // The save picker's no-choice answer is null instead of an empty list.
                    case "SaveFilePickerAsync": return Task.FromResult(Answers.Count == 0 ? null : Answer<IStorageFile>());
                    default: throw new NotSupportedException(method.Name);
                }
            }
        }

        /// <summary>Runs the window's jobs until the condition holds (at most 30 s).</summary>
        private static async Task Until(Func<bool> condition)
        {
            // At most 3000 rounds of 10 ms, about 30 s; Until returns even if the condition never
            // held, so callers assert afterwards.
            for (int i = 0; i < 3000 && !condition(); i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
            }
            // One more pass runs the jobs queued after the condition's last check.
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>Waits for a window of this kind that the owner opens, page 1's notice aside.</summary>
        private static async Task<T> Owned<T>(Window owner) where T : Window
        {
            await Until(() => RecoveryViewTests.Opened<T>(owner).Any());
            // First rather than Single: several windows of the kind may be open.
            return RecoveryViewTests.Opened<T>(owner).First();
        }

        /// <summary>Waits for the owner's message with this text, and closes it.</summary>
        private static async Task CloseMessage(Window owner, string text)
        {
            // Messages are matched by their TemplateItem title; the first match is closed.
            await Until(() => owner.OwnedWindows.Any(w => (w.DataContext as TemplateItem)?.Title == text));
            owner.OwnedWindows.First(w => (w.DataContext as TemplateItem)?.Title == text).Close();
        }

        /// <summary>
        /// A FAT16 image with a live text file, a deleted PNG and a deleted TIFF, and a JPEG
        /// written into its free space.
        /// </summary>
        private static string MakeImage(byte[] jpeg, long jpegOffset)
        {
            string image = Path.GetTempFileName();
            using (FileStream stream = File.Create(image))
            {
                // 20L << 20 = 20971520 bytes, which mkfs.fat -F 16 then formats as a whole.
                stream.SetLength(20L << 20);
            }
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "KEEP.TXT"), new string('k', 5000));
            File.WriteAllBytes(Path.Combine(folder, "GONE1.PNG"), PreviewTests.MakePicture(MagickFormat.Png));
            File.WriteAllBytes(Path.Combine(folder, "GONE2.TIF"), PreviewTests.MakePicture(MagickFormat.Tiff));
            Run("mkfs.fat", "-F 16 " + image);
            foreach (string name in new[] { "KEEP.TXT", "GONE1.PNG", "GONE2.TIF" })
            {
                // mcopy -i writes each file into the image's root directory without mounting it.
                Run("mcopy", "-i " + image + " " + Path.Combine(folder, name) + " ::/" + name);
            }
            // FAT marks a deleted entry by overwriting its name's first byte, so the results list
            // the deleted files as "ONE1.PNG" and "ONE2.TIF".
            Run("mdel", "-i " + image + " ::/GONE1.PNG ::/GONE2.TIF");
            Directory.Delete(folder, true);
            using (FileStream stream = new FileStream(image, FileMode.Open))
            {
                // 16 MiB into the image; the carving pass must find the JPEG here by its content
                // alone, since no directory entry names it.
                stream.Position = jpegOffset;
                stream.Write(jpeg);
            }
            return image;
        }

        /// <summary>The rows' texts of a grid, in order.</summary>
        private static List<string> Rows(Control view)
        {
            // Pending jobs run first so the rows are current; each visible row's TextBlock texts
            // are joined with '|' in row order, so tests can match a whole cell as "|text|".
            Dispatcher.UIThread.RunJobs();
            return view.GetVisualDescendants().OfType<DataGridRow>().Where(row => row.IsVisible).OrderBy(row => row.Index)
                .Select(row => string.Join("|", row.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text))).ToList();
        }

        [AvaloniaFact]
        public async Task FatImageResultsListFilterPreviewAndSave()
        {
            byte[] jpeg = PreviewTests.MakePicture(MagickFormat.Jpeg);
            // 16L << 20 = 16777216, the JPEG's offset in the image and the value later matched
            // against TotalBytes.
            long jpegOffset = 16L << 20;
            string image = MakeImage(jpeg, jpegOffset);
            string output = Directory.CreateTempSubdirectory().FullName;
            AppWindow window = new AppWindow();
            // The window's licence gate, counted as it is asked.
            ExportProgressWindow.ContinueCheckDelegate gate = ExportProgressWindow.ContinueCheck;
            int asked = 0;
            // Each call is counted and then forwarded to the gate that was set before, so saving
            // keeps its normal behaviour.
            ExportProgressWindow.ContinueCheck = () => { asked++; return gate(); };
            try
            {
                await RecoveryViewTests.OpenPageTwo(window, image);
                window.GoNext();
                MainView page = Assert.IsType<MainView>(window.FindControl<ContentControl>("pageHost").Content);
                // The scan's end: the summary, owned by the window.
                (await PageThreeTests.WaitForSummary(window)).Close();
                MainViewModel model = (MainViewModel)page.DataContext;

                // The flat list shows the deleted files (the volume is sound), all three on request.
                ResultsGridView flat = page.FindControl<ResultsGridView>("PrimaryPanel");
                List<string> rows = Rows(flat);
                Assert.Equal(2, rows.Count);
                Assert.Contains("ONE1.PNG|", rows[0]);
                Assert.Contains("ONE2.TIF|", rows[1]);
                // The rows' header check reads the deleted files, and their status shows it.
                string pending = "|" + Framework.Messages.CI() + "|", checkedStatus = "|" + Imaging.Localizer.Translate(Framework.Messages.aHb()) + "|";
                // Waits for every row to leave the pending status before requiring the checked
                // status in each.
                await Until(() => Rows(flat).All(row => !row.Contains(pending)));
                Assert.All(Rows(flat), row => Assert.Contains(checkedStatus, row));
                page.FindControl<ComboBox>("SelectionComboBox").SelectedIndex = 0;
                // SelectionComboBox index 0 lists all three files, and index 1 goes back to the
                // deleted ones.
                Assert.Equal(3, Rows(flat).Count);
                page.FindControl<ComboBox>("SelectionComboBox").SelectedIndex = 1;

                // The preview pane shows the listed PNG and TIFF with their properties.
                FileListControl preview = page.GetLogicalDescendants().OfType<FileListControl>().Single();
                Image picture = preview.GetLogicalDescendants().OfType<Image>().Single();
                DataGrid flatGrid = (DataGrid)flat.Content;
                // Selecting each recovered file in the grid must put its picture and properties in
                // the preview pane.
                foreach (FolderItem item in model.GetRecoveredFiles())
                {
                    flatGrid.SelectedItem = item;
                    Assert.True(picture.IsVisible, item.Caption);
                    Assert.NotEmpty(preview.Context.GetFilterItems());
                }

                // The tree lists all three.
                page.FindControl<ComboBox>("ModeComboBox").SelectedIndex = 1;
                rows = Rows(page.FindControl<CarouselItemOne>("SecondaryPanel"));
                Assert.Equal(3, rows.Count);
                Assert.Contains(rows, row => row.Contains("|KEEP.TXT|"));

                // The photo grid shows the two pictures' thumbnails; the size choice resizes it.
                page.FindControl<ComboBox>("ModeComboBox").SelectedIndex = 2;
                ImageGridView photos = page.FindControl<ImageGridView>("TertiaryPanel");
                // Waits for two cells, then for both to replace the placeholder image with a
                // loaded thumbnail.
                await Until(() => photos.GetVisualDescendants().OfType<Image>().Count() == 2);
                List<Image> cells = photos.GetVisualDescendants().OfType<Image>().ToList();
                Assert.Equal(2, cells.Count);
                await Until(() => cells.All(cell => cell.Source != model.placeholderIcon.TheImage));
                Assert.All(cells, cell => Assert.NotSame(model.placeholderIcon.TheImage, cell.Source));
                Assert.All(cells, cell => Assert.Equal(140, cell.Width));
                page.FindControl<ComboBox>("ThemeComboBox").SelectedIndex = 3;
                Dispatcher.UIThread.RunJobs();
                // ThemeComboBox index 3 changes every cell from the default width of 140 to 320 by
                // 274.
                Assert.All(photos.GetVisualDescendants().OfType<Image>(), cell => Assert.Equal((320, 274), (cell.Width, cell.Height)));

                // The per-format tabs: the carving pass found the JPEG at its offset, with its size.
                page.FindControl<TabItem>("ThirdTabItem").IsSelected = true;
                TabStrip tabs = page.FindControl<TabStrip>("NavigationTabStrip");
                Assert.Equal(3, tabs.Items.Count);
                FileListView formatList = page.FindControl<FileListView>("SidePanel");
                FileItem carved = null;
                foreach (TabStripItem tab in tabs.Items)
                {
                    tabs.SelectedItem = tab;
                    // Each tab is selected in turn; ??= keeps the first file whose TotalBytes
                    // equals the JPEG's offset, and SingleOrDefault throws if one tab holds two
                    // such files.
                    carved ??= formatList.ViewModel.GetThumbnailFiles().SingleOrDefault(f => f.TotalBytes == jpegOffset);
                }
                // The tab whose Tag is the carved file's Filter is selected again, so the list and
                // the preview below show it.
                tabs.SelectedItem = tabs.Items.Cast<TabStripItem>().Single(tab => tab.Tag == carved.Filter);
                Assert.Equal(jpeg.Length, carved.Size);
                Assert.Contains(Imaging.EndianConverter.FormatSize(jpeg.Length), Assert.Single(Rows(formatList)));
                formatList.GetVisualDescendants().OfType<DataGrid>().Single().SelectedItem = carved;
                Assert.True(picture.IsVisible);
                Assert.NotEmpty(preview.Context.GetFilterItems());

                // The filter, given a minimum size, narrows the list to the TIFF.
                page.FindControl<TabItem>("SecondTabItem").IsSelected = true;
                page.FindControl<ComboBox>("ModeComboBox").SelectedIndex = 0;
                // CancelButton opens the filter dialog, and 1000 goes in its text box as the
                // minimum size.
                page.FindControl<Button>("CancelButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                SelectDialog filter = await Owned<SelectDialog>(window);
                filter.FindControl<CheckBox>("ignoreCaseCheckBox").IsChecked = true;
                filter.FindControl<CheckBox>("rightToLeftCheckBox").IsChecked = true;
                filter.FindControl<TextBox>("replacementTextBox").Text = "1000";
                filter.FindControl<Button>("okButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Until(() => !filter.IsVisible);
                Assert.Contains("ONE2.TIF|", Assert.Single(Rows(flat)));

                // Save: the chosen file, asking the licence gate; then the report and the scan state.
                flatGrid.SelectAll();
                Picker.Answers.Enqueue(output);
                page.FindControl<Button>("RefreshButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Waits until a file exists under output and no dialog is open; the saved bytes
                // must equal the TIFF exactly, and the gate must have been asked once.
                await Until(() => Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length > 0 && !RecoveryViewTests.Opened<Window>(window).Any());
                string saved = Assert.Single(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
                Assert.Equal(PreviewTests.MakePicture(MagickFormat.Tiff), File.ReadAllBytes(saved));
                Assert.Equal(1, asked);

                // Both files go into output, which the finally block deletes along with everything
                // saved there.
                string report = Path.Combine(output, "report.txt"), state = Path.Combine(output, "scan.state");
                Picker.Answers.Enqueue(report);
                page.FindControl<Button>("ApplyButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // ApplyButton writes the report and confirms with a message titled
                // Framework.Messages.anI(), which is closed here.
                await CloseMessage(window, Framework.Messages.anI());
                // KEEP.TXT's line must show its size, 5000 bytes.
                Assert.Contains(File.ReadAllLines(report), line => line.StartsWith("KEEP.TXT") && line.Contains("5000"));
                Picker.Answers.Enqueue(state);
                page.FindControl<Button>("OpenButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await CloseMessage(window, Framework.Messages.ank());

                // The state loads back on page 2, through the registry's formats: the next scan
                // begins with its carved files.
                window.HandleAction();
                await Until(() => window.FindControl<ContentControl>("pageHost").Content is MainWindow2);
                RecoveryView volumes = await RecoveryViewTests.OpenPageTwo(window, image);
                Picker.Answers.Enqueue(state);
                // OnPickFileClick is private, so it is called through reflection with null sender
                // and args; the picker answers with the saved state file.
                typeof(RecoveryView).GetMethod("OnPickFileClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(volumes, new object[] { null, null });
                await CloseMessage(window, Framework.Messages.aga());
                // Loading the state moves the window on to page 3, where a new scan runs and ends
                // with its summary.
                await Until(() => window.FindControl<ContentControl>("pageHost").Content is MainView);
                MainView next = Assert.IsType<MainView>(window.FindControl<ContentControl>("pageHost").Content);
                (await PageThreeTests.WaitForSummary(window)).Close();
                // Among all the result store's items by format, exactly one must start at the
                // JPEG's offset, and it must keep the size it was saved with.
                FileItem loaded = PageThreeTests.Field<Commands>(next, "resultStore").ItemsByFormat.Values.SelectMany(items => items).Single(item => item.TotalBytes == jpegOffset);
                Assert.Equal(jpeg.Length, loaded.Size);
            }
            finally
            {
                // Static state shared by every test is reset here even when the test fails.
                ExportBinaryService.PendingItems.Clear();
                ExportBinaryService.StartOffsetOverride = null;
                ExportProgressWindow.ContinueCheck = null;
                window.HandleAction();
                window.Close();
                File.Delete(image);
                Directory.Delete(output, true);
            }
        }

        [AvaloniaFact]
        public async Task NagWindowCountsDownAndTurnsContinueOn()
        {
            Window owner = new Window();
            owner.Show();
            DialogWindow nag = new DialogWindow();
            Task<MessageDialog.DialogResult> shown = nag.ShowDialog<MessageDialog.DialogResult>(owner);
            Dispatcher.UIThread.RunJobs();
            // The proceed button is the only disabled button when the dialog opens; Single fails
            // otherwise.
            Button proceed = nag.GetVisualDescendants().OfType<Button>().Single(button => button.IsEnabled == false);
            object first = proceed.Content;
            // The button's content changes while the countdown runs, and the button stays disabled
            // until it ends.
            await Until(() => !Equals(first, proceed.Content));
            Assert.NotEqual(first, proceed.Content);
            Assert.False(proceed.IsEnabled);
            await Until(() => proceed.IsEnabled);
            Assert.True(proceed.IsEnabled);
            // A tap on the enabled button closes the dialog, and ShowDialog's task completes with
            // DialogResult.None.
            proceed.RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, null));
            Assert.Equal(MessageDialog.DialogResult.None, await shown);
            owner.Close();
        }
    }
}
