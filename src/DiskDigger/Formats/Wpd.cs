/*
 * Recognizes a document by a four-byte signature at the start of a sector and recovers it using a
 * 32-bit length stored at byte 20 of the header. GetInfo reports that length as the size, and Save
 * caps it at 10,000,000 bytes before handing it to base.Save. The sector preview saves the file
 * into memory and extracts ASCII text from it through the stream preview.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Wpd : FormatBase
    {
        public Wpd()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Documents, true, "docfile", "WPD", Localizer.GetLocalizedUIString("filedesc_wpd")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension retval = null;

            //WPD files start with: 0xFF 0x57 0x50 0x43
            if (bytes[0] == 0xFF && bytes[1] == 0x57 && bytes[2] == 0x50 && bytes[3] == 0x43)
            {
                // Only the first four bytes are checked; disk and sector play no part.
                retval = Extensions[0];
            }

            return retval;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Text;

            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    string suggestedFileName = "";
                    // A maxBytes of 0 is passed, but Save does not read the argument and uses the
                    // length from the header.
                    Save(sector, disk, memStream, 0, ref suggestedFileName);
                    // The stream is rewound so ParseAsciiText reads from the start.
                    memStream.Seek(0, SeekOrigin.Begin);
                    GetPreview(memStream, ref imagePreview, ref textPreview, ref previewType, propertyList);
                }
            }
            catch
            {
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Text;

            try
            {
                // Passes 65535 to ParseAsciiText along with the stream; a failure leaves
                // textPreview as it was.
                textPreview = Functions.ParseAsciiText(stream, 65535);
            }
            catch { }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                byte[] bytes = new byte[24];
                disk.SeekSector(sector);
                disk.ReadBytes(bytes, 0, bytes.Length);
                
                // BitConverter reads the length in the platform's byte order, and unlike Save it
                // is not capped: a header value of 25,000,000 is reported as is, while Save writes
                // at most 10,000,000.
                s.fileSize = BitConverter.ToUInt32(bytes, 20);
            }
            catch
            {
            }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                byte[] bytes = new byte[24];
                disk.SeekSector(sector);
                disk.ReadBytes(bytes, 0, bytes.Length);

                // Same header field that GetInfo reports as the size.
                uint howManyBytesToSave = BitConverter.ToUInt32(bytes, 20);

                if (howManyBytesToSave > 10000000) //we won't save more than 10 MB
                    howManyBytesToSave = 10000000;

                base.Save(sector, disk, outStream, howManyBytesToSave, ref suggestedFileName);
            }
            catch (Exception err)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), err.Message));
            }
        }
    }
}
