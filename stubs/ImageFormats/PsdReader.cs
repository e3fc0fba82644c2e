// Stand-in for the maker's image library (DmitryBrant.ImageFormats): the Photoshop reader,
// handing on to Magick.NET, which gives the merged (composite) picture.
using System.IO;
using ImageMagick;

namespace DmitryBrant.ImageFormats
{
    /// <summary>Which picture of a Photoshop file to load; the program asks for the default.</summary>
    public enum PsdImageSource
    {
        Composite
    }

    public static class PsdReader
    {
        public static ImageData Load(Stream stream, PsdImageSource source)
        {
            return MagickDecoder.Load(stream, MagickFormat.Psd);
        }
    }
}
