// Stand-in for the maker's image library (DmitryBrant.ImageFormats): the AOL ART reader. No
// served package reads this format, so the stand-in reports that it can't: no header is valid,
// and the info has no image and no size.
using System.IO;

namespace DmitryBrant.ImageFormats
{
    public static class ArtReader
    {
        public class ArtInfo
        {
            public bool HasImage;

            public int Width;

            public int Height;

            public int BitsPerPixel;

            public int Components;

            public long FileSize;
        }

        /// <summary>Always false: the format can't be read.</summary>
        public static bool IsValidHeader(byte[] bytes)
        {
            return false;
        }

        /// <summary>An empty info: no image, size 0.</summary>
        public static ArtInfo ReadInfo(Stream stream)
        {
            return new ArtInfo();
        }

        /// <summary>Always null: no decoder is available.</summary>
        public static ImageData Load(Stream stream)
        {
            return null;
        }
    }
}
