/*
 * Recognizes MDB and ACCDB database headers in raw sector bytes and leaves recovery to the base
 * saver. DetectFormat matches a fixed signature at offsets 0-3 and 16-18, then uses bytes 13-15 to
 * choose one of the two extensions registered in the constructor. It returns null when that
 * extension is not included. Previews produce no image.
 */
using System.IO;
using System.Security;

using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing;


namespace DiskDigger.Formats {
    class Mdb : FormatBase {

        public Mdb()
            : base() {
            // Order matters: DetectFormat reads Extensions[0] as MDB and Extensions[1] as ACCDB.
            Extensions.Add(new FormatExtension(this, FormatType.Documents, false, "spreadfile", "MDB", Localizer.GetLocalizedUIString("filedesc_mdb")));
            Extensions.Add(new FormatExtension(this, FormatType.Documents, false, "spreadfile", "ACCDB", Localizer.GetLocalizedUIString("filedesc_accdb")));
        }

        // input: a disk sector
        // output: does this sector represent an MDB?
        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector) {
            FormatExtension result = null;

            // The buffer needs at least 19 bytes, and any mismatch in bytes 0-3 or 16-18 returns
            // null.
            if (bytes[0] == 0 && bytes[1] == 1 && bytes[2] == 0 && bytes[3] == 0 && bytes[16] == 32 && bytes[17] == 68 && bytes[18] == 66) {
                if (bytes[13] == 74 && bytes[14] == 101 && bytes[15] == 116) {
                    if (Extensions[0].include)
                        result = Extensions[0];
                } else if (bytes[13] == 65 && bytes[14] == 67 && bytes[15] == 69) {
                    if (Extensions[1].include)
                        result = Extensions[1];
                }
            }

            return result;
        }

        public override FormatExtension DetectFormat(byte[] bytes) {
            // With no disk, sector 0 is passed, so detection depends only on the buffer.
            return DetectFormat(bytes, null, 0L);
        }

        // input: a disk
        // output: the previews
        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList) {
            // Both overloads return a null image tagged as an Image preview and leave the text
            // untouched.
            imagePreview = null;

            previewType = PreviewType.Image;
        }

        // input: a disk
        // output: the previews
        public override void GetPreview(System.IO.Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList) {
            imagePreview = null;

            previewType = PreviewType.Image;
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName) {
            try {
                // Exceptions from the base save are caught and discarded, so the caller gets no
                // error.
                base.Save(sector, disk, outStream, maxBytes, ref suggestedFileName);
            } catch {
            }
        }
    }
}
