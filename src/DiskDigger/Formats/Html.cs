/*
 * Recognises HTML documents by their opening bytes and recovers them by reading forward from the
 * start sector until the closing html tag. ReadHtml does this reading both for saving and for the
 * sector preview. The preview buffers the result in memory and decodes it as text. Failures leave
 * the preview empty or are logged.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Html : FormatBase
    {
        private int tempBufLength = 2048;
        private char[] whitespaceChars = { ' ', '\t', '\r', '\n' };
        public Html()
        {
            this.Extensions.Add(new FormatExtension(this, FormatType.Documents, true, "htmlfile", "HTML", Localizer.GetLocalizedUIString("filedesc_html")));
        }
        public override FormatExtension DetectFormat(Byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ret = null;
            // Needs at least six bytes, and the match is case-sensitive, so a document starting
            // with an uppercase "<HTML>" is not recognised.
            if ((bytes[0] == 0x3c && bytes[1] == 0x21 && bytes[2] == 0x44 && bytes[3] == 0x4f && bytes[4] == 0x43 && bytes[5] == 0x54) || // "<!DOCT"
                (bytes[0] == 0x3c && bytes[1] == 0x68 && bytes[2] == 0x74 && bytes[3] == 0x6d && bytes[4] == 0x6c && bytes[5] == 0x3e))    // "<html>"
            {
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
            previewType = PreviewType.Text;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    this.ReadHtml(stream, sector, disk);
                    // ReadHtml leaves the position at the end, so rewind before decoding.
                    stream.Seek(0, SeekOrigin.Begin);
                    this.GetPreview(stream, ref imagePreview, ref textPreview, ref previewType, propertyList);
                }
            }
            catch
            {
            }
        }
        public override void GetPreview(System.IO.Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Text;
            try
            {
                StreamReader sr = new StreamReader(stream);
                textPreview = sr.ReadToEnd();
            }
            catch
            {
            }
        }
        public override void Save(long sector, DiskReader disk, System.IO.Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                this.ReadHtml(outStream, sector, disk);
                outStream.Flush();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so outStream may already hold part of the
                // document.
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", this.Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
        public void ReadHtml(System.IO.Stream stream, long sector, DiskReader disk)
        {
            int searchRead;
            // Each pass reads 1024 new bytes into the upper half of the 2048-byte buffer.
            int eachReadCount = this.tempBufLength / 2;
            string searchString = "</html>";
            // Clearing keeps the first search from matching leftover bytes in the lower half.
            Array.Clear(this.tempBytes, 0, this.tempBufLength);
            disk.SeekSector(sector);
            // When no closing tag appears, at most 10000 passes of 1024 bytes, about 10 MB, are
            // read.
            for (int i = 0; i < 10000; i++)
            {
                // Shifting the previous chunk into the lower half lets a tag that straddles two
                // reads still be found.
                Array.Copy(this.tempBytes, eachReadCount, this.tempBytes, 0, eachReadCount);
                disk.ReadBytes(this.tempBytes, eachReadCount, eachReadCount);
                // The search starts 8 bytes before the new data, at 1024-7-1=1016, and runs to
                // 2048.
                searchRead = Functions.SearchBytes(this.tempBytes, searchString, eachReadCount - searchString.Length - 1, this.tempBufLength);
                if (searchRead >= 0)
                {
                    // Writes from the start of the new data up to and including the tag. A match
                    // at 1500 writes 1500-1024+7=483 bytes, and a match at 1020 writes only the 3
                    // bytes that finish the tag.
                    stream.Write(this.tempBytes, eachReadCount, searchRead - eachReadCount + searchString.Length);
                    break;
                }
                else
                {
                    // No tag yet, so all 1024 new bytes are written and the loop reads on.
                    stream.Write(this.tempBytes, eachReadCount, eachReadCount);
                }
            }
        }
    }
}
