using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App.Errors;
using DiskDigger.Formats;
using Imaging;
using Framework;
using ViewModels;

namespace FormatReaders
{
    /// <summary>
    /// OptimFROG audio (4.50 and later): a chain of blocks, each a four-letter name and a 32-bit
    /// little-endian size, starting with the "OFR " header block. An APEv2 tag may follow.
    /// </summary>
    public class OptimFrogFormat : FormatHandler
    {
        private static readonly string[] BlockNames = { "OFR ", "OFRX", "COMP", "HEAD", "TAIL", "RECV", "APET", "MD5 " };

        public OptimFrogFormat()
            : base()
        {
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true, Messages.AudioGroup(), new List<string> { "OFR" }));
        }

        /// <summary>
        /// "OFR ", a header block size of 12 (4.50 alpha) or 15 and more, and a sample rate that
        /// is not zero. At least 20 bytes are read.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;
            if (bytes[0] == 0x4F && bytes[1] == 0x46 && bytes[2] == 0x52 && bytes[3] == 0x20)
            {
                uint headerSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, 4));
                uint sampleRate = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, 16));
                if ((headerSize == 12 || (headerSize >= 15 && headerSize < 256)) && sampleRate != 0)
                {
                    fhe = this.Descriptors()[0];
                }
            }

            return fhe;
        }

        public override void Decode(Stream stream, ref Image image, ref string suggestedFileName, ref LoadStatus parseResult, PropertyWriter propertyList, bool GetImage)
        {
            image = null;
            parseResult = LoadStatus.Image;
            if (propertyList == null)
            {
                return;
            }

            stream.ReadExactly(GetBuffer(), 0, 20);
            uint headerSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 4));
            // The channel configuration is the count itself in 4.50 alpha; later it is 0 for mono
            // and 1 for stereo.
            int channels = GetBuffer()[15];
            if (headerSize > 12)
            {
                channels++;
            }

            uint sampleRate = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 16));
            propertyList.Add(Localizer.Translate(Messages.ChannelsLabel()), channels.ToString());
            propertyList.Add(Localizer.Translate(Messages.SampleRateLabel()), sampleRate.ToString());
        }

        /// <summary>
        /// Adds up the blocks while their names are known, then an APEv2 tag with a header
        /// ("APETAGEX": 32 bytes plus the tag size at offset 12) if one follows. A block whose
        /// size runs past the end of the disk ends the walk without it.
        /// </summary>
        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            exactFile.Size = 0;
            long start = exactFile.TotalBytes;
            long diskLength = stream.GetLength();
            long position = 0;
            byte[] header = GetBuffer();
            while (start + position + 8 <= diskLength)
            {
                stream.Seek(start + position);
                stream.Read(header, 0, 8);
                string name = Encoding.ASCII.GetString(header, 0, 4);
                if (Array.IndexOf(BlockNames, name) < 0)
                {
                    break;
                }

                long blockEnd = position + 8 + EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 4));
                if (start + blockEnd > diskLength)
                {
                    break;
                }

                position = blockEnd;
            }

            if (position > 0 && start + position + 32 <= diskLength)
            {
                stream.Seek(start + position);
                stream.Read(header, 0, 32);
                if (Encoding.ASCII.GetString(header, 0, 8) == "APETAGEX")
                {
                    long tagEnd = position + 32 + EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 12));
                    if (start + tagEnd <= diskLength)
                    {
                        position = tagEnd;
                    }
                }
            }

            exactFile.Size = position;
        }
    }
}
