/*
 * Recognises text documents by a fixed 10-byte opening and picks one of two descriptors, and sizes
 * a recovered file by searching for an end marker; Decode yields no thumbnail. Identify tests the
 * opening bytes and then looks for a further string within the first 32 characters.
 */
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    public class PostScriptFormat : FormatHandler
    {
        public PostScriptFormat()
        {
            Descriptors().Add(new FormatDescriptor(
                this,
                FormatType.Documents,
                true,
                Messages.kY(),
                Messages.ub()));
            Descriptors().Add(new FormatDescriptor(
                this,
                FormatType.Documents,
                true,
                Messages.kY(),
                Messages.uC()));
        }

        public override FormatDescriptor? Identify(
            byte[] bytes,
            DiskReader reader,
            long fileSize)
        {
            FormatDescriptor? returnValue = null;
            // Byte 1 is compared as the number 33; the other bytes are character literals.
            if (bytes[0] == '%' && bytes[1] == 33 && bytes[2] == 'P'
                && bytes[3] == 'S' && bytes[4] == '-' && bytes[5] == 'A'
                && bytes[6] == 'd' && bytes[7] == 'o' && bytes[8] == 'b'
                && bytes[9] == 'e')
            {
                returnValue = Descriptors()[0];
                // Only the first 32 bytes, read as ASCII, are searched, and a match switches to
                // the second descriptor.
                if (System.Text.Encoding.ASCII.GetString(bytes, 0, 32).Contains(Messages.uc()))
                {
                    returnValue = Descriptors()[1];
                }
            }
            return returnValue;
        }

        public override void Decode(
            Stream stream,
            ref Image thumbnail,
            ref string suggestedName,
            ref LoadStatus quality,
            PropertyWriter propertyList,
            bool isUpdate)
        {
            thumbnail = null;
            quality = LoadStatus.Image;
        }

        public override void Recover(
            DiskReader reader,
            FileItem item)
        {
            FindEndOfFileOffset(
                item.TotalBytes,
                reader,
                ref item.Size,
                ref item.Caption);
        }

        public void FindEndOfFileOffset(
            long length,
            DiskReader reader,
            ref long fileSize,
            ref string final)
        {
            fileSize = 0L;
            // The five bytes searched for as the end of the document.
            byte[] bytes = [ 37, 37, 69, 79, 70 ];
            reader.Seek(length);

            // The size is one more than what EndianConverter.ByteSearch returns for the marker,
            // searching up to 50,000,000 bytes from the item's TotalBytes offset passed in as
            // length.
            fileSize = EndianConverter.ByteSearch(reader, bytes, 50000000L) + 1L;
        }
    }
}
