/*
 * Recognises FLV video and measures its length by walking the chain of tags, so it can be listed,
 * described and carved from disk. DetectFormat checks only the first header bytes; GetFlvInfo does
 * the real work and is shared by GetPreview, GetInfo and Save, each of which catches exceptions
 * from it. The scan reads sequentially from the start of the file: the disk path seeks to the
 * sector itself, while a stream must already be positioned there. Multi-byte fields are big-endian
 * and pass through Functions.conv_endian.
 */
using System;

namespace DiskDigger.Formats
{
    class Flv : FormatBase
    {
        public Flv()
        {
            Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "FLV", Localizer.GetLocalizedUIString("filedesc_flv")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;

            // Needs the three signature characters and a flags byte at offset 4 with no bits set
            // outside 0x01 and 0x04; indexes up to 4, so at least 5 bytes are required.
            if (
                (bytes[0]=='F') && (bytes[1]=='L') && (bytes[2]=='V') && // signature
                ((bytes[4] & 0xfa) == 0) // version + video/audio
                )
            {
                ext = Extensions[0];
            }

            return ext;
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
                // Only the measured size is reported and no image is produced; a read failure
                // leaves the list without a size entry.
                GetFlvInfo(sector, disk, null, ref fileSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch { }
        }

        public override void GetPreview(System.IO.Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                // s.fileSize is passed by reference, so if the scan throws partway it keeps the
                // total reached so far.
                GetFlvInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch { }
        }


        public void GetFlvInfo(long sector, DiskReader disk, System.IO.Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            // BE carefull!!!  FLV are big endian.
            // http://www.adobe.com/devnet/flv/pdf/video_file_format_spec_v10_1.pdf

            fileSize = 0;

            if (disk != null)
            {
                disk.SeekSector(sector);
                disk.ReadBytes(tempBytes, 0, 9);
            }
            else
            {
                stream.Read(tempBytes, 0, 9);
            }
            // Bytes 5–8 hold the header length; it counts toward the size, and anything beyond the
            // 9 bytes already read is skipped to reach the first tag.
            int position = (int)Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 5));

            fileSize += position;

            position -= 9;
            if (position > 0)
            {
                if (disk != null)
                    disk.SkipBytes(position);
                else
                {
                    stream.Seek(position, System.IO.SeekOrigin.Current);
                }
            }

            // A header length under 9 ends the scan with that value as the size.
            if (position < 0)
                return;

            uint lastTimeStamp = 0;

            // Ends only by return or by an exception from a read or seek. Worked run: header 9;
            // the first read gives 0 and tag 9 with body 1000, so size becomes 9 + 4 + 1011 =
            // 1024, and the next read must start with 1011.
            while (true)
            {
                int pos = 0;
                if (disk != null)
                {
                    disk.ReadBytes(tempBytes, 0, 4+1+3+4+3);
                }
                else
                {
                    stream.Read(tempBytes, 0, 4 + 1 + 3 + 4 + 3);
                }

                uint timestamp = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, pos));
                pos += 4;
                
                // The 4-byte value read first must be zero or equal lastTimeStamp, which holds the
                // previous tag's body length plus 11; a mismatch marks the end of valid data.
                if (timestamp > 0)
                {
                    if (timestamp != lastTimeStamp)
                    {
                        return;
                    }
                }

                fileSize += 4;

                byte tag = tempBytes[pos++];
                // An unknown tag type ends the scan after the 4 bytes just counted, so the
                // trailing 4-byte value after the last tag is included in the size.
                if ((tag != 8) && (tag != 9) && (tag != 18)) // 8:audio, 9:video
                {
                    return;
                }

                int bodylength = (tempBytes[pos++] << 16);
                bodylength += (tempBytes[pos++] << 8);
                bodylength += (tempBytes[pos++]);

                // 11 is the tag header length (1 type + 3 length + 4 + 3 read above), so this is
                // the whole tag's size and the value the next read is checked against.
                lastTimeStamp = (uint)(bodylength + 11);
                fileSize += lastTimeStamp;

                if (bodylength > 0)
                {
                    if (disk != null)
                        disk.SkipBytes(bodylength);
                    else
                    {
                        stream.Seek(bodylength, System.IO.SeekOrigin.Current);
                    }
                }
            }
        }

        public override void Save(long sector, DiskReader disk, System.IO.Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {

                long fileSize = 0;
                GetFlvInfo(sector, disk, null, ref fileSize, null);
                
                // The measured length is passed as the byte limit, so only the FLV's own bytes are
                // carved.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }

        }

    }
}
