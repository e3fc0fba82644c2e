/*
 * Recognizes files that start with "caff" followed by bytes 0 and 1, and measures them by walking
 * chunk headers from the hit position. Decode makes no preview.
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
    public class CaffSignature : FormatHandler
    {
        /// <summary>
        /// The 19 chunk types the walk accepts; any other type ends the walk, and that chunk is not
        /// counted.
        /// </summary>
        private string[] car = new string[] { Messages.CaffChunk1(),
            Messages.CaffChunk2(), Messages.CaffChunk3(), Messages.CaffChunk4(), Messages.CaffChunk5(),
            Messages.CaffChunk6(), Messages.CaffChunk7(), Messages.CaffChunk8(), Messages.CaffChunk9(), Messages.CaffChunk10(), Messages.CaffChunk11(), Messages.CaffChunk12(), Messages.CaffChunk13(), Messages.CaffChunk14(), Messages.CaffChunk15(), Messages.CaffChunk16(), Messages.CaffChunk17(), Messages.CaffChunk18(), Messages.CaffChunk19() };

        public CaffSignature()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true, Messages.CaffExtension(), Messages.FormatCaff()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            FormatDescriptor retFormat = null;

            if (bytes[0] == 'c' && bytes[1] == 'a' && bytes[2] == 'f' && bytes[3] == 'f' && bytes[4] == 0 && bytes[5] == 0x1)
                retFormat = Descriptors()[0];

            return retFormat;
        }

        public override void Decode(Stream stream, ref Image preview, ref string description, ref LoadStatus status, PropertyWriter propertyList, bool doPreview)
        {
            preview = null;
            status = LoadStatus.Image;
        }

        public override void Recover(DiskReader diskStream, FileItem savedFile)
        {
            // Size starts with the 8-byte file header, then adds 12 header bytes plus the data
            // length for each accepted chunk. For example, one chunk of length 32 followed by an
            // unknown type gives 8 + 12 + 32 = 52.
            savedFile.Size = 0;

            diskStream.Seek(savedFile.TotalBytes);
            diskStream.Read(GetBuffer(), 0, 8);
            savedFile.Size += 8;
            while (true)
            {
                diskStream.Read(GetBuffer(), 0, 12);
                string value = Encoding.ASCII.GetString(GetBuffer(), 0, 4);
                bool found = false;
                for (int i = 0; i < car.Length; i++)
                {
                    if (value.Equals(car[i]))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    break;
                // The chunk length is a big-endian 64-bit value after the 4-character type; a zero
                // or negative length stops the walk.
                long chunksize = EndianConverter.ToLong(EndianConverter.Swap(BitConverter.ToUInt64(GetBuffer(), 4)));
                if (chunksize <= 0)
                    break;

                savedFile.Size += 12;
                savedFile.Size += chunksize;

                diskStream.Skip(chunksize);
            }
        }
    }
}
