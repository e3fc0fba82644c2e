/*
 * Recognizes PSP images by fixed bytes in the 36-byte header plus a "~BK" block marker at offset
 * 36, and measures them by walking the chain of blocks. GetPspInfo reads the header, then reads
 * 14-byte block headers one after another, each holding the marker, a 16-bit block id at offset 4
 * and a 32-bit length at offset 10. For each block it adds 14 plus the length to fileSize. Block 0
 * is read to report width and height, and other blocks are skipped. The walk ends at the first
 * header that does not start with "~B".
 */
using System;
using System.Drawing;
using System.IO;

namespace DiskDigger.Formats
{
    class Psp : FormatBase
    {
        public Psp()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "PSP", Localizer.GetLocalizedUIString("filedesc_psp")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension e = null;
            // Only six positions are tested: 'P' at 0, 'S' at 6, 'P' at 11, and "~BK" at 36, where
            // the first block header begins.
            if (bytes[0] == 'P' && bytes[6] == 'S' && bytes[11] == 'P' && bytes[36] == '~' && bytes[37] == 'B' && bytes[38] == 'K')
            {
                e = Extensions[0];
            }
            return e;
        }

        public override DiskDigger.FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            long fileSize = 0;
            try
            {
                GetPspInfo(sector, disk, null, ref fileSize, propertyList);
            }
            catch
            {
            }

            // This line is outside the try. Because fileSize is updated through ref as parsing
            // goes, a parse error still shows the size counted before the failure.
            Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            long fileSize = 0;
            try
            {
                GetPspInfo(0, null, stream, ref fileSize, propertyList);
            }
            catch
            {
            }

            Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
        }


        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                GetPspInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch
            {
            }
        }

        public void GetPspInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null)
            {
                disk.SeekSector(sector);
                disk.ReadBytes(tempBytes, 0, 36);
            }
            else
            {
                stream.Read(tempBytes, 0, 36);
            }


            fileSize = 36;
            while (true)
            {
                if (disk != null)
                {
                    disk.ReadBytes(tempBytes, 0, 14);
                }
                else
                {
                    stream.Read(tempBytes, 0, 14);
                }

                // A header that does not start with "~B" marks the end of the file, and its 14
                // bytes are not counted.
                if (!(tempBytes[0] == '~' && tempBytes[1] == 'B'))
                    break;

                // "~B" followed by anything other than 'K' stops the walk with the current size.
                if (tempBytes[2] != 'K')
                    return;

                fileSize += 14;
                UInt16 blockId = BitConverter.ToUInt16(tempBytes, 4);
                uint blockLength = BitConverter.ToUInt32(tempBytes, 10);
                // A length above 50,000,000 stops the walk, with this header's 14 bytes already
                // counted.
                if (blockLength > 50000000)
                    return;

                // The length is counted before the body is read or skipped, so an early return
                // below still includes it.
                fileSize += blockLength;
                if (blockId == 0) //general info
                {
                    // The general-info block must fit in 4096 bytes before it is read into
                    // tempBytes. Width and height are its first two 32-bit values.
                    if (blockLength > 4096)
                        return;

                    if (disk != null)
                    {
                        disk.ReadBytes(tempBytes, 0, (int)blockLength);
                    }
                    else
                    {
                        stream.Read(tempBytes, 0, (int)blockLength);
                        if (stream.Position >= stream.Length)
                            return;
                    }

                    uint width = BitConverter.ToUInt32(tempBytes, 0);
                    uint height = BitConverter.ToUInt32(tempBytes, 4);

                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), width.ToString());
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), height.ToString());
                }
                else
                {
                    if (disk != null)
                    {
                        disk.SkipBytes(blockLength);
                    }
                    else
                    {
                        stream.Seek(blockLength, SeekOrigin.Current);
                        // On a stream, reaching the end after a skip stops the loop with the size
                        // counted so far.
                        if (stream.Position >= stream.Length) break;
                    }
                }
            }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                GetPspInfo(sector, disk, null, ref fileSize, null);
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
