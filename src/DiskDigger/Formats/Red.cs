/*
 * Recognizes a block-structured video format. Each block starts with a 32-bit length, which counts
 * the 8-byte header, followed by a four-character type. GetRedInfo walks at most the first four
 * blocks from a disk or a stream, adding up their sizes. It parses the RED1 property block into
 * the property list and a suggested file name. Save calls it only for that name, then rewinds and
 * walks blocks until one has an unknown type, and passes that total to base.Save. Both methods
 * share tempBytes and move the reader's position as they go.
 */
using System;
using System.Text;
using System.IO;

namespace DiskDigger.Formats
{
    class Red : FormatBase
    {
        /// <summary>
        /// A block whose type is not in this list ends the walk. The repeated REOB entries do not
        /// change any result.
        /// </summary>
        string[] knownBlockTypes = { "RED1", "REDV", "REDA", "RDVO", "RDVS", "RDAO", "RDAS", "RPAD", "REDC", "RED3", "REOB", "REOB", "REOB"};

        public Red()
        {
            Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "R3D", Localizer.GetLocalizedUIString("filedesc_r3d")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;
            // Bytes 4 to 7 hold the first block's type; only "RED1" or "RED3" is accepted.
            if (bytes[4] == 'R' && bytes[5] == 'E' && bytes[6] == 'D')
            {
                if (bytes[7] == '1' || bytes[7] == '3')
                {
                    // Bytes 0 and 1 are the high bytes of the big-endian length, so the first
                    // block must be shorter than 65536 bytes.
                    if (bytes[0] == 0 && bytes[1] == 0 && Extensions[0].include)
                    {
                        ext = Extensions[0];
                    }
                }
            }

            return ext;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return this.DetectFormat(bytes, null, 0L);
        }

        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            // Unlike the stream overload, this one does not clear imagePreview; only property
            // entries are added.
            previewType = PreviewType.Image;

            try
            {
                // Receives the summed block size, which a preview does not need.
                long junk = 0;
                string suggestedFilename = "";
                GetRedInfo(sector, disk, null, ref junk, propertyList, ref suggestedFilename);
            }
            catch
            {
            }
        }

        public override void GetPreview(Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long junk = 0;
                string suggestedFilename = "";
                // With a null disk, parsing starts at the stream's current position and the sector
                // is ignored.
                GetRedInfo(0, null, stream, ref junk, propertyList, ref suggestedFilename);
            }
            catch
            {
            }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                string suggestedFilename = "";
                // No property list is passed, so only the size and name are computed.
                GetRedInfo(sector, disk, null, ref s.fileSize, null, ref suggestedFilename);
            }
            catch
            {
            }
        }

        public void GetRedInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList, ref string suggestedFileName)
        {
            // When disk is null, stream must be non-null, because every read below falls back to
            // it.
            if (disk != null)
                disk.SeekSector(sector);

            // Reset so that an early return leaves the sum of the blocks seen so far.
            fileSize = 0;

            // Only four blocks are counted, so this size can be smaller than the all-blocks total
            // that Save computes.
            for (int x = 0; x < 4; x++) // 4 blocks in RED header
            {
                if (disk != null)
                    disk.ReadBytes(tempBytes, 0, 8);
                else
                {
                    // At end of stream the method returns with the partial sum.
                    if (stream.Position >= stream.Length)
                        return;
                    stream.Read(tempBytes, 0, 8);
                }

                int i = 0;
                // The length is stored big-endian. For example, the bytes 00 00 02 00 give 512,
                // header included.
                uint blockSize = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, i));
                i += 4;
                long blockSizeLong = blockSize;
                string blockType = System.Text.Encoding.ASCII.GetString(tempBytes, i, 4);
                i += 4;

                bool blockIsKnown = false;
                for (int b = 0; b < knownBlockTypes.Length; b++)
                {
                    if (blockType == knownBlockTypes[b])
                    {
                        blockIsKnown = true;
                        break;
                    }
                }

                if (!blockIsKnown)
                    return;

                // The whole block, header included, is added before any skipping.
                fileSize += blockSizeLong;

                // The property block is read in full only for lengths from 9 to 4095. Its body
                // goes in after the 8 header bytes already in tempBytes, so the offsets below
                // count from the start of the block.
                if (blockType == "RED1" && blockSize < 4096 && blockSize > 8) // read the props block
                {
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 8, (int)blockSize - 8);
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Read(tempBytes, 8, (int)blockSize - 8);
                    }

                    ushort sampleRate = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 14));
                    ushort width = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 54));
                    ushort height = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 58));
                    ushort framesPerSecondNum = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 62));
                    ushort framesPerSecondDen = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 64));
                    // Double division, so a zero denominator gives Infinity or NaN instead of
                    // throwing.
                    double framesPerSecond = (double)framesPerSecondNum / (double)framesPerSecondDen;
                    // A 32-byte name field at offset 67 with its NULs stripped; the suggestion
                    // drops ".R3D" by a case-sensitive match.
                    string originalFileName = System.Text.Encoding.ASCII.GetString(tempBytes, 67, 32).Replace("\0", "");
                    suggestedFileName = originalFileName.Replace(".R3D", "");

                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), width.ToString());
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), height.ToString());
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FramesPerSec"), framesPerSecond.ToString("0.##"));
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_SampleRate"), sampleRate.ToString());
                    Functions.AddPropertyListItem(propertyList, "Original file name", originalFileName);

                    // Accounts for the body already read. With blockSize 512 this leaves 512 - 504
                    // = 8, and the subtraction below brings it to 0, so nothing is skipped.
                    blockSizeLong -= (blockSize - 8); // we already read the rest
                }

                // For any other block this is the body length. For example, blockSize 1024 skips
                // 1016 bytes to reach the next header.
                blockSizeLong -= 8; // blockSizeLong includes the header size. file size doesn't

                // A length under 8 makes this negative, so nothing is skipped and the next header
                // is read at once.
                if (blockSizeLong > 0)
                {
                    if (disk != null)
                        disk.SkipBytes(blockSizeLong);
                    else
                        stream.Seek(blockSizeLong, SeekOrigin.Current);
                }
            }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;

                // Called only to fill suggestedFileName. It needs a non-null disk here, and its
                // four-block size is thrown away on the next line.
                GetRedInfo(sector, disk, null, ref fileSize, null, ref suggestedFileName);
                fileSize = 0;
                // Rewinds, because GetRedInfo moved the disk position.
                disk.SeekSector(sector);

                // Ends only on an unknown block type or an exception from the reader, so the total
                // covers every consecutive known block.
                while (true)
                {
                    disk.ReadBytes(tempBytes, 0, 8);

                    int i = 0;
                    uint blockSize = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, i));
                    i += 4;
                    long blockSizeLong = blockSize;
                    string blockType = System.Text.Encoding.ASCII.GetString(tempBytes, i, 4);
                    i += 4;

                    bool blockIsKnown = false;
                    for (int b = 0; b < knownBlockTypes.Length; b++)
                    {
                        if (blockType == knownBlockTypes[b])
                        {
                            blockIsKnown = true;
                            break;
                        }
                    }

                    if (!blockIsKnown)
                        break;

                    // Adding the header and body separately gives blockSize per block, except that
                    // a length under 8 adds only 8.
                    fileSize += 8;
                    blockSizeLong -= 8; // blockSizeLong includes the header size. file size doesn't

                    if (blockSizeLong > 0)
                    {
                        disk.SkipBytes(blockSizeLong);
                        fileSize += blockSizeLong;
                    }
                }

                // now save
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                // If the exception came before base.Save, nothing is written and only this log
                // line records the failure.
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
