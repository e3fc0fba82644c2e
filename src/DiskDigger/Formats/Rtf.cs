/*
 * Recognizes RTF documents by their opening "{\rtf" bytes. It recovers them by reading 2 KB chunks
 * from a start sector and counting braces until the outermost group closes. ReadRtf serves both
 * Save and the sector-based GetPreview, which rewinds the memory copy and passes it on as raw RTF
 * text.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Rtf : FormatBase
    {
        /// <summary>
        /// Size of each disk read; tempBytes must hold at least this many bytes.
        /// </summary>
        int tempBufLength = 2048; // 2K

        public Rtf()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Documents, true, "docfile", "RTF", Localizer.GetLocalizedUIString("filedesc_rtf")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension extension = null;
            if (bytes[0] == 0x7b && bytes[1] == 0x5c && bytes[2] == 0x72 && bytes[3] == 0x74 && bytes[4] == 0x66)
            {
                // RTF
                extension = Extensions[0];
            }
            return extension;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {

            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    ReadRtf(stream, sector, disk);
                    stream.Seek(0, SeekOrigin.Begin);
                    GetPreview(stream, ref imagePreview, ref textPreview, ref previewType, propertyList);
                }
            }
            catch { }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            // The preview type is set before reading, so it stays Rtf even if reading fails.
            previewType = PreviewType.Rtf;
            try
            {
                StreamReader reader = new StreamReader(stream);
                textPreview = reader.ReadToEnd();
            }
            catch { }
        }


        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                ReadRtf(outStream, sector, disk);
                outStream.Flush();
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }

        public void ReadRtf(Stream stream, long sector, DiskReader disk)
        {

            disk.SeekSector(sector);
            // Brace depth. A brace right after a backslash is literal and not counted. lastByte
            // carries over between chunks, so an escape split across a chunk boundary is still
            // seen.
            int curBracket = 0;

            byte lastByte = 0;

            // Hard limit of 8192 chunks × 2048 bytes (16 MB) when no closing brace is found.
            for (int curSector = 0; curSector < 8192; curSector++)
            {
                disk.ReadBytes(tempBytes, 0, tempBufLength);

                int i = 0;
                bool done = false;
                while (i < tempBufLength)
                {
                    if (tempBytes[i] == '{' && lastByte != '\\')
                    {
                        curBracket++;
                    }
                    if (tempBytes[i] == '}' && lastByte != '\\')
                    {
                        curBracket--;
                    }
                    lastByte = tempBytes[i];

                    i++;

                    // Ends when depth returns to zero, with i already past the closing brace so
                    // that brace is kept. For example, "{\rtf1 x}" closes at index 8 and writes 9
                    // bytes.
                    if (curBracket <= 0)
                    {
                        done = true;
                        break;
                    }
                }

                stream.Write(tempBytes, 0, i);
                if (done) { break; }
            }

        }

    }
}
