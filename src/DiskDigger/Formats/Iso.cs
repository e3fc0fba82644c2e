/*
 * Recognises ISO 9660 images by their primary volume descriptor and reads that descriptor for a
 * size and readable labels. GetIsoInfo is the one parser: it reads from either a disk at a given
 * sector or a stream, skips the 32 KiB system area, and decodes fixed fields. The size it returns,
 * volume blocks times block size, sets Save's copy length and GetInfo's result. The previews list
 * that size and, through the property list, every non-empty text field.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Iso : FormatBase
    {
        public Iso()
            : base()
        {
            this.Extensions.Add(new FormatExtension(this, FormatType.Other, true,
                "zipfile", "ISO", Localizer.GetLocalizedUIString("filedesc_iso")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension f = null;
            // Needs at least six bytes: descriptor type 1 followed by the ASCII identifier CD001,
            // which is how a primary volume descriptor begins.
            if (bytes[0] == 0x01 && bytes[1] == (byte)'C' && bytes[2] == (byte)'D' && bytes[3] == (byte)'0' &&
                bytes[4] == (byte)'0' && bytes[5] == (byte)'1')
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
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                // imagePreview is left untouched here and only the property list is filled; a read
                // failure can leave it partly filled.
                GetIsoInfo(sector, disk, null, ref fileSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch { }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                // A null disk makes GetIsoInfo read from the stream. The stream must be positioned
                // at the start of the image, because the skip below is relative to the current
                // position.
                GetIsoInfo(0, null, stream, ref fileSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch { }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                // fileSize is passed by reference, so the parser writes straight into the search
                // result; it stays 0 when the descriptor does not check out.
                GetIsoInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch { }
        }

        public void GetIsoInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            // Reset first, so an early return on a bad identifier, or a size mismatch, reports 0.
            fileSize = 0;

            if (disk != null)
            {
                disk.SeekSector(sector);
                // The descriptor lies 0x8000 bytes past the image start, after the system area, so
                // sector must mark the image start rather than the descriptor itself.
                disk.SkipBytes(0x8000);
            }
            else
            {
                stream.Seek(0x8000, SeekOrigin.Current);
            }

            if(disk != null)
                disk.ReadBytes(tempBytes, 0, 1024);
            else
                stream.Read(tempBytes, 0, 1024);

            // u is the read offset within the descriptor. It starts at 1 to skip the type byte,
            // and each step below either reads a field or skips one.
            int u = 1;
            string isoType = Encoding.ASCII.GetString(tempBytes, u, 5);
            u += 5;
            if (isoType != "CD001")
                return;
            // Skips the version byte and one unused byte, so the system ID starts at offset 8.
            u++;
            u++;
            string systemID = Encoding.ASCII.GetString(tempBytes, u, 32).Trim();
            u += 32;
            string volumeId = Encoding.ASCII.GetString(tempBytes, u, 32).Trim();
            u += 32;
            u += 8;
            // The volume block count is stored twice, little-endian at offset 80 and big-endian at
            // offset 84.
            uint isoSectors = BitConverter.ToUInt32(tempBytes, u);
            u += 4;
            uint isoSectorsb = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, u));
            u += 4;
            u += 32;
            u += 4;
            u += 4;
            uint sectorSize = BitConverter.ToUInt16(tempBytes, u);
            u += 2;
            uint sectorSizeb = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, u));
            u += 2;
            // The size is trusted only when both copies of each field agree. For example, 300,000
            // blocks of 2,048 bytes give 614,400,000, and a mismatch leaves 0. The long cast stops
            // products above 4 GiB from wrapping.
            if (isoSectors == isoSectorsb && sectorSize == sectorSizeb)
            {
                fileSize = (long)isoSectors * sectorSize;
            }
            // Skips the path table size, the path table locations and the 34-byte root directory
            // record, reaching the volume set ID at offset 190.
            u += 8;
            u += 4;
            u += 4;
            u += 4;
            u += 4;
            u += 34;
            string volumeSet = Encoding.ASCII.GetString(tempBytes, u, 128).Trim();
            u += 128;
            string publisher = Encoding.ASCII.GetString(tempBytes, u, 128).Trim();
            u += 128;
            string preparer = Encoding.ASCII.GetString(tempBytes, u, 128).Trim();
            u += 128;
            string application = Encoding.ASCII.GetString(tempBytes, u, 128).Trim();
            u += 128;
            // These identifier fields are 37 bytes long but only 36 are read; the offset still
            // advances by 37.
            string copyright = Encoding.ASCII.GetString(tempBytes, u, 36).Trim();
            u += 37;
            string abstractFileID = Encoding.ASCII.GetString(tempBytes, u, 36).Trim();
            u += 37;
            string bibliographicFileID = Encoding.ASCII.GetString(tempBytes, u, 36).Trim();
            u += 37;
            // Each date is 17 bytes: 16 ASCII digits and a time zone byte. The zone byte is
            // skipped rather than decoded, so raw digit strings are shown.
            string createDate = Encoding.ASCII.GetString(tempBytes, u, 16).Trim();
            u += 17;
            string modifyDate = Encoding.ASCII.GetString(tempBytes, u, 16).Trim();
            u += 17;
            string expirationDate = Encoding.ASCII.GetString(tempBytes, u, 16).Trim();
            u += 17;
            string effectiveDate = Encoding.ASCII.GetString(tempBytes, u, 16).Trim();
            u += 17;

            // Only non-empty values are listed; Trim strips the space padding, so an all-space
            // field counts as empty.
            if (propertyList != null)
            {
                if (systemID != "")
                {
                    Functions.AddPropertyListItem(propertyList, "System ID", systemID);
                }
                if (volumeId != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Volume ID", volumeId);

                }
                if (volumeSet != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Volume Set", volumeSet);
                }
                if (publisher != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Publisher", publisher);
                }
                if (preparer != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Preparer", preparer);
                }
                if (application != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Application", application);
                }
                if (copyright != "")
                {
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Copyright"), copyright);
                }
                if (abstractFileID != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Abstract File ID", abstractFileID);
                }
                if (bibliographicFileID != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Bibliographic File ID", bibliographicFileID);
                }
                if (createDate != "")
                {
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_CreateDate"), createDate);
                }
                if (modifyDate != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Modify Date", modifyDate);
                }
                if (expirationDate != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Expiration Date", expirationDate);
                }
                if (effectiveDate != "")
                {
                    Functions.AddPropertyListItem(propertyList, "Effective Date", effectiveDate);
                }
            }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                // The copy length is the size from the descriptor, not maxBytes, so an unreadable
                // or inconsistent descriptor copies nothing; errors are logged.
                GetIsoInfo(sector, disk, null, ref fileSize, null);
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception e)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), e.Message));
            }
        }
    }
}
