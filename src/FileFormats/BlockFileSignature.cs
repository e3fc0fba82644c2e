/*
 * Recognizes a block file by an eight-byte marker at its start. Recovery sizes the file as the sum
 * of two 32-bit header fields plus four. Decoding produces no preview image.
 */
using App.Errors;
using Framework;
using Imaging;
using ViewModels;
using static System.BitConverter;

namespace FileFormats;

public class BlockFileSignature : FormatHandler
{
    public BlockFileSignature()
    {
        Descriptors().Add(
            new FormatDescriptor(
                this,
                DiskDigger.Formats.FormatType.Other,
                true,
                Messages.kx(),
                Messages.QH()
            )
        );
    }

    public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
    {
        FormatDescriptor ans = null;
        // All eight bytes at offsets 0 to 7 must match; any mismatch leaves the result null.
        if (
            bytes[0] == 0
            && bytes[1] == 0
            && bytes[2] == 0
            && bytes[3] == 1
            && bytes[4] == 66
            && bytes[5] == 117
            && bytes[6] == 100
            && bytes[7] == 49
        )
        {
            ans = Descriptors()[0];
        }

        return ans;
    }

    public override void Decode(
        Stream stream,
        ref System.Drawing.Image image,
        ref string text,
        ref LoadStatus status,
        PropertyWriter properties,
        bool preview
    )
    {
        image = null;
        status = LoadStatus.Image;
    }

    public override void Recover(
        DiskReader reader,
        FileItem item
    )
    {
        reader.Seek(item.TotalBytes);
        reader.Read(
            GetBuffer(),
            0,
            54
        );

        // Fields at buffer offsets 8 and 12 are passed through EndianConverter.Swap before use.
        // Example: values 2048 and 4096 give 2048 + 4096 + 4 = 6148 bytes.
        uint num = EndianConverter.Swap(
            ToUInt32(
                GetBuffer(),
                8
            )
        );

        uint num2 = EndianConverter.Swap(
            ToUInt32(
                GetBuffer(),
                12
            )
        );

        item.Size = num + num2 + 4;
        // Sums above 1 MiB are not used; a fixed 64 KiB is taken instead.
        if (item.Size > 1048576)
        {
            item.Size = 65536L;
        }
    }
}
