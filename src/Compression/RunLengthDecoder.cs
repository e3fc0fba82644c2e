/*
 * Decodes control-byte runs into a span. A control byte c of 63 or less copies the next c + 1
 * bytes. A larger c writes c - 63 zero bytes, so 0xFF gives 192 zeros. incomplete is cleared only
 * when the output fills exactly. If input ends first, or a run would overflow the space or the
 * input, the count so far is returned.
 */
using System;

namespace Compression
{
    public static class RunLengthDecoder
    {
        public static int Decompress(ReadOnlySpan<byte> input, Span<byte> output, out bool incomplete)
        {
            incomplete = true;

            int inputPosition = 0;
            int outputPosition = 0;

            while (outputPosition < output.Length)
            {
                if (inputPosition >= input.Length)
                {
                    return outputPosition;
                }

                int count = input[inputPosition++] + 1;

                if (count <= 64)
                {
                    // A literal run must fit entirely in both the remaining input and the
                    // remaining output, or nothing is copied.
                    if (count > input.Length - inputPosition || count > output.Length - outputPosition)
                    {
                        return outputPosition;
                    }
                    input.Slice(inputPosition, count).CopyTo(output.Slice(outputPosition));
                    inputPosition += count;
                }
                else
                {
                    count -= 64;
                    if (count > output.Length - outputPosition)
                    {
                        return outputPosition;
                    }
                    output.Slice(outputPosition, count).Clear();
                }

                outputPosition += count;
            }

            incomplete = false;
            return outputPosition;
        }
    }
}
