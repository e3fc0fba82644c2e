/*
 * Recognises bitmap files by their header and recovers them by copying straight from the disk the
 * byte count the header declares, capped at 50,000,000. ReadBmp is the shared copy path. Save
 * sends its output to the caller's stream. The sector GetPreview sends it to a memory stream and
 * then passes that stream to the stream GetPreview for decoding and property listing. GetInfo
 * reads the same size field to fill in search results.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DiskDigger.Formats
{
    class Bmp : FormatBase
    {
        public Bmp()
            : base()
        {
            this.Extensions.Add(new FormatExtension(this, FormatType.Pictures, true,
                "imagefile", "BMP", Localizer.GetLocalizedUIString("filedesc_bmp")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension f = null;
            // Needs at least 9 bytes. It checks for the ASCII letters BM at the start, plus one
            // byte from each of the two reserved header fields at offsets 6 and 8, which a bitmap
            // leaves zero.
            if (bytes[0] == 0x42 && bytes[1] == 0x4D && bytes[6] == 0 && bytes[8] == 0)
            {
                f = Extensions[0];
            }
            return f;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    string suggestedFileName = "";
                    ReadBmp(stream, sector, disk, ref suggestedFileName);

                    // ReadBmp leaves the stream positioned after the copied bytes, so it must be
                    // rewound or the decoder would find no data.
                    stream.Seek(0, SeekOrigin.Begin);
                    this.GetPreview(stream, ref imagePreview, ref textPreview, ref previewType, propertyList);
                    // Copies the image so that it no longer depends on the memory stream.
                    if (imagePreview != null)
                    {
                        Image streamImage = imagePreview;
                        imagePreview = new Bitmap(streamImage);
                        streamImage.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            try
            {
                // Decoding and property failures are swallowed; if the Bitmap constructor throws,
                // imagePreview stays null.
                imagePreview = new Bitmap(stream);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), ((Bitmap)imagePreview).Width.ToString());
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), ((Bitmap)imagePreview).Height.ToString());
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_PixelFormat"), ((Bitmap)imagePreview).PixelFormat.ToString());
            }
            catch
            {
            }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                disk.SeekSector(sector);
                disk.ReadBytes(tempBytes, 0, 6);
                // The size is the 32-bit little-endian field at offset 2, stored here without the
                // cap ReadBmp applies.
                s.fileSize = BitConverter.ToUInt32(tempBytes, 2);
            }
            catch { }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                // The length comes from the header through ReadBmp, so maxBytes is not used. On
                // failure the error is logged, and any bytes already written stay in outStream.
                ReadBmp(outStream, sector, disk, ref suggestedFileName);
            }
            catch (Exception e)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), e.Message));
            }
        }

        public void ReadBmp(Stream stream, long sector, DiskReader disk, ref string suggestedFileName)
        {
            disk.SeekSector(sector);
            disk.ReadBytes(tempBytes, 0, 6);
            uint size = BitConverter.ToUInt32(tempBytes, 2);
            // A header declaring 120,054 bytes copies 120,054; one declaring 80,000,000 copies
            // only 50,000,000; a zero size copies nothing.
            if (size > 50000000)
                size = 50000000;
            // SaveFixed seeks to the sector again, so the six header bytes read above are included
            // in the copy rather than skipped.
            base.Save(sector, disk, stream, size, ref suggestedFileName);
        }
    }
}
