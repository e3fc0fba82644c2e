/*
 * Builds small 40x30 pictures with Magick.NET, lays them one after another in a temporary disk
 * image, and drives the preview pane and the thumbnail cache over a DiskReader opened on that
 * image. The UI is told about each picture only through a FileItem made from a handler's first
 * descriptor, the picture's offset and its byte count, so the pane and cache must read and decode
 * the bytes from the disk themselves. The last test calls the TIFF and PSD readers directly and
 * hands their EncodedData back to Magick.NET to check the size survives both steps. Temporary
 * image files are deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using App.Errors;
using App.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Compression;
using DiskDigger.Collections;
using FileFormats;
using FormatReaders;
using ImageMagick;
using Imaging;
using ViewModels;
using FileItem = ViewModels.FileItem;
using Xunit;

namespace Security.Tests
{
    public class PreviewTests
    {
        /// <summary>A 40x30 picture in the given format, written by Magick.NET.</summary>
        internal static byte[] MakePicture(MagickFormat format)
        {
            using MagickImage image = new MagickImage(MagickColors.SteelBlue, 40, 30);
            // Format selects the encoder that ToByteArray uses; the fixed 40x30 size is what the
            // later tests look for as the strings "40" and "30".
            image.Format = format;
            return image.ToByteArray();
        }

        /// <summary>A disk image holding the files one after another, each at a 4096-byte step.</summary>
        internal static string MakeDisk(IList<byte[]> files, out long[] offsets)
        {
            // offsets[i] is where file i begins in the image; the first begins at 4096, so the
            // image's first 4096 bytes stay zero.
            offsets = new long[files.Count];
            long position = 4096;
            using MemoryStream disk = new MemoryStream();
            for (int i = 0; i < files.Count; i++)
            {
                offsets[i] = position;
                // Growing the stream up to position zero-fills the gap between the previous file's
                // end and this slot.
                disk.SetLength(position);
                disk.Position = position;
                disk.Write(files[i]);
                // Rounds up to the next 4096 boundary, always moving at least one byte past the
                // end: a file ending at 5000 gives (5000 + 4096) / 4096 * 4096 = 8192, and one
                // ending exactly at 8192 gives 12288, a whole zero block.
                position = (disk.Length + 4096) / 4096 * 4096;
            }
            // Leaves 4096 zero bytes after the last slot, so a read just past the final file still
            // falls inside the image.
            disk.SetLength(position + 4096);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, disk.ToArray());
            return path;
        }

        [AvaloniaFact]
        public void PreviewPaneShowsEachPictureFormatAndSurvivesTruncatedOnes()
        {
            // handlers and formats are paired by index 0 to 4; the cut copies added next sit at
            // indexes 5 and 6 and reuse the TIFF and PSD handlers at 3 and 4.
            FormatHandler[] handlers = { new JpegImageFormat(), new PngFormat(), new GifHandler(), new TiffImageCarver(), new PhotoshopFormat() };
            MagickFormat[] formats = { MagickFormat.Jpeg, MagickFormat.Png, MagickFormat.Gif, MagickFormat.Tiff, MagickFormat.Psd };
            List<byte[]> files = formats.Select(MakePicture).ToList();
            // The same TIFF and PSD cut after their first 64 bytes.
            files.Add(files[3].Take(64).ToArray());
            files.Add(files[4].Take(64).ToArray());
            string path = MakeDisk(files, out long[] offsets);
            try
            {
                DiskReader reader = DiskReader.Create(path, 512, true, false);
                reader.Open();
                FileListControl pane = new FileListControl(reader);
                new Window { Content = pane }.Show();
                // Single throws unless the pane holds exactly one Image and one TextBlock reading
                // "No preview", so these two controls are the ones toggled by every ShowItem
                // below.
                Avalonia.Controls.Image picture = pane.GetLogicalDescendants().OfType<Avalonia.Controls.Image>().Single();
                TextBlock noPreview = pane.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == "No preview");

                for (int i = 0; i < handlers.Length; i++)
                {
                    // Size is the full written length, so the pane reads exactly the picture's
                    // bytes starting at its offset.
                    pane.ShowItem(new FileItem(handlers[i].Descriptors()[0], offsets[i]) { Size = files[i].Length });
                    Assert.True(picture.IsVisible, formats[i].ToString());
                    Assert.NotNull(picture.Source);
                    Assert.False(noPreview.IsVisible);
                    Assert.NotEmpty(pane.Context.GetFilterItems());
                }
                // TIFF and PSD give their sizes from their own headers or decoder (the headless
                // platform makes every decoded bitmap 1x1).
                foreach (int i in new[] { 3, 4 })
                {
                    pane.ShowItem(new FileItem(handlers[i].Descriptors()[0], offsets[i]) { Size = files[i].Length });
                    // Value() of each filter item is compared as text, so width and height must
                    // appear as "40" and "30".
                    List<string> values = pane.Context.GetFilterItems().Select(p => p.Value()).ToList();
                    Assert.Contains("40", values);
                    Assert.Contains("30", values);
                }

                // Truncated: no picture, the pane says so, nothing is thrown.
                foreach (int i in new[] { 5, 6 })
                {
                    // i - 2 maps the cut TIFF at 5 and the cut PSD at 6 back to the handlers at 3
                    // and 4; the pane must switch to its no-preview text rather than throw on the
                    // 64-byte files.
                    pane.ShowItem(new FileItem(handlers[i - 2].Descriptors()[0], offsets[i]) { Size = files[i].Length });
                    Assert.False(picture.IsVisible);
                    Assert.True(noPreview.IsVisible);
                }
                reader.Close();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [AvaloniaFact]
        public void ThumbnailCacheMakesAThumbnailForAQueuedCarvedFile()
        {
            byte[] png = MakePicture(MagickFormat.Png);
            string path = MakeDisk(new[] { png }, out long[] offsets);
            ThumbnailCache cache = null;
            try
            {
                DiskReader reader = DiskReader.Create(path, 512, true, false);
                reader.Open();
                FileItem item = new FileItem(new PngFormat().Descriptors()[0], offsets[0]) { Size = png.Length };
                SemiObservableCollectionWithThumbnail<FileItem> list = new SemiObservableCollectionWithThumbnail<FileItem>();
                list.Add(item);
                ThumbnailGridView grid = new ThumbnailGridView();
                grid.SetItems(list);

                // The cache reads the picture through the same open reader that the item's offset
                // refers to.
                cache = new ThumbnailCache(reader, 64, null, null);
                using ManualResetEventSlim ready = new ManualResetEventSlim();
                // The handler runs when an entry is ready and sets the event; the Wait below
                // blocks for at most 20 s and fails the test if no entry ever became ready.
                cache.AddReadyHandler(entry => ready.Set());
                list.ThumbnailHelper = cache;
                grid.SetItemPresenter(cache);
                // The item is queued before Start, so the cache has work as soon as it runs.
                cache.Enqueue(item);
                cache.Start();
                Assert.True(ready.Wait(TimeSpan.FromSeconds(20)));

                // After loading, the cache leaves EntryState.Loaded in the item's Partition
                // property.
                Assert.Equal(EntryState.Loaded, item.Partition);
                // The grid's cells take the picture through the converter, as the layout binds it.
                object source = new ThumbnailImageConverter().Convert(new List<object> { list, item }, typeof(object), null, null);
                Assert.IsAssignableFrom<Avalonia.Media.Imaging.Bitmap>(source);
                reader.Close();
            }
            finally
            {
                // cache is still null if anything failed before it was built, hence the
                // null-conditional Stop.
                cache?.Stop();
                File.Delete(path);
            }
        }

        [Fact]
        public void ImageLibraryStandInsHandTiffAndPsdOnToMagick()
        {
            DmitryBrant.ImageFormats.ImageData tiff = TalnoBex.ImageFormats.TiffReader.Load(new MemoryStream(MakePicture(MagickFormat.Tiff)));
            DmitryBrant.ImageFormats.ImageData psd = DmitryBrant.ImageFormats.PsdReader.Load(new MemoryStream(MakePicture(MagickFormat.Psd)), default);
            foreach (DmitryBrant.ImageFormats.ImageData data in new[] { tiff, psd })
            {
                // Both readers must report the 40x30 size that MakePicture wrote.
                Assert.Equal((40, 30), (data.Width, data.Height));
                using MagickImage pixels = new MagickImage(data.EncodedData);
                // MagickImage gives Width and Height as unsigned values, hence 40u and 30u.
                Assert.Equal((40u, 30u), (pixels.Width, pixels.Height));
            }
            // Bytes that are no picture: the reader says so with null.
            Assert.Null(TalnoBex.ImageFormats.TiffReader.Load(new MemoryStream(new byte[64])));
        }
    }
}
