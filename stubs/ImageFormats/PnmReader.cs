// Stand-in for the maker's image library (DmitryBrant.ImageFormats): the Netpbm (PBM, PGM, PPM)
// reader, handing on to Magick.NET.
using System.IO;
using ImageMagick;

namespace DmitryBrant.ImageFormats
{
    public static class PnmReader
    {
        public static ImageData Load(Stream stream)
        {
            return MagickDecoder.Load(stream, MagickFormat.Pnm);
        }
    }
}
