/*
 * Decompresses a chunked LZSS format in one static pass. Each chunk starts with a 16-bit
 * little-endian header: the low 12 bits give its size minus one, bit 15 marks it as compressed,
 * and a zero header ends the stream. A compressed chunk alternates a flag byte with up to eight
 * items: a literal byte for each clear bit, or a 16-bit back-reference for each set bit. The split
 * between length and distance bits in a reference shifts as the chunk's output grows. outputLength
 * returns the bytes written, and an invalid reference stops decoding at once.
 */
using System;

namespace Compression
{
    public class Lzss4KDecoder
    {
        public static void Decompress(byte[] input, int inputLength, byte[] output, ref int outputLength)
        {
            int inputPosition = 0;
            outputLength = 0;
            inputLength = Math.Min(inputLength, input.Length);
            int outputSize = output.Length;

            while (inputPosition + 2 <= inputLength &&
                   outputLength < outputSize)
            {
                int header = input[inputPosition] | (input[inputPosition + 1] << 8);
                inputPosition += 2;
                if (header == 0)
                {
                    break;
                }

                bool compressed = (header & 32768) != 0;
                // For example, header 0xB00F marks a compressed chunk of 0x00F + 1 = 16 input
                // bytes. The end is clipped to the available input.
                int chunkEnd = Math.Min(inputPosition + (header & 4095) + 1, inputLength);
                int chunkStart = outputLength;

                if (!compressed)
                {
                    int count = Math.Min(chunkEnd - inputPosition, outputSize - outputLength);
                    System.Array.Copy(input, inputPosition, output, outputLength, count);
                    outputLength = outputLength + count;
                    inputPosition = chunkEnd;
                    continue;
                }

                bool failed = false;

                while (inputPosition < chunkEnd && outputLength < outputSize && !failed)
                {
                    var flags = input[inputPosition++];
                    for (int bit = 0; bit < 8 && inputPosition < chunkEnd && outputLength < outputSize; bit++)
                    {
                        if ((flags & (1 << bit)) == 0)
                        {
                            output[outputLength++] = input[inputPosition++];
                        }
                        else
                        {
                            if (inputPosition + 2 > chunkEnd)
                            {
                                failed = true;
                                break;
                            }

                            int token = input[inputPosition] | (input[inputPosition + 1] << 8);
                            inputPosition += 2;
                            int lengthMask = 0xfff;
                            int distanceShift = 12;
                            // Distance bits widen as the chunk's output grows. Up to 17 bytes
                            // written gives 4 distance bits and 12 length bits. With 40 bytes
                            // written, span 39 halves to 19 and then 9, leaving mask 0x3FF and
                            // shift 10: 6 distance bits and 10 length bits.
                            for (int span = outputLength - chunkStart - 1; span >= 0x10; span >>= 1)
                            {
                                lengthMask >>= 1;
                                distanceShift--;
                            }
                            int length = (token & lengthMask) + 3;
                            int distance = (token >> distanceShift) + 1;
                            // A reference may not reach back before the start of the current
                            // chunk's output.
                            if (outputLength - distance < chunkStart)
                            {
                                failed = true;
                                break;
                            }
                            int source = outputLength - distance;
                            // The copy runs byte by byte, so a distance shorter than the length
                            // repeats the recent bytes. It is also clipped at the end of the
                            // output.
                            for (int i = 0; i < length && outputLength < outputSize; i++)
                            {
                                output[outputLength++] = output[source++];
                            }
                        }
                    }
                }

                if (failed)
                {
                    return;
                }

                inputPosition = chunkEnd;

                // When another nonzero header follows, the chunk's output is zero-padded to a full
                // 4096 bytes, so the final chunk is never padded.
                if (inputPosition + 2 <= inputLength && (input[inputPosition] | input[inputPosition + 1]) != 0)
                {
                    int paddedEnd = Math.Min(chunkStart + 4096, outputSize);
                    while (outputLength < paddedEnd)
                    {
                        output[outputLength++] = 0;
                    }
                }
            }
        }
    }
}
