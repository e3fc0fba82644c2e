/*
 * Recognises drawing files by a six-character ASCII header, offers no preview, and saves by
 * copying the caller-supplied byte count from the start sector.
 */
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Dwg : FormatBase
    {
        public Dwg()
            : base()
        {
            this.Extensions.Add(new FormatExtension(this, FormatType.Other, false,
                "drawingfile", "DWG", Localizer.GetLocalizedUIString("filedesc_dwg")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension f = null;
            // Needs at least six bytes: the literal AC10 followed by two ASCII digits, so AC1015
            // and AC1032 match while AC10X5 does not.
            if (bytes[0] == (byte)'A' && bytes[1] == (byte)'C' && bytes[2] == (byte)'1' && bytes[3] == (byte)'0' &&
                bytes[4] >= (byte)'0' && bytes[4] <= (byte)'9' && bytes[5] >= (byte)'0' && bytes[5] <= (byte)'9')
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
            imagePreview = null;
            // Only the preview kind is set; the image stays null, so nothing is shown.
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
                // No size is read from the file, so the length is the caller's maxBytes. Any
                // exception, even mid-copy, is swallowed without a log, leaving partial output.
                base.Save(sector, disk, outStream, maxBytes, ref suggestedFileName);
            }
            catch { }
        }
    }
}
