/*
 * Decodes a format that starts with a 256-byte table of 512 four-bit Huffman code lengths,
 * followed by a stream of 16-bit little-endian words. Symbols below 256 are literal bytes. Higher
 * symbols pack a match length in the low four bits and a distance bit count above them. Long
 * lengths are escaped into extra bytes read straight from the input between bit words. Output is
 * capped at 65536 bytes, and decoding stops on an unknown code, truncated input or a distance
 * beyond the output, returning the bytes written so far.
 */
using System;

namespace Compression
{
    public sealed class NibbleHuffmanDecoder
    {
        public int Decompress(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
        {
            outputLength = Math.Min(outputLength, 65536);

            if (inputLength < 256 || outputLength <= 0)
            {
                return 0;
            }
            for (int i = 0; i < 256; i++)
            {
                var packed = input[inputOffset + i];
                // The low nibble is the length for even symbol 2i and the high nibble for odd
                // symbol 2i+1. For example, 0x53 gives 3 and 5.
                this.codeLengths[2 * i] = (byte)(packed & 15);
                this.codeLengths[2 * i + 1] = (byte)(packed >> 4);
            }
            if (!HuffmanTable.Build(this.codeLengths, 512, 15, this.decodeTable))
            {
                return 0;
            }

            this.inputBuffer = input;
            this.inputPosition = inputOffset + 256;
            this.inputEnd = inputOffset + inputLength;

            int overrunBits = 0;
            // Two words prime the 32-bit buffer, high word first. bitCount is the number of bits
            // held beyond the top 16, and when it drops below 0 the next word is shifted in at
            // position -bitCount.
            uint bits = (uint)(this.ReadWord(ref overrunBits) << 16);
            bits |= (uint)this.ReadWord(ref overrunBits);
            int bitCount = 16;
            int position = outputOffset;
            int end = outputOffset + outputLength;
            while (position < end)
            {
                // bits >> 17 takes the top 15 bits, matching the 32768-entry table.
                int entry = (int)this.decodeTable[(int)(bits >> 17)];
                int codeLength = entry & 31;
                if (codeLength == 0)
                {
                    break;
                }
                bits <<= codeLength;
                bitCount -= codeLength;
                // overrunBits adds 16 for each word read past the end. Once the bits held (16 +
                // bitCount) fall below that count, padding has been consumed.
                if (16 + bitCount < overrunBits)
                {
                    break;
                }
                if (bitCount < 0)
                {
                    bits |= (uint)(this.ReadWord(ref overrunBits) << -bitCount);
                    bitCount += 16;
                }
                int symbol = entry >> 5;
                if (symbol < 256)
                {
                    output[position++] = (byte)symbol;
                }
                else
                {
                    symbol -= 256;
                    int matchLength = symbol & 15;
                    int distanceBits = symbol >> 4;
                    // Escape chain: 15 reads a byte, 255 reads a 16-bit value, and 0 reads a
                    // 32-bit value. For example, byte 20 gives 20 + 15 + 3 = 38. A 16-bit 300
                    // gives 300 - 15 + 15 + 3 = 303. 32-bit values above int.MaxValue become -1
                    // and are rejected by the check below 15.
                    if (matchLength == 15)
                    {
                        if (this.inputPosition >= this.inputEnd)
                        {
                            break;
                        }
                        matchLength = input[this.inputPosition++];
                        if (matchLength == 255)
                        {
                            if (this.inputEnd - this.inputPosition < 2)
                            {
                                break;
                            }
                            matchLength = (int)(input[this.inputPosition] | input[this.inputPosition + 1] << 8);
                            this.inputPosition += 2;
                            if (matchLength == 0)
                            {
                                if (this.inputEnd - this.inputPosition < 4)
                                {
                                    break;
                                }
                                uint longLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(
                                        input.AsSpan(this.inputPosition)
                                    );
                                this.inputPosition += 4;
                                matchLength = (longLength > 2147483647u) ? -1 : ((int)longLength);
                            }
                            if (matchLength < 15)
                            {
                                break;
                            }
                            matchLength -= 15;
                        }
                        matchLength += 15;
                    }
                    matchLength += 3;
                    // The distance is 2^n plus n raw bits. For example, n = 3 with bits 101 gives
                    // 8 | 5 = 13, and n = 0 gives distance 1.
                    int distance = 1 << distanceBits;
                    if (distanceBits > 0)
                    {
                        distance |= (int)(bits >> (32 - distanceBits));
                        bits <<= distanceBits;
                        bitCount -= distanceBits;
                        if (16 + bitCount < overrunBits)
                        {
                            break;
                        }
                        if (bitCount < 0)
                        {
                            bits |= (uint)(this.ReadWord(ref overrunBits) << -bitCount);
                            bitCount += 16;
                        }
                    }
                    // A match may reach back only into bytes already written by this call.
                    if (distance > position - outputOffset)
                    {
                        break;
                    }
                    int copyEnd = Math.Min(matchLength, end - position) + position;
                    while (position < copyEnd)
                    {
                        output[position] = output[position - distance];
                        position++;
                    }
                }
            }
            this.inputBuffer = null;

            return position - outputOffset;
        }

        /// <summary>
        /// Always advances two bytes. Past the end it returns 0 and adds 16 to overrunBits instead
        /// of reading.
        /// </summary>
        private int ReadWord(ref int overrunBits)
        {
            int word = 0;
            if (this.inputEnd - this.inputPosition >= 2)
            {
                word = (int)(this.inputBuffer[this.inputPosition] | this.inputBuffer[this.inputPosition + 1] << 8);
            }
            else
            {
                overrunBits += 16;
            }
            this.inputPosition += 2;
            return word;
        }

        private readonly byte[] codeLengths = new byte[512];

        private readonly ushort[] decodeTable = new ushort[32768];

        private byte[] inputBuffer;
        private int inputPosition;
        private int inputEnd;
    }
}
