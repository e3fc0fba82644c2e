// Stand-in for the maker's image library (namespace TalnoBex.ImageFormats): the TIFF reader,
// handing on to Magick.NET. It returns the library's DmitryBrant.ImageFormats.ImageData.
using System.IO;
using DmitryBrant.ImageFormats;
using ImageMagick;

namespace TalnoBex.ImageFormats
{
    public static class TiffReader
    {
        public static ImageData Load(Stream stream)
        {
            return MagickDecoder.Load(stream, MagickFormat.Tiff);
        }
    }
}
