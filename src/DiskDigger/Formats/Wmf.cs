/*
 * Recognises three metafile layouts (EMF, placeable WMF and plain WMF) and derives each file's
 * length from its header so it can be previewed and carved. DetectFormat and GetWmfInfo test the
 * same three signatures in the same order. GetWmfInfo reads an 88-byte header from a disk sector
 * or a stream, sets fileSize, and for EMF adds the embedded description to the property list. The
 * disk preview loads that many bytes into memory and decodes them with System.Drawing, and Save
 * passes the size as the carve limit; read errors are swallowed in previews and logged in Save.
 */
using System;
using System.Text;

namespace DiskDigger.Formats
{
    class Wmf : FormatBase
    {
        public Wmf()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "drawingfile", "EMF", Localizer.GetLocalizedUIString("filedesc_emf")));
            Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "drawingfile", "WMF", Localizer.GetLocalizedUIString("filedesc_wmf")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;

            // EMF is tested first because it shares the leading 01 00 with plain WMF; if EMF
            // matches but is excluded, the chain returns null without trying the WMF tests. Reads
            // up to offset 43, so at least 44 bytes are needed.
            if (
                (bytes[0] == 0x01) && (bytes[1] == 0x00) &&
                (bytes[40] == 0x20) && (bytes[41] == 0x45) && (bytes[42] == 0x4D) && (bytes[43] == 0x46))
            {
                if (Extensions[0].include) ext = Extensions[0];
            }

            // http://www.fileformat.info/format/wmf/egff.htm
            else if (
                (bytes[0] == 0xd7) && (bytes[1] == 0xcd) && (bytes[2] == 0xc6) && (bytes[3] == 0x9a) &&
                (bytes[22] == 1) && (bytes[23] == 0)
                )
            {
                // Placeable WMF: a four-byte key at offset 0 and the value 1 in bytes 22–23.
                if (Extensions[1].include) ext = Extensions[1];
            }
            
            // http://www.fileformat.info/format/wmf/
            else if (
                (bytes[0] == 0x01) && (bytes[1] == 0x00) &&
                (bytes[2] == 0x09) && (bytes[3] == 0x00) &&
                (bytes[5] < 9) && (bytes[5] > 2) &&
                (bytes[16] == 0x00) && (bytes[17] == 0x00)
                )
            {
                // Plain WMF: bytes 0–3 fixed, byte 5 in 3–8, bytes 16–17 zero; both WMF layouts
                // report the second extension and honour its include flag.
                if (Extensions[1].include) ext = Extensions[1];
            }

            return ext;
        }
        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }


        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            long fileSize = 0;

            try
            {
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    GetWmfInfo(sector, disk, null, ref fileSize, propertyList);
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());

                    // if the file is too big (greater than 1MB), don't even attempt to preview it.
                    if (fileSize > 1048576) return;

                    // Re-seeks because GetWmfInfo left the reader past the header, then buffers
                    // the whole measured file in memory.
                    disk.SeekSector(sector);
                    disk.ReadBytes(stream, fileSize);
                    stream.Seek(0, System.IO.SeekOrigin.Begin);

                    stream.Position = 0;
                    // The stream is disposed when the using block ends, so the image is copied
                    // into a bitmap that does not refer to it.
                    using (System.Drawing.Bitmap loaded = new System.Drawing.Bitmap(stream))
                        imagePreview = new System.Drawing.Bitmap(loaded);
                }
            }
            catch { }
        }

        public override void GetPreview(System.IO.Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
            try
            {
                long fileSize = 0;
                GetWmfInfo(0, null, stream, ref fileSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
                stream.Position = 0;
                // The bitmap decodes from the caller's stream, which must stay open for as long as
                // the image is used.
                imagePreview = new System.Drawing.Bitmap(stream);
            }
            catch { }
        }

        public void GetWmfInfo(long sector, DiskReader disk, System.IO.Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            // Reads the fixed 88 bytes first; on the stream path an exhausted stream returns with
            // fileSize unchanged.
            if (disk != null) disk.SeekSector(sector);
            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 88);
            else
            {
                if (stream.Position >= stream.Length) return;
                stream.Read(tempBytes, 0, 88);
            }

            if (
                (tempBytes[0] == 0x01) && (tempBytes[1] == 0x00) &&
                (tempBytes[40] == 0x20) && (tempBytes[41] == 0x45) && (tempBytes[42] == 0x4D) && (tempBytes[43] == 0x46))
            {
                // The value at offset 4 must be 9–65536, otherwise the header is treated as bad
                // and fileSize keeps its incoming value.
                int numRecords = (int)BitConverter.ToUInt32(tempBytes, 4);
                // sanity check for 'bad' emfs

                if (numRecords > 65536)
                {
                    return;
                }

                if (numRecords <= 8)
                {
                    return;
                }

                // The size is taken from offset 48 before the remaining checks, so the later early
                // returns still leave it set.
                fileSize = BitConverter.ToUInt32(tempBytes, 48);

                uint descriptionLength = BitConverter.ToUInt32(tempBytes, 60);
                // Unsigned subtraction: if offset 64 holds less than 88, such as 80, the result
                // wraps to 4,294,967,288 and the check below returns; a value of exactly 88 gives
                // 0 and no skip.
                uint lengthToSkip = BitConverter.ToUInt32(tempBytes, 64) - 88;

                if (lengthToSkip > 65536)
                {
                    return;
                }

                if (descriptionLength > 65536)
                {
                    return;
                }

                if (lengthToSkip > 0)
                {
                    if (disk != null)
                        disk.SkipBytes(lengthToSkip);
                    else
                    {
                        if (stream.Position >= stream.Length) return;
                        stream.Seek(lengthToSkip, System.IO.SeekOrigin.Current);
                    }
                }

                if (disk != null)
                    disk.ReadBytes(tempBytes, 0, (int)descriptionLength);
                else
                {
                    if (stream.Position >= stream.Length) return;
                    stream.Read(tempBytes, 0, (int)descriptionLength);
                }

                // The description is decoded as little-endian UTF-16, and embedded null characters
                // become spaces before it is listed.
                string description = System.Text.Encoding.Unicode.GetString(tempBytes, 0, (int)descriptionLength);
                description = description.Replace("\0", " "); // replace null chars with spaces
                Functions.AddPropertyListItem(propertyList, "Description", description);

                return;

            }

            if (
                (tempBytes[0] == 0xd7) && (tempBytes[1] == 0xcd) && (tempBytes[2] == 0xc6) && (tempBytes[3] == 0x9a) &&
                (tempBytes[22] == 1) && (tempBytes[23] == 0)
                )
            {
                // Size is the 32-bit value at offset 28 counted in 2-byte units, plus 40: a value
                // of 500 gives 1,040 bytes.
                fileSize = 40 + BitConverter.ToUInt32(tempBytes, 28) * 2;

                return;
            }
            if (
                (tempBytes[0] == 0x01) && (tempBytes[1] == 0x00) &&
                (tempBytes[2] == 0x09) && (tempBytes[3] == 0x00) &&
                (tempBytes[5] > 2) && (tempBytes[5] < 9) &&
                (tempBytes[16] == 0x00) && (tempBytes[17] == 0x00)
                )
            {
                // Same rule for the plain header: 18 plus twice the value at offset 6, so 500
                // gives 1,018.
                fileSize = 18 + BitConverter.ToUInt32(tempBytes, 6) * 2;

                return;
            }
        }

        public override void Save(long sector, DiskReader disk, System.IO.Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {

                long fileSize = 0;
                GetWmfInfo(sector, disk, null, ref fileSize, null);
                
                // The measured size is the carve limit; if no layout matched, fileSize is still 0.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }

        }

    }
}
