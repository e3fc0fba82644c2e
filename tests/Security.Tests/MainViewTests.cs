/*
 * Checks the preview pane and the result store. The first test writes a BMP and an HTML page into
 * a temporary disk image and opens it with DiskReader. It then shows each one in a FileListControl
 * inside a headless window and checks which control becomes visible and which properties are
 * listed. The second test feeds carved files and folder items to Commands and checks the change
 * flags, the grouping by format, the sorting and the filtering by deleted state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.Errors;
using App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using FileFormats;
using Imaging;
using ViewModels;
using Xunit;

namespace Security.Tests
{
    public class MainViewTests
    {
        /// <summary>A 4x3 24-bit BMP whose pixels are all one colour.</summary>
        private static byte[] MakeBmp()
        {
            // With 4 pixels of 3 bytes, a row is 12 bytes and needs no padding to a multiple of 4;
            // the total is 54 header bytes plus 36 pixel bytes, 90 in all.
            int width = 4, height = 3, stride = width * 3, size = 54 + stride * height;
            byte[] bmp = new byte[size];
            Encoding.ASCII.GetBytes("BM").CopyTo(bmp, 0);
            // The standard BMP header fields: file size at 2, pixel offset at 10, info header size
            // 40 at 14, width and height at 18 and 22, one plane at 26, 24 bits per pixel at 28
            // and image size at 34.
            BitConverter.GetBytes(size).CopyTo(bmp, 2);
            BitConverter.GetBytes(54).CopyTo(bmp, 10);
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(width).CopyTo(bmp, 18);
            BitConverter.GetBytes(height).CopyTo(bmp, 22);
            BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
            BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
            BitConverter.GetBytes(stride * height).CopyTo(bmp, 34);
            for (int i = 54; i < size; i++)
                bmp[i] = 0x80;
            return bmp;
        }

        [AvaloniaFact]
        public void PreviewPaneShowsAPictureAndAText()
        {
            byte[] bmp = MakeBmp();
            byte[] html = Encoding.ASCII.GetBytes("<html><body>found text</body></html>");
            string path = Path.GetTempFileName();
            // The 16384-byte image is 32 sectors of 512 bytes, with the BMP at sector 8 and the
            // HTML at sector 16; every other byte stays zero.
            byte[] disk = new byte[16384];
            bmp.CopyTo(disk, 4096);
            html.CopyTo(disk, 8192);
            File.WriteAllBytes(path, disk);
            try
            {
                DiskReader reader = DiskReader.Create(path, 512, true, false);
                reader.Open();
                FileListControl pane = new FileListControl(reader);
                new Window { Content = pane }.Show();
                // Single fails the test unless the pane holds exactly one Image and one TextBox.
                Avalonia.Controls.Image picture = pane.GetLogicalDescendants().OfType<Avalonia.Controls.Image>().Single();
                TextBox text = pane.GetLogicalDescendants().OfType<TextBox>().Single();

                // The offset and Size match where the BMP was copied into the image, so the pane
                // reads exactly those bytes from the disk.
                pane.ShowItem(new FileItem(new BmpSignature().Descriptors()[0], 4096) { Size = bmp.Length });
                Assert.True(picture.IsVisible);
                Assert.NotNull(picture.Source);
                Assert.False(text.IsVisible);
                // Width, height and colours, as the handler wrote them (the headless test
                // platform decodes every picture as 1x1, so the values aren't the BMP's).
                Assert.Equal(new[] { Localizer.Translate(Framework.Messages.PropWidth()), Localizer.Translate(Framework.Messages.PropHeight()), Localizer.Translate(Framework.Messages.PropColors()) },
                    pane.Context.GetFilterItems().Select(p => p.Name()));

                // A non-picture item swaps the visible control and leaves the property list empty.
                pane.ShowItem(new FileItem(new HtmlHandler().Descriptors()[0], 8192) { Size = html.Length });
                Assert.False(picture.IsVisible);
                Assert.True(text.IsVisible);
                Assert.Equal("<html><body>found text</body></html>", text.Text);
                Assert.Empty(pane.Context.GetFilterItems());
                reader.Close();
            }
            finally
            {
                // The finally block deletes the temporary image even when an assertion throws
                // first.
                File.Delete(path);
            }
        }

        [AvaloniaFact]
        public void ResultStoreGroupsFilesByFormatAndSortsThem()
        {
            BmpSignature bmp = new BmpSignature();
            HtmlHandler html = new HtmlHandler();
            Commands store = new Commands(new List<FormatHandler> { bmp, html });
            FormatDescriptor bmpFormat = bmp.Descriptors()[0], htmlFormat = html.Descriptors()[0];
            store.AddFile(new FileItem(bmpFormat, 9000) { Size = 300 });
            store.AddFile(new FileItem(htmlFormat, 5000) { Size = 40 });
            store.AddFile(new FileItem(bmpFormat, 1000) { Size = 100 });

            // TakeChanges returns the flags gathered by the three AddFile calls, which report only
            // a change of counts.
            Assert.Equal(Commands.ResultChangeFlags.Counts, store.TakeChanges());
            Assert.Equal(2, store.GetItems(bmpFormat).Count);
            Assert.Single(store.GetItems(htmlFormat));
            store.SelectFormat(bmpFormat);
            // The sizes were added as 300 then 100; after Sort(2, true) they come back as 100,
            // 300, so column 2 sorts ascending by size.
            store.Sort(2, true);
            Assert.Equal(new long[] { 100, 300 }, store.GetItems(bmpFormat).Select(f => f.Size));

            // The file-system pass: only the deleted file is listed unless all are asked for.
            FolderItem kept = new FolderItem { Caption = "kept.txt", Size = 10 };
            // Expanding this item through the DiskViewModel cast is what marks it deleted, as
            // DeletedCount of 1 shows.
            FolderItem deleted = new FolderItem { Caption = "gone.txt", Size = 20 };
            ((DiskViewModel)deleted).SetExpanded(true);
            store.AddFolderItems(new List<FolderItem> { kept, deleted });
            Assert.Equal(1, store.DeletedCount);
            // With both trailing flags false only the deleted item is recovered; with both true
            // the kept item follows it.
            store.Apply(Commands.RefreshMode.Full, null, null, 2, false, false);
            Assert.Equal(new[] { deleted }, store.RecoveredItems());
            store.Apply(Commands.RefreshMode.Full, null, null, 2, true, true);
            Assert.Equal(new[] { deleted, kept }, store.RecoveredItems());
            // The 5 results are the three carved files plus the two folder items.
            Assert.Equal(5, store.ResultCount());
        }
    }
}
