/*
 * Validates a layered-image header, decodes a preview, and works out the length of a recovered
 * file by walking the file's sections. TryParseHeader is the shared gate: Identify uses it to pick
 * a descriptor by version, and Decode and ParseImageInfo call it before anything else. Recover
 * wraps the disk in a SourceStream at the item's TotalBytes offset and hands it to ParseImageInfo,
 * which fills size and dimensions. ParseFileLength then hops from section to section by their
 * length fields and, for compressed image data, either sums a table of row sizes or inflates a
 * zlib stream to find where it ends. Any structural mismatch makes the length 0.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    public class PhotoshopFormat : FormatHandler
    {
        /// <summary>
        /// Color mode data longer than this 1 MiB makes ParseFileLength give up with length 0.
        /// </summary>
        private const long MaxModeDataSize = 1048576;

        private const int Adler32ModPeriod = 5552;

        /// <summary>
        /// Adler-32 sums are kept modulo 65521, the largest prime below 65536.
        /// </summary>
        private const uint AdlerModulus = 65521;

        public PhotoshopFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), new List<string>
            {
                Messages.uD(),
                Messages.ud()
            }));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), Messages.uE()));
        }

        public override FormatDescriptor? Identify(
            byte[] bytes,
            DiskReader reader,
            long fileSize)
        {
            if (!TryParseHeader(bytes, out var psdInfo))
            {
                return null;
            }

            // Version 2 headers (IsLargeFormat) map to the second descriptor, version 1 headers to
            // the first.
            return Descriptors()[psdInfo.IsLargeFormat ? 1 : 0];
        }

        private static bool TryParseHeader(byte[] bytes, out PsdHeader info)
        {
            info = default;

            // 26 bytes are needed to reach the 2-byte mode field at offset 24; fields are
            // big-endian, and bytes 6 through 11 are never read.
            if (bytes.Length < 8 + 18
                || bytes[0] != '8' || bytes[1] != 'B'
                || bytes[2] != 'P' || bytes[3] != 'S')
            {
                return false;
            }

            var span = bytes.AsSpan();
            int version         = BinaryPrimitives.ReadUInt16BigEndian(span[4..]);
            int colorChannels   = BinaryPrimitives.ReadUInt16BigEndian(span[12..]);
            uint rows           = BinaryPrimitives.ReadUInt32BigEndian(span[14..]);
            uint columns        = BinaryPrimitives.ReadUInt32BigEndian(span[18..]);
            int depth           = BinaryPrimitives.ReadUInt16BigEndian(span[22..]);
            int mode            = BinaryPrimitives.ReadUInt16BigEndian(span[24..]);

            if (version != 1 && version != 2)
            {
                return false;
            }

            if (rows < 1 || columns < 1 || rows > 300000 || columns > 300000)
            {
                return false;
            }

            if (depth != 1 && depth != 8 && depth != 16 && depth != 32)
            {
                return false;
            }

            // Each mode value maps to the fewest channels it may have, and unlisted values give
            // -1, which fails the check below; for example mode 3 with 2 channels is rejected,
            // while mode 4 with 5 channels passes.
            int minChannels = mode switch
            {
                0 or 1 or 2 or 7 or 8 => 1,
                3 or 9 => 3,
                4 => 4,
                _ => -1,
            };

            // The channel count is also capped at 56.
            if (minChannels < 0 || colorChannels < minChannels || colorChannels > 56)
            {
                return false;
            }

            // Columns go into the Height slot and rows into Width, so PsdHeader.Height carries the
            // column count and Width the row count throughout this class.
            info = new PsdHeader(version, colorChannels, (int)columns, (int)rows, depth);
            return true;
        }

        public override void Decode(
            Stream stream,
            ref Image thumbnail,
            ref string suggestedName,
            ref LoadStatus quality,
            PropertyWriter propertyList,
            bool isUpdate)
        {
            thumbnail = null;
            quality = LoadStatus.Image;
            var header = new byte[8 + 18];
            // The header is read only to fill properties; a short read or failed check skips them,
            // and the stream is still handed to PsdReader.
            if (stream.ReadAtLeast(header, header.Length, false) == header.Length
                && TryParseHeader(header, out var info))
            {
                ExtractPropertyInfo(info, propertyList);
            }

            // Rewinds because the header read advanced the stream and PsdReader.Load is given the
            // file from its start.
            stream.Seek(0, SeekOrigin.Begin);
            ImageData psd = PsdReader.Load(stream, default(PsdImageSource));
            thumbnail = ImageFactory.FromImageData(psd);
        }

        public override void Recover(
            DiskReader reader,
            FileItem item)
        {
            // The SourceStream starts at the item's TotalBytes offset, so positions inside
            // ParseImageInfo are relative to the file's start; the results land in Size,
            // SortOrder2 and IconIndex.
            using var fileStream = new SourceStream(reader, item.TotalBytes);
            ParseImageInfo(
                fileStream,
                ref item.Size,
                ref item.SortOrder2,
                ref item.IconIndex,
                new PropertyWriter());
        }

        public void ParseImageInfo(
            Stream stream,
            ref long length,
            ref int imageDocWidth,
            ref int imageDocHeight,
            PropertyWriter propertyList)
        {
            // Length is zeroed first so every early return and every caught exception reports 0.
            length = 0L;
            var header = new byte[8 + 18];
            if (stream.ReadAtLeast(header, header.Length, false) < header.Length
                || !TryParseHeader(header, out var info))
            {
                return;
            }

            // Because PsdHeader.Height holds columns, the column count goes to the width output
            // and the row count to the height output.
            imageDocWidth = info.Height;
            imageDocHeight = info.Width;
            ExtractPropertyInfo(info, propertyList);

            try
            {
                // EndOfStreamException from LoadIntoBuffer and PassThroughZipArchive is an
                // IOException, and ZLibStream reports corrupt data with InvalidDataException, so
                // truncated or damaged files are logged with length left at 0.
                length = ParseFileLength(stream, info);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException)
            {
                EndianConverter.Log(Messages.ue()
                    + (info.IsLargeFormat ? Messages.uE() : Messages.uD())
                    + Messages.qb() + exception.Message);
            }
        }

        private static void ExtractPropertyInfo(PsdHeader info, PropertyWriter propertyList)
        {
            propertyList?.Add(Localizer.Translate(Messages.Oo()), info.Height.ToString());
            propertyList?.Add(Localizer.Translate(Messages.OP()), info.Width.ToString());
            propertyList?.Add(Localizer.Translate(Messages.Op()), (info.Depth * info.Channels).ToString());
        }

        private static long ParseFileLength(Stream stream, PsdHeader info)
        {
            byte[] readBuffer = new byte[8];

            // Version 2 stores the later section lengths in 8 bytes, version 1 in 4.
            int longLengthSize = info.Version == 2 ? 8 : 4;
            
            long fileLength = stream.Length;

            // Offset 26 is the first byte after the fixed header.
            long pos = 26;
            long modeDataSize = ReadUInt32BigEndian(stream, pos, readBuffer);
            if (modeDataSize > MaxModeDataSize)
            {
                return 0;
            }

            // Each length field excludes itself, so the next field sits 4 bytes plus the section
            // length further on.
            pos += 4 + modeDataSize;
            long paletteSize = ReadUInt32BigEndian(stream, pos, readBuffer);
            pos += 4;
            // A section longer than what remains of the stream ends the walk with 0.
            if (paletteSize > fileLength - pos)
            {
                return 0;
            }

            if (paletteSize > 0)
            {
                // A non-empty second section must be at least 12 bytes and start with one of the
                // signatures LookForValidSignature accepts.
                if (paletteSize < 12 || !LookForValidSignature(stream, pos, readBuffer))
                {
                    return 0;
                }
            }

            pos += paletteSize;
            // A 64-bit length above long.MaxValue is clamped by ReadIntegerFromStream, so the
            // remaining-bytes test below still rejects it.
            long resourceSectionSize = ReadIntegerFromStream(stream, pos, info.IsLargeFormat, readBuffer);
            pos += longLengthSize;
            if (resourceSectionSize > fileLength - pos)
            {
                return 0;
            }

            if (resourceSectionSize > 0)
            {
                // The first length stored inside a non-empty section must fit within the section
                // minus that length field, which cross-checks the outer length.
                if (resourceSectionSize < longLengthSize || ReadIntegerFromStream(stream, pos, info.IsLargeFormat, readBuffer) > resourceSectionSize - longLengthSize)
                {
                    return 0;
                }
            }

            pos += resourceSectionSize;
            long layerInfoSectionSize = ReadIntegerFromStream(stream, pos, info.IsLargeFormat, readBuffer);
            pos += longLengthSize;
            if (layerInfoSectionSize > fileLength - pos)
            {
                return 0;
            }

            if (layerInfoSectionSize > 0)
            {
                if (layerInfoSectionSize < longLengthSize || ReadIntegerFromStream(stream, pos, info.IsLargeFormat, readBuffer) > layerInfoSectionSize - longLengthSize)
                {
                    return 0;
                }
            }

            pos += layerInfoSectionSize;
            // Code 0 is taken as uncompressed data of exact size, 1 as a row-size table followed
            // by rows, 2 and 3 as a zlib stream, and anything else fails.
            int compression = ReadInt16FromStream(stream, pos, readBuffer);
            pos += 2;
            // Despite the name this is bytes per row, rounded up from bits: 100 columns at depth 8
            // give 100 bytes, at depth 1 give 13.
            long imageBitsPerRow = ((long)info.Height * info.Depth + 7) / 8;
            // One row per channel per image row: 3 channels and 50 rows give 150 channel rows, so
            // uncompressed data for the 100-column, depth 8 example is 15,000 bytes.
            long numberOfChannelRows = (long)info.Channels * info.Width;
            switch (compression)
            {
                case 0:
                    pos += numberOfChannelRows * imageBitsPerRow;
                    break;
                case 1:
                    long sizeSum = ParseRowSizes(
                        stream,
                        pos,
                        numberOfChannelRows,
                        imageBitsPerRow,
                        info.IsLargeFormat);
                    if (sizeSum < 0)
                    {
                        return 0;
                    }

                    // Skips the table itself, 2 bytes per entry (4 for version 2), plus the
                    // compressed rows it lists: 150 rows in version 1 add 300 bytes plus the sum.
                    pos += numberOfChannelRows * (info.IsLargeFormat ? 4 : 2) + sizeSum;
                    break;
                case 2:
                case 3:
                    // The uncompressed size caps the inflated output; a 0 from an oversized stream
                    // becomes the returned length, since 0 never exceeds fileLength.
                    pos = PassThroughZipArchive(stream, pos, numberOfChannelRows * imageBitsPerRow);
                    break;
                default:
                    return 0;
            }

            // A computed end past the stream's end means the data is truncated and yields 0.
            if (pos > fileLength)
            {
                return 0;
            }

            return pos;
        }

        private static long ParseRowSizes(
            Stream stream,
            long imageRowDataStart,
            long numberOfChannelRows,
            long maxExpectedInChannel,
            bool largeDocumentFormat)
        {
            int rowSizeByteLength = largeDocumentFormat ? 4 : 2;
            // Returns -1 when the whole table could not fit before the stream's end.
            if (numberOfChannelRows * rowSizeByteLength > stream.Length - imageRowDataStart)
            {
                return -1;
            }

            // No row may claim more than twice its uncompressed size plus 2: with 100-byte rows
            // the limit is 202.
            long maxValidRowSizeValue = (maxExpectedInChannel * 2) + 2;
            // The table is read in chunks of at most 64 KiB, which is 32,768 two-byte or 16,384
            // four-byte entries per pass.
            byte[] array = new byte[(int)Math.Min(numberOfChannelRows * rowSizeByteLength, 65536)];
            stream.Seek(imageRowDataStart, SeekOrigin.Begin);
            long rowSizesSum = 0;
            long readCount = 0;
            while (readCount < numberOfChannelRows)
            {
                // Each pass reads whole entries only, and the last pass takes whatever count
                // remains.
                int length = (int)Math.Min(numberOfChannelRows - readCount, array.Length / rowSizeByteLength);
                stream.ReadExactly(array, 0, length * rowSizeByteLength);
                for (int i = 0; i < length; i++)
                {
                    long rowDataSize = largeDocumentFormat
                        ? BinaryPrimitives.ReadUInt32BigEndian(array.AsSpan(i * 4))
                        : BinaryPrimitives.ReadUInt16BigEndian(array.AsSpan(i * 2));
                    if (rowDataSize > maxValidRowSizeValue)
                    {
                        return -1;
                    }

                    rowSizesSum += rowDataSize;
                }

                readCount += length;
            }

            return rowSizesSum;
        }

        private static long PassThroughZipArchive(
            Stream stream,
            long zipStreamStart,
            long maximumOutputSize)
        {
            // Throws rather than returning 0; ParseImageInfo catches it as an IOException.
            if (zipStreamStart >= stream.Length)
            {
                throw new EndOfStreamException();
            }

            stream.Seek(zipStreamStart, SeekOrigin.Begin);
            byte[] buffer = new byte[0x10000];
            // Adler-32 starts from s1 = 1 and s2 = 0 over the decompressed bytes.
            uint s1 = 1, s2 = 0;
            long decompressedTotal = 0;

            using (var zLibStream = new ZLibStream(stream, CompressionMode.Decompress, leaveOpen: true))
            {
                int read;
                while ((read = zLibStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    decompressedTotal += read;
                    // Returning 0 stops decompression as soon as output exceeds the expected image
                    // size, so a stream that inflates too far is rejected.
                    if (decompressedTotal > maximumOutputSize)
                    {
                        return 0;
                    }

                    Adler32ChecksumUpdate(buffer.AsSpan(0, read), ref s1, ref s2);
                }
            }

            // ZLibStream reads its input in buffered blocks, so the underlying position can lie
            // past the end of the compressed data; the trailer search below locates the real end.
            long endPosition = stream.Position;
            // Only the last 64 KiB before that position is searched, and never before the stream's
            // start.
            long searchWindowStart = Math.Max(zipStreamStart, endPosition - 0x10000); // 64 KB window
            byte[] trailerBuffer = new byte[endPosition - searchWindowStart];
            stream.Seek(searchWindowStart, SeekOrigin.Begin);
            stream.ReadExactly(trailerBuffer);
            // The checksum is packed with s2 in the high 16 bits, matching the big-endian order
            // used in the comparison below.
            uint expected = (s2 << 16) | s1;
            // Scans backwards so the match nearest the read position wins; the returned end lies
            // just past the 4 matching bytes.
            for (int i = trailerBuffer.Length - 4; i >= 0; i--)
            {
                if (BinaryPrimitives.ReadUInt32BigEndian(trailerBuffer.AsSpan(i)) == expected)
                {
                    return searchWindowStart + i + 4;
                }
            }

            // Without a match the read position itself is taken as the end.
            return endPosition;
        }

        /// <summary>
        /// Updates the running Adler-32 sums in place, so the caller can feed one buffer after
        /// another.
        /// </summary>
        private static void Adler32ChecksumUpdate(ReadOnlySpan<byte> data, ref uint s1, ref uint s2)
        {
            // Reduce modulo AdlerModuls every 5552 bytes to prevent overflow of uint32 arithmetic.
            while (data.Length > 0)
            {
                int length = Math.Min(data.Length, Adler32ModPeriod);
                var slice = data[..length];

                foreach (byte b in slice)
                {
                    s1 += b;
                    s2 += s1;
                }

                s1 %= AdlerModulus;
                s2 %= AdlerModulus;
                data = data[length..];
            }
        }

        /// <summary>
        /// Accepts the 4 bytes at offset if they equal any of five strings from Messages; a stream
        /// too short for them makes LoadIntoBuffer throw.
        /// </summary>
        private static bool LookForValidSignature(Stream stream, long offset, byte[] buffer)
        {
            LoadIntoBuffer(stream, offset, buffer, 4);
            string signature = System.Text.Encoding.ASCII.GetString(buffer, 0, 4);
            return signature == Messages.Si() || signature == Messages.Sj() || signature == Messages.uF()
                || signature == Messages.uf() || signature == Messages.uG();
        }

        private static void LoadIntoBuffer(Stream stream, long offset, byte[] buffer, int bytesToRead)
        {
            // Written as offset > Length - count rather than offset + count > Length; throws
            // EndOfStreamException when fewer than bytesToRead bytes remain.
            if (offset > stream.Length - bytesToRead)
            {
                throw new EndOfStreamException();
            }

            stream.Seek(offset, SeekOrigin.Begin);
            stream.ReadExactly(buffer, 0, bytesToRead);
        }

        /// <summary>
        /// Reads an unsigned 16-bit big-endian value, so results range from 0 to 65535.
        /// </summary>
        private static int ReadInt16FromStream(Stream s, long offset, byte[] buffer)
        {
            LoadIntoBuffer(s, offset, buffer, 2);
            return BinaryPrimitives.ReadUInt16BigEndian(buffer);
        }

        private static long ReadUInt32BigEndian(Stream s, long offset, byte[] buffer)
        {
            LoadIntoBuffer(s, offset, buffer, 4);
            return BinaryPrimitives.ReadUInt32BigEndian(buffer);
        }

        private static long ReadIntegerFromStream(Stream s, long offset, bool isLong, byte[] buffer)
        {
            if (!isLong)
            {
                return ReadUInt32BigEndian(s, offset, buffer);
            }

            LoadIntoBuffer(s, offset, buffer, 8);
            ulong temp = BinaryPrimitives.ReadUInt64BigEndian(buffer);
            // Values above long.MaxValue become long.MaxValue, so callers comparing with the
            // remaining bytes reject them instead of seeing a negative number.
            return temp <= 9223372036854775807L ? (long)temp : long.MaxValue;
        }

        private readonly record struct PsdHeader(
            int Version,
            int Channels,
            int Height,
            int Width,
            int Depth)
        {
            /// <summary>
            /// Only version 2 counts as large format; TryParseHeader accepts no version besides 1
            /// and 2.
            /// </summary>
            public bool IsLargeFormat => Version == 2;
        }
    }
}
