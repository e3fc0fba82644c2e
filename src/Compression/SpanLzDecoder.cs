/*
 * Decodes a byte-oriented LZ format in which each instruction is a match followed by up to three
 * trailing literals. The previous instruction's literal count (state) decides how the next opcode
 * below 16 is read. An optional two-byte prefix starting with 17 turns on a zero-run extension.
 * Every read and write is bounds-checked, and a short input or bad reference returns the bytes
 * produced so far. incomplete is cleared only by the end instruction: distance field 0, length 3,
 * at exactly the end of input.
 */
using System;

namespace Compression
{
    public static class SpanLzDecoder
    {
        public static int Decompress(ReadOnlySpan<byte> input, Span<byte> output, out bool incomplete)
        {
            incomplete = true;
            int inputPosition = 0;
            int outputPosition = 0;
            if (input.Length < 3)
            {
                return 0;
            }

            bool zeroRuns = false;

            // The prefix is honoured only when the input has at least 5 bytes, and a nonzero
            // second byte enables zero runs.
            if (input.Length >= 5 && input[0] == 17)
            {
                zeroRuns = input[1] != 0;
                inputPosition = 2;
            }

            int state;
            // A first byte above 17 is a literal run of byte - 17. state becomes that count,
            // capped at 4, where 4 marks a run of four or more literals.
            if (input[inputPosition] > 17)
            {
                int count = input[inputPosition++] - 17;
                if (!CopyLiterals(input, ref inputPosition, output, ref outputPosition, count))
                {
                    return outputPosition;
                }
                state = ((count < 4) ? count : 4);
            }
            else
            {
                state = 0;
            }

            while (inputPosition < input.Length)
            {
                int opcode = input[inputPosition++];
                long length;
                int distance;
                int trailingLiterals;
                int source;
                if (opcode < 16)
                {
                    // After a match with no trailing literals, an opcode below 16 is a literal run
                    // of opcode + 3. Opcode 0 extends the run: bytes 0, 0, 7 give 15 + 255 + 7 + 3
                    // = 280.
                    if (state == 0)
                    {
                        length = opcode;
                        if (opcode == 0 && !ReadExtendedLength(input, ref inputPosition, 15, out length))
                        {
                            return outputPosition;
                        }
                        if (!CopyLiterals(input, ref inputPosition, output, ref outputPosition, length + 3))
                        {
                            return outputPosition;
                        }
                        state = 4;
                        continue;
                    }
                    if (inputPosition >= input.Length)
                    {
                        return outputPosition;
                    }
                    // Right after literals, an opcode below 16 is a short match. For example,
                    // state 1, opcode 0x05 and next byte 0x10 give distance 1 + 1 + 64 = 66,
                    // length 2 and one trailing literal. After a run of four or more literals, the
                    // distance gains 2048 and the length is 3.
                    distance = 1 + (opcode >> 2) + (input[inputPosition++] << 2) + ((state == 4) ? 2048 : 0);
                    length = ((state == 4) ? 3 : 2);
                    trailingLiterals = opcode & 3;
                }
                else if (opcode >= 64)
                {
                    if (inputPosition >= input.Length)
                    {
                        return outputPosition;
                    }
                    // For example, opcode 0x6D with next byte 2 gives length 4, distance 1 + 3 +
                    // 16 = 20 and one trailing literal.
                    distance = 1 + ((opcode >> 2) & 7) + (input[inputPosition++] << 3);
                    length = (opcode >> 5) + 1;
                    trailingLiterals = opcode & 3;
                }
                else if (opcode >= 32)
                {
                    // Opcodes 32 to 63: length is the low 5 bits plus 2, extended when 0. A 16-bit
                    // little-endian word follows, giving distance (word >> 2) + 1 and the trailing
                    // literal count.
                    length = opcode & 31;
                    if (length == 0 && !ReadExtendedLength(input, ref inputPosition, 31, out length))
                    {
                        return outputPosition;
                    }
                    length += 2;
                    if (inputPosition + 2 > input.Length)
                    {
                        return outputPosition;
                    }
                    int word = input[inputPosition] | (input[inputPosition + 1] << 8);
                    inputPosition += 2;
                    distance = 1 + (word >> 2);
                    trailingLiterals = word & 3;
                }
                else
                {
                    if (inputPosition + 2 > input.Length)
                    {
                        return outputPosition;
                    }
                    int word = input[inputPosition] | (input[inputPosition + 1] << 8);
                    // Zero-run extension: opcode 24 to 31 with a word whose top 14 bits are all
                    // ones. A third byte supplies the high bits of the count, which is (opcode &
                    // 7) + (byte << 3) + 4.
                    if (zeroRuns && (word & 0xFFFC) == 65532 && (opcode & 0xF8) == 24)
                    {
                        if (inputPosition + 3 > input.Length)
                        {
                            return outputPosition;
                        }
                        int zeroCount = ((opcode & 7) | (input[inputPosition + 2] << 3)) + 4;
                        inputPosition += 3;
                        if (zeroCount > output.Length - outputPosition)
                        {
                            return outputPosition;
                        }
                        output.Slice(outputPosition, zeroCount).Clear();
                        outputPosition += zeroCount;
                        trailingLiterals = word & 3;
                        if (!CopyLiterals(input, ref inputPosition, output, ref outputPosition, trailingLiterals))
                        {
                            return outputPosition;
                        }
                        state = trailingLiterals;
                        continue;
                    }
                    length = opcode & 7;
                    if (length == 0)
                    {
                        if (!ReadExtendedLength(input, ref inputPosition, 7, out length) || inputPosition + 2 > input.Length)
                        {
                            return outputPosition;
                        }
                        word = input[inputPosition] | (input[inputPosition + 1] << 8);
                    }
                    length += 2;
                    inputPosition += 2;
                    // Opcodes 16 to 31: bit 3 of the opcode adds 16384, and 16384 more is added
                    // below. A distance field of 0 instead marks the end of the stream.
                    distance = ((opcode & 8) << 11) + (word >> 2);
                    trailingLiterals = word & 3;
                    if (distance == 0)
                    {
                        // Only an end instruction of length 3 that consumes the input exactly
                        // counts as a clean finish.
                        incomplete = length != 3 || inputPosition != input.Length;
                        return outputPosition;
                    }
                    distance += 16384;
                }
                // The source must lie inside the output already written, and the whole match must
                // fit in the remaining space.
                if (distance > outputPosition || length > output.Length - outputPosition)
                {
                    return outputPosition;
                }
                source = outputPosition - distance;
                // Non-overlapping matches are copied in bulk. Overlapping ones go byte by byte, so
                // a short distance repeats its bytes.
                if (distance >= length)
                {
                    output.Slice(source, (int)length).CopyTo(output.Slice(outputPosition));
                    outputPosition += (int)length;
                }
                else
                {
                    for (int i = 0; i < length; i++)
                    {
                        output[outputPosition++] = output[source++];
                    }
                }
                if (!CopyLiterals(input, ref inputPosition, output, ref outputPosition, trailingLiterals))
                {
                    return outputPosition;
                }
                state = trailingLiterals;
            }
            return outputPosition;
        }

        /// <summary>
        /// Each zero byte adds 255 to the base, and the first nonzero byte adds its value and ends
        /// the length. Returns false if input runs out first. A long keeps long zero chains from
        /// overflowing.
        /// </summary>
        private static bool ReadExtendedLength(ReadOnlySpan<byte> input, ref int inputPosition, int baseLength, out long length)
        {
            length = baseLength;
            while (inputPosition < input.Length && input[inputPosition] == 0)
            {
                length += 255L;
                inputPosition++;
            }
            if (inputPosition >= input.Length)
            {
                return false;
            }
            length += input[inputPosition++];
            return true;
        }

        /// <summary>
        /// Copies all count bytes or none. A count of 0 succeeds without touching anything.
        /// </summary>
        private static bool CopyLiterals(ReadOnlySpan<byte> input, ref int inputPosition, Span<byte> output, ref int outputPosition, long count)
        {
            if (count > input.Length - inputPosition || count > output.Length - outputPosition)
            {
                return false;
            }
            input.Slice(inputPosition, (int)count).CopyTo(output.Slice(outputPosition));
            inputPosition += (int)count;
            outputPosition += (int)count;
            return true;
        }
    }
}
