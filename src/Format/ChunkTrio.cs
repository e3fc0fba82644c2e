/*
 * Reads three consecutive 4-byte QuadEntry values, 12 bytes in all, and sums their a fields.
 * ExtendedSection uses that sum to choose between its two spans.
 */
using System;

namespace Format
{
    public class ChunkTrio
    {
        public QuadEntry[] Quads = new QuadEntry[3];

        public ChunkTrio(byte[] data, int offset)
        {
            int position = offset;
            for (int index = 0; index < 3; index++)
            {
                Quads[index] = new QuadEntry(data, position);
                position += 4;
            }
        }

        public Int64 Total()
        {
            Int64 total = 0;

            for (int index = 0; index < 3; index++)
            {
                total += Quads[index].a;
            }

            return total;
        }
    }
}
