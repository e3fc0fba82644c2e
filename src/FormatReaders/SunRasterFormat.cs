/*
 * Recognises a raster image by a 4-byte signature and plausible header values, decodes it through
 * RasReader, and sizes a recovered file from its 32-byte header. The header is a run of 32-bit
 * words read through EndianConverter.Swap. Identify uses the first three after the signature as
 * width, height and depth. Recover stores width and height and sums the header with the data and
 * map lengths.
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
    public class SunRasterFormat : FormatHandler
    {
        public SunRasterFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), Messages.uK()));
        }

        public override FormatDescriptor? Identify(byte[] bytes, DiskReader reader, long fileSize)
        {
            FormatDescriptor? returnValue = null;
            
            if (bytes[0] == 89 && bytes[1] == 166 && bytes[2] == 106 && bytes[3] == 149)
            {
                int current = 4;
        
                uint width = EndianConverter.Swap(BitConverter.ToUInt32(bytes, current));
                current += 4;
                uint height = EndianConverter.Swap(BitConverter.ToUInt32(bytes, current));
                current += 4;
                uint depth = EndianConverter.Swap(BitConverter.ToUInt32(bytes, current));
                current += 4;

                // Width and height must lie in 1 to 19,999 and depth in 1 to 32.
                if (width > 0 && width < 20000 && height > 0 && height < 20000 && depth > 0 && depth <= 32)
                {
                    returnValue = Descriptors()[0];
                }
            }

            return returnValue;
        }

        public override void Decode(Stream stream, ref Image thumbnail, ref string suggestedName, ref LoadStatus quality, PropertyWriter propertyList, bool isUpdate)
        {
            thumbnail = null;
            quality = LoadStatus.Image;
            // Rewinds so RasReader.Load sees the header from the start.
            _ = stream.Seek(0, SeekOrigin.Begin);
            ImageData rasFile = RasReader.Load(stream);
            if (propertyList is not null)
            {
                propertyList.Add(Localizer.Translate(Messages.Oo()), rasFile.Width.ToString());
                propertyList.Add(Localizer.Translate(Messages.OP()), rasFile.Height.ToString());
            }

            thumbnail = ImageFactory.FromImageData(rasFile);
        }

        public override void Recover(DiskReader reader, FileItem item)
        {
            byte[] buffer = GetBuffer();
            reader.Seek(item.TotalBytes);
            reader.Read(buffer, 0, 32);
            item.Size = 32;

            // Words follow the signature at offsets 4, 8, 12, 16, 20, 24 and 28; width at 4 and
            // height at 8 go to SortOrder2 and IconIndex.
            int current = 4;

            item.SortOrder2 = (int)EndianConverter.Swap(BitConverter.ToUInt32(buffer, current));
            current += 4;

            item.IconIndex = (int)EndianConverter.Swap(BitConverter.ToUInt32(buffer, current));
            current += 4;

            // The depth at 12 and the words at 20 and 24 are read but not used.
            _ = EndianConverter.Swap(BitConverter.ToUInt32(buffer, current));
            current += 4;

            uint dataLength = EndianConverter.Swap(BitConverter.ToUInt32(buffer, current));
            current += 4;

            _ = EndianConverter.Swap(BitConverter.ToUInt32(buffer, current));
            current += 4;

            _ = EndianConverter.Swap(BitConverter.ToUInt32(buffer, current));
            current += 4;

            // Size becomes 32 plus the map length at 28 plus the data length at 16: a 768-byte map
            // and 30,000 data bytes give 30,800.
            uint mapLength = EndianConverter.Swap(BitConverter.ToUInt32(buffer, current));

            item.Size += mapLength;
            item.Size += dataLength;

            // Any total above 10,000,000 is capped at that value rather than rejected.
            if (item.Size > 10000000)
            {
        	    item.Size = 10000000;
            }
        }
    }
}
