// Stand-in for the maker's image library (DmitryBrant.ImageFormats): the FITS reader. Pictures
// are decoded by Magick.NET; the size of a file is worked out from its primary header (80-byte
// cards in 2880-byte blocks, then the data array padded to a whole block).
using System;
using System.IO;
using System.Text;
using ImageMagick;

namespace DmitryBrant.ImageFormats
{
    public static class FitsReader
    {
        private const int BlockSize = 2880;

        private const int CardSize = 80;

        public static ImageData Load(Stream stream)
        {
            return MagickDecoder.Load(stream, MagickFormat.Fits);
        }

        /// <summary>
        /// Reads the primary header: sets size to the header plus the padded data array, and
        /// width and height to NAXIS1 and NAXIS2. Decodes the picture only when wantImage is set.
        /// Leaves size 0 when no END card is found.
        /// </summary>
        public static ImageData Load(Stream stream, bool wantImage, ref long size, ref int width, ref int height)
        {
            long start = stream.Position;
            byte[] card = new byte[CardSize];
            long headerLength = 0;
            int bitpix = 0;
            int axisCount = 0;
            long[] axes = new long[1000];
            bool ended = false;
            // A header of more than 1000 blocks is taken as not a header.
            while (!ended && headerLength < BlockSize * 1000L)
            {
                for (int i = 0; i < BlockSize / CardSize; i++)
                {
                    if (stream.Read(card, 0, CardSize) < CardSize)
                    {
                        return null;
                    }
                    string keyword = Encoding.ASCII.GetString(card, 0, 8).TrimEnd();
                    if (keyword == "END")
                    {
                        ended = true;
                    }
                    else if (keyword == "BITPIX")
                    {
                        bitpix = (int)CardValue(card);
                    }
                    else if (keyword == "NAXIS")
                    {
                        axisCount = (int)CardValue(card);
                    }
                    else if (keyword.StartsWith("NAXIS") && int.TryParse(keyword.Substring(5), out int axis) && axis >= 1 && axis < axes.Length)
                    {
                        axes[axis] = CardValue(card);
                    }
                }
                headerLength += BlockSize;
            }
            if (!ended)
            {
                return null;
            }
            long dataLength = 0;
            if (axisCount > 0 && axisCount < axes.Length)
            {
                dataLength = Math.Abs(bitpix) / 8;
                for (int i = 1; i <= axisCount; i++)
                {
                    dataLength *= axes[i];
                }
            }
            size = headerLength + (dataLength + BlockSize - 1) / BlockSize * BlockSize;
            width = (int)axes[1];
            height = axisCount > 1 ? (int)axes[2] : 1;
            if (!wantImage)
            {
                return null;
            }
            stream.Seek(start, SeekOrigin.Begin);
            return Load(stream);
        }

        /// <summary>The integer value of a card (columns 11 to 30), or 0.</summary>
        private static long CardValue(byte[] card)
        {
            string text = Encoding.ASCII.GetString(card, 10, 20).Trim();
            return long.TryParse(text, out long value) ? value : 0;
        }
    }
}
