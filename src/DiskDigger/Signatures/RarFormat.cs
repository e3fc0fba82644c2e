/*
 * Recognises an archive by a seven-byte signature and measures its size by walking its chain of
 * block headers until it reaches an end block or an unexpected one. ReadSize starts at the
 * record's offset, so the signature itself is parsed as the first block, since its seven bytes fit
 * the same header layout. LoadThumbnail gives no image and marks the item as an icon.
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
    public class RarFormat : FileFormat
    {
        public RarFormat()
        {
            FragmentSignatures().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.OtherDescription(), StringTable.RarExtension()));
        }

        public override FormatDescriptor Identify(byte[] bytes, BlockDevice f, long fragmentPosition)
        {
            FormatDescriptor result = null;
            if (bytes[0] == 82 && bytes[1] == 97 && bytes[2] == 114 && bytes[3] == 33 && bytes[4] == 26 && bytes[5] == 7 && bytes[6] == 0) result = FragmentSignatures()[0];
            return result;
        }

        public override void LoadThumbnail(Stream stream, ref Image image, ref string imageType, ref ContentKind deletionStatus, MetadataWriter propertyBag, bool gimmeThumb)
        {
            image = null;
            deletionStatus = ContentKind.Icon;
        }

        public override void ReadSize(BlockDevice inputFile, FileRecord oldFile)
        {
            oldFile.sizeOnDisk = 0;

            inputFile.setIndex(oldFile.offset);

            while (true)
            {

                // Each block begins with a 7-byte header: a 16-bit tag, a type byte, 16-bit flags
                // and a 16-bit header size. The offset variable tracks how many of the block's
                // bytes have been consumed.
                inputFile.readFully(FileFormat.sharedBuffer, 0, 7);
                int offset = 0;
                ushort tag = Log.fixEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, offset));
                offset += 2;
                byte entryType = FileFormat.sharedBuffer[offset++];
                ushort entryFlags = Log.fixEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, offset));
                offset += 2;
                long blockLength = 0;
                ushort headSize = Log.fixEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, offset));
                offset += 2;
                blockLength += headSize;

                // The end block adds only its 7 header bytes, whatever its header size says.
                if ((entryType == 0x7b) && (tag == 0x3dc4)) // EOF Block? Done!
                {
                    oldFile.sizeOnDisk += 7;
                    break;
                }

                // A type outside 0x72 to 0x7a stops the walk and keeps whatever size has been
                // summed so far.
                if (entryType < 0x72 || entryType > 0x7a) // sorry, wouldn't know how to recover here
                {
                    break;
                }

                // When the top flag bit is set, a 32-bit extra length follows the header. It is
                // added to the block length, and offset grows by 4 for the bytes just read.
                if ((entryFlags & 0x8000) != 0) // if there's an add_size field, read it
                {
                    inputFile.readFully(FileFormat.sharedBuffer, 0, 4);
                    uint addedSize = Log.fixEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 0));
                    offset += 4;
                    blockLength += addedSize;
                }

                if (blockLength <= 0)
                {
                    // sorry, wouldn't know how to recover here
                    break;
                }

                oldFile.sizeOnDisk += blockLength;
                // Skips the rest of the block. For example, headSize 13 with no extra length gives
                // blockLength 13, and with 7 bytes already read the index moves on by 6.
                inputFile.moveIndex(blockLength - offset);

            }
        }
    }
}
