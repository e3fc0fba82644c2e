// Stand-in for the maker's image library (DmitryBrant.ImageFormats): a helper of the stand-in
// readers that hands decoding on to Magick.NET (package Magick.NET-Q8-AnyCPU).
using System;
using System.IO;
using ImageMagick;

namespace DmitryBrant.ImageFormats
{
    internal static class MagickDecoder
    {
        /// <summary>
        /// Decodes the picture read from the stream as the given format and returns it as PNG
        /// bytes in an encoded ImageData, or null when Magick.NET can't decode it.
        /// </summary>
        public static ImageData Load(Stream stream, MagickFormat format)
        {
            try
            {
                var settings = new MagickReadSettings { Format = format };
                using var image = new MagickImage(stream, settings);
                return new ImageData
                {
                    IsEncoded = true,
                    EncodedData = image.ToByteArray(MagickFormat.Png),
                    Width = (int)image.Width,
                    Height = (int)image.Height
                };
            }
            catch (MagickException)
            {
                return null;
            }
        }
    }
}
