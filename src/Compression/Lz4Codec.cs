/*
 * Decodes LZ4-style sequences. Each token byte holds a literal length in its high four bits and a
 * match length in its low four; the value 15 means extra bytes follow, and each 255 among them
 * adds another. DecodeLz4Block works on spans, stops at the first inconsistency and returns how
 * many bytes it wrote. ReadLz4Frame reads a 4-byte little-endian length and passes it to
 * DecodeLz4Stream. That method pulls bytes from a BinaryReader into a MemoryStream until that many
 * input bytes are consumed, the reader's stream ends, or the optional output cap is reached.
 */
using System;
using System.IO;
using Imaging;

namespace Compression;

public class Lz4Codec
{
    public static int DecodeLz4Block(ReadOnlySpan<byte> source, Span<byte> destination, out bool incomplete)
    {
        // incomplete stays true unless the input ends exactly after a run of literals; every early
        // return leaves it true.
        incomplete = true;
        int sourcePosition = 0, destinationPosition = 0;
        while (sourcePosition < source.Length)
        {
            int token = source[sourcePosition];
            sourcePosition++;
            long literalLength = token >> 4;
            // Length 15 takes extra bytes: extension bytes 255 and 10 give 15 + 255 + 10 = 280.
            // Running out of input returns what was written so far.
            if (literalLength == 15)
            {
                int extra;
                do
                {
                    if (sourcePosition >= source.Length) return destinationPosition;
                    extra = source[sourcePosition];
                    sourcePosition++;
                    literalLength += extra;
                } while (extra == 255);
            }
            // A literal run longer than the remaining input or output space copies only what fits,
            // then stops.
            if (literalLength > source.Length - sourcePosition || literalLength > destination.Length - destinationPosition)
            {
                int available = (int)Math.Min(Math.Min(literalLength, source.Length - sourcePosition), destination.Length - destinationPosition);
                source.Slice(sourcePosition, available).CopyTo(destination.Slice(destinationPosition));
                return destinationPosition + available;
            }
            source.Slice(sourcePosition, (int)literalLength).CopyTo(destination.Slice(destinationPosition));
            sourcePosition += (int)literalLength;
            destinationPosition += (int)literalLength;
            if (sourcePosition == source.Length)
            {
                incomplete = false;
                return destinationPosition;
            }
            if (sourcePosition + 2 > source.Length) return destinationPosition;
            int matchOffset = source[sourcePosition] | source[sourcePosition + 1] << 8;
            sourcePosition += 2;
            // An offset of 0, or one reaching before the start of the output, ends decoding.
            if (matchOffset == 0 || matchOffset > destinationPosition) return destinationPosition;
            long matchLength = token & 15;
            if (matchLength == 15)
            {
                int extra;
                do
                {
                    if (sourcePosition >= source.Length) return destinationPosition;
                    extra = source[sourcePosition];
                    sourcePosition++;
                    matchLength += extra;
                } while (extra == 255);
            }
            // Match lengths carry an implicit 4, so token 0x52 gives 5 literals and a 6-byte
            // match.
            matchLength += 4;
            int copyLength = (int)Math.Min(matchLength, destination.Length - destinationPosition);
            int matchPosition = destinationPosition - matchOffset;
            // When the offset is smaller than the length, the source overlaps the bytes being
            // written. A byte-by-byte copy then repeats the pattern: offset 1 with length 6 writes
            // the last byte six more times.
            if (matchOffset >= copyLength)
            {
                destination.Slice(matchPosition, copyLength).CopyTo(destination.Slice(destinationPosition));
                destinationPosition += copyLength;
            }
            else
            {
                for (int index = 0; index < copyLength; index++) destination[destinationPosition++] = destination[matchPosition++];
            }
            // A match cut short by the end of destination ends decoding.
            if (copyLength < matchLength) return destinationPosition;
        }
        return destinationPosition;
    }

    public static byte[] ReadLz4Frame(BinaryReader reader, int maxLength = 0)
    {
        // Only the first four bytes of this buffer are used.
        byte[] sizeBytes = new byte[256];
        reader.Read(sizeBytes, 0, 4);
        long compressedLength = EndianConverter.ReadUInt32(sizeBytes, 0, EndianConverter.Endianness.LittleEndian);
        return DecodeLz4Stream(reader, compressedLength, maxLength);
    }

    static byte[] DecodeLz4Stream(BinaryReader reader, long compressedLength, long maxLength = 0)
    {
        long consumed = 0;
        using MemoryStream output = new();
        byte[] buffer = new byte[4096];
        while (consumed < compressedLength && reader.BaseStream.Position < reader.BaseStream.Length && (maxLength <= 0 || output.Length < maxLength))
        {
            byte token = reader.ReadByte();
            consumed++;
            int literalLength = token >> 4 & 15, matchLength = token & 15;
            if (literalLength == 15)
            {
                int extra;
                do
                {
                    extra = reader.ReadByte();
                    consumed++;
                    literalLength += extra;
                } while (extra == 255 && (literalLength > 0 && reader.BaseStream.Position < reader.BaseStream.Length));
            }
            if (literalLength > 0)
            {
                if (literalLength > buffer.Length) buffer = new byte[literalLength];
                reader.Read(buffer, 0, literalLength);
                // With a cap, only the literal bytes that fit below maxLength are written, though
                // all of them are counted as consumed.
                output.Write(buffer, 0, maxLength > 0 ? (int)Math.Min(literalLength, maxLength - output.Length) : literalLength);
                consumed += literalLength;
            }
            // Reaching the stated compressed length right after literals ends the stream, because
            // the last sequence carries no match.
            if (consumed >= compressedLength) break;
            reader.Read(buffer, 0, 2);
            consumed += 2;
            int matchOffset = buffer[0] | buffer[1] << 8;
            if (matchOffset == 0) break;
            if (matchLength == 15)
            {
                int extra;
                do
                {
                    extra = reader.ReadByte();
                    consumed++;
                    matchLength += extra;
                } while (extra == 255 && (matchLength > 0 && reader.BaseStream.Position < reader.BaseStream.Length));
            }
            matchLength += 4;
            // Match bytes are copied one at a time through the MemoryStream: seek back by the
            // offset, read one byte, return to the end and append it. This way overlapping matches
            // repeat correctly.
            for (; matchLength > 0 && (maxLength <= 0 || output.Length < maxLength); matchLength--)
            {
                long position = output.Position;
                output.Seek(-matchOffset, SeekOrigin.Current);
                int value = output.ReadByte();
                output.Seek(position, SeekOrigin.Begin);
                output.WriteByte((byte)value);
            }
        }
        return output.ToArray();
    }
}
