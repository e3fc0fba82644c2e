using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;

namespace System.Drawing
{
    /// <summary>
    /// The program's picture: a wrapper over an Avalonia bitmap.
    /// </summary>
    public class Image : IDisposable
    {
        public Avalonia.Media.Imaging.Bitmap TheImage;

        public Image(Avalonia.Media.Imaging.Bitmap image)
        {
            TheImage = image;
        }

        public int Width
        {
            get { return TheImage.PixelSize.Width; }
        }

        public int Height
        {
            get { return TheImage.PixelSize.Height; }
        }

        /// <summary>
        /// The layout of the bitmap's pixels, or null when it has none to tell.
        /// </summary>
        public Avalonia.Platform.PixelFormat? PixelFormat
        {
            get { return TheImage.Format; }
        }

        public void Dispose()
        {
            TheImage?.Dispose();
        }

        /// <summary>
        /// Decodes an encoded picture (PNG, JPEG, BMP, GIF, WebP, ICO) read whole from the stream.
        /// </summary>
        public static Bitmap FromStream(Stream stream)
        {
            return new Bitmap(new Avalonia.Media.Imaging.Bitmap(stream));
        }
    }

    public class Bitmap : Image
    {
        public Bitmap(Avalonia.Media.Imaging.Bitmap image) : base(image)
        {
        }

        /// <summary>
        /// Decodes an encoded picture (PNG, JPEG, BMP, GIF, WebP, ICO) read from the stream's
        /// position; one that can't be decoded throws.
        /// </summary>
        public Bitmap(Stream stream) : base(new Avalonia.Media.Imaging.Bitmap(stream))
        {
        }

        /// <summary>
        /// Makes a bitmap from raw pixels laid out as <paramref name="format"/> says. The pixels
        /// are copied into the new bitmap (all callers ask for a copy), so the array can be
        /// reused.
        /// </summary>
        public static Bitmap FromBits(byte[] pixels, int width, int height, App.Errors.PixelFormat format, bool copy)
        {
            Avalonia.Platform.AlphaFormat alphaFormat;
            switch (format)
            {
                case App.Errors.PixelFormat.k:
                    alphaFormat = Avalonia.Platform.AlphaFormat.Premul;
                    break;
                case App.Errors.PixelFormat.i:
                    alphaFormat = Avalonia.Platform.AlphaFormat.Unpremul;
                    break;
                default:
                    alphaFormat = Avalonia.Platform.AlphaFormat.Opaque;
                    break;
            }

            var bmp = new WriteableBitmap(new PixelSize(width, height), new Vector(96.0, 96.0),
                Avalonia.Platform.PixelFormat.Bgra8888, alphaFormat);
            using (var fb = bmp.Lock())
            {
                int rowLength = width * 4;
                byte[] row = new byte[rowLength];
                for (int y = 0; y < height; y++)
                {
                    Array.Copy(pixels, y * rowLength, row, 0, rowLength);
                    if (alphaFormat == Avalonia.Platform.AlphaFormat.Opaque)
                    {
                        // The fourth byte is not alpha, so every pixel is made fully opaque.
                        for (int x = 3; x < rowLength; x += 4)
                        {
                            row[x] = 255;
                        }
                    }
                    Marshal.Copy(row, 0, fb.Address + y * fb.RowBytes, rowLength);
                }
            }
            return new Bitmap(bmp);
        }
    }
}
