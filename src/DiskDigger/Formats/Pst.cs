/*
 * Recognizes two container formats by a 4-byte signature at offset 0 and finds their size from a
 * field in the header, so that carved data can be listed and saved. DetectFormat picks
 * Extensions[0] or Extensions[1] from the signature. The private GetInfo rereads the first 256
 * bytes of the sector into the shared tempBytes buffer and pulls the size field from there.
 * GetPreview, the public GetInfo and Save all go through it. Errors are swallowed, or, in Save,
 * logged.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace DiskDigger.Formats
{
    class Pst : FormatBase
    {

        public Pst()
        {
            // The order of these two Adds matters, because DetectFormat and Save pick extensions
            // by index: 0 for the first signature and 1 for the second.
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "zipfile", "PST", Localizer.GetLocalizedUIString("filedesc_pst")));
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "zipfile", "DBX", Localizer.GetLocalizedUIString("filedesc_dbx")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;
            if (bytes[0] == 0x21 && bytes[1] == 0x42 && bytes[2] == 0x44 && bytes[3] == 0x4e) // 2142444E = !BDN = PST
            {
                // A matching signature still yields null unless this extension's include flag is
                // set.
                if (Extensions[0].include)
                    ext = Extensions[0];
            }
            else if (bytes[0] == 0xcf && bytes[1] == 0xad && bytes[2] == 0x12 && bytes[3] == 0xfe) // DBX
            {
                if (Extensions[1].include)
                    ext = Extensions[1];
            }

            return ext;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            // The signature check never reads disk or sector, so null and 0 are harmless here.
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            // No image is produced; the preview only adds the size to the property list.
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                // Any exception from reading, such as a failed seek, is caught below and leaves
                // the list unchanged.
                GetInfo(sector, disk, null, ref fileSize);

                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch
            {
            }
        }

        public override void GetPreview(Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                // Writes straight into s.fileSize; if neither signature or version byte matches,
                // the field keeps whatever value it had before.
                this.GetInfo(sector, disk, null, ref s.fileSize);
            }
            catch
            {
            }
        }

        private void GetInfo(long sector, DiskReader disk, Stream stream, ref long fileSize)
        {
            // The stream parameter is never used, so this always needs a non-null disk.
            disk.SeekSector(sector);
            disk.ReadBytes(tempBytes, 0, 256);

            if (tempBytes[0] == 0x21 && tempBytes[1] == 0x42 && tempBytes[2] == 0x44 && tempBytes[3] == 0x4e) // 2142444E = !BDN = PST
            {
                // http://www.fileformat.info/format/outlookpst/corion.htm#FILEOFFSET_IBDATA_SIZE
                if (tempBytes[10] == 0x0E)
                {
                    fileSize = BitConverter.ToUInt32(tempBytes, 168);
                }
                else if (tempBytes[10] == 0x17)
                {
                    fileSize = BitConverter.ToInt64(tempBytes, 184);
                }
            }
            else if (tempBytes[0] == 0xcf && tempBytes[1] == 0xad && tempBytes[2] == 0x12 && tempBytes[3] == 0xfe) // DBX
            {
                // The second format keeps its 32-bit size at offset 124.
                fileSize = BitConverter.ToUInt32(tempBytes, 124);
            }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                GetInfo(sector, disk, null, ref fileSize);

                // The size taken from the header replaces the caller's maxBytes as the limit
                // handed to base.Save.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
