/*
 * Recognizes GIF images by their header and recovers them by walking the GIF block structure from
 * a start sector. Every byte read is copied into an output stream until the trailer, an
 * unrecognized block, or the size cap. ReadGif serves both Save, which writes into the caller's
 * stream, and the sector-based GetPreview, which buffers into memory and then decodes a Bitmap.
 * While walking, it adds image size, comments, text and application data to the property list. All
 * reads go through the shared tempBytes buffer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace DiskDigger.Formats
{
    class Gif : FormatBase
    {
        /// <summary>
        /// Output cap in bytes. It is checked only after a whole block, so output can pass it by
        /// the last block's size.
        /// </summary>
        const int MaxGifSize = 50000000;
        /// <summary>
        /// Kept open after a preview because a GDI+ Bitmap needs its source stream for its
        /// lifetime. It is disposed at the next preview.
        /// </summary>
        Stream gifStream = null;

        public Gif()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "GIF", Localizer.GetLocalizedUIString("filedesc_gif")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension extension = null;
            // Matches "GIF8" and 'a' at byte 5, leaving byte 4 unchecked, so both 87a and 89a
            // headers pass.
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38 && bytes[5] == 0x61)
            {
                // GIF
                extension = Extensions[0];
            }
            return extension;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    // The block walk fills an in-memory copy, which the stream-based overload then
                    // decodes. Any exception leaves imagePreview null.
                    ReadGif(stream, sector, disk, propertyList);

                    GetPreview(stream, ref imagePreview, ref textPreview, ref previewType, propertyList);
                }
            }
            catch { }
        }


        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {

            imagePreview = null;
            try
            {
                // With a property list, the data is copied into gifStream, which outlives this
                // call. Without one, the Bitmap reads the caller's stream directly, so that stream
                // must stay open while the image is used.
                if (propertyList != null)
                {
                    if (gifStream != null)
                    {
                        try
                        {
                            gifStream.Dispose();
                        }
                        catch { }
                    }
                    gifStream = new MemoryStream();
                    stream.Position = 0;
                    CopyStream(stream, gifStream);
                    gifStream.Position = 0;
                    imagePreview = new Bitmap(gifStream);
                }
                else
                {
                    stream.Position = 0;
                    imagePreview = new Bitmap(stream);
                }
            }
            catch { }
        }



        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {

                // Passing no property list means the walk only copies bytes.
                ReadGif(outStream, sector, disk, null);

                outStream.Flush();
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }

        public void ReadGif(Stream stream, long sector, DiskReader disk, ListViewDblBuf propertyList)
        {
            // A start sector whose first six bytes lack "GIF" produces no output at all.
            disk.SeekSector(sector);

            disk.ReadBytes(tempBytes, 0, 6);
            string sig = Encoding.ASCII.GetString(tempBytes, 0, 6);

            if (!sig.Contains("GIF"))
            {
                // shouldn't happen...
                return;
            }
            stream.Write(tempBytes, 0, 6);

            // Logical screen descriptor: width and height as 16-bit values at offsets 0 and 2, and
            // packed flags at offset 4.
            disk.ReadBytes(tempBytes, 0, 7);
            UInt16 gifWidth = BitConverter.ToUInt16(tempBytes, 0);
            UInt16 gifHeight = BitConverter.ToUInt16(tempBytes, 2);
            int globalFlags = tempBytes[4];
            stream.Write(tempBytes, 0, 7);

            if (((globalFlags & 0x80) != 0))
            {
                // there is a global color table here
                int globalColorTableSize = ((globalFlags & 7) + 1);
                // Low three flag bits N give 2^(N+1) entries of 3 bytes. For example, N=7 gives
                // 256 entries and 768 bytes, so tempBytes must hold at least 768.
                int globalColorTable = 3 * (1 << globalColorTableSize);
                disk.ReadBytes(tempBytes, 0, globalColorTable);
                stream.Write(tempBytes, 0, globalColorTable);
            }

            // Each pass handles one block, chosen by its introducer byte, which is copied before
            // the block body.
            do
            {
                // read the next byte that identifies the block type
                disk.ReadBytes(tempBytes, 0, 1);
                stream.Write(tempBytes, 0, 1);

                if (tempBytes[0] == 0x21)
                {
                    // extension block
                    disk.ReadBytes(tempBytes, 0, 1);
                    stream.Write(tempBytes, 0, 1);
                    int extType = tempBytes[0];

                    // The graphic control extension is a size byte, that many bytes, then
                    // sub-blocks ending in a zero terminator.
                    if (extType == 0xf9)
                    {
                        // graphic control extension
                        disk.ReadBytes(tempBytes, 0, 1);
                        stream.Write(tempBytes, 0, 1);
                        int gceSize = tempBytes[0];
                        disk.ReadBytes(tempBytes, 0, gceSize);
                        stream.Write(tempBytes, 0, gceSize);
                        ReadSubBlocks(stream, disk, false);

                    }
                    else if (extType == 0xfe)
                    {
                        // comment extension
                        string gifString = ReadSubBlocks(stream, disk, true);
                        Functions.AddPropertyListItem(propertyList, "Comment", gifString);
                    }
                    else if (extType == 0x01)
                    {
                        // plain text extension
                        disk.ReadBytes(tempBytes, 0, 1);
                        stream.Write(tempBytes, 0, 1);
                        int readBytes = tempBytes[0];
                        disk.ReadBytes(tempBytes, 0, readBytes);
                        stream.Write(tempBytes, 0, readBytes);

                        string gifText = ReadSubBlocks(stream, disk, true);
                        Functions.AddPropertyListItem(propertyList, "Text data", gifText);

                    }
                    else if (extType == 0xff)
                    {
                        // application extension
                        disk.ReadBytes(tempBytes, 0, 1);
                        stream.Write(tempBytes, 0, 1);
                        int readBytes = tempBytes[0];
                        disk.ReadBytes(tempBytes, 0, readBytes);
                        stream.Write(tempBytes, 0, readBytes);

                        // Takes the first 8 header bytes as the application identifier. The GIF
                        // format defines an 11-byte header: 8 identifier bytes plus 3
                        // authentication bytes.
                        string appId = Encoding.ASCII.GetString(tempBytes, 0, 8);
                        Functions.AddPropertyListItem(propertyList, "Application ID", appId);

                        appId = ReadSubBlocks(stream, disk, true);
                        Functions.AddPropertyListItem(propertyList, "Application data", appId);
                    }
                    else
                    {
                        // unknown extension type
                        break;
                    }
                }
                else if (tempBytes[0] == 0x2c)
                {
                    // image descriptor
                    disk.ReadBytes(tempBytes, 0, 9);

                    UInt16 imageWidth = BitConverter.ToUInt16(tempBytes, 4);
                    UInt16 imageHeight = BitConverter.ToUInt16(tempBytes, 6);

                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), imageWidth.ToString());
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), imageHeight.ToString());

                    // globalFlags is reused for the local flags, with the same color-table size
                    // rule as the global table.
                    globalFlags = tempBytes[8];
                    stream.Write(tempBytes, 0, 9);

                    if (((globalFlags & 0x80) != 0))
                    {
                        // there is a local color table here
                        int localColorTableSize = ((globalFlags & 7) + 1);
                        int localColorTable = 3 * (1 << localColorTableSize);
                        disk.ReadBytes(tempBytes, 0, localColorTable);
                        stream.Write(tempBytes, 0, localColorTable);
                    }

                    // read start LZW encoding size
                    disk.ReadBytes(tempBytes, 0, 1);
                    stream.Write(tempBytes, 0, 1);
                    int lzsize = tempBytes[0];

                    // this will read all the LZW encoding
                    ReadSubBlocks(stream, disk, false);

                }
                else if (tempBytes[0] == 0x3b)
                {
                    // trailer
                    // do nothing
                    return;
                }
                else
                {
                    // this shouldn't happen at this point. We are hosed!
                    break;
                }
            } while (stream.Length <= MaxGifSize);
        }


        /// <summary>
        /// Copies length-prefixed sub-blocks, each length byte and its data, until a zero length.
        /// With getString, it also gathers their ASCII text. The 1024 limit is checked before
        /// appending, so one more block can push the result past it, e.g. 1000 + 255 = 1255
        /// characters.
        /// </summary>
        private string ReadSubBlocks(Stream stream, DiskReader disk, bool getString)
        {
            int subBlockSize = 0;
            string srcString = "";
            do
            {
                disk.ReadBytes(tempBytes, 0, 1);
                stream.Write(tempBytes, 0, 1);

                subBlockSize = tempBytes[0];
                if (subBlockSize > 0)
                {
                    disk.ReadBytes(tempBytes, 0, subBlockSize);
                    stream.Write(tempBytes, 0, subBlockSize);
                    if (getString && srcString.Length < 1024)
                        srcString += Encoding.ASCII.GetString(tempBytes, 0, subBlockSize);
                }

            } while ((stream.Length <= MaxGifSize) && (subBlockSize > 0));

            return srcString;
        }

        public static void CopyStream(Stream input, Stream output)
        {
            // Copies in 32 KB chunks from input's current position until Read returns 0. It does
            // not rewind either stream, so callers set positions first.
            byte[] buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }
    }
}
