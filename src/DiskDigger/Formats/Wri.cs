/*
 * Detects a document format from a fixed six-byte header and derives its length from a field in
 * that header. GetWriInfo is shared by the preview, search-result and save paths: it reads the
 * first 98 bytes from either a disk sector or a stream and turns the 16-bit value at offset 96
 * into a byte count. Save then passes that count to the base class as the byte limit, so the
 * recovered file ends exactly at the size the header declares.
 */
using System;
using System.IO;

namespace DiskDigger.Formats
{
    internal class Wri : FormatBase
    {
        public Wri()
        {
			Extensions.Add(new FormatExtension(this,
                                               FormatType.Documents,
                                               true,
                                               "docfile",
                                               "WRI",
                                               Localizer.GetLocalizedUIString("filedesc_wri")
                                              ));
        }

        

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension result = null;
			// Byte 0 may be '1' or '2', and the next five bytes must match exactly.
			if(
				(bytes[0] == 0x31 /* '1' */ || bytes[0] == 0x32 /* '2' */)
				&& bytes[1] == 0xBE && bytes[2] == 0x00 && bytes[3] == 0x00 && bytes[4] == 0x00
				&& bytes[5] == 0xAB)
					result = Extensions[0];
            return result;
        }
        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                GetWriInfo(sector, disk, null, ref fileSize, propertyList);
                
                // fileSize stays 0 when GetWriInfo returned early or threw before setting it.
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"),
                                                 fileSize.ToString());
            }
            catch (Exception) { }
        }
        public override void GetPreview(Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                GetWriInfo(0, null, stream, ref fileSize, propertyList);

                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"),
                                                 fileSize.ToString());
            }
            catch (Exception) { }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                // Writes the derived size straight into the search result through the ref
                // parameter.
                GetWriInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch (Exception) { }
        }

        public void GetWriInfo(long sector, DiskReader disk, System.IO.Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null)
                disk.SeekSector(sector);

            //get size
            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 98);
            else
            {
                // A stream already at its end returns early, leaving fileSize at its caller's
                // value.
                if (stream.Position >= stream.Length) return;
                stream.Read(tempBytes, 0, 98);
            }
            
            // The field counts 128-byte blocks; for example bytes 96 and 97 of 0x10 0x00 give 16,
            // so fileSize is 2048. BitConverter uses the machine's byte order here.
            int doccbFxa = BitConverter.ToUInt16(tempBytes, 96);
            fileSize = doccbFxa * 128;
        }

        public override void Save(long sector, DiskReader disk, System.IO.Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                GetWriInfo(sector, disk, null, ref fileSize, null);
                // The header size replaces maxBytes, so the base save copies exactly that many
                // bytes.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", 
                                                       Extensions[0].ext, 
                                                       sector.ToString(), 
                                                       ex.Message));
            }

        }
    }

}
