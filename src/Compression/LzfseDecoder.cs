using System;

namespace Compression
{
    /// <summary>
    /// The LZFSE decoder that HFS+ compressed files of types 11 and 12 need (Imaging.CompressedStreamHeader).
    /// Not written yet: a stand-in that reports it can't decode.
    /// </summary>
    public static class LzfseDecoder
    {
        public static int Decompress(ReadOnlySpan<byte> input, Span<byte> output, out int produced)
        {
            throw new NotSupportedException(nameof(LzfseDecoder));
        }
    }
}
