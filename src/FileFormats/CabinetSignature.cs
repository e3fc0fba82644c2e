/*
 * Recognizes cabinet archives by "MSCF" plus bytes 3 and 1 at offsets 24 and 25, and takes the
 * recovered length straight from the header. Decode makes no preview.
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
    public class CabinetSignature : FormatHandler
    {
        public CabinetSignature()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.SigExtensionOther(), Messages.FormatCabinet()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader dataStream, long bytesFound)
        {
            FormatDescriptor retFormat = null;

            if (bytes[0] == 'M' && bytes[1] == 'S' && bytes[2] == 'C' && bytes[3] == 'F' && bytes[24] == 0x03 && bytes[25] == 0x01)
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
            diskStream.Read(GetBuffer(), 0, 32);
            // The 32-bit little-endian value at offset 8 is used as the file length exactly as
            // stored.
            savedFile.Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 8));
        }
    }
}
