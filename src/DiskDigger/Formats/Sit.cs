/*
 * Recognizes SIT archives whose header begins with the text "Stuff" and has "(c" at offset 8, and
 * reads their size from a field found after the first CR LF in the first 256 bytes. GetSitInfo
 * does this lookup. The disk preview, info and save methods reuse the result, and save copies
 * exactly that many bytes.
 */
using System;
using System.Drawing;
using System.IO;

namespace DiskDigger.Formats
{
    class Sit : FormatBase
    {
        public Sit()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "zipfile", "SIT", Localizer.GetLocalizedUIString("filedesc_sit")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension e = null;
            // Bytes 5 to 7 are not checked.
            if (bytes[0] == 'S' && bytes[1] == 't' && bytes[2] == 'u' && bytes[3] == 'f' && bytes[4] == 'f' && bytes[8] == '(' && bytes[9] == 'c')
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
                GetSitInfo(sector, disk, null, ref zipSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), zipSize.ToString());

            }
            catch
            {
                return;
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
        }


        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                GetSitInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch
            {
            }
        }


        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                GetSitInfo(sector, disk, null, ref fileSize, null);
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }

        public void GetSitInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            fileSize = 0;
            if (disk != null)
            {
                disk.SeekSector(sector);
                disk.ReadBytes(tempBytes, 0, 256);
            }
            else
            {
                stream.Read(tempBytes, 0, 256);
            }

            // SearchBytes returns -1 when no CR LF pair is found within the range it is given, and
            // fileSize then stays 0.
            int pos = Functions.SearchBytes(tempBytes, new byte[] { 13, 10 }, 0, 200);
            if (pos == -1)
                return;

            // The size is the 32-bit value 6 bytes after the start of the CR LF, read through
            // conv_endian. Example: a CR LF at offset 80 means bytes 86 to 89 hold the size.
            pos += 6;
            fileSize = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, pos));

        }
    }
}
