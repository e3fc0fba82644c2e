// Stand-in for the maker's image library (DmitryBrant.ImageFormats): the IFF picture readers
// (DEEP, ILBM/PBM, RGBN). No served package decodes these formats, so the stand-ins report that
// they can't decode.
using System.IO;

namespace DmitryBrant.ImageFormats
{
    public static class IffDeepReader
    {
        /// <summary>Always null: no decoder is available.</summary>
        public static ImageData Load(Stream stream, bool resizeForAspect)
        {
            return null;
        }
    }

    public static class IffIlbmReader
    {
        /// <summary>Always null: no decoder is available.</summary>
        public static ImageData Load(Stream stream, bool resizeForAspect, int transparentIndex)
        {
            return null;
        }
    }

    public static class IffRgbnReader
    {
        /// <summary>Always null: no decoder is available.</summary>
        public static ImageData Load(Stream stream)
        {
            return null;
        }
    }
}
