/*
 * Recognizes a picture format by five fixed header bytes, reports the width and height stored in
 * its header as preview properties, and recovers a file by copying from its start sector until one
 * of three terminator byte patterns turns up. Detection, preview and saving are separate entry
 * points. The preview and save paths both use the inherited tempBytes buffer, reading either from
 * a DiskReader positioned at a sector or from a stream.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Art : FormatBase
    {

        /// <summary>
        /// Size of the sliding window that ReadArt keeps in tempBytes; each read fills its upper
        /// half of 1024 bytes. tempBytes must be at least this long, or Array.Clear and the reads
        /// overrun it.
        /// </summary>
        int tempBufLength = 2048;

        public Art()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "ART", Localizer.GetLocalizedUIString("filedesc_art")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;

            // Needs at least five bytes. The third byte may be 3 or 4; every other byte must match
            // exactly.
            if (bytes[0] == 0x4A && bytes[1] == 0x47 
                && (bytes[2] == 0x03 || bytes[2] == 0x04) 
                && bytes[3] == 0x0E && bytes[4] == 0x00)
            {
                ext = Extensions[0];
            }

            return ext;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                // The preview fills in only width and height rows and produces no image. Any read
                // or parse error is swallowed.
                GetArtInfo(sector, disk, null, ref fileSize, propertyList);
            }
            catch
            {
            }
        }
        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
            try
            {
                long fileSize = 0;
                GetArtInfo(0, null, stream, ref fileSize, propertyList);
            }
            catch
            {
            }
        }

        public void GetArtInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null) disk.SeekSector(sector);

            if (disk != null) disk.ReadBytes(tempBytes, 0, 64);
            else
            {
                // An exhausted stream adds no properties.
                if (stream.Position >= stream.Length) return;
                stream.Read(tempBytes, 0, 64);
            }

            // Width and height are 16-bit values in machine byte order at offsets 13 and 15 of the
            // first 64 bytes.
            ushort ART_header_XRES = BitConverter.ToUInt16(tempBytes, 13);
            ushort ART_header_YRES = BitConverter.ToUInt16(tempBytes, 15);

            Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), ART_header_XRES.ToString());
            Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), ART_header_YRES.ToString());
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                // The saved length comes only from the terminator search; maxBytes is not
                // consulted. On an exception, whatever was already written stays in outStream and
                // the error is logged.
                ReadArt(outStream, sector, disk);
                outStream.Flush();
            }
            catch (Exception e)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), e.Message));
            }
        }

        public void ReadArt(Stream stream, long sector, DiskReader disk)
        {
            disk.SeekSector(sector);

            // Zeroing the lower half means the first search sees no leftover bytes that could join
            // the first read into a false terminator match.
            Array.Clear(tempBytes, 0, tempBufLength);

            int offset;
            int incre = tempBufLength / 2;
            byte[] endSig = new byte[3] { 0xCF, 0xC7, 0xCB };
            byte[] endSig2 = new byte[2] { 0xCF, 0xCB };
            byte[] endSig3 = new byte[4] { 0xD0, 0xCB, 0x00, 0x00 };

            // At most 1024 reads of 1024 bytes are made, so a file with no terminator stops after
            // 1 MiB, all of which is written.
            for (int i = 0; i < 1024; i++)
            {
                Array.Copy(tempBytes, incre, tempBytes, 0, incre);
                disk.ReadBytes(tempBytes, incre, incre);

                // Starting the search just before the new half catches a terminator split across
                // two reads. The three patterns are tried in a fixed order, not by which one
                // appears first.
                offset = Functions.SearchBytes(tempBytes, endSig, incre - 4, tempBufLength);

                if (offset >= 0)
                {
                    // Only bytes from the new half onward are written, because earlier ones went
                    // out on the previous pass. For example, a match at 1500 writes 1500 - 1024 +
                    // 3 = 479 bytes, ending on the terminator.
                    stream.Write(tempBytes, incre, (offset - incre) + endSig.Length);
                    return;
                }
                else
                {
                    offset = Functions.SearchBytes(tempBytes, endSig2, incre - 3, tempBufLength);

                    if (offset >= 0)
                    {
                        stream.Write(tempBytes, incre, (offset - incre) + endSig2.Length);
                        return;
                    }
                    else
                    {
                        offset = Functions.SearchBytes(tempBytes, endSig3, incre - 5, tempBufLength);

                        if (offset >= 0)
                        {
                            stream.Write(tempBytes, incre, (offset - incre) + endSig3.Length);
                            return;
                        }
                        else
                        {
                            stream.Write(tempBytes, incre, incre);
                        }
                    }
                }
            }
        }
    }
}
