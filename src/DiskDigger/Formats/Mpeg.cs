/*
 * Recognises MPEG data by its leading bytes and recovers it from a disk by copying forward until
 * an end marker turns up. DetectFormat needs only the first nine bytes, and both overloads return
 * the single registered extension or null. Save streams sectors through the inherited tempBytes
 * buffer in a two-half sliding window, so a marker split across two reads is still found. The
 * preview path seeks and reads the first 256 bytes but adds nothing to the property list.
 */
using System;
using System.IO;

namespace DiskDigger.Formats
{
    internal class Mpeg : FormatBase
    {
        /// <summary>
        /// Window size for Save: the buffer is split into two 1024-byte halves, one holding the
        /// previous read and one the new read.
        /// </summary>
        int tempBufLength = 2048;
        public Mpeg()
        {
            Extensions.Add(new FormatExtension(this,
                                               FormatType.AudioVideo,
                                               false,
                                               "videofile",
                                               "MPEG",
                                               Localizer.GetLocalizedUIString("filedesc_mpeg")
                                              ));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension result = null;

            // Every accepted pattern starts with the 00 00 01 prefix, and byte 3 selects which
            // header layout is checked.
            if (bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0x01)
            {
                if (bytes[3] == 0xBA) 
                {
                    // Strict test for a 0xBA header: either byte 4 masked with 0xF1 is 0x21 and
                    // bytes 5 to 8 are fixed, or byte 4 is 0x44 and bytes 5 to 8 match with only
                    // the low two bits of byte 8 free.
                    if (((bytes[4] & 0xF1) == 0x21 && bytes[5] == 0x00 && bytes[6] == 0x01 && bytes[7] == 0x00 && bytes[8] == 0x01) ||
                        (bytes[4] == 0x44 && bytes[5] == 0x00 && bytes[6] == 0x04 && bytes[7] == 0x00 && (bytes[8] & 0xFC) == 0x04))
                        result = Extensions[0];                    
                }

                // Looser fallback, tried only when the strict test failed, which checks marker
                // bits and ranges rather than fixed values.
                if (result == null)
                {
                    // For 0xB3 two 12-bit fields must be nonzero; for example bytes 4 to 6 of 0x16
                    // 0x00 0xF0 give (0x16 << 4) + 0 = 352 and (0x0 << 8) + 0xF0 = 240, and the
                    // high nibble of byte 7 may be neither 0 nor 15.
                    if ((bytes[3] == 0xBA && (bytes[4] & 0xF1) == 0x21 && (bytes[6] & 0x01) == 0x01 && ((bytes[8] & 0x01) == 0x01)) ||
                        (bytes[3] == 0xBB && ((bytes[6] & 0x80) == 0x80) && ((bytes[8] & 0x01) == 0x01)) ||
                        (bytes[3] == 0xB3 && (((bytes[4] << 4) + (bytes[5] >> 4)) > 0) && ((((bytes[5] & 0x0F) << 8) + bytes[6]) > 0) && ((bytes[7] >> 4) != 0) && ((bytes[7] >> 4) != 0x0F)) ||
                       (bytes[3] == 0xB5 && (bytes[4] & 0xF0) == 0x80)
                       )
                        result = Extensions[0];
                }

            }


            return result;
        }
        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            // Any read error is swallowed, so a failed preview leaves the property list unchanged.
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                GetMpegInfo(sector, disk, null, ref fileSize, propertyList);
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
                GetMpegInfo(0, null, stream, ref fileSize, propertyList);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Seeks to the sector when a disk is given and reads from the stream otherwise, filling
        /// the first 256 bytes of tempBytes; fileSize and propertyList are left untouched.
        /// </summary>
        void GetMpegInfo(long sector, DiskReader disk, System.IO.Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null)
                disk.SeekSector(sector);

            //get info
            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 256);
            else
            {
                // A stream already at its end returns before reading.
                if (stream.Position >= stream.Length) return;
                stream.Read(tempBytes, 0, 256);
            }

        }

        public override void Save(long sector, DiskReader disk, System.IO.Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long bytesRead = 0;
                disk.SeekSector(sector);
                // Clears the window so the first overlap search sees only zeros, not bytes left in
                // tempBytes by an earlier call.
                Array.Clear(tempBytes, 0, tempBufLength);
                int found;
                int halfBuf = tempBufLength / 2;

                byte[] endMagic = { 0x00, 0x00, 0x01, 0xB7 };

                byte[] endMagic2 = { 0x00, 0x00, 0x01, 0xB9 };

                while (bytesRead < maxBytes)
                {
                    // Moves the previous read into the first half, so the search can cover a few
                    // bytes before the new data.
                    Array.Copy(tempBytes, halfBuf, tempBytes, 0, halfBuf);

                    disk.ReadBytes(tempBytes, halfBuf, halfBuf);

                    // Starts four bytes before the new half, so a marker that began at the end of
                    // the previous read still matches.
                    found = Functions.SearchBytes(tempBytes, endMagic, halfBuf - 4, tempBufLength);
                    if (found >= 0)
                    {
                        // Writes only the new half up to the end of the marker; for example a
                        // match at 1500 writes 1500 - 1024 + 4 = 480 bytes.
                        outStream.Write(tempBytes, halfBuf, found - halfBuf + endMagic.Length);
                        bytesRead += found - halfBuf + endMagic.Length;
                        break;
                    }
                    found = Functions.SearchBytes(tempBytes, endMagic2, halfBuf - 5, tempBufLength);
                    if (found >= 0)
                    {
                        outStream.Write(tempBytes, halfBuf, found - halfBuf + endMagic2.Length);
                        bytesRead += found - halfBuf + endMagic2.Length;
                        break;
                    }
                    
                    
                    // No marker in this read, so the whole new half is written and the loop
                    // continues until maxBytes is reached.
                    outStream.Write(tempBytes, halfBuf, halfBuf);
                    bytesRead += halfBuf;

                }
                outStream.Flush();
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so the caller keeps whatever was written
                // before the failure.
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}",
                                                       Extensions[0].ext,
                                                       sector.ToString(),
                                                       ex.Message));
            }


        }
    }
}
