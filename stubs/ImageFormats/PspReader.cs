// Stand-in for the maker's image library (DmitryBrant.ImageFormats): the Paint Shop Pro reader.
// No served package decodes this format, so the stand-in reports that it can't decode.
using System.IO;

namespace DmitryBrant.ImageFormats
{
    public static class PspReader
    {
        /// <summary>Always null: no decoder is available.</summary>
        public static ImageData Load(Stream stream)
        {
            return null;
        }
    }
}
