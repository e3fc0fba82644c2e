// Stand-in for the maker's image library (DmitryBrant.ImageFormats): the DICOM reader, handing on
// to Magick.NET.
using System.IO;
using ImageMagick;

namespace DmitryBrant.ImageFormats
{
    public static class DicomReader
    {
        public static ImageData Load(Stream stream)
        {
            return MagickDecoder.Load(stream, MagickFormat.Dcm);
        }
    }
}
