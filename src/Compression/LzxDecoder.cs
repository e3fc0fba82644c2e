/*
 * Decodes LZX-style block streams into one output range, then reverses the E8 call translation
 * over whatever was produced. Decompress reads block headers through a 16-bit little-endian bit
 * reader (EnsureBits, ReadBits, ConsumeBits). It copies uncompressed blocks directly. For verbatim
 * and aligned blocks it first rebuilds Huffman lengths with ReadLengths and lookup tables with
 * HuffmanTable.Build, then decodes literals and matches using three recent distances. Running out
 * of input is not an exception: the missing bits are counted and the overrun flag is set. Any
 * failure just stops decoding, and the bytes produced so far are returned.
 */
using System;

namespace Compression
{
    public sealed class LzxDecoder
    {
        /// <summary>
        /// Slots 0 to 3 take no footer bits. From slot 4 on, footer bits grow by one every two
        /// slots, capped at 17. For example, the bases run 4, 6, 8, 12, 16 for slots 4 to 8.
        /// </summary>
        static LzxDecoder()
        {
            footerBits = new int[50];
            positionBase = new int[51];
            for (int i = 0; i < 50; i++)
            {
                footerBits[i] = i < 4 ? 0 : Math.Min((i - 2) >> 1, 17);
                positionBase[i + 1] = positionBase[i] + (1 << footerBits[i]);
            }
        }

        /// <summary>
        /// windowBits is the smallest value from 15 to 21 whose power of two covers windowSize, and
        /// larger sizes throw. The slot count is the number of bases at or below window - 3. For
        /// 32768 that is 30 slots (base 24576 fits, 32768 does not), giving a main tree of 256 + 30
        /// * 8 = 496 symbols.
        /// </summary>
        public LzxDecoder(int windowSize = 32768)
        {
            this.windowBits = 15;
            while (this.windowBits < 21 && (1 << this.windowBits) < windowSize)
            {
                this.windowBits++;
            }
            if ((1 << this.windowBits) < windowSize)
            {
                throw new ArgumentOutOfRangeException(Framework.Messages.KM());
            }
            int maxPosition = (1 << this.windowBits) - 3;
            int positionSlots = 0;
            for (; maxPosition >= positionBase[positionSlots]; positionSlots++)
            {
            }
            this.mainTreeSize = 256 + positionSlots * 8;
            this.mainTreeLengths = new byte[this.mainTreeSize];
            this.lengthTreeLengths = new byte[249];
        }

        public int Decompress(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
        {
            // Output is clamped to the window size.
            outputLength = Math.Min(outputLength, 1 << windowBits);
            inputBuffer = input;
            inputPosition = inputOffset;
            inputEnd = inputOffset + inputLength;
            bitBuffer = 0u;
            bitCount = 0;
            overrunBits = 0;
            overrun = false;

            // Tree lengths are cleared only once per call, because ReadLengths codes each new
            // length as a delta from the previous block's value.
            Array.Clear(mainTreeLengths);
            Array.Clear(lengthTreeLengths);

            // All three recent distances start at 1.
            uint r0 = 1u;
            uint r1 = 1u;
            uint r2 = 1u;

            int position = outputOffset;
            int end = outputOffset + outputLength;
            int blockEnd = position;

            while (position < end)
            {
                // Block header: a 3-bit type, then either a set bit meaning the default size of
                // 32768, or an explicit 16-bit size, widened to 24 bits when windowBits is 16 or
                // more.
                int blockType = ReadBits(3);
                int blockSize;
                if (ReadBits(1) == 1)
                {
                    blockSize = 32768;
                }
                else
                {
                    blockSize = ReadBits(16);
                    if (windowBits >= 16)
                    {
                        blockSize = (blockSize << 8) | ReadBits(8);
                    }
                }
                if (overrun || blockSize == 0)
                {
                    break;
                }
                int blockStart = blockEnd;
                // blockEnd builds on the previous blockEnd, not on position, and is clipped to the
                // output end.
                blockEnd = (int)Math.Min((long)blockStart + (long)blockSize, end);
                if (position > blockEnd)
                {
                    break;
                }

                // Uncompressed block. EnsureBits(1) loads a word if the buffer is empty, and then
                // every buffered bit is discarded, realigning to the byte stream. Next come 12
                // bytes with three little-endian recent distances, then the raw bytes, then one
                // pad byte when the size is odd.
                if (blockType == 3)
                {
                    EnsureBits(1);
                    bitBuffer = 0u;
                    bitCount = 0;
                    overrunBits = 0;

                    // Earlier blocks must have filled their range exactly, and the 12-byte
                    // distance header must be present.
                    if (position != blockStart || inputEnd - inputPosition < 12) { break; }

                    r0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(inputPosition));
                    r1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(inputPosition + 4));
                    r2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(inputPosition + 8));

                    inputPosition += 12;
                    if (r0 == 0 || r1 == 0 || r2 == 0)
                    {
                        break;
                    }
                    int count = Math.Min(blockEnd - position, Math.Max(0, inputEnd - inputPosition));
                    Buffer.BlockCopy(input, inputPosition, output, position, count);
                    position += count;
                    inputPosition += count;
                    if (position < blockEnd)
                    {
                        break;
                    }
                    if ((blockSize & 1) != 0)
                    {
                        inputPosition++;
                    }
                }
                else
                {
                    if (blockType != 1 && blockType != 2)
                    {
                        break;
                    }
                    // An aligned block first sends 8 three-bit lengths for the aligned-offset
                    // tree.
                    if (blockType == 2)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            this.alignedLengths[i] = (byte)this.ReadBits(3);
                        }
                        if (!HuffmanTable.Build(this.alignedLengths, 8, 7, this.alignedTable))
                        {
                            break;
                        }
                    }
                    // The main tree lengths are read in two parts, literals and then match
                    // symbols, and each part has its own pretree.
                    if (!ReadLengths(mainTreeLengths, 0, 256) || !ReadLengths(mainTreeLengths, 256, mainTreeSize - 256) || !ReadLengths(lengthTreeLengths, 0, 249) || !HuffmanTable.Build(mainTreeLengths, mainTreeSize, 16, mainTable))
                    {
                        break;
                    }
                    if (!HuffmanTable.Build(lengthTreeLengths, 249, 16, lengthTable))
                    {
                        break;
                    }

                    bool failed = false;

                    while (position < blockEnd)
                    {
                        int symbol = DecodeSymbol(mainTable, 16);
                        if (symbol < 0)
                        {
                            failed = true;
                            break;
                        }
                        if (symbol < 256)
                        {
                            output[position++] = (byte)symbol;
                        }
                        else
                        {
                            symbol -= 256;
                            // Main symbols above 255 hold a 3-bit length header in the low bits
                            // and the position slot above it. A header of 7 adds an extra value
                            // from the length tree. For example, symbol 303 gives slot 5 and
                            // length 7 + extra + 2.
                            int length = symbol % 8;
                            int slot = symbol / 8;
                            uint distance;
                            if (length == 7)
                            {
                                int extraLength = DecodeSymbol(lengthTable, 16);
                                if (extraLength < 0)
                                {
                                    failed = true;
                                    break;
                                }
                                length += extraLength;
                            }
                            length += 2;
                            // Slots 0 to 2 reuse recent distances. Choosing r1 or r2 swaps it with
                            // r0, since r0 is set to the chosen distance below.
                            if (slot < 3)
                            {
                                if (slot == 0)
                                {
                                    distance = r0;
                                }
                                else if (slot == 1)
                                {
                                    distance = r1;
                                }
                                else
                                {
                                    distance = r2;
                                }

                                if (slot == 1)
                                {
                                    r1 = r0;
                                }
                                else if (slot == 2)
                                {
                                    r2 = r0;
                                }
                            }
                            else
                            {
                                int footer = footerBits[slot];
                                // Subtracting 2 makes slot 3 mean distance 1 and slot 4 mean
                                // distance 2 or 3.
                                distance = (uint)(positionBase[slot] - 2);
                                // In aligned blocks, a footer of 3 or more bits is read as
                                // verbatim high bits plus the low 3 bits from the aligned tree.
                                if (blockType == 2 && footer >= 3)
                                {
                                    distance += (uint)(ReadBits(footer - 3) << 3);
                                    int aligned = DecodeSymbol(alignedTable, 7);
                                    if (aligned < 0)
                                    {
                                        failed = true;
                                        break;
                                    }
                                    distance += (uint)aligned;
                                }
                                else
                                {
                                    distance += (uint)ReadBits(footer);
                                }
                                r2 = r1;
                                r1 = r0;
                            }
                            r0 = distance;
                            // The distance cannot exceed the bytes written since outputOffset. The
                            // byte-by-byte copy repeats patterns when the ranges overlap and is
                            // clipped at the output end.
                            if (overrun || distance > (uint)(position - outputOffset))
                            {
                                failed = true;
                                break;
                            }
                            for (int copyEnd = position + Math.Min(length, end - position); position < copyEnd; position++)
                            {
                                output[position] = output[position - (int)distance];
                            }
                        }
                    }

                    if (failed)
                    {
                        break;
                    }
                }
            }
            // The translation also runs when decoding stopped early, covering only the bytes
            // actually produced.
            TranslateE8(output, outputOffset, position - outputOffset);
            inputBuffer = null;
            return position - outputOffset;
        }

        /// <summary>
        /// Reads 20 four-bit pretree lengths, then decodes lengths with pretree codes. Codes 0 to
        /// 16 are deltas, new = (old - code) mod 17. Code 17 writes 4 to 19 zeros, and code 18
        /// writes 20 to 51 zeros. Code 19 writes 4 or 5 copies of a value delta-coded by the next
        /// pretree symbol. Every run is clipped to the range.
        /// </summary>
        private bool ReadLengths(byte[] lengths, int start, int count)
        {
            for (var i = 0; i < 20; i++)
            {
                this.pretreeLengths[i] = (byte)this.ReadBits(4);
            }

            if (overrun || !HuffmanTable.Build(this.pretreeLengths, 20, 15, this.pretreeTable))
            {
                return false;
            }

            var position = start;
            var end = start + count;

            while (position < end)
            {
                var code = this.DecodeSymbol(pretreeTable, 15);

                if (code < 0)
                {
                    return false;
                }

                if (code < 17)
                {
                    lengths[position] = DeltaLength(lengths[position], code);

                    ++position;
                    continue;
                }

                int run;
                byte value = 0;
                if (code == 17)
                {
                    run = 4 + this.ReadBits(4);
                }
                else if (code == 18)
                {
                    run = 20 + this.ReadBits(5);
                }
                else
                {
                    run = 4 + this.ReadBits(1);
                    var deltaCode = this.DecodeSymbol(pretreeTable, 15);

                    if (deltaCode < 0 || deltaCode > 17)
                    {
                        return false;
                    }

                    value = DeltaLength(lengths[position], deltaCode);
                }

                run = Math.Min(run, end - position);
                lengths.AsSpan(position, run).Fill(value);
                position += run;
            }

            return !overrun;
        }

        /// <summary>
        /// For example, a previous length of 3 with code 5 gives -2 + 17 = 15.
        /// </summary>
        private static byte DeltaLength(int previous, int code)
        {
            var value = previous - code;
            return (byte)((value < 0) ? (value + 17) : value);
        }

        /// <summary>
        /// Peeks the top bits of the buffer to index the table. Each entry packs the code length in
        /// its low 5 bits and the symbol above them, and a length of 0 means no code matches, so -1
        /// is returned.
        /// </summary>
        private int DecodeSymbol(ushort[] table, int bits)
        {
            this.EnsureBits(bits);
            var entry = (int)table[(int)(this.bitBuffer >> (32 - bits))];
            var length = entry & 31;
            if (length == 0)
            {
                return -1;
            }
            this.ConsumeBits(length);
            if (this.overrun)
            {
                return -1;
            }
            return entry >> 5;
        }

        private int ReadBits(int count)
        {
            if (count == 0)
            {
                return 0;
            }
            this.EnsureBits(count);
            var value = this.bitBuffer >> (32 - count);
            this.ConsumeBits(count);
            return (int)value;
        }

        /// <summary>
        /// Loads 16-bit little-endian words into the top of the 32-bit buffer: one word normally,
        /// or two when 17 bits are requested from an empty buffer. Without enough input, the buffer
        /// is topped up with zero bits and overrunBits counts them. ConsumeBits sets overrun once
        /// consumption eats into that padding.
        /// </summary>
        private void EnsureBits(int count)
        {
            if (this.bitCount >= count)
            {
                return;
            }
            if (this.inputEnd - this.inputPosition >= 2)
            {
                this.bitBuffer |= (this.inputBuffer[this.inputPosition] | (uint)this.inputBuffer[this.inputPosition + 1] << 8) << (16 - this.bitCount);
                this.inputPosition += 2;
                this.bitCount += 16;
                if (count != 17 || this.bitCount != 16)
                {
                    return;
                }
                if (this.inputEnd - this.inputPosition >= 2)
                {
                    this.bitBuffer |= this.inputBuffer[this.inputPosition] | (uint)this.inputBuffer[this.inputPosition + 1] << 8;
                    this.inputPosition += 2;
                    this.bitCount = 32;
                    return;
                }
            }
            this.overrunBits += 32 - this.bitCount;
            this.bitCount = 32;
        }

        private void ConsumeBits(int count)
        {
            this.bitBuffer <<= count;
            this.bitCount -= count;
            if (this.bitCount < this.overrunBits)
            {
                this.overrun = true;
            }
        }

        /// <summary>
        /// Scans for 0xE8 bytes, skipping the last 10 bytes, and rewrites the 32-bit operand after
        /// each one. Values in [0, 12000000) become value minus position, and negative values of at
        /// least minus position get 12000000 added. For example, value 500 at position 100 becomes
        /// 400. The 4 operand bytes are skipped.
        /// </summary>
        private static void TranslateE8(byte[] data, int offset, int length)
        {
            var limit = offset + length - 10;
            var i = offset;
            while (i < limit)
            {
                if (data[i] == 232)
                {
                    var currentPosition = i - offset;
                    var target = data.AsSpan(i + 1, 4);
                    var value = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(target);

                    if (value >= 0)
                    {
                        if (value < TranslationSize)
                        {
                            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(target, value - currentPosition);
                        }
                    }
                    else if (value >= -currentPosition)
                    {
                        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(target, value + TranslationSize);
                    }

                    i += 4;
                }
                i += 1;
            }
        }

        private const int TranslationSize = 12000000;

        private static readonly int[] footerBits;
        private static readonly int[] positionBase;

        private readonly byte[] pretreeLengths = new byte[20];
        private readonly byte[] alignedLengths = new byte[8];
        /// <summary>
        /// Indexed by a 16-bit peek, so 2^16 entries; the pretree and aligned tables likewise have
        /// 2^15 and 2^7 entries.
        /// </summary>
        private readonly ushort[] mainTable = new ushort[65536];
        private readonly ushort[] lengthTable = new ushort[65536];
        private readonly ushort[] pretreeTable = new ushort[32768];
        private readonly ushort[] alignedTable = new ushort[128];

        private readonly int windowBits;
        private readonly int mainTreeSize;
        private readonly byte[] mainTreeLengths;
        private readonly byte[] lengthTreeLengths;

        private byte[] inputBuffer;
        private int inputPosition;
        private int inputEnd;
        private uint bitBuffer;
        private int bitCount;
        private int overrunBits;
        private bool overrun;
    }
}
