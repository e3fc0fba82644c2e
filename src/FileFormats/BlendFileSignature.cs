/*
 * Recognizes data that starts with "BLEND" and has marker bytes at offsets 7 and 8, then measures
 * a recovered file by walking its chain of blocks. Identify checks only the magic and the two
 * markers. Recover wraps the disk at the hit position in a SourceStream and lets
 * MeasureBlendLength write the length into the saved file's Size. Decode produces no preview.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App.Errors;
using DiskDigger.Formats;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FileFormats
{
    public class BlendFileSignature : FormatHandler
    {
        /// <summary>
        /// Only index 1 is used here, as the block code that ends the length walk.
        /// </summary>
        private string[] formType = { Messages.BlendStartCode(), Messages.BlendEndCode() };

        public BlendFileSignature()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.SigExtension(), Messages.FormatBlend()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            FormatDescriptor retFormat = null;

            if (bytes[0] == 'B' && bytes[1] == 'L' && bytes[2] == 'E' && bytes[3] == 'N' && bytes[4] == 'D')
            {
                if (bytes[7] == '-' || bytes[7] == '_')
                {
                    if (bytes[8] == 'v' || bytes[8] == 'V')
                        retFormat = Descriptors()[0];
                }
            }

            return retFormat;
        }

        public override void Decode(Stream stream, ref Image preview, ref string description, ref LoadStatus status, PropertyWriter propertyList, bool doPreview)
        {
            preview = null;
            status = LoadStatus.Image;
        }

        public override void Recover(DiskReader diskStream, FileItem savedFile)
        {
            using (SourceStream subStream = new SourceStream(diskStream, savedFile.TotalBytes))
            {
                MeasureBlendLength(subStream, ref savedFile.Size);
            }
        }

        /// <summary>
        /// Leaves fileSize at 0 when byte 7 is neither '-' nor '_' or byte 8 is neither 'V' nor
        /// 'v'. Otherwise it counts the 12-byte header, then each block's header and data, until it
        /// meets the end code, reaches the end of the stream or passes 2,000,000,000 bytes.
        /// </summary>
        public void MeasureBlendLength(Stream stream, ref long fileSize)
        {
            fileSize = 0;

            // read in the header
            stream.ReadExactly(GetBuffer(), 0, 12);
            bool bSwap = false;
            if (GetBuffer()[7] == '-')
                bSwap = true;
            else if (GetBuffer()[7] != '_')
                return;
            bool bBig = false;
            if (GetBuffer()[8] == 'V')
                bBig = true;
            else if (GetBuffer()[8] != 'v')
                return;
            fileSize += 12;

            // Byte 7 set to '-' selects 24-byte block headers and '_' selects 20-byte ones; byte 8
            // set to 'V' makes the length field big-endian.
            int lenBytes = bSwap ? 24 : 20;

            while (stream.Position < stream.Length)
            {
                // Blocks start on 4-byte boundaries. For example, fileSize 137 has remainder 1, so
                // 3 bytes are skipped to reach 140.
                if (fileSize % 4 > 0)
                { // align to 4 byte boundary
                    long skipBytes = 4 - fileSize % 4;
                    stream.Seek(skipBytes, SeekOrigin.Current);
                    fileSize += skipBytes;
                }

                stream.ReadExactly(GetBuffer(), 0, lenBytes);
                fileSize += lenBytes;

                int cur = 0;
                string fccType = Encoding.ASCII.GetString(GetBuffer(), cur, 4);
                cur += 4;
                string fccClean = fccType.Replace(Messages.NULL(), Messages.Space());
                // The 32-bit value after the 4-character code is skipped as block data, so that
                // the next loop pass reads the next header.
                long value = bBig ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), cur)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), cur));
                cur += 4;

                if (value > 0)
                {
                    stream.Seek(value, SeekOrigin.Current);
                    fileSize += value;
                }

                if (fccClean == formType[1])
                    break;

                if (fileSize > 2000000000)
                    break;
            }
        }
    }
}
