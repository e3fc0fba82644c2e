namespace Imaging
{
    /// <summary>
    /// Decoding through the codecs of Windows.
    /// </summary>
    public static class MediaInterop
    {
        /// <summary>
        /// Decodes a picture or video frame by its file extension into pixels laid out as
        /// PixelFormat.K. No Windows codec is called here, so this returns null on every system:
        /// the caller then has no image.
        /// </summary>
        public static byte[] DecodeByExtension(byte[] data, string extension, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (EndianConverter.IsWindows)
            {
                EndianConverter.Log("MediaInterop: no Windows decoder is called for " + extension);
            }
            return null;
        }

        /// <summary>
        /// Whether Media Foundation can make video thumbnails. It is a Windows part that is not
        /// called here, so this is false on every system and no thumbnail is attempted.
        /// </summary>
        public static bool IsMediaFoundationAvailable()
        {
            return false;
        }
    }
}
