/*
 * Decodes an LZMA stream into a caller-supplied byte array using a binary range decoder with
 * adaptive 11-bit probabilities. Decode splits off a 13-byte header and passes the rest to
 * DecodeWithProperties. That method unpacks the property byte, resets every probability model and
 * the range coder in InitializeState, and then runs DecodeData. DecodeData chooses between
 * literals, new matches and repeated matches, and DecodeLiteral, DecodeDistance and the nested
 * length decoder all draw their bits through DecodeBit. The input and output arrays and their
 * positions are held in instance fields for the length of one call, so one instance can serve only
 * one call at a time.
 */
using System;

namespace Compression
{
    public sealed class LzmaDecoder
    {
        /// <summary>
        /// Returns the number of bytes written. incomplete stays true unless the stream ended as
        /// expected, and an input shorter than the 13-byte header yields 0.
        /// </summary>
        public int Decode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, out bool incomplete)
        {
            incomplete = true;

            if (inputLength < 13)
            {
                return 0;
            }

            // Bytes 5 to 12 hold the unpacked size. A negative value, such as -1 from eight 0xFF
            // bytes, means the size is unknown, and the stream must then end with an end marker.
            var unpackedSize = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(input.AsSpan(inputOffset + 5));

            return DecodeWithProperties(input.AsSpan(inputOffset, 5),
                input, inputOffset + 13, inputLength - 13, output, outputOffset, outputLength, unpackedSize, out incomplete);
        }

        public int DecodeWithProperties(ReadOnlySpan<byte> properties, byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, long unpackedSize, out bool incomplete)
        {
            incomplete = true;

            // The property byte packs lc + 9 * (lp + 5 * pb), so 225 (9 * 5 * 5) is the first
            // value out of range. Such a value returns 0 with incomplete still true.
            if (properties.Length < 5 || properties[0] >= 225) { return 0; }

            var propertyByte = properties[0];

            // Worked example: property byte 93 gives lc = 93 % 9 = 3 and a remainder of 10, so lp
            // = 10 % 5 = 0 and pb = 10 / 5 = 2.
            int literalContextBits = propertyByte % 9;
            int remainder = propertyByte / 9;
            int literalPositionBits = remainder % 5;
            int positionBits = remainder / 5;
            // The dictionary size is little-endian in bytes 1 to 4, and any smaller value is
            // raised to 4096.
            uint dictionarySize = Math.Max(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(properties.Slice(1)), 4096u);

            inputBuffer = input;
            inputPosition = inputOffset;
            inputEnd = inputOffset + inputLength;

            outputBuffer = output;
            outputStart = outputPosition = outputOffset;

            var hasSize = unpackedSize >= 0;
            // outputLimit caps writes at the smaller of the declared size and the room in the
            // output array. With an unknown size, only the room limits it.
            outputLimit = outputOffset + (int)(hasSize ? Math.Min(unpackedSize, outputLength) : outputLength);

            // LzmaDataException is thrown for malformed data from InitializeState, ReadByte or
            // DecodeDirectBits and is swallowed here. incomplete then stays true, and the bytes
            // already written are still counted in the result.
            try
            {
                InitializeState(literalContextBits, literalPositionBits);

                // incomplete is false only when DecodeData reports a proper end and no zero
                // padding past inputEnd was consumed along the way.
                incomplete = !DecodeData(literalContextBits, literalPositionBits, positionBits, dictionarySize, hasSize ? unpackedSize : -1) || inputPosition > inputEnd;
            }
            catch (LzmaDataException)
            {
            }
            finally
            {
                // Drops the references to the caller's arrays on every exit path, including after
                // an exception.
                inputBuffer = Array.Empty<byte>();
                outputBuffer = Array.Empty<byte>();
            }

            return this.outputPosition - this.outputStart;
        }

        /// <summary>
        /// The literal table holds 768 probabilities for each lc+lp context. Because + binds
        /// tighter than &lt;&lt;, the shift is 768 &lt;&lt; (lc + lp), so lc = 3, lp = 0 gives 6144
        /// entries. The array is reallocated only when that size changes.
        /// </summary>
        private void InitializeState(int literalContextBits, int literalPositionBits)
        {
            var literalSize = 768 << literalContextBits + literalPositionBits;

            if (literalProbabilities.Length != literalSize)
            {
                literalProbabilities = new ushort[literalSize];
            }

            // 1024 is half of the 2048 scale used by DecodeBit, which means even odds for every
            // bit.
            literalProbabilities.AsSpan().Fill((ushort)1024);

            foreach (var probabilities in new ushort[][] { positionSlotProbabilities, positionProbabilities, alignProbabilities, isMatchProbabilities, isRepProbabilities, isRepG0Probabilities, isRepG1Probabilities, isRepG2Probabilities, isRep0LongProbabilities })
            {
                probabilities.AsSpan().Fill((ushort)1024);
            }

            matchLengthDecoder.Init();
            repeatLengthDecoder.Init();

            // The range coder starts with the full range. Five bytes are read: the first must be
            // zero and the other four fill code.
            range = uint.MaxValue;
            code = 0u;

            var firstByte = ReadByte();

            for (var i = 0; i < 4; ++i)
            {
                code = (code << 8) | ReadByte();
            }

            // A nonzero first byte, or code equal to the full range, rejects the stream before any
            // output is written.
            if (firstByte != 0 || code == range)
            {
                throw new LzmaDataException();
            }
        }

        /// <summary>
        /// Returns true only when the declared size is reached with code at 0, or when an end
        /// marker arrives at a valid point. state (0 to 11) records the kinds of recent packets,
        /// and rep0 to rep3 are the last four distances, each stored as distance minus one.
        /// </summary>
        private bool DecodeData(int literalContextBits, int literalPositionBits, int positionBits, uint dictionarySize, long unpackedSize)
        {
            int state = 0;
            uint rep0 = 0u, rep1 = 0u, rep2 = 0u, rep3 = 0u;
            var positionMask = (1 << positionBits) - 1;
            var literalPositionMask = (1 << literalPositionBits) - 1;
            var hasSize = unpackedSize >= 0;

            while (true)
            {
                // ReadByte lets inputPosition move past inputEnd while it returns zero padding, so
                // being past the end here means the input was truncated.
                if (inputPosition > inputEnd)
                {
                    return false;
                }

                long written = outputPosition - this.outputStart;

                // With a known size, the stream counts as finished only when the range coder's
                // code has also drained to 0.
                if (hasSize && written == unpackedSize && code == 0)
                {
                    return true;
                }

                // A full output is a failure when the size is unknown or not yet reached. If the
                // declared size is reached but code is nonzero, the loop goes on, so that a
                // following end marker can still be accepted.
                if (outputPosition == outputLimit)
                {
                    if (!hasSize || written < unpackedSize)
                    {
                        return false;
                    }
                }

                // positionState holds the low pb bits of the byte count. For example, pb = 2 with
                // 13 bytes written gives 1.
                int positionState = (int)written & positionMask;

                // isMatch is indexed by state * 16 + positionState, which is why that table has 12
                // * 16 = 192 entries.
                if (DecodeBit(isMatchProbabilities, (state << 4) + positionState) == 0)
                {
                    if (outputPosition == outputLimit)
                    {
                        return false;
                    }

                    DecodeLiteral(state, rep0, literalContextBits, literalPositionMask);

                    // State after a literal: states 0 to 3 go to 0, states 4 to 9 drop by 3, and
                    // states 10 to 11 drop by 6.
                    state = state < 4 ? 0 : (state < 10 ? state - 3 : state - 6);

                    continue;
                }

                int length;

                if (DecodeBit(isRepProbabilities, state) != 0)
                {
                    // A repeated match copies from earlier output, so at least one byte must
                    // already be written.
                    if (outputPosition == outputLimit || outputPosition == outputStart)
                    {
                        return false;
                    }

                    if (DecodeBit(isRepG0Probabilities, state) == 0)
                    {
                        // A zero bit here means a short rep: it copies one byte from distance rep0
                        // and decodes no length.
                        if (DecodeBit(isRep0LongProbabilities, (state << 4) + positionState) == 0)
                        {
                            state = state < 7 ? 9 : 11;
                            outputBuffer[outputPosition] = outputBuffer[outputPosition - (long)rep0 - 1];
                            ++outputPosition;
                            continue;
                        }
                    }
                    else
                    {
                        // Choosing rep1, rep2 or rep3 moves it to the front and shifts the ones
                        // before it down. For example, choosing rep2 gives rep0 = old rep2, rep1 =
                        // old rep0 and rep2 = old rep1.
                        uint distance;
                        if (DecodeBit(isRepG1Probabilities, state) == 0)
                        {
                            distance = rep1;
                        }
                        else
                        {
                            if (DecodeBit(isRepG2Probabilities, state) == 0)
                            {
                                distance = rep2;
                            }
                            else
                            {
                                distance = rep3;
                                rep3 = rep2;
                            }

                            rep2 = rep1;
                        }

                        rep1 = rep0;
                        rep0 = distance;
                    }

                    length = repeatLengthDecoder.Decode(this, positionState);

                    state = state < 7 ? 8 : 11;
                }
                else
                {
                    // A new match pushes the distance history down one place and drops the old
                    // rep3.
                    rep3 = rep2;
                    rep2 = rep1;
                    rep1 = rep0;

                    length = matchLengthDecoder.Decode(this, positionState);

                    state = state < 7 ? 7 : 10;
                    // DecodeDistance receives the length before the +2 adjustment at the end of
                    // the loop.
                    rep0 = DecodeDistance(length);

                    // A distance value of 0xFFFFFFFF is the end marker. It is accepted only if
                    // code is 0 and, when the size is known, every declared byte has been written.
                    if (rep0 == uint.MaxValue)
                    {
                        return code == 0 && (!hasSize || outputPosition - this.outputStart == unpackedSize);
                    }

                    // rep0 is the distance minus one, so rep0 < written keeps the source inside
                    // the output produced so far. It must also fall inside the dictionary.
                    if (outputPosition == outputLimit || rep0 >= dictionarySize || rep0 >= outputPosition - this.outputStart)
                    {
                        return false;
                    }
                }

                // Match lengths are coded as offsets from the minimum length of 2.
                length += 2;

                // The copy is clipped at outputLimit, and a clipped copy ends the loop with false.
                // The copy runs byte by byte, so overlapping sources repeat a pattern: rep0 = 0
                // repeats the last byte length times.
                var count = Math.Min(length, outputLimit - outputPosition);
                int source = outputPosition - (int)rep0 - 1;

                for (var i = 0; i < count; ++i)
                {
                    outputBuffer[outputPosition++] = outputBuffer[source++];
                }

                if (count < length)
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// The context combines the low lp bits of the output position with the top lc bits of the
        /// previous byte; the shift is previousByte &gt;&gt; (8 - lc). For example, lc = 3, lp = 0
        /// and a previous byte of 0xE5 give context 7 and offset 5376. At the start of the output
        /// the previous byte counts as 0.
        /// </summary>
        private void DecodeLiteral(int state, uint rep0, int literalContextBits, int literalPositionMask)
        {
            int previousByte;

            if (outputPosition <= this.outputStart)
            {
                previousByte = 0;
            }
            else
            {
                previousByte = outputBuffer[outputPosition - 1];
            }

            var context = (((outputPosition - this.outputStart) & literalPositionMask) << literalContextBits) + (previousByte >> 8 - literalContextBits);

            var offset = 768 * context;
            int symbol = 1;

            // After a match (state 7 or above), bits are decoded against the byte at distance
            // rep0, using the sub-table at offset 256 or 512 chosen by that byte's bit. Once a
            // decoded bit differs from the match bit, the loop below finishes in plain mode.
            if (state >= 7)
            {
                int matchByte = outputBuffer[outputPosition - (long)rep0 - 1];

                do
                {
                    int matchBit = (matchByte >> 7) & 1;
                    matchByte <<= 1;
                    var bit = DecodeBit(literalProbabilities, offset + ((1 + matchBit) << 8) + symbol);
                    symbol = (symbol << 1) | bit;

                    if (matchBit != bit)
                    {
                        break;
                    }
                } while (symbol < 256);
            }

            // symbol starts at 1 and gains one bit per step, so after eight bits it lies in 256 to
            // 511, and subtracting 256 leaves the byte.
            while (symbol < 256)
            {
                symbol = (symbol << 1) | DecodeBit(literalProbabilities, offset + symbol);
            }

            outputBuffer[outputPosition++] = (byte)(symbol - 256);
        }

        /// <summary>
        /// The length (0 or more, capped at 3) selects one of four 64-entry slot trees. Slots 0 to
        /// 3 are the value itself. Higher slots use base (2 | low bit) &lt;&lt; directBits plus
        /// extra bits. For example, slot 9 has 3 extra bits on base 24, decoded in reverse from
        /// positionProbabilities starting at index 15. From slot 14 on, the upper extra bits are
        /// direct and the low 4 come from the align tree.
        /// </summary>
        private uint DecodeDistance(int length)
        {
            var lengthState = Math.Min(length, 3);

            var positionSlot = BitTreeDecode(positionSlotProbabilities, lengthState << 6, 6);

            if (positionSlot < 4)
            {
                return (uint)positionSlot;
            }

            var directBits = (positionSlot >> 1) - 1;
            var distance = (uint)((2 | (positionSlot & 1)) << directBits);

            if (positionSlot < 14)
            {
                distance += (uint)ReverseBitTreeDecode(positionProbabilities, (int)distance - positionSlot, directBits);
            }
            else
            {
                distance += DecodeDirectBits(directBits - 4) << 4;
                distance += (uint)ReverseBitTreeDecode(alignProbabilities, 0, 4);
            }

            return distance;
        }

        /// <summary>
        /// Past the end of input, returns zero bytes but still advances inputPosition, so callers
        /// can detect truncation. After 16 such bytes it throws.
        /// </summary>
        private byte ReadByte()
        {
            if (inputPosition < inputEnd)
            {
                return inputBuffer[inputPosition++];
            }

            var nextPosition = inputPosition + 1;
            inputPosition = nextPosition;

            if (nextPosition > inputEnd + 16)
            {
                throw new LzmaDataException();
            }

            return 0;
        }

        /// <summary>
        /// Keeps range at 2^24 or more by shifting in one more input byte. It is called after every
        /// decoded bit.
        /// </summary>
        private void Normalize()
        {
            if (range < 0x1000000)
            {
                range <<= 8;
                code = (code << 8) | ReadByte();
            }
        }

        /// <summary>
        /// Splits the range in proportion to the probability of a 0, out of 2048. For example,
        /// range 0xFFFFFFFF with probability 1024 gives bound 0x7FFFFC00. The probability then
        /// moves 1/32 of the way toward the bit just seen.
        /// </summary>
        private int DecodeBit(ushort[] probabilities, int index)
        {
            var probability = (uint)probabilities[index];
            var bound = (range >> 11) * probability;

            int bit;

            if (code < bound)
            {
                probability += (2048 - probability) >> 5;
                range = bound;
                bit = 0;
            }
            else
            {
                probability -= probability >> 5;
                code -= bound;
                range -= bound;
                bit = 1;
            }

            probabilities[index] = (ushort)probability;

            Normalize();

            return bit;
        }

        /// <summary>
        /// Decodes equiprobable bits by halving the range each time. If subtracting the range makes
        /// code wrap (top bit set), mask becomes all ones: the range is added back and the bit is
        /// 0. Otherwise mask is 0 and the bit is 1. In result = (result &lt;&lt; 1) + mask + 1, the
        /// all-ones mask plus 1 wraps to 0.
        /// </summary>
        private uint DecodeDirectBits(int count)
        {
            uint result = 0;

            for (; count > 0; count--)
            {
                range >>= 1;
                code -= range;
                var mask = 0u - (code >> 31);
                code += range & mask;
                // code equal to range cannot come from valid data, so the stream is rejected.
                if (code == range)
                {
                    throw new LzmaDataException();
                }

                Normalize();

                result = (result << 1) + mask + 1;
            }

            return result;
        }

        /// <summary>
        /// Decodes bits most significant first, with symbol starting at 1 as a leading marker bit.
        /// For example, 3 bits 1, 0, 1 take symbol 1 → 3 → 6 → 13, and 13 - 8 = 5.
        /// </summary>
        private int BitTreeDecode(ushort[] probabilities, int offset, int bitCount)
        {
            int symbol = 1;
            for (int i = 0; i < bitCount; i++)
            {
                symbol = (symbol << 1) + DecodeBit(probabilities, offset + symbol);
            }

            return symbol - (1 << bitCount);
        }

        /// <summary>
        /// Walks the tree index the same way as BitTreeDecode but places each bit at a rising
        /// position. For example, bits 1, 1, 0 move the index 1 → 3 → 7 → 14 and give symbol 3.
        /// </summary>
        private int ReverseBitTreeDecode(ushort[] probabilities, int offset, int bitCount)
        {
            int index = 1;
            int symbol = 0;

            for (int i = 0; i < bitCount; i++)
            {
                int bit = DecodeBit(probabilities, offset + index);
                index = (index << 1) + bit;
                symbol |= bit << i;
            }

            return symbol;
        }

        /// <summary>
        /// Can exceed inputEnd by up to 16 after ReadByte pads with zeros.
        /// </summary>
        private int inputPosition;

        private int inputEnd;

        private uint range;

        private uint code;

        private int outputStart;

        private int outputPosition;

        private int outputLimit;

        private ushort[] literalProbabilities = Array.Empty<ushort>();

        /// <summary>
        /// 4 length states × 64 slot-tree entries.
        /// </summary>
        private readonly ushort[] positionSlotProbabilities = new ushort[256];
        /// <summary>
        /// Holds the reverse trees for slots 4 to 13, indexed from distance base minus slot.
        /// </summary>
        private readonly ushort[] positionProbabilities = new ushort[115];
        private readonly ushort[] alignProbabilities = new ushort[16];
        private readonly ushort[] isMatchProbabilities = new ushort[192];
        private readonly ushort[] isRepProbabilities = new ushort[12];
        private readonly ushort[] isRepG0Probabilities = new ushort[12];
        private readonly ushort[] isRepG1Probabilities = new ushort[12];
        private readonly ushort[] isRepG2Probabilities = new ushort[12];
        private readonly ushort[] isRep0LongProbabilities = new ushort[192];

        private readonly LenDecoder matchLengthDecoder = new();
        private readonly LenDecoder repeatLengthDecoder = new();

        private byte[] inputBuffer = Array.Empty<byte>();

        private byte[] outputBuffer = Array.Empty<byte>();

        /// <summary>
        /// Thrown only inside calls made within the try block of DecodeWithProperties and caught
        /// there, so it never reaches callers.
        /// </summary>
        private sealed class LzmaDataException : Exception
        {
        }

        /// <summary>
        /// Two choice bits select the low range (0 to 7) or mid range (8 to 15), each a 3-bit tree
        /// per position state (16 × 8 = 128 entries), or the high range (16 to 271) from one 8-bit
        /// tree. After the caller adds 2, lengths run from 2 to 273.
        /// </summary>
        private sealed class LenDecoder
        {
            private readonly ushort[] choice = new ushort[2];
            private readonly ushort[] lowCoder = new ushort[128];
            private readonly ushort[] midCoder = new ushort[128];
            private readonly ushort[] highCoder = new ushort[256];

            public void Init()
            {
                choice.AsSpan().Fill((ushort)1024);
                lowCoder.AsSpan().Fill((ushort)1024);
                midCoder.AsSpan().Fill((ushort)1024);
                highCoder.AsSpan().Fill((ushort)1024);
            }

            public int Decode(LzmaDecoder decoder, int positionState)
            {
                if (decoder.DecodeBit(choice, 0) == 0)
                {
                    return decoder.BitTreeDecode(lowCoder, positionState << 3, 3);
                }

                if (decoder.DecodeBit(choice, 1) == 0)
                {
                    return 8 + decoder.BitTreeDecode(midCoder, positionState << 3, 3);
                }

                return 16 + decoder.BitTreeDecode(highCoder, 0, 8);
            }
        }
    }
}
