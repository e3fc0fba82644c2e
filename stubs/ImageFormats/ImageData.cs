// Stand-in for the maker's image library (DmitryBrant.ImageFormats), which is absent and not
// served: only the members that the program calls.
namespace DmitryBrant.ImageFormats
{
    /// <summary>
    /// A decoded picture: either raw pixels (4 bytes a pixel, laid out as App.Errors.PixelFormat.k)
    /// or, when IsEncoded, the bytes of an encoded picture.
    /// </summary>
    public class ImageData
    {
        public bool IsEncoded;

        public byte[] EncodedData;

        public byte[] Data;

        public int Width;

        public int Height;
    }
}
