/*
 * Recognises two container signatures and sizes recovered files from lengths stored in their
 * headers; Decode produces no thumbnail. Identify maps the '!BDN' signature to the first
 * descriptor and the 0xCF 0xAD 0x12 0xFE signature to the second. Recover re-tests the same
 * signatures on a 256-byte read from the file's start to choose which length field to trust.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    public class OutlookFormat : FormatHandler
    {
        public OutlookFormat()
        {
            // The first descriptor carries two extension strings in a list, the second a single
            // one.
            Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kX(), new List<string>() { Messages.uH(), Messages.uh() }));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kX(), Messages.uI()));
        }
    
        public override FormatDescriptor? Identify(byte[] bytes, DiskReader reader, long fileSize)
        {
            FormatDescriptor? returnValue = null;

            if (bytes[0] == '!' && bytes[1] == 'B' && bytes[2] == 'D' && bytes[3] == 'N')
            {
                returnValue = Descriptors()[0];
            }
            else if (bytes[0] == 0xCF && bytes[1] == 0xAD && bytes[2] == 0x12 && bytes[3] == 0xFE) returnValue = Descriptors()[1];
            return returnValue;
        }

        public override void Decode(Stream stream, ref Image thumbnail, ref string suggestedName, ref LoadStatus quality, PropertyWriter propertyList, bool isUpdate)
        {
            thumbnail = null;
            quality = LoadStatus.Image;
        }

        public override void Recover(DiskReader reader, FileItem item)
        {
            byte[] buffer = GetBuffer();
            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, 256);

            if (buffer[0] == '!' && buffer[1] == 'B' && buffer[2] == 'D' && buffer[3] == 'N')
            {
                // The little-endian 16-bit value at offset 10 selects where the length lives: 0x17
                // and above use a 64-bit field at 184, 0xE or 0xF a 32-bit field at 168, and any
                // other value gives 0.
                ushort version = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, 10));
                long emfLength;
                if (version >= 0x17)
                {
                    emfLength = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, 184));
                }
                else if (version == 0xE || version == 0xF)
                {
                    emfLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 168));
                }
                else
                {
                    emfLength = 0;
                }

                // The 0 from an unlisted version also lands here, so any length under 512 bytes
                // marks the item through SetBusy without setting Size.
                if (emfLength < 512)
                {
                    item.SetBusy(true);
                    return;
                }

                item.Size = emfLength;
                return;
            }

            // For the second signature the 32-bit little-endian value at 124 becomes the size;
            // when neither signature matches, Size is not touched.
            if (buffer[0] == 0xCF && buffer[1] == 0xAD && buffer[2] == 0x12 && buffer[3] == 0xFE) item.Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 124));
        }
    }
}
