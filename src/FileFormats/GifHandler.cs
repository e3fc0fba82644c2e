/*
 * Recognizes GIF images, decodes them through System.Drawing for preview, and, when carving, walks
 * the block structure to find where the file ends. RecoverWithMetadata reads from item.TotalBytes
 * and adds every byte it consumes to item.Size. It reads the 6-byte header, the 7-byte screen
 * descriptor and any global color table, then loops over extension (0x21), image (0x2C) and
 * trailer (0x3B) blocks. ReadSubBlocks walks the length-prefixed sub-block chains that end those
 * blocks and can collect their bytes as ASCII, which the comment, plain-text and application
 * branches hand to the PropertyWriter. A 50,000,000-byte cap stops runaway walks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using DiskDigger.Formats;
using Imaging;
using App.Errors;
using FormatReaders;


namespace FileFormats
{
    public class GifHandler : FormatHandler // 图片文件
    {
        public GifHandler()
            : base()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Framework.Messages.Lf(), new List<string> { Framework.Messages.Re() }));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            FormatDescriptor result = null;
            // Checks bytes 0 to 3 and byte 5 but not byte 4, so header variants that differ only
            // in that byte all pass.
            if ((bytes[0] == 0x47) && (bytes[1] == 0x49) && (bytes[2] == 0x46) && (bytes[3] == 0x38) &&
                (bytes[5] == 0x61))
            {
                result = Descriptors()[0];
            }

            return result;
        }

        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Image;
            // Bitmap reads from the stream; the PropertyWriter then gets the decoded width and
            // height.
            image = new Bitmap(stream);
            if (properties != null)
            {
                properties.Add(Localizer.Translate(Framework.Messages.Oo()), image.Width, true);
                properties.Add(Localizer.Translate(Framework.Messages.OP()), image.Height, true);
            }
        }

        public override void Recover(DiskReader reader, ViewModels.FileItem item)
        {
            // Recover always passes a fresh PropertyWriter, so the collected text is not kept.
            // Only item.Size and the fields set from the screen descriptor remain.
            RecoverWithMetadata(reader, item, new PropertyWriter());
        }

        //image properties
        public void RecoverWithMetadata(DiskReader reader, ViewModels.FileItem item, PropertyWriter propertyList)
        {
            // item.Size doubles as the running byte count. Wherever the walk stops, including at
            // an unknown extension or a bad block byte, that count is the carved length.
            item.Size = 0;
            reader.Seek(item.TotalBytes); //set read seek position
            reader.Read(FormatHandler.GetBuffer(), 0, 6);
            //bytes 0-5
            {
                // The six header bytes, read as ASCII, must contain the same Re() string given to
                // the descriptor in the constructor; otherwise Size stays 0.
                if (!System.Text.Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, 6).Contains(Framework.Messages.Re()))
                {
                    //do not add this to the queue of files to process
                    return;
                }
            }
            item.Size += 6;

            reader.Read(FormatHandler.GetBuffer(), 0, 7);

            // The first two 16-bit fields of the screen descriptor are stored into item.SortOrder2
            // and item.IconIndex as read.
            item.SortOrder2 = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 0)); //bytes 6-7
            item.IconIndex = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 2)); //bytes 8-9

            int data = FormatHandler.GetBuffer()[4];
            item.Size += 7;

            // Bit 0x80 of the packed byte flags a color table, and its low 3 bits n give 2^(n+1)
            // entries of 3 bytes each. For example, n = 7 gives 3 * 256 = 768 bytes and n = 0
            // gives 6.
            if ((data & 0x80) != 0)
            {
                //there is a global color table
                int globalColorTableSize = 3*(1 << ((data & 0x7) + 1));
                reader.Read(FormatHandler.GetBuffer(), 0, globalColorTableSize);
                item.Size += globalColorTableSize;
            }

            while (true)
            {
                reader.Read(FormatHandler.GetBuffer(), 0, 1);
                item.Size++;

                if (FormatHandler.GetBuffer()[0] == 0x21)
                {
                    //image extension
                    reader.Read(FormatHandler.GetBuffer(), 0, 1);
                    item.Size++;

                    int functionCode = FormatHandler.GetBuffer()[0];
                    // Each branch consumes its own fixed block and then the sub-block chain,
                    // including its zero terminator, so the next pass of the loop starts on a
                    // block introducer byte.
                    if (functionCode == 0xF9)
                    {
                        //graphics control extension
                        reader.Read(FormatHandler.GetBuffer(), 0, 1);
                        item.Size++;

                        int blockSize = FormatHandler.GetBuffer()[0];
                        reader.Read(FormatHandler.GetBuffer(), 0, blockSize);
                        item.Size += blockSize;

                        //read the subblocks
                        this.ReadSubBlocks(reader, ref item.Size, false); //don't care about the comment
                    }
                    else if (functionCode == 0xFE)
                    {
                        //comment extension
                        string res = this.ReadSubBlocks(reader, ref item.Size, true);

                        if (propertyList != null)
                            propertyList.Add(Framework.Messages.RB(), res);
                    }
                    else if (functionCode == 0x01)
                    {
                        // plain text extension
                        reader.Read(FormatHandler.GetBuffer(), 0, 1);
                        item.Size++;

                        int blockSize = FormatHandler.GetBuffer()[0];
                        reader.Read(FormatHandler.GetBuffer(), 0, blockSize);
                        item.Size += blockSize;

                        string res = this.ReadSubBlocks(reader, ref item.Size, true);

                        if (propertyList != null)
                            propertyList.Add(Framework.Messages.RF(), res);
                    }
                    else if (functionCode == 0xFF)
                        //application extension block
                    {
                        reader.Read(FormatHandler.GetBuffer(), 0, 1);
                        item.Size++;
                        // The first 8 bytes of this block are read as the identifier text,
                        // whatever the block size was.
                        int blockSize = FormatHandler.GetBuffer()[0];
                        reader.Read(FormatHandler.GetBuffer(), 0, blockSize);
                        item.Size += blockSize;

                        //hopefully this is the "application identifier and authentication"
                        string res = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, 8);

                        if (propertyList != null)
                            propertyList.Add(Framework.Messages.Rf(), res);

                        res = this.ReadSubBlocks(reader, ref item.Size, true);

                        if (propertyList != null)
                            propertyList.Add(Framework.Messages.RG(), res);
                    }
                    else
                    {
                        //unknown extension
                        break;
                    }
                }
                else if (FormatHandler.GetBuffer()[0] == 0x2C)
                {
                    //image data
                    reader.Read(FormatHandler.GetBuffer(), 0, 9);

                    // Of the 9 descriptor bytes after 0x2C, offsets 4 and 6 hold this image's
                    // width and height, and offset 8 holds its packed byte, which is decoded the
                    // same way as the global one.
                    ushort width = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 4));
                    ushort height = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 6));

                    if (propertyList != null)
                    {
                        propertyList.Add(Localizer.Translate(Framework.Messages.Oo()), width, true);
                        propertyList.Add(Localizer.Translate(Framework.Messages.OP()), height, true);
                    }

                    data = FormatHandler.GetBuffer()[8];
                    item.Size += 9;
                    if ((data & 0x80) != 0)
                    {
                        //there is a local color table
                        int localColorTableSize = 3*(1 << ((data & 0x7) + 1));
                        reader.Read(FormatHandler.GetBuffer(), 0, localColorTableSize);
                        item.Size += localColorTableSize;
                    }
                    // This single byte comes before the image data sub-blocks; it is counted but
                    // not inspected.
                    reader.Read(FormatHandler.GetBuffer(), 0, 1);
                    item.Size++;

                    this.ReadSubBlocks(reader, ref item.Size, false); //don't care about the type 2 section (block chars)
                }
                else if (FormatHandler.GetBuffer()[0] == 0x3B)
                {
                    //gif end block
                    break;
                }
                else
                {
                    //unexpected byte -- something wrong with the file
                    EndianConverter.Log(Framework.Messages.Rg() + Descriptors()[0].Name() + Framework.Messages.Bc() +
                         item.TotalBytes);
                    // The unexpected byte has already been counted in item.Size before returning.
                    return;
                }

                // The cap is checked once per block, so a single block can carry Size somewhat
                // past it before the walk stops.
                if (item.Size > 50000000)
                {
                    //size limit of 50 megabytes
                    EndianConverter.Log(Descriptors()[0].Name() + Framework.Messages.Bc() +
                         item.TotalBytes + Framework.Messages.RH());
                    break;
                }
            }
        }

        /// <summary>
        /// Reads size-prefixed sub-blocks until a zero size byte, adding 1 + size to length for
        /// each, so the terminator is consumed too. With collect set, data is appended as ASCII
        /// while the text is under 1024 characters. Because the check comes before the append, one
        /// block of up to 255 bytes can take the text past that limit. The loop also quits once
        /// length exceeds 50,000,000, the same cap the caller applies through the ref.
        /// </summary>
        private string ReadSubBlocks(DiskReader reader, ref long length, bool collect)
        {
            int blockSize = 0;
            string text = Framework.Messages.aC();
            do
            {
                reader.Read(FormatHandler.GetBuffer(), 0, 1);
                length++;
                blockSize = FormatHandler.GetBuffer()[0];
                if (blockSize > 0)
                {
                    reader.Read(FormatHandler.GetBuffer(), 0, blockSize);
                    length += blockSize;

                    if (collect && text.Length < 1024)
                    {
                        text += Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, blockSize);
                    }
                }
            } while (length <= 50000000 && blockSize > 0); //don't get caught in a loop

            return text;
        }
    }
}
