/*
 * Starts the Avalonia desktop program and hands out asset pictures: Initialize loads the markup,
 * then the desktop lifetime gets the main window, and LoadBitmap caches each picture it makes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DiskDigger
{
    public partial class App : Application
    {
        private static readonly Dictionary<string, Bitmap> bitmaps = new Dictionary<string, Bitmap>();

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new Compression.AppWindow();
            }
            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// The picture of that name among the program's assets. The art is not shipped, so a
        /// missing picture is a blank placeholder.
        /// </summary>
        public static Bitmap LoadBitmap(string name)
        {
            // The cache is static, so the lock stops two threads from loading or adding the same
            // name at once.
            lock (bitmaps)
            {
                if (!bitmaps.TryGetValue(name, out Bitmap bitmap))
                {
                    // Escaping keeps the whole name a single path segment.
                    Uri uri = new Uri("avares://Security/Assets/" + Uri.EscapeDataString(name));
                    bitmap = AssetLoader.Exists(uri)
                        ? new Bitmap(AssetLoader.Open(uri))
                        : new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
                    // Whether found or a placeholder, the picture is cached and handed to every
                    // later caller, so callers share it and must not dispose it.
                    bitmaps[name] = bitmap;
                }
                return bitmap;
            }
        }
    }
}
