/*
 * Recognizes a drawing file whose first line is a fixed three-digit code, offers no preview, and
 * recovers the file by copying from the start sector until a four-byte terminator. A CR LF pair is
 * then appended. The copy uses a two-half sliding window over the inherited tempBytes buffer, so
 * tempBytes must hold at least tempBufLength bytes.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Dxf : FormatBase
    {

        int tempBufLength = 2048;

        public Dxf()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "drawingfile", "DXF", Localizer.GetLocalizedUIString("filedesc_dxf")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;

            // dxfs that begin with a "999" comment line
            if (bytes[0] == 0x39 && bytes[1] == 0x39 && bytes[2] == 0x39)
            {
                // Either a CR or an LF after the digits is accepted, so both line-ending styles
                // match.
                if (bytes[3] == 0x0D || bytes[3] == 0x0A)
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
            // This format produces no image and no property rows.
            imagePreview = null;
            previewType = PreviewType.Image;
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                // The length comes from the terminator search, not from maxBytes. An exception is
                // logged, and any partial output stays in outStream.
                ReadDxf(outStream, sector, disk);
                outStream.Flush();
            }
            catch (Exception e)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), e.Message));
            }
        }

        public void ReadDxf(Stream stream, long sector, DiskReader disk)
        {
            disk.SeekSector(sector);

            Array.Clear(tempBytes, 0, tempBufLength);

            int offset;
            int incre = tempBufLength / 2;
            byte[] endSig = new byte[4] { 0x0A, 0x45, 0x4F, 0x46 };

            // At most 8192 reads of 1024 bytes are made, so output without a terminator stops at 8
            // MiB.
            for (int i = 0; i < 8192; i++)
            {
                Array.Copy(tempBytes, incre, tempBytes, 0, incre);
                disk.ReadBytes(tempBytes, incre, incre);

                // Starting five bytes before the new half lets a terminator that straddles two
                // reads be found.
                offset = Functions.SearchBytes(tempBytes, endSig, incre - 5, tempBufLength); 

                if (offset >= 0)
                {
                    stream.Write(tempBytes, incre, (offset - incre) + endSig.Length);
                    // The matched terminator does not end in a line break byte, so CR LF is added
                    // to close the final line.
                    stream.WriteByte(0x0D);
                    stream.WriteByte(0x0A);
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
