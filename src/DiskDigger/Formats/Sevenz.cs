/*
 * Recognizes 7z archives by their six-byte signature and works out their size from the 32-byte
 * signature header alone. Get7zInfo reads that header, takes the offset and size of the trailing
 * header, and adds the 32 bytes of the signature header, because the offset is measured from its
 * end. The stream preview shows the stream's own length instead of parsing it.
 */
using System;
using System.Drawing;
using System.IO;

namespace DiskDigger.Formats
{
    class SevenZ : FormatBase
    {
        public SevenZ()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "zipfile", "7Z", Localizer.GetLocalizedUIString("filedesc_7z")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension e = null;
            if (bytes[0] == '7' && bytes[1] == 'z' && bytes[2] == 0xBC && bytes[3] == 0xAF && bytes[4] == 0x27 && bytes[5] == 0x1C)
            {
                e = Extensions[0];
            }
            return e;
        }

        public override DiskDigger.FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;
            try
            {
                long zipSize = 0;
                Get7zInfo(sector, disk, null, ref zipSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), zipSize.ToString());

            }
            catch
            {
                return;
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
            try
            {

                // Get7zInfo is not called here; the property list shows the stream length as it
                // is.
                long zipSize = stream.Length;
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), zipSize.ToString());

            }
            catch
            {
                return;
            }
        }


        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                Get7zInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch
            {
            }
        }


        public void Get7zInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            fileSize = 0;
            if (disk != null)
            {
                disk.SeekSector(sector);
            }
            {
                if (disk != null)
                {
                    // Only the 36 bytes that the header fields need are read.
                    disk.ReadBytes(tempBytes, 0, 36);
                }
                else
                {
                    stream.Read(tempBytes, 0, 36);
                }
            }

            // After the signature come two version bytes (offsets 6 and 7), the start-header CRC
            // at 8, and the 64-bit next-header offset and size at 12 and 20.
            int i = 6;
            byte b1 = tempBytes[i++];
            byte b2 = tempBytes[i++];
            uint crcStartHeader = BitConverter.ToUInt32(tempBytes, i);
            i += 4;

            long nextHeaderOffset = BitConverter.ToInt64(tempBytes, i);
            i += 8;
            long nextHeaderSize = BitConverter.ToInt64(tempBytes, i);
            i += 8;
            ulong nextHeaderCRC = BitConverter.ToUInt64(tempBytes, i);
            i += 8;


            // 12 + 20 is the 32-byte signature header. Example: an offset of 1000 and a size of 50
            // give 1000 + 50 + 32 = 1082 bytes.
            fileSize = nextHeaderOffset + nextHeaderSize + 12 + 20;
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                Get7zInfo(sector, disk, null, ref fileSize, null);
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
