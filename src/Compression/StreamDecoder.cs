using System;
using System.IO;
using Snappier;

namespace Compression
{
    /// <summary>
    /// Raw Snappy blocks (no framing), decoded by the Snappier package.
    /// </summary>
    public static class StreamDecoder
    {
        /// <summary>
        /// Decodes input into output and returns the bytes written. A block that is damaged or
        /// longer than output sets error and gives 0.
        /// </summary>
        public static int Decompress(ReadOnlySpan<byte> input, byte[] output, out bool error)
        {
            int length = GetUncompressedLength(input);
            error = length < 0 || length > output.Length;
            if (error)
            {
                return 0;
            }
            try
            {
                return Snappy.Decompress(input, output);
            }
            catch (Exception e) when (e is InvalidDataException or ArgumentException)
            {
                error = true;
                return 0;
            }
        }

        /// <summary>The length a block says it decodes to, or -1 when it is not a Snappy block.</summary>
        public static int GetUncompressedLength(ReadOnlySpan<byte> input)
        {
            try
            {
                return Snappy.GetUncompressedLength(input);
            }
            catch (Exception e) when (e is InvalidDataException or ArgumentException)
            {
                return -1;
            }
        }
    }
}
