/*
 * Recognises two non-picture formats by their first four bytes and reads each one's total size
 * directly from a fixed header field. The order in which the constructor adds the two descriptors
 * matters, because Identify returns index 0 for .pst and index 1 for .dbx. LoadThumbnail yields no
 * image and marks the item as an icon.
 */
using System;
using System.Drawing;
using System.IO;
using Core;
using Support;
using App.Text;
using App.Cleanup;
using DiskDigger.Formats;

namespace DiskDigger.Signatures
{
    public class MarkerSizedFormat : FileFormat
    {
        public MarkerSizedFormat()
        {

            FragmentSignatures().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.OtherDescription(), StringTable.PstExtension()));
            FragmentSignatures().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.OtherDescription(), StringTable.DbxExtension()));
        }

        public override FormatDescriptor Identify(byte[] bytes, BlockDevice f, long fragmentPosition)
        {
            FormatDescriptor result = null;
            if (bytes[0] == 33 && bytes[1] == 66 && bytes[2] == 68 && bytes[3] == 78)       // .pst
                result = FragmentSignatures()[0];
            else if (bytes[0] == 207 && bytes[1] == 173 && bytes[2] == 18 && bytes[3] == 254)   // .dbx
                result = FragmentSignatures()[1];
            return result;

        }

        public override void LoadThumbnail(Stream stream, ref Image image, ref string imageType, ref ContentKind deletionStatus, MetadataWriter propertyBag, bool gimmeThumb)
        {
            image = null;
            deletionStatus = ContentKind.Icon;
        }

        public override void ReadSize(BlockDevice inputFile, FileRecord oldFile)
        {
            inputFile.setIndex(oldFile.offset);
            // 256 bytes is enough to cover the furthest field read, the 8-byte value at offset
            // 184, which ends at byte 192.
            inputFile.readFully(FileFormat.sharedBuffer, 0, 256);

            // PST
            if (FileFormat.sharedBuffer[0] == 33 && FileFormat.sharedBuffer[1] == 66 && FileFormat.sharedBuffer[2] == 68 && FileFormat.sharedBuffer[3] == 78)
            {
                // Byte 10 selects the header variant: 0x0E reads a 32-bit size at offset 168, and
                // 0x17 reads a 64-bit size at offset 184. Any other value leaves sizeOnDisk
                // unchanged.
                if (FileFormat.sharedBuffer[10] == 0x0E) // 32-bit PST
                    oldFile.sizeOnDisk = Log.fixEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 168));
                else if (FileFormat.sharedBuffer[10] == 0x17) // 64-bit PST
                    oldFile.sizeOnDisk = (long)Log.fixEndian(BitConverter.ToUInt64(FileFormat.sharedBuffer, 184));
            }
            // DBX
            else if (FileFormat.sharedBuffer[0] == 207 && FileFormat.sharedBuffer[1] == 173 && FileFormat.sharedBuffer[2] == 18 && FileFormat.sharedBuffer[3] == 254)
            {
                // DBX has a single layout, with a 32-bit total size at offset 124. If neither
                // signature matches, sizeOnDisk is left as it was.
                oldFile.sizeOnDisk = Log.fixEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 124));
            }
        }

    }
}
