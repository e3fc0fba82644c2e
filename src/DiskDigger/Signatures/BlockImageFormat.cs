/*
 * Recognises a picture format by fixed bytes in its header and estimates its size by walking a
 * chain of blocks that follows a 36-byte header. Identify matches six byte positions, and three of
 * them, at offsets 36 to 38, are the same marker that ReadSize expects at the start of every
 * block. LoadThumbnail produces no image and only marks the item as an icon. ReadSize reads
 * through the device's current index, so it seeks to the record's offset first, then advances
 * block by block, summing sizeOnDisk and sometimes setting width and height.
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
    public class BlockImageFormat : FileFormat
    {
        public BlockImageFormat()
        {

            FragmentSignatures().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.ImageDescription(), StringTable.PspExtension()));
        }



        public override FormatDescriptor Identify(byte[] bytes, BlockDevice f, long fragmentPosition)
        {
            FormatDescriptor result = null;
            // Bytes 36 to 38 are the block marker, so a match here means the first block starts
            // right after the 36-byte header.
            if (bytes[0] == 80 && bytes[6] == 83 && bytes[11] == 80 && bytes[36] == 126 && bytes[37] == 66 && bytes[38] == 75) result = FragmentSignatures()[0];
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

            inputFile.readFully(FileFormat.sharedBuffer, 0, 36);
            oldFile.sizeOnDisk = 36;

            // The 16-bit value at offset 32 selects the block header layout. A value of 4 or more
            // means a 10-byte header with the length at offset 6. Anything lower means a 14-byte
            // header with the length at offset 10.
            ushort numMips = Log.fixEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, 32));
            Log.fixEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, 34));
            // Each pass reads one block header. The loop ends when the marker is missing, when a
            // length is above 50,000,000, or when an uncompressed block is over 4096 bytes. The
            // header size is added only after the marker check, so bytes that are not a block are
            // never counted.
            while (true)
            {

                if (numMips >= 4)
                {
                    // ignore the extra flags bytes, we don't need it
                    inputFile.readFully(FileFormat.sharedBuffer, 0, 10);
                }
                else
                {
                    inputFile.readFully(FileFormat.sharedBuffer, 0, 14);
                }

                // check if we've hit the signature of the next block
                if (FileFormat.sharedBuffer[0] != 126 || FileFormat.sharedBuffer[1] != 66 || FileFormat.sharedBuffer[2] != 75)
                    break;

                if (numMips >= 4)
                {
                    oldFile.sizeOnDisk += 10;
                }
                else
                {
                    oldFile.sizeOnDisk += 14;
                }

                ushort mipCompression = Log.fixEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, 4));

                uint mipLength;
                if (numMips >= 4)
                {
                    mipLength = Log.fixEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 6));
                }
                else
                {
                    mipLength = Log.fixEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 10));
                }

                if (mipLength > 50000000u) // 50MB sounds like a reasonable maximum for a single block
                {
                    break;
                }


                // The length is added before the 4096-byte check, so an oversized uncompressed
                // block still counts toward sizeOnDisk before the loop stops.
                oldFile.sizeOnDisk += mipLength;
                // A compression value of 0 means the block is read whole into the shared buffer,
                // and its first two 32-bit values become width and height. For example, a 40-byte
                // block gives width from bytes 0 to 3 and height from bytes 4 to 7.
                if (mipCompression == 0)
                {
                    if (mipLength > 4096u)
                        break;

                    inputFile.readFully(FileFormat.sharedBuffer, 0, (int)mipLength);
                    oldFile.width = (int)Log.fixEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 0));
                    oldFile.height = (int)Log.fixEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 4));

                }
                else
                {
                    // Other blocks are skipped unread, which leaves the index on the next block
                    // header.
                    inputFile.moveIndex(mipLength);
                }

            }
        }

    }
}
