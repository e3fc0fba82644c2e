/*
 * Recognizes video files by a four-byte header plus a marker string that picks one of two
 * extensions. It works out the file length from the variable-length size of one element found in
 * the first 256 bytes. GetEbmlSize decodes that size, and GetMkvInfo locates the element and adds
 * up its offset, ID, size field and payload. Preview, GetInfo and Save all use that length; Save
 * passes it to the base class as the byte limit.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Ebml : FormatBase
    {
        public Ebml()
        {
            Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "MKV", Localizer.GetLocalizedUIString("filedesc_mkv")));
            Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "WEBM", Localizer.GetLocalizedUIString("filedesc_webm")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;

            // Both branches need the same four header bytes. The first searches the whole buffer
            // for its marker and wins when both markers are present; the second looks only in the
            // first 64 bytes. If the first marker is found but its extension is excluded, null is
            // returned even when the second marker is there too.
            if (bytes[0] == 0x1A && bytes[1] == 0x45 && bytes[2] == 0xDF && bytes[3] == 0xA3
                && Functions.SearchBytes(bytes, "matroska", 0, bytes.Length) > 0)
            {
                if (Extensions[0].include) ext = Extensions[0];
            }
            else if (bytes[0] == 0x1A && bytes[1] == 0x45 && bytes[2] == 0xDF && bytes[3] == 0xA3
                && Functions.SearchBytes(bytes, "webm", 0, 64) > 0)
            {
                if (Extensions[1].include) ext = Extensions[1];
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
                GetMkvInfo(sector, disk, null, ref fileSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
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
                GetMkvInfo(0, null, stream, ref fileSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch
            {
            }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                GetMkvInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A decoded size, plus how many bytes its encoding took, including the first byte.
        /// </summary>
        struct EbmlSize
        {
            public int SizeLength;
            public long Size;
        }

        /// <summary>
        /// The number of leading zero bits in the first byte is the number of extra bytes, and the
        /// bits after the first set bit start the value. Example: 0x42 0x10 has one zero bit, so
        /// SizeLength is 2, the value starts at 0x42 &amp; 0x3F = 2, and (2 &lt;&lt; 8) + 0x10 =
        /// 528. A zero first byte leaves i at -1, and indexing masks then throws.
        /// </summary>
        EbmlSize GetEbmlSize(byte[] bytes, int offset)
        {
            int[] masks = new int[] { 0, 0x01, 0x03, 0x07, 0x0F, 0x1F, 0x3F, 0x7F };

            EbmlSize retValue = new EbmlSize();

            int zeroBits = 0;

            int i = 7;
            retValue.SizeLength = 1;

            for (; i >= 0; i--)
            {
                if ((bytes[offset] & (1 << i)) != 0) break;
                else
                {
                    zeroBits++;
                    retValue.SizeLength++;
                }
            }

            retValue.Size = bytes[offset] & masks[i];

            for (int j = 0; j < zeroBits; j++)
            {
                offset++;
                retValue.Size <<= 8;
                retValue.Size += bytes[offset];
            }

            return retValue;
        }

        public void GetMkvInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null) disk.SeekSector(sector);
            fileSize = 0;

            if (disk != null) disk.ReadBytes(tempBytes, 0, 256);
            else
            {
                if (stream.Position >= stream.Length) return;
                stream.Read(tempBytes, 0, 256);
            }

            // The size after this four-byte ID is taken as the length of everything that follows
            // it. If the ID is not in the first 256 bytes, fileSize stays 0.
            int offset = Functions.SearchBytes(tempBytes, new byte[] { 0x18, 0x53, 0x80, 0x67 }, 0, 256);
            if (offset == -1) return;

            EbmlSize es = GetEbmlSize(tempBytes, offset + 4);

            // Example: the ID at offset 40 with an 8-byte size field holding 1,000,000 gives 40 +
            // 4 + 8 + 1,000,000 = 1,000,052.
            fileSize = (long)(offset + 4 + es.SizeLength + es.Size);
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                GetMkvInfo(sector, disk, null, ref fileSize, null);
                // fileSize caps how many bytes base.Save copies. It is 0 when the element was not
                // found.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception e)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), e.Message));
            }
        }


    }
}
