/*
 * Recognises archives by their 7-byte signature plus version bytes and measures recovered archives
 * by walking block headers. Identify accepts a zero at byte 6 or the 0x01 0x00 pair that
 * VersionMatch checks. Recover reads the same 8 bytes, sends the second form to
 * HandlePotentialRar5File and walks the first with fixed 7-byte headers. Both walks add each
 * block's length to item.Size and stop at a terminating block or at the first header that fails a
 * check. HandlePotentialRar5File reads variable-length integers through ReadVariableLength and
 * checks each header's CRC32 before counting it.
 */
using System;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    public class RarFormat : FormatHandler
    {
        public RarFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kX(), Messages.uj()));
        }

        public override FormatDescriptor? Identify(byte[] bytes, DiskReader reader, long fileSize)
        {
            FormatDescriptor? returnValue = null;
            if (bytes[0] == 'R')
            {
                if (bytes[1] == 'a' && bytes[2] == 'r' && bytes[3] == '!' && bytes[4] == 0x1a && bytes[5] == 0x07)
                {
                    // Two signature variants pass: byte 6 zero, or bytes 6 and 7 equal to 0x01 and
                    // 0x00.
                    if (bytes[6] == 0x00 || VersionMatch(bytes))
                    {
                        returnValue = Descriptors()[0];
                    }
                }
            }

            return returnValue;
        }

        private static bool VersionMatch(byte[] bytes) => bytes[6] == 0x01 && bytes[7] == 0x00;

        public override void Decode(Stream stream, ref Image thumbnail, ref string suggestedName, ref LoadStatus quality, PropertyWriter propertyList, bool isUpdate)
        {
            thumbnail = null;
            quality = LoadStatus.Image;
        }

        public override void Recover(DiskReader reader, FileItem item)
        {
            // Size starts at 0 so that an archive failing its first checks reports nothing.
            item.Size = 0;
            byte[] buffer = GetBuffer();

            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, 8);
            if (VersionMatch(buffer))
            {
                HandlePotentialRar5File(reader, item);
                return;
            }

            // Rewinds past the 8 bytes just read; the walk starts at the signature itself, whose 7
            // bytes parse as a block: 'R' and 'a' fill the CRC, 'r' (0x72) is the type and 0x07
            // 0x00 give header size 7, so nothing is skipped after it.
            reader.Seek(item.TotalBytes);
            while (true)
            {
                reader.Read(buffer, 0, 7);
                int current = 0;

                ushort CRC = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, current));
                current += 2;

                byte type = buffer[current++];

                ushort flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, current));
                current += 2;

                long size = 0;
                ushort headerSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, current));

                current += 2;
                size += headerSize;

                // The end block test runs before the type range check, since 0x7B lies outside
                // 0x72 to 0x7A; its 7 bytes are counted.
                if (type == 0x7B && CRC == 0x3DC4)
                {
                    item.Size += 7;
                    break;
                } //0x7B is the type for the end block, 0x3DC4 is the end block signature

                if (type < 0x72 || type > 0x7A)
                {
                    break;
                }

                // When bit 0x8000 of the flags is set, 4 more bytes give a size added to the
                // header size, and current grows to 11 because those bytes are already consumed.
                if ((flags & 0x8000) != 0)
                {
                    reader.Read(buffer, 0, 4);

                    uint additionalSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 0));
                    current += 4;

                    size += additionalSize;
                }

                // A header size of 0 with no added size would not advance, so it ends the walk.
                if (size <= 0)
                {
                    break;
                }

                item.Size += size;
                // Skips what remains of the block past the bytes already read: a 32-byte header
                // with 1,000 added bytes gives size 1,032 and a skip of 1,021.
                reader.Skip(size - current);
            }
        }

        private static void HandlePotentialRar5File(DiskReader reader, FileItem item)
        {
            using var fileStream = new SourceStream(reader, item.TotalBytes);
            // Headers start right after the 8 signature bytes.
            long headerStart = 8;

            var preLimitReadBuffer = new byte[16];
            while (headerStart + 7 <= fileStream.Length)
            {
                fileStream.Position = headerStart;

                // The 7 bytes hold a 4-byte CRC32 and the start of the variable-length header
                // size, of which at most 3 bytes fall within this read.
                if (fileStream.Read(preLimitReadBuffer, 0, 7) < 7)
                {
                    return;
                }

                uint crc = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(preLimitReadBuffer, 0));
                int current = 4;

                long headerSize = ReadVariableLength(preLimitReadBuffer, ref current);

                const long ExpectedRar5MaxHeaderSize = 1024 * 1024 * 2;

                // Also catches the -1 that ReadVariableLength returns for an unterminated value;
                // sizes above 2 MiB end the walk.
                if (headerSize < 2 || headerSize > ExpectedRar5MaxHeaderSize)
                {
                    break;
                }

                // A header running past the stream's end stops the walk with Size as counted so
                // far.
                if (headerStart + current + headerSize > fileStream.Length)
                {
                    return;
                }

                // The CRC covers the size field and the header it describes, so both are read
                // again starting 4 bytes after the header start.
                var blockBytesRead = new byte[current - 4 + headerSize];

                fileStream.Position = headerStart + 4;
                fileStream.ReadExactly(blockBytesRead, 0, blockBytesRead.Length);

                if (EndianConverter.Crc32(0u, blockBytesRead, 0, blockBytesRead.Length) != crc)
                {
                    return;
                }

                // Parsing resumes in the copied bytes just after the size field.
                int i = current - 4;
                long blockType = ReadVariableLength(blockBytesRead, ref i);
                long headerFlags = ReadVariableLength(blockBytesRead, ref i);

                if ((headerFlags & 0x0001) != 0)
                {
                    // The extra area size is read only to move past it; those bytes already lie
                    // inside headerSize, so it is not added anywhere.
                    _ = ReadVariableLength(blockBytesRead, ref i);
                } //Has Extra Field (dummy read for length)

                long dataLength = (headerFlags & 0x0002) != 0 ? ReadVariableLength(blockBytesRead, ref i) : 0; //Has Data Field

                // Types outside 1 to 5 end the walk with Size as counted so far.
                if (blockType is < 1 or > 5)
                {
                    break;
                }

                if (dataLength < 0)
                {
                    return;
                }

                // Type 4 zeroes Size and marks the item through SetBusy.
                if (blockType == 4)
                {
                    item.Size = 0;
                    item.SetBusy(true);
                    return;
                }

                // The next header follows the CRC, size field, header and data area: with a 1-byte
                // size field, a 10-byte header and no data, a block at 8 puts the next one at 23;
                // Size always equals the end of the last accepted block.
                headerStart += 4 + blockBytesRead.Length + dataLength;
                item.Size = headerStart;

                // Type 5 ends the walk after being counted.
                if (blockType == 5)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Decodes an integer stored 7 bits per byte, lowest group first, where a set high bit
        /// means another byte follows: 0x85 0x01 gives 5 + (1 &lt;&lt; 7) = 133. Returns -1 if the
        /// buffer ends or 64 bits pass without a final byte, and leaves index after the last byte
        /// read.
        /// </summary>
        private static long ReadVariableLength(byte[] buffer, ref int index)
        {
            long val = 0;
            for (int shift = 0; shift < 64 && index < buffer.Length; shift += 7)
            {
                byte b = buffer[index++];
                val |= (long)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return val;
                }
            }

            return -1; //error
        }
    }
}
