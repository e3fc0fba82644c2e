using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using App.Errors;
using App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Compression;
using Imaging;
using FileItem = ViewModels.FileItem;
using Xunit;
using static Security.Tests.Tools;

namespace Security.Tests
{
    /// <summary>Page 3 (MainView), reached from the program's start: page 1, page 2, Next.</summary>
    public class PageThreeTests
    {
        internal static T Field<T>(MainView view, string name)
        {
            return (T)typeof(MainView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
        }

        /// <summary>Waits until the scan's summary dialog shows, and closes it.</summary>
        internal static async Task<MessageDialog> WaitForSummary(AppWindow window)
        {
            MessageDialog dialog = null;
            for (int i = 0; i < 3000 && dialog == null; i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(10);
                // Page 1 may show its own notice (no disks listed) beside it: only the summary counts.
                dialog = window.OwnedWindows.OfType<MessageDialog>()
                    .FirstOrDefault(d => ((ViewModels.TemplateItem)d.DataContext).Title.StartsWith(Framework.Messages.anA()));
            }
            Assert.NotNull(dialog);
            return dialog;
        }

        /// <summary>The files the result store holds, carved and listed.</summary>
        private static Commands Store(MainView page)
        {
            return Field<Commands>(page, "resultStore");
        }

        /// <summary>
        /// A FAT16 volume with a kept and a deleted file, and a JPEG written into its free space;
        /// the image is long, so that the carving pass can be paused.
        /// </summary>
        private static string MakeFatImage(byte[] jpeg, long jpegOffset)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string image = Path.Combine(folder, "fat.img");
            File.WriteAllText(Path.Combine(folder, "keep.txt"), new string('k', 5000));
            File.WriteAllText(Path.Combine(folder, "gone.txt"), new string('g', 3000));
            Run("mkfs.fat", "-C -F 16 " + image + " 262144");
            Run("mcopy", "-i " + image + " " + Path.Combine(folder, "keep.txt") + " ::/keep.txt");
            Run("mcopy", "-i " + image + " " + Path.Combine(folder, "gone.txt") + " ::/gone.txt");
            Run("mdel", "-i " + image + " ::/gone.txt");
            using (FileStream stream = new FileStream(image, FileMode.Open))
            {
                stream.Position = jpegOffset;
                stream.Write(jpeg);
            }
            return image;
        }

        [AvaloniaFact]
        public async Task StartScansTheVolumesAndPauseResumeAndBackNextWork()
        {
            byte[] jpeg = PreviewTests.MakePicture(ImageMagick.MagickFormat.Jpeg);
            long jpegOffset = 200L << 20;
            string image = MakeFatImage(jpeg, jpegOffset);
            AppWindow window = new AppWindow();
            ContentControl host = window.FindControl<ContentControl>("pageHost");
            try
            {
                // Start, on page 2.
                RecoveryViewTests.Field<Button>(await RecoveryViewTests.OpenPageTwo(window, image), "StartButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                MainView page = Assert.IsType<MainView>(host.Content);

                // Pause: the pass stops short of the end; resume finishes it.
                Button pause = page.FindControl<Button>("ResetButton");
                ScanRunner scanner = Field<ScanRunner>(page, "scanner");
                for (int i = 0; i < 500 && !pause.IsEnabled; i++)
                {
                    Dispatcher.UIThread.RunJobs();
                    await Task.Delay(10);
                }
                pause.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // The button turns on again once the pass has stopped and the page has shown it.
                for (int i = 0; i < 500 && (scanner.IsRunning() || !pause.IsEnabled); i++)
                {
                    Dispatcher.UIThread.RunJobs();
                    await Task.Delay(10);
                }
                Assert.True(scanner.IsPaused());
                Assert.InRange(scanner.CurrentPosition(), 1, (256L << 20) - 1);
                pause.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                (await WaitForSummary(window)).Close();
                Assert.Equal(256L << 20, scanner.CurrentPosition());

                // The file-system pass listed both files, the deleted one marked; the carving
                // pass found the JPEG at its offset with its size.
                Commands store = Store(page);
                Assert.Equal(1, store.DeletedCount);
                Assert.Contains(store.FolderItems.Values, item => item.Caption == "KEEP.TXT" || item.Caption == "keep.txt");
                FileItem found = store.ItemsByFormat.Values.SelectMany(items => items).Single(item => item.TotalBytes == jpegOffset);
                Assert.Equal(jpeg.Length, found.Size);

                // Back, then Next: a second scan of the same volumes.
                window.HandleAction();
                for (int i = 0; i < 500 && !(host.Content is MainWindow2); i++)
                {
                    Dispatcher.UIThread.RunJobs();
                    await Task.Delay(10);
                }
                Assert.IsType<MainWindow2>(host.Content);
                // Start, on page 2.
                RecoveryViewTests.Field<Button>(await RecoveryViewTests.OpenPageTwo(window, image), "StartButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                MainView second = Assert.IsType<MainView>(host.Content);
                Assert.NotSame(page, second);
                (await WaitForSummary(window)).Close();
                Assert.Contains(Store(second).ItemsByFormat.Values.SelectMany(items => items), item => item.TotalBytes == jpegOffset);
                window.HandleAction();
                window.Close();
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(image), true);
            }
        }
    }
}
