using System;
using System.IO;
using ZstdSharp;

namespace Compression
{
    /// <summary>Zstandard (zstd) decoding, through the ZstdSharp.Port package.</summary>
    public static class ChecksummedDecompressor
    {
        /// <summary>
        /// Decodes the zstd frames of the input into the output until the output is full or the
        /// input ends. failed is set when the data doesn't decode; the output then holds what
        /// was decoded before the fault. The callers' last argument (true for ZFS, false for
        /// btrfs and F2FS) has no use the code shows, and is not used.
        /// </summary>
        public static void Decompress(ReadOnlySpan<byte> input, Span<byte> output, out bool failed, bool flag)
        {
            failed = false;
            try
            {
                using MemoryStream source = new MemoryStream(input.ToArray());
                using DecompressionStream decoder = new DecompressionStream(source);
                int total = 0;
                while (total < output.Length)
                {
                    int count = decoder.Read(output.Slice(total));
                    if (count == 0)
                    {
                        break;
                    }
                    total += count;
                }
            }
            catch (Exception e) when (e is ZstdException || e is IOException)
            {
                failed = true;
            }
        }
    }
}
