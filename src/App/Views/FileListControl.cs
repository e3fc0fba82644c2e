/*
 * Previews one selected result. A carved file is read from the disk at its offset, and a listed
 * file is read through its volume's provider; either way at most MaxPreviewBytes go into a memory
 * stream. A format handler decodes that stream into an image, text and properties. The handler
 * comes from the item's filter, or else from matching the first sector against the registered
 * handlers. The properties fill the view model's list under the preview, and Show leaves exactly
 * one of picture, text or "No preview" visible.
 */
using System;
using System.IO;
using App.Errors;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Imaging;
using ViewModels;

namespace App.Views
{
    /// <summary>
    /// The preview pane beside the results: the chosen file decoded by its format's handler,
    /// shown as a picture or as text, with the properties the handler wrote below it.
    /// </summary>
    public class FileListControl : UserControl
    {
        /// <summary>A preview reads at most this much of a file.</summary>
        private const long MaxPreviewBytes = 20000000;

        private readonly DiskReader drive;
        private readonly Avalonia.Controls.Image picture = new Avalonia.Controls.Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        private readonly TextBox textView = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, FontFamily = FontFamily.Parse("monospace") };
        private readonly TextBlock noPreview = new TextBlock { Text = "No preview", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        public FilterViewModel Context { get; } = new FilterViewModel();

        public FileListControl(DiskReader drive)
        {
            this.drive = drive;
            ItemsControl properties = new ItemsControl
            {
                ItemsSource = Context.GetFilterItems(),
                ItemTemplate = new FuncDataTemplate<PropertyWriter.FilterOption>((option, _) =>
                    new TextBlock { Text = option == null ? null : option.Name() + ": " + option.Value(), FontSize = 12, Margin = new Avalonia.Thickness(4, 1) })
            };
            DockPanel panel = new DockPanel();
            ScrollViewer propertyScroller = new ScrollViewer { Content = properties, MaxHeight = 200 };
            DockPanel.SetDock(propertyScroller, Dock.Bottom);
            panel.Children.Add(propertyScroller);
            Panel view = new Panel();
            view.Children.Add(picture);
            view.Children.Add(textView);
            view.Children.Add(noPreview);
            panel.Children.Add(view);
            Content = panel;
            Show(null, null);
        }

        /// <summary>A file found by the carving pass: its bytes from its offset on the disk.</summary>
        public void ShowItem(FileItem item)
        {
            // Each selection starts from an empty property list, so an early return leaves no
            // properties from the previous file.
            Context.GetFilterItems().Clear();
            if (item == null || drive == null || item.Filter == null)
            {
                Show(null, null);
                return;
            }
            // An item without a positive size is read from its offset to the end of the disk;
            // either length is then capped at MaxPreviewBytes below.
            long length = item.Size > 0 ? item.Size : drive.GetLength() - item.TotalBytes;
            MemoryStream stream = new MemoryStream();
            try
            {
                // The seek and the copy share the reader's position, so they run under one lock on
                // the reader to stay together.
                lock (drive)
                {
                    drive.Seek(item.TotalBytes);
                    drive.CopyTo(stream, Math.Min(length, MaxPreviewBytes));
                }
            }
            catch (Exception ex)
            {
                EndianConverter.Log(ex.Message);
                Show(null, null);
                return;
            }
            Decode(item.Filter.owner, stream);
        }

        /// <summary>A file listed by the file-system pass: its contents from its volume.</summary>
        public void ShowItem(FolderItem item)
        {
            Context.GetFilterItems().Clear();
            if (item == null || item.IsFolder() || item.Provider == null)
            {
                Show(null, null);
                return;
            }
            MemoryStream stream = new MemoryStream();
            FormatHandler handler;
            try
            {
                item.Provider.ExtractEntry(item, stream, (ulong)MaxPreviewBytes);
                // A filter without an owning handler falls back to recognising the file from its
                // own leading bytes.
                handler = item.Filter?.owner ?? Identify(stream);
            }
            catch (Exception ex)
            {
                EndianConverter.Log(ex.Message);
                Show(null, null);
                return;
            }
            if (handler == null)
            {
                Show(null, null);
                return;
            }
            Decode(handler, stream);
        }

        /// <summary>
        /// A listed file's format, told by its first sector as the thumbnails tell it: the first
        /// handler that knows the header.
        /// </summary>
        private FormatHandler Identify(MemoryStream stream)
        {
            // The header is one sector of the drive, or 512 bytes without a drive or with a
            // non-positive sector size. A shorter file leaves the rest zero: 100 bytes on a
            // 4096-byte sector give 100 bytes, then 3996 zeroes.
            byte[] header = new byte[drive != null && drive.SectorSize() > 0 ? drive.SectorSize() : 512];
            // GetBuffer is the whole backing array, which may hold unused capacity, so the copy is
            // bounded by Length rather than by the array's size.
            Array.Copy(stream.GetBuffer(), header, Math.Min(stream.Length, header.Length));
            foreach (FormatHandler handler in FormatRegistry.Handlers())
            {
                // Handlers are tried in registry order, and the first to give a non-null answer is
                // chosen.
                if (handler.Identify(header, null, 0L) != null)
                {
                    return handler;
                }
            }
            return null;
        }

        private void Decode(FormatHandler handler, MemoryStream stream)
        {
            System.Drawing.Image image = null;
            string text = null;
            // If the handler never changes the status, it stays Image. A null image then falls
            // through Show to "No preview".
            LoadStatus status = LoadStatus.Image;
            PropertyWriter properties = new PropertyWriter();
            try
            {
                // Filling the stream left its position at the end, so it is rewound before the
                // handler reads it.
                stream.Seek(0, SeekOrigin.Begin);
                handler.Decode(stream, ref image, ref text, ref status, properties, false);
            }
            catch (Exception ex)
            {
                // A damaged file shows what was decoded before the fault.
                EndianConverter.Log(ex.Message);
            }
            // Properties are listed even after a decode fault, keeping whatever the handler wrote
            // before failing.
            foreach (PropertyWriter.FilterOption option in properties.Options())
            {
                Context.GetFilterItems().Add(option);
            }
            if (status == LoadStatus.Image || status == LoadStatus.Video)
            {
                Show(image, null);
            }
            else
            {
                // Only Text and Rtf statuses show their text; any other non-picture status ends in
                // "No preview".
                Show(null, status == LoadStatus.Text || status == LoadStatus.Rtf ? text : null);
            }
        }

        private void Show(System.Drawing.Image image, string text)
        {
            picture.Source = image?.TheImage;
            picture.IsVisible = image != null;
            textView.Text = text;
            // Text shows only when there is no image, and empty text counts as no text.
            textView.IsVisible = image == null && !string.IsNullOrEmpty(text);
            noPreview.IsVisible = !picture.IsVisible && !textView.IsVisible;
        }
    }
}
