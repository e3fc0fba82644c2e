/*
 * Detects RAS images from a four-byte magic value and a plausible header, and derives their length
 * from the 32-byte header. GetRasInfo reads that header from either a disk sector or a stream. It
 * is shared by the size lookup, saving and both previews, and the previews then hand the bytes to
 * RasReader to build a bitmap. Header words go through Functions.conv_endian before use.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Ras : FormatBase
    {
        public Ras()
        {
            this.Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "RAS", Localizer.GetLocalizedUIString("filedesc_ras")));
        }
        public override FormatExtension DetectFormat(Byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ret = null;
            if (bytes[0] == 0x59 && bytes[1] == 0xa6 && bytes[2] == 0x6a && bytes[3] == 0x95)   // magic number
            {
                // Width, height and depth are the consecutive 32-bit words at offsets 4, 8 and 12.
                int offset = 4;
                uint width = Functions.conv_endian(BitConverter.ToUInt32(bytes, offset));
                offset += 4;
                uint height = Functions.conv_endian(BitConverter.ToUInt32(bytes, offset));
                offset += 4;
                uint depth = Functions.conv_endian(BitConverter.ToUInt32(bytes, offset));
                offset += 4;
                // Plausibility filter: 640x480 at depth 8 passes, while a depth of 1 or a width of
                // 20000 is rejected.
                if (width > 0 && width < 20000 && height > 0 && height < 20000 && depth > 1 && depth < 33)
                    ret = this.Extensions[0];
            }
            return ret;
        }
        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return this.DetectFormat(bytes, null, 0);
        }
        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;
            // Stays 0 if reading the header throws, and that 0 is still reported below.
            long tempFileSize = 0;
            try
            {
                this.GetRasInfo(sector, disk, null, ref tempFileSize, propertyList);
                using (MemoryStream stream = new MemoryStream())
                {
                    // GetRasInfo has moved past the header, so seek back to read the whole file
                    // from its start.
                    disk.SeekSector(sector);
                    // Reads exactly the header-derived size, which is capped at 10 MB.
                    disk.ReadBytes(stream, tempFileSize);
                    stream.Seek(0, SeekOrigin.Begin);
                    RasReader rasreader = new RasReader();
                    rasreader.Load(stream);
                    imagePreview = rasreader.TheBitmap;
                }
            }
            catch
            {
            }
            Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), tempFileSize.ToString());
        }
        public override void GetPreview(System.IO.Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
            long tempFileSize = 0;
            try
            {
                // The header is read from the stream's current position, then the stream is
                // rewound to 0 for RasReader, so the image must start at the stream's beginning.
                this.GetRasInfo(0, null, stream, ref tempFileSize, propertyList);
                stream.Seek(0, SeekOrigin.Begin);
                RasReader rasreader = new RasReader();
                rasreader.Load(stream);
                imagePreview = rasreader.TheBitmap;
            }
            catch
            {
            }
            Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), tempFileSize.ToString());
        }
        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                // If the header read throws before the size is assigned, s.fileSize keeps its
                // previous value.
                this.GetRasInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch
            {
            }
        }
        /// <summary>
        /// A non-null disk takes priority, and the stream is read only when disk is null. The size
        /// is header plus colour map plus image data: a 640x480 8-bit image with a 768-byte map
        /// gives 32 + 768 + 307200 = 308000.
        /// </summary>
        public void GetRasInfo(long sector, DiskReader disk, System.IO.Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null)
            {
                disk.SeekSector(sector);
                disk.ReadBytes(this.tempBytes, 0, 32);
            }
            else
            {
                stream.Read(this.tempBytes, 0, 32);
            }
            fileSize = 32;   // header
            int offset = 4;
            uint width = Functions.conv_endian(BitConverter.ToUInt32(this.tempBytes, offset));
            offset += 4;
            uint height = Functions.conv_endian(BitConverter.ToUInt32(this.tempBytes, offset));
            offset += 4;
            uint depth = Functions.conv_endian(BitConverter.ToUInt32(this.tempBytes, offset));
            offset += 4;
            uint dataLength = Functions.conv_endian(BitConverter.ToUInt32(this.tempBytes, offset));
            offset += 4;
            // type and mapType are read only to advance offset; mapSize sits at offset 28 and
            // dataLength at offset 16.
            uint type = Functions.conv_endian(BitConverter.ToUInt32(this.tempBytes, offset));
            offset += 4;
            uint mapType = Functions.conv_endian(BitConverter.ToUInt32(this.tempBytes, offset));
            offset += 4;
            uint mapSize = Functions.conv_endian(BitConverter.ToUInt32(this.tempBytes, offset));
            offset += 4;
            fileSize += mapSize;
            fileSize += dataLength;
            // Large or corrupt length fields are clamped to 10,000,000 bytes.
            if (fileSize > 10000000)
                fileSize = 10000000;    // cap it at 10MB
            if (propertyList != null)
            {
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), width.ToString());
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), height.ToString());
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_BitsPerPixel"), depth.ToString());
            }
        }
        public override void Save(long sector, DiskReader disk, System.IO.Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                this.GetRasInfo(sector, disk, null, ref fileSize, null);
                // The caller's maxBytes is replaced by the header-derived size.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so outStream may hold a partial file.
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", this.Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
