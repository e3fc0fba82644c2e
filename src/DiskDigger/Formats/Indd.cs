/*
 * Recognizes INDD files by an 8-byte signature and estimates their length for recovery.
 * GetInddInfo reads the first 512 bytes and takes the 32-bit value at offset 0x118, multiplied by
 * 4096, as the size of the leading area. It skips to the end of that area, then follows a chain of
 * 32-byte chunk headers, each giving the length of the data after it, until a header without the
 * marker appears. The total is then rounded up to a 4096-byte boundary, and the preview, info and
 * save methods all reuse this size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace DiskDigger.Formats
{
    class Indd : FormatBase
    {
        public Indd()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "drawingfile", "INDD", Localizer.GetLocalizedUIString("filedesc_indd")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension e = null;
            // When a disk is available, the same signature must also appear 8 sectors (4096 bytes)
            // further on; with only a byte array, the first match is enough.
            if (bytes[0] == 0x06 && bytes[1] == 0x06 && bytes[2] == 0xed && bytes[3] == 0xf5 && bytes[4] == 0xd8 && bytes[5] == 0x1d && bytes[6] == 0x46 && bytes[7] == 0xe5)
            {
                if (disk != null)
                {
                    disk.SeekSector(sector);
                    //skip the above header
                    disk.SkipBytes(512 * 8);
                    disk.ReadBytes(tempBytes, 0, 32);
                    if (tempBytes[0] == 0x06 && tempBytes[1] == 0x06 && tempBytes[2] == 0xed && tempBytes[3] == 0xf5 && tempBytes[4] == 0xd8 && tempBytes[5] == 0x1d && tempBytes[6] == 0x46 && tempBytes[7] == 0xe5)
                    {
                        e = Extensions[0];
                    }
                }
                else
                {
                    e = Extensions[0];
                }
            }
            return e;
        }

        public override DiskDigger.FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;

            try
            {
                long inddSize = 0;
                GetInddInfo(sector, disk, null, ref inddSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), inddSize.ToString());

            }
            catch
            {
                return;
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long inddSize = 0;
                GetInddInfo(0, null, stream, ref inddSize, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), inddSize.ToString());

            }
            catch
            {
                return;
            }
        }


        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                GetInddInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch
            {
            }
        }

        public void GetInddInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null)
            {
                disk.SeekSector(sector);
            }

            fileSize = 0;
            if (disk != null)
            {
                disk.ReadBytes(tempBytes, 0, 512);
            }
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 512);
            }
            // Example: a value of 3 at offset 0x118 gives 12288 bytes. The 512 bytes already read
            // are part of that, so only fileSize - 512 bytes are skipped next.
            fileSize += BitConverter.ToUInt32(tempBytes, 0x118) * 4096;

            if (disk != null)
            {
                disk.SkipBytes(fileSize - 512);
            }
            else
            {
                stream.Seek(fileSize - 512, SeekOrigin.Current);
            }

            //this next chunk is as close to a guess as i can get
            UInt32 nextChunkLength = 0;
            // Each 32-byte header read is added to the size, including the one that ends the loop.
            // When the header's first 8 bytes match the marker, the following chunk's length is at
            // offset 24.
            while (true)
            {
                if (disk != null)
                {
                    disk.ReadBytes(tempBytes, 0, 32);
                }
                else
                {
                    if (stream.Position >= stream.Length)
                        break;
                    stream.Read(tempBytes, 0, 32);
                }

                fileSize += 32;

                if (tempBytes[0] == 0xde && tempBytes[1] == 0x39 && tempBytes[2] == 0x39 && tempBytes[3] == 0x79 && tempBytes[4] == 0x51
                    && tempBytes[5] == 0x88 && tempBytes[6] == 0x4b && tempBytes[7] == 0x6c)
                {
                    nextChunkLength = BitConverter.ToUInt32(tempBytes, 24);
                }
                else
                {
                    nextChunkLength = 0;
                }

                // A missing marker or a zero length ends the walk.
                if (nextChunkLength == 0)
                    break;

                if (disk != null)
                {
                    disk.SkipBytes(nextChunkLength);
                }
                else
                {
                    stream.Seek(nextChunkLength, SeekOrigin.Current);
                }
                fileSize += nextChunkLength;
            }

            // Rounds the size up to a multiple of 4096. Example: 10000 becomes 10000 + (4096 -
            // 1808) = 12288.
            fileSize = fileSize + (4096 - (fileSize % 4096));

        }
        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                // Save measures the file first and passes that length to base.Save; maxBytes is
                // not used.
                GetInddInfo(sector, disk, null, ref fileSize, null);

                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
