/*
 * Recognizes two database formats and two legacy document formats purely from fixed header bytes.
 * Neither class loads a preview or reads metadata.
 */
using System.Drawing;
using System.IO;
using App.Cleanup;
using App.Text;
using Core;
using DiskDigger.Formats;
using Support;

namespace DiskDigger.Signatures
{
    public class JetDatabaseFormat : FileFormat
    {
        public JetDatabaseFormat()
        {
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, StringTable.DatabaseCategory(), StringTable.JetDatabaseExtension()));
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, StringTable.DatabaseCategory(), StringTable.AceDatabaseExtension()));
        }

        public override FormatDescriptor Detect(byte[] bytes, BlockDevice device, long position)
        {
            FormatDescriptor type = null;
            // The fixed bytes at 0 to 3 and 16 to 18 must match first. Then bytes 13 to 15 choose
            // descriptor 0 or 1, and any other value there returns null even though the rest
            // matched.
            if (bytes[0] == 0 && bytes[1] == 0x01 && bytes[2] == 0 && bytes[3] == 0 && bytes[16] == 32 && bytes[17] == 68 && bytes[18] == 66)
            {
                if (bytes[13] == 74 && bytes[14] == 101 && bytes[15] == 116)
                {
                    type = this.GetDescriptors()[0];
                }
                else if (bytes[13] == 65 && bytes[14] == 67 && bytes[15] == 69)
                {
                    type = this.GetDescriptors()[1];
                }
            }
            return type;
        }

        public override void LoadImage(Stream stream, ref Image img, ref string imgCache, ref ContentKind kind, MetadataWriter detailsList, bool exitAfterFindingThumb)
        {
            img = null;
            kind = ContentKind.Icon;
        }

        /// <summary>
        /// Nothing is measured here, so the record keeps whatever size it already had.
        /// </summary>
        public override void ExtractMetadata(BlockDevice device, FileRecord record)
        {
        }
    }

    public class LegacyDocumentFormat : FileFormat
    {
        public LegacyDocumentFormat()
        {
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, StringTable.DocumentCategory(), StringTable.LegacyDocumentExtension()));
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, StringTable.DocumentCategory(), StringTable.LegacyDocumentExtensionAlt()));
        }

        public override FormatDescriptor Detect(byte[] bytes, BlockDevice device, long position)
        {
            FormatDescriptor type = null;
            // Bytes 0 to 3 must match, bytes 8 to 21 must all be zero and bytes 23 to 27 must be
            // fixed. Byte 22 then picks descriptor 0 for a value of 1 or descriptor 1 for a value
            // of 2, and any other value returns null.
            if (bytes[0] == 0x01 && bytes[1] == 0x0f && bytes[2] == 0 && bytes[3] == 0)
            {
                if (
                    bytes[8] == 0x00 && bytes[9] == 0x00 && bytes[10] == 0x00 && bytes[11] == 0x00 &&
                    bytes[12] == 0x00 && bytes[13] == 0x00 && bytes[14] == 0x00 && bytes[15] == 0x00 &&
                    bytes[16] == 0x00 && bytes[17] == 0x00 && bytes[18] == 0x00 && bytes[19] == 0x00 &&
                    bytes[20] == 0x00 && bytes[21] == 0x00 && bytes[22] == 0x01 && bytes[23] == 0x00 &&
                    bytes[24] == 0x63 && bytes[25] == 0x00 && bytes[26] == 0x00 && bytes[27] == 0x00)
                {
                    type = this.GetDescriptors()[0];
                }
                else if (
                    bytes[8] == 0x00 && bytes[9] == 0x00 && bytes[10] == 0x00 && bytes[11] == 0x00 &&
                    bytes[12] == 0x00 && bytes[13] == 0x00 && bytes[14] == 0x00 && bytes[15] == 0x00 &&
                    bytes[16] == 0x00 && bytes[17] == 0x00 && bytes[18] == 0x00 && bytes[19] == 0x00 &&
                    bytes[20] == 0x00 && bytes[21] == 0x00 && bytes[22] == 0x02 && bytes[23] == 0x00 &&
                    bytes[24] == 0x63 && bytes[25] == 0x00 && bytes[26] == 0x00 && bytes[27] == 0x00)
                {
                    type = this.GetDescriptors()[1];
                }
            }
            return type;
        }

        public override void LoadImage(Stream stream, ref Image img, ref string imgCache, ref ContentKind kind, MetadataWriter detailsList, bool exitAfterFindingThumb)
        {
            img = null;
            kind = ContentKind.Icon;
        }

        /// <summary>
        /// As with the database format, the record is left unchanged.
        /// </summary>
        public override void ExtractMetadata(BlockDevice device, FileRecord record)
        {
        }
    }
}
