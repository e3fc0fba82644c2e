/*
 * Rebuilds a chunked byte stream from a source laid out as an offset table followed by chunk data,
 * and writes the result to another stream. The constructor turns the window size into a
 * power-of-two chunk size, counts the chunks needed to cover length, and reads the table from the
 * stream's current position, so the stream must already sit at the table. WriteTo walks the chunks
 * in order. It copies a chunk as-is when its stored size equals its expected size, and otherwise
 * decompresses it with LzxDecoder for the 32K window or NibbleHuffmanDecoder for the others.
 * Unreadable or short chunks are zero-filled, counted and logged once.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Compression;
using Imaging;

namespace App.Headers
{
    public class BlockStreamReader : IDisposable
    {
        public BlockStreamReader(Stream stream, long length, BlockStreamReader.WindowSize windowSize)
        {
            this.stream = stream;
            this.length = length;
            this.windowSize = windowSize;
            // WindowBits returns 0 only for a value outside the four declared members, such as an
            // integer cast to the enum, and such a value is rejected here.
            int bits = BlockStreamReader.WindowBits(windowSize);
            if (bits == 0)
            {
                throw new ArgumentException(Framework.Messages.InvalidWindowSize() + windowSize.ToString());
            }
            this.chunkSize = 1 << bits;
            // Ceiling division by the chunk size, because the shift binds after the addition:
            // length 10000 with 12 bits (4096-byte chunks) gives (10000 + 4095) >> 12 = 3 chunks.
            this.chunkCount = unchecked((int)(length + (long)this.chunkSize - 1L >> bits));
            // Table entries widen to 8 bytes only when length exceeds what an unsigned 32-bit
            // offset can hold.
            int entrySize = (length > 4294967295L) ? 8 : 4;
            // The first chunk has no table entry because chunkOffsets[0] keeps its default of 0.
            // So 3 chunks with 4-byte entries need an 8-byte table, and zero chunks give an empty
            // table.
            this.tableSize = (long)Math.Max(0, this.chunkCount - 1) * (long)entrySize;
            this.chunkOffsets = new long[this.chunkCount];
            byte[] array = new byte[this.tableSize];
            // A short read is tolerated here; entries beyond the bytes actually read are marked
            // below instead of raising an error.
            int read = this.ReadFully(array, (int)this.tableSize);
            for (int i = 1; i < this.chunkCount; i++)
            {
                int position = (i - 1) * entrySize;
                if (position + entrySize > read)
                {
                    // -1 flags an entry missing from a truncated table, and WriteTo treats such a
                    // chunk as unreadable and zero-fills it.
                    this.chunkOffsets[i] = -1L;
                }
                else
                {
                    // Offsets are little-endian and relative to the end of the table, not to the
                    // start of the stream.
                    this.chunkOffsets[i] = ((entrySize == 8) ? ((long)BinaryPrimitives.ReadUInt64LittleEndian(array.AsSpan(position))) : ((long)((ulong)BinaryPrimitives.ReadUInt32LittleEndian(array.AsSpan(position)))));
                }
            }
        }

        /// <summary>
        /// The output length depends only on length and the requested count. Missing or damaged
        /// chunks become zeros instead of shortening the output, so later data keeps its position.
        /// </summary>
        public void WriteTo(Stream output, long DecompressedByteCount)
        {
            // A DecompressedByteCount of zero or less means the whole length; larger requests are
            // capped at length.
            long total = (DecompressedByteCount > 0L) ? Math.Min(DecompressedByteCount, this.length) : this.length;
            // Exactly one decoder is created, chosen by the same window test, so the branches
            // below see a single non-null decoder.
            NibbleHuffmanDecoder huffmanDecoder = (this.windowSize != BlockStreamReader.WindowSize.Window32K) ? new NibbleHuffmanDecoder() : null;
            LzxDecoder lzxDecoder = (this.windowSize == BlockStreamReader.WindowSize.Window32K) ? new LzxDecoder(this.chunkSize) : null;
            byte[] array = new byte[this.chunkSize];
            byte[] array2 = new byte[this.chunkSize];
            long streamLength = this.stream.Length;
            long written = 0L;
            int sparseCount = 0;
            int firstSparse = -1;
            for (int i = 0; i < this.chunkCount; i++)
            {
                if (written >= total)
                {
                    break;
                }
                // Every chunk expects a full chunkSize except the last: with length 10000 and
                // 4096-byte chunks, chunk 2 expects 10000 - 8192 = 1808 bytes.
                int expected = (int)Math.Min((long)this.chunkSize, this.length - (long)i * (long)this.chunkSize);
                long start = this.chunkOffsets[i];
                // A chunk ends where the next one begins; the last chunk runs to the end of the
                // source, measured past the table.
                long end = (i + 1 < this.chunkCount) ? this.chunkOffsets[i + 1] : (streamLength - this.tableSize);
                int produced = 0;
                // A chunk is read only when its offset is known, its stored span is non-empty and
                // it starts inside the source. Otherwise produced stays 0 and the chunk is
                // zero-filled.
                if (start >= 0L && end > start && this.tableSize + start < streamLength)
                {
                    this.stream.Seek(this.tableSize + start, SeekOrigin.Begin);
                    // The read is capped at chunkSize, so a stored span larger than a chunk cannot
                    // overrun the buffers.
                    int read = this.ReadFully(array, (int)Math.Min(end - start, (long)this.chunkSize));
                    // A stored span exactly as long as the expected output is taken as
                    // uncompressed data and copied directly.
                    if (end - start == (long)expected)
                    {
                        Buffer.BlockCopy(array, 0, array2, 0, read);
                        produced = read;
                    }
                    else if (lzxDecoder != null)
                    {
                        produced = lzxDecoder.Decompress(array, 0, read, array2, 0, expected);
                    }
                    else if (huffmanDecoder != null)
                    {
                        produced = huffmanDecoder.Decompress(array, 0, read, array2, 0, expected);
                    }
                }
                // Any shortfall, from a failed read or a decoder returning fewer bytes, is padded
                // with zeros so the output stays aligned. Only the index of the first such chunk
                // is kept for the log.
                if (produced < expected)
                {
                    Array.Clear(array2, produced, expected - produced);
                    if (sparseCount++ == 0)
                    {
                        firstSparse = i;
                    }
                }
                // The write is trimmed so that no more than total bytes reach output.
                int count = (int)Math.Min((long)expected, total - written);
                output.Write(array2, 0, count);
                written += (long)count;
            }
            if (sparseCount > 0)
            {
                EndianConverter.Log(Framework.Messages.SparseChunksStart() + sparseCount.ToString() + Framework.Messages.SparseChunksFirst() + firstSparse.ToString() + Framework.Messages.SparseChunksOf() + this.chunkCount.ToString() + Framework.Messages.SparseChunksEnd());
            }
        }

        /// <summary>
        /// Repeats Read until count bytes arrive or the stream reports end of data. It returns the
        /// number actually read, which may be less than count.
        /// </summary>
        private int ReadFully(byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = this.stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Does nothing; the stream passed to the constructor is not closed here.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Maps each window size to the base-two logarithm of its chunk size, from 4K→12 to 32K→15;
        /// any other value yields 0.
        /// </summary>
        public static int WindowBits(BlockStreamReader.WindowSize windowSize)
        {
            int result = 0;
            switch (windowSize)
            {
                case BlockStreamReader.WindowSize.Window4K:
                    result = 12;
                    break;
                case BlockStreamReader.WindowSize.Window8K:
                    result = 13;
                    break;
                case BlockStreamReader.WindowSize.Window16K:
                    result = 14;
                    break;
                case BlockStreamReader.WindowSize.Window32K:
                    result = 15;
                    break;
            }
            return result;
        }

        private readonly Stream stream;

        private readonly long length;

        private readonly BlockStreamReader.WindowSize windowSize;

        /// <summary>
        /// Chunk start positions relative to the end of the offset table; -1 marks an entry missing
        /// from a truncated table.
        /// </summary>
        private readonly long[] chunkOffsets;

        private readonly long tableSize;

        private readonly int chunkCount;

        private readonly int chunkSize;

        public enum WindowSize
        {
            Window4K,
            Window32K,
            Window8K,
            Window16K
        }
    }
}
