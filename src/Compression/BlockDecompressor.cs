using System;

namespace Compression
{
    /// <summary>LZJB, the ZFS block compression.</summary>
    public static class BlockDecompressor
    {
        /// <summary>
        /// Decodes the input into a block of the given size. Each control byte flags the next
        /// eight items, low bit first: a clear bit is a literal byte, a set bit a two-byte copy
        /// (length 3 to 66 in the top 6 bits, distance back in the low 10). Returns an empty array
        /// when a copy reaches before the block's start or the input ends early.
        /// </summary>
        public static byte[] Decompress(byte[] input, int outputSize)
        {
            byte[] output = new byte[outputSize];
            int src = 0;
            int dst = 0;
            int copyMap = 0;
            int copyMask = 0x80;
            while (dst < outputSize)
            {
                copyMask <<= 1;
                if (copyMask == 0x100)
                {
                    if (src >= input.Length)
                    {
                        return Array.Empty<byte>();
                    }
                    copyMask = 1;
                    copyMap = input[src++];
                }
                if ((copyMap & copyMask) != 0)
                {
                    if (src + 1 >= input.Length)
                    {
                        return Array.Empty<byte>();
                    }
                    int length = (input[src] >> 2) + 3;
                    int distance = ((input[src] << 8) | input[src + 1]) & 0x3FF;
                    src += 2;
                    int from = dst - distance;
                    if (from < 0)
                    {
                        return Array.Empty<byte>();
                    }
                    length = Math.Min(length, outputSize - dst);
                    // Byte by byte, so a copy may overlap the bytes it writes.
                    while (length-- > 0)
                    {
                        output[dst++] = output[from++];
                    }
                }
                else
                {
                    if (src >= input.Length)
                    {
                        return Array.Empty<byte>();
                    }
                    output[dst++] = input[src++];
                }
            }
            return output;
        }
    }
}
