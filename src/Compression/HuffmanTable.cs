namespace Compression
{
    /// <summary>
    /// Decode tables for canonical Huffman codes, read most significant bit first.
    /// </summary>
    internal static class HuffmanTable
    {
        /// <summary>
        /// Fills table (2^maxBits entries) from the code lengths of symbols 0 to count - 1: codes
        /// are given out in order of length, then of symbol, and each code's entries hold
        /// (symbol &lt;&lt; 5) | length. A length of 0 is an unused symbol, and entries no code
        /// reaches stay 0. Returns false when a length exceeds maxBits or the lengths ask for
        /// more codes than fit.
        /// </summary>
        public static bool Build(byte[] lengths, int count, int maxBits, ushort[] table)
        {
            int size = 1 << maxBits;
            System.Array.Clear(table, 0, size);
            int[] lengthCounts = new int[maxBits + 1];
            for (int symbol = 0; symbol < count; symbol++)
            {
                if (lengths[symbol] > maxBits)
                {
                    return false;
                }
                lengthCounts[lengths[symbol]]++;
            }
            // The first code of each length, left-aligned to maxBits bits.
            int[] nextCode = new int[maxBits + 1];
            int code = 0;
            for (int length = 1; length <= maxBits; length++)
            {
                nextCode[length] = code;
                code += lengthCounts[length] << (maxBits - length);
                if (code > size)
                {
                    return false;
                }
            }
            for (int symbol = 0; symbol < count; symbol++)
            {
                int length = lengths[symbol];
                if (length == 0)
                {
                    continue;
                }
                int start = nextCode[length];
                int span = 1 << (maxBits - length);
                nextCode[length] = start + span;
                ushort entry = (ushort)((symbol << 5) | length);
                for (int i = start; i < start + span; i++)
                {
                    table[i] = entry;
                }
            }
            return true;
        }
    }
}
