using System;

namespace Compression
{
    /// <summary>
    /// The LZVN decoder that HFS+ compressed files of types 7 and 8 need (Imaging.CompressedStreamHeader).
    /// Not written yet: a stand-in that reports it can't decode.
    /// </summary>
    public static class LzvnDecoder
    {
        public static int Decompress(ReadOnlySpan<byte> input, Span<byte> output, int start, out int consumed, out int produced)
        {
            throw new NotSupportedException(nameof(LzvnDecoder));
        }
    }
}
