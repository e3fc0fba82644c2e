/*
 * Identifies a picture format by a few signature bytes and its first block tag, decodes it through
 * PspReader, and measures a recovered file by walking its chain of blocks. Recover reads a 36-byte
 * header, then repeatedly reads a block header, checks its "~BK" tag and adds the header and body
 * lengths to Size until a check fails. The version at offset 32 decides both the block header
 * length and where its length field sits.
 */
using System;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    public class PspFormat : FormatHandler
    {
        public PspFormat()
        {
            Descriptors().Add(new FormatDescriptor(
                this,
                FormatType.Pictures,
                true,
                Messages.Lf(),
                Messages.ug()));
        }

        public override FormatDescriptor? Identify(
            byte[] bytes,
            DiskReader reader,
            long fileSize)
        {
            FormatDescriptor? returnValue = null;

            // Only three sparse bytes of the leading signature are tested, plus the block tag at
            // 36 that Recover also expects.
            if (bytes[0] == 'P' && bytes[6] == 'S' && bytes[11] == 'P'
                && bytes[36] == '~' && bytes[37] == 'B' && bytes[38] == 'K')
            {
                returnValue = Descriptors()[0];
            }
            return returnValue;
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
            ImageData psp = PspReader.Load(stream);
            propertyList?.Add(Localizer.Translate(Messages.Oo()), psp.Width.ToString());
            propertyList?.Add(Localizer.Translate(Messages.OP()), psp.Height.ToString());

            thumbnail = ImageFactory.FromImageData(psp);
        }

        public override void Recover(
            DiskReader reader,
            FileItem item)
        {
            byte[] buffer = GetBuffer();
            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, 36);
            // Size starts at the 36-byte header and grows block by block.
            item.Size = 36;

            ushort version = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, 32));
            // The 16-bit value at 34 is read and dropped.
            EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, 34));

            while (true)
            {
                // Version 4 and later use 10-byte block headers with the length at offset 6,
                // earlier versions 14 bytes with the length at 10; the block ID is at offset 4 in
                // both.
                if (version >= 0x4)
                {
                    reader.Read(buffer, 0, 10);
                }
                else
                {
                    reader.Read(buffer, 0, 14);
                }

                // The walk ends at the first header without the tag, and those bytes are not added
                // to Size.
                if (buffer[0] != '~'
                    || buffer[1] != 'B'
                    || buffer[2] != 'K')
                {
                    break;
                }

                if (version >= 0x4)
                {
                    item.Size += 10;
                }
                else
                {
                    item.Size += 14;
                }

                ushort id = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, 4));
                uint blockLength;
                if (version >= 0x4)
                {
                    blockLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 6));
                }
                else
                {
                    blockLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 10));
                }

                // A body over 50,000,000 bytes ends the walk before it is counted.
                if (blockLength > 50000000)
                {
                    break;
                }

                // The body is counted before the ID 0 check, so a block rejected below for being
                // over 4,096 bytes still adds to Size.
                item.Size += blockLength;
                if (id == 0)
                {
                    if (blockLength > 4096)
                    {
                        break;
                    }

                    // Only block ID 0 bodies are read, capped at 4,096 bytes; their first two
                    // little-endian 32-bit values go to SortOrder2 and IconIndex, the fields the
                    // other handlers fill with width and height.
                    reader.Read(buffer, 0, (int)blockLength);

                    item.SortOrder2 = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 0));

                    item.IconIndex = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 4));
                }
                else
                {
                    // Other bodies are skipped unread, so the next read starts at the following
                    // block header.
                    reader.Skip((long)blockLength);
                }
            }
        }
    }
}
