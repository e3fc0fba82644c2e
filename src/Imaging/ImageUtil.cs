/*
 * Converts raw pixel buffers and encoded image data into the app's System.Drawing.Image wrapper,
 * and builds new images from several inputs on an Avalonia RenderTargetBitmap: a side-by-side
 * pair, a strip of the sizes stored in an icon directory, or a grid of up to sixteen thumbnails.
 * Font samples are drawn with SkiaSharp, encoded as PNG and decoded back into an Avalonia bitmap,
 * and Windows icon handles are read into a 32-bit buffer through GDI calls. Most methods catch
 * their own exceptions, log the message through EndianConverter.Log and return null, so callers
 * must handle a null image. ImageCache keeps each asset bitmap it loads in a static dictionary
 * keyed by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;

namespace Imaging
{
    public class ImageFactory
    {
        public static System.Drawing.Bitmap FromRawBits(byte[] pixels, int width, int height, App.Errors.PixelFormat colorFormat)
        {
            return System.Drawing.Bitmap.FromBits(pixels, width, height, colorFormat, true);
        }

        /// <summary>
        /// Returns null for null input. Encoded data is decoded from a memory stream; otherwise
        /// Data is taken as raw pixels of Width by Height in format k.
        /// </summary>
        public static System.Drawing.Bitmap FromImageData(DmitryBrant.ImageFormats.ImageData imageData)
        {
            if (imageData == null) return null;
            if (imageData.IsEncoded)
            {
                using var ms = new MemoryStream(imageData.EncodedData);
                return System.Drawing.Image.FromStream(ms);
            }
            return System.Drawing.Bitmap.FromBits(imageData.Data, imageData.Width, imageData.Height, App.Errors.PixelFormat.k, true);
        }

        /// <summary>
        /// The result is as wide as original and half as tall, with preview stretched into the left
        /// half and original into the right half. For example, a 200x100 original gives a 200x50
        /// result made of two 100x50 halves.
        /// </summary>
        public static System.Drawing.Image JoinSideBySide(System.Drawing.Image original, System.Drawing.Image preview)
        {
            int w = original.Width;
            int h = original.Height / 2;
            var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(w, h), new Avalonia.Vector(96.0, 96.0));
            using (var ctx = bmp.CreateDrawingContext())
            {
                var prevTarget = new Avalonia.Rect(0, 0, w / 2, h);
                var prevSrc = new Avalonia.Rect(0, 0, preview.Width, preview.Height);
                ctx.DrawImage(preview.TheImage, prevSrc, prevTarget);
                var origTarget = new Avalonia.Rect(w / 2, 0, w / 2, h);
                var origSrc = new Avalonia.Rect(0, 0, original.Width, original.Height);
                ctx.DrawImage(original.TheImage, origSrc, origTarget);
            }
            return new System.Drawing.Image(bmp);
        }

        /// <summary>
        /// Render the sample text with the given font data into a PNG and write
        /// the resulting bitmap to <paramref name="img"/>.
        /// </summary>
        public static void RenderText(byte[] fontData, float fontSize, ref System.Drawing.Image img)
        {
            // On any failure the message is logged and img keeps whatever it held before, since it
            // is assigned only as the last step of the try block.
            try
            {
                var txt = Framework.Messages.fj();
                using var typeface = SkiaSharp.SKTypeface.FromData(SkiaSharp.SKData.CreateCopy(fontData));
                // A null typeface means SkiaSharp could not read fontData; this is logged and img
                // is left unchanged.
                if (typeface == null) { EndianConverter.Log(Framework.Messages.fK()); return; }
                using var paint = new SkiaSharp.SKPaint
                {
                    Typeface = typeface,
                    TextSize = fontSize,
                    Color = SkiaSharp.SKColors.Black,
                    IsAntialias = true,
                };
                var lines = txt.Split('\n');
                float maxWidth = 0, totalHeight = 0;
                // Each line advances by 1.3 times the font size; at size 20 that is 26 pixels, so
                // three lines give a total height of 78.
                float lineHeight = paint.TextSize * 1.3f;
                foreach (var line in lines)
                {
                    float w = paint.MeasureText(line);
                    if (w > maxWidth) maxWidth = w;
                    totalHeight += lineHeight;
                }
                // Ten pixels are added to each dimension, matching the 5-pixel left inset used
                // when drawing; the 400 and 100 fallbacks apply only when a computed size is not
                // positive.
                int width = (int)Math.Ceiling(maxWidth) + 10;
                int height = (int)Math.Ceiling(totalHeight) + 10;
                if (width <= 0) width = 400;
                if (height <= 0) height = 100;

                using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(width, height,
                    SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
                var canvas = surface.Canvas;
                canvas.Clear(SkiaSharp.SKColors.Transparent);
                // DrawText takes a baseline y, so the first line starts one font size down to keep
                // its glyphs inside the surface.
                float y = paint.TextSize;
                foreach (var line in lines)
                {
                    canvas.DrawText(line, 5, y, paint);
                    y += lineHeight;
                }
                // The surface is snapshotted and encoded as PNG so the result can be loaded
                // through Avalonia's stream-based Bitmap constructor.
                using var snap = surface.Snapshot();
                using var data = snap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                using var s = new MemoryStream(data.ToArray());
                img = new System.Drawing.Image(new Avalonia.Media.Imaging.Bitmap(s));
            }
            catch (Exception e)
            {
                EndianConverter.Log(Framework.Messages.fk() + e.Message);
            }
        }

        /// <summary>
        /// Expects s positioned at the first 16-byte directory entry and header at least 16 bytes
        /// long. Bytes 0 and 1 of each entry give width and height, with 0 meaning 256, and bytes 8
        /// and 12 give the data size and the data offset.
        /// </summary>
        public static System.Drawing.Image ReadIcon(Stream s, int numIcons, byte[] header)
        {
            try
            {
                var icons = new List<IconEntry>();
                int maxWidth = 0, maxHeight = 0;
                for (int i = 0; i < numIcons; i++)
                {
                    var entry = new SizeMatcher();
                    s.ReadExactly(header, 0, 16);
                    entry.width = header[0] == 0 ? 256 : header[0];
                    entry.height = header[1] == 0 ? 256 : header[1];
                    uint size = BitConverter.ToUInt32(header, 8);
                    uint offset = BitConverter.ToUInt32(header, 12);
                    // Only the first entry for each width and height pair is kept, and entries
                    // with a zero size or zero offset are dropped.
                    if (icons.Exists(entry.Matches)) continue;
                    if (size == 0 || offset == 0) continue;
                    icons.Add(new IconEntry { width = entry.width, height = entry.height, dataSize = size, dataOffset = offset });
                    if (entry.width > maxWidth) maxWidth = entry.width;
                    if (entry.height > maxHeight) maxHeight = entry.height;
                }
                if (icons.Count == 0 || maxWidth == 0 || maxHeight == 0) return null;

                // Icons are laid out left to right with a one-pixel gap, so sizes 16, 32 and 48
                // give a strip 16 + 32 + 48 + 2 = 98 wide and 48 high.
                int totalWidth = 0;
                foreach (var ic in icons) totalWidth += ic.width;
                totalWidth += icons.Count - 1;
                var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(totalWidth, maxHeight),
                    new Avalonia.Vector(96.0, 96.0));
                using (var ctx = bmp.CreateDrawingContext())
                {
                    int x = 0;
                    foreach (var ic in icons)
                    {
                        try
                        {
                            // The data range is checked against the stream length before seeking;
                            // a failing entry is skipped by the empty catch, but its slot and gap
                            // are still advanced.
                            if ((long)ic.dataOffset + ic.dataSize > s.Length) throw new EndOfStreamException();
                            s.Seek(ic.dataOffset, SeekOrigin.Begin);
                            var buf = new byte[ic.dataSize];
                            s.ReadExactly(buf, 0, (int)ic.dataSize);
                            Avalonia.Media.Imaging.Bitmap iconImg = null;
                            // PNG magic check
                            if (buf.Length > 8 && buf[0] == 0x89 && buf[1] == (byte)'P' && buf[2] == (byte)'N' && buf[3] == (byte)'G')
                            {
                                using var ims = new MemoryStream(buf);
                                iconImg = new Avalonia.Media.Imaging.Bitmap(ims);
                            }
                            else if (buf.Length > 40)
                            {
                                // Data that is not PNG and is longer than a 40-byte header is
                                // treated as an icon DIB and wrapped into a BMP file.
                                iconImg = LoadIcoFromBitmap(buf);
                            }
                            if (iconImg != null)
                            {
                                var src = new Avalonia.Rect(0, 0, iconImg.Size.Width, iconImg.Size.Height);
                                // Icons are aligned to the bottom edge: an icon 16 high in a
                                // 48-high strip is drawn at y = 32.
                                var dst = new Avalonia.Rect(x, maxHeight - iconImg.Size.Height, iconImg.Size.Width, iconImg.Size.Height);
                                ctx.DrawImage(iconImg, src, dst);
                                iconImg.Dispose();
                            }
                        }
                        catch { }
                        x += ic.width + 1;
                    }
                }
                return new System.Drawing.Image(bmp);
            }
            catch (Exception e)
            {
                EndianConverter.Log(Framework.Messages.fL() + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a BMP file in memory by putting a 14-byte file header before the icon's DIB. The
        /// height field at offset 8 of the DIB header counts both the color rows and the mask rows,
        /// so it is halved and written to 14 + 8 = 22 in the new buffer.
        /// </summary>
        private static Avalonia.Media.Imaging.Bitmap LoadIcoFromBitmap(byte[] buffer)
        {
            try
            {
                int width = BitConverter.ToInt32(buffer, 8) / 2;
                const int iBitmapLen = 14;
                byte[] bmpBuf = new byte[iBitmapLen + buffer.Length];
                // 0x42 0x4D is the BMP "BM" signature, and the total file size follows at offset
                // 2.
                bmpBuf[0] = 0x42; bmpBuf[1] = 0x4D;
                BitConverter.GetBytes((uint)bmpBuf.Length).CopyTo(bmpBuf, 2);
                int headerLen = BitConverter.ToInt32(buffer, 0);
                ushort bitCount = BitConverter.ToUInt16(buffer, 14);
                int paletteSize = 0;
                // Pixel data starts after the file header, the DIB header and, for 8 bits per
                // pixel or fewer, a palette of 4 bytes per color; for a 4-bit icon with a 40-byte
                // header that is 14 + 40 + 16 * 4 = 118.
                if (bitCount <= 8) paletteSize = (1 << bitCount) * 4;
                BitConverter.GetBytes((uint)(iBitmapLen + headerLen + paletteSize)).CopyTo(bmpBuf, 10);
                Array.Copy(buffer, 0, bmpBuf, iBitmapLen, buffer.Length);
                // This write comes after Array.Copy so it replaces the copied height value.
                BitConverter.GetBytes(width).CopyTo(bmpBuf, 22);
                using var ms = new MemoryStream(bmpBuf);
                return new Avalonia.Media.Imaging.Bitmap(ms);
            }
            catch
            {
                return null;
            }
        }

        private struct IconEntry
        {
            public int width, height;
            public uint dataSize;
            public uint dataOffset;
        }

        /// <summary>
        /// Holds a target width and height so that List.Exists can test entries through the Matches
        /// method group.
        /// </summary>
        private sealed class SizeMatcher
        {
            public int width, height;
            public bool Matches(IconEntry x) => x.width == width && x.height == height;
        }

        /// <summary>Extract an image from a native icon handle on Windows.</summary>
        public static System.Drawing.Image CaptureWindow(IntPtr iconHandle)
        {
            // Returns null on any platform other than Windows, or for a zero handle.
            if (!EndianConverter.IsWindows || iconHandle == IntPtr.Zero) return null;
            try
            {
                // GetIconInfo returns mask and color bitmaps that the caller must delete; once
                // this call succeeds, the finally block deletes them on every path.
                if (SystemInterop.GetIconInfo(iconHandle, out var info) == false) return null;
                try
                {
                    var iconInfo = new SystemInterop.BitmapObject();
                    if (SystemInterop.GetObject(info.MaskBitmap, System.Runtime.InteropServices.Marshal.SizeOf<SystemInterop.BitmapObject>(), ref iconInfo) == 0) return null;
                    // The dimensions come from the mask bitmap, read through GetObject.
                    int width = iconInfo.Width;
                    int height = iconInfo.Height;
                    var hIcon2 = SystemInterop.GetDC(IntPtr.Zero);
                    var dcHandle = SystemInterop.CreateCompatibleDC(hIcon2);
                    // A monochrome icon has no color bitmap, so the mask is read instead.
                    var srcBitmap = info.ColorBitmap != IntPtr.Zero ? info.ColorBitmap : info.MaskBitmap;
                    var oldBmp = SystemInterop.SelectObject(dcHandle, srcBitmap);
                    var bi = new SystemInterop.BitmapInfo();
                    bi.Header.HeaderSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(SystemInterop.BitmapInfoHeader));
                    bi.Header.Width = width;
                    // A negative height asks GetDIBits for top-down rows, so row 0 of data is the
                    // top of the image; 32 bits per pixel gives 4 bytes each.
                    bi.Header.Height = -height;
                    bi.Header.Planes = 1;
                    bi.Header.BitCount = 32;
                    bi.Header.Compression = 0;
                    var data = new byte[width * height * 4];
                    SystemInterop.GetDIBits(dcHandle, srcBitmap, 0, (uint)height, data, ref bi, 0);
                    SystemInterop.SelectObject(dcHandle, oldBmp);
                    SystemInterop.DeleteDC(dcHandle);
                    SystemInterop.ReleaseDC(IntPtr.Zero, hIcon2);

                    // If every fourth byte, the alpha byte of each 32-bit pixel, is zero, the
                    // buffer is passed as format a; otherwise it is passed as format i.
                    bool alpha = false;
                    for (int i = 3; i < data.Length; i += 4)
                    {
                        if (data[i] != 0) { alpha = true; break; }
                    }
                    return System.Drawing.Bitmap.FromBits(data, width, height, alpha ? App.Errors.PixelFormat.i : App.Errors.PixelFormat.a, true);
                }
                finally
                {
                    if (info.MaskBitmap != IntPtr.Zero) SystemInterop.DeleteObject(info.MaskBitmap);
                    if (info.ColorBitmap != IntPtr.Zero) SystemInterop.DeleteObject(info.ColorBitmap);
                }
            }
            catch (Exception e)
            {
                EndianConverter.Log(Framework.Messages.fl() + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The cell size comes from the first non-null image that is at least 16 and under 1024
        /// wide, with its sides swapped so the cell is at least as wide as it is tall; a 100x200
        /// first image gives 200x100 cells on an 800x400 canvas. Images before that one are
        /// skipped. Each later image is stretched into the next cell in row order, and drawing
        /// stops after 16 cells. Returns null when no image qualifies.
        /// </summary>
        public static System.Drawing.Image Montage(List<System.Drawing.Image> images)
        {
            Avalonia.Media.Imaging.RenderTargetBitmap? bmp = null;
            Avalonia.Media.DrawingContext? ctxObj = null;
            int num = 0, num2 = 0, x = 0, y = 0;
            int grid = 4;
            int rows = 4;
            try
            {
                for (int i = 0; i < images.Count; i++)
                {
                    try
                    {
                        var img = images[i];
                        if (img == null) continue;
                        if (bmp == null && img.Width >= 16 && img.Width < 1024)
                        {
                            num = img.Width;
                            num2 = img.Height;
                            if (num2 > num) { num = img.Height; num2 = img.Width; }
                            bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(num * grid, num2 * rows),
                                new Avalonia.Vector(96.0, 96.0));
                            ctxObj = bmp.CreateDrawingContext();
                        }
                        // Skips images while no canvas exists yet, or every image when a cell side
                        // is under 16.
                        if (num < 16 || num2 < 16 || ctxObj == null) continue;
                        var src = new Avalonia.Rect(0, 0, img.Width, img.Height);
                        var dst = new Avalonia.Rect(x * num, y * num2, num, num2);
                        ctxObj.DrawImage(img.TheImage, src, dst);
                        x++;
                        if (x >= grid) { x = 0; y++; }
                        if (y >= rows) break;
                    }
                    catch { }
                }
            }
            finally
            {
                // The drawing context is disposed in finally, before the bitmap is wrapped.
                ctxObj?.Dispose();
            }
            if (bmp == null) return null;
            return new System.Drawing.Image(bmp);
        }

        /// <summary>
        /// Returns null for a null image or a target size that is not positive; the image is scaled
        /// to exactly width by height, so its aspect ratio is not kept.
        /// </summary>
        public static System.Drawing.Image Scale(System.Drawing.Image img, int width, int height)
        {
            if (img == null || width <= 0 || height <= 0) return null;
            try
            {
                var scaled = img.TheImage.CreateScaledBitmap(new PixelSize(width, height), Avalonia.Media.Imaging.BitmapInterpolationMode.MediumQuality);
                return new System.Drawing.Image(scaled);
            }
            catch (Exception e)
            {
                EndianConverter.Log(Framework.Messages.fM() + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Loads bitmap assets by name and caches them.
    /// </summary>
    public static class ImageCache
    {
        private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap> cache = new();
        private static readonly string prefix = global::App.Errors.AppSettings.BasePath;

        /// <summary>
        /// Successful loads are cached under the bare name. Failures are not cached, so a later
        /// call tries again, and in design mode a failure returns null without logging.
        /// </summary>
        public static Avalonia.Media.Imaging.Bitmap Load(string name)
        {
            if (cache.TryGetValue(name, out var b))
                return b;
            try
            {
                // The asset URI is built from message strings, the BasePath setting and the name.
                var path = Framework.Messages.fm() + prefix + Framework.Messages.fN() + name;
                using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(path));
                var bmp = new Avalonia.Media.Imaging.Bitmap(stream);
                cache[name] = bmp;
                return bmp;
            }
            catch (Exception e)
            {
                if (Avalonia.Controls.Design.IsDesignMode) return null;
                EndianConverter.Log(Framework.Messages.fn() + name + Framework.Messages.fO() + e.Message);
                return null;
            }
        }
    }
}
