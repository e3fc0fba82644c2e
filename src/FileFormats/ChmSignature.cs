/*
 * Recognizes CHM files by "ITSF", bytes 3 and 0 at offset 4, 0x60 at offset 8 and 1 at offset 12,
 * and reads the recovered length from the header. Decode makes no preview.
 */
using System;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace FileFormats
{
    public class ChmSignature : FormatHandler
    {
        public ChmSignature()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.SigExtensionOther(), Messages.FormatChm()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            FormatDescriptor retFormat = null;

            if (bytes[0] == 'I' && bytes[1] == 'T' && bytes[2] == 'S' && bytes[3] == 'F' && bytes[4] == 0x3 && bytes[5] == 0x0 && bytes[8] == 0x60 && bytes[12] == 0x1)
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
            diskStream.Seek(savedFile.TotalBytes);
            diskStream.Read(GetBuffer(), 0, 128);
            // Takes the 32-bit little-endian value at byte 104 of the first 128 bytes as the file
            // length; no higher bits are read.
            savedFile.Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 104));
        }
    }
}
