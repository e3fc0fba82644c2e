/*
 * Recognizes thumbnail cache databases by a CMMM signature, saves a byte range derived from the
 * header, and previews the embedded thumbnails as one grid image. Save reads two offsets to size
 * the range it passes to FormatBase.Save. The sector preview runs that Save into a memory stream
 * and hands it to the stream preview. The stream preview walks entries that each start with their
 * own CMMM header and draws each decoded image into a grid cell.
 */
using System;

using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;

namespace DiskDigger.Formats
{
    class Thumbcache : FormatBase
    {
        public Thumbcache()
        {
            Extensions.Add(new FormatExtension(
                    this,
                    FormatType.Pictures,
                    true,
                    "imagefile",
                    "Thumbcache", 
                    Localizer.GetLocalizedUIString("filedesc_thumbcache")
                ));
        }

        /// <summary>
        /// Requires the ASCII tag CMMM and a little-endian 32-bit value at offset 4 below 0x1C.
        /// </summary>
        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension result = null;

            if (bytes[0] == 0x43 &&
                bytes[1] == 0x4D &&
                bytes[2] == 0x4D &&
                bytes[3] == 0x4D)
            {
                uint headerValue = BitConverter.ToUInt32(bytes, 4);
                if (headerValue < 0x1C)
                    result = Extensions[0];
            }

            return result;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;

            try
            {
                using (MemoryStream memBmp = new MemoryStream())
                {
                    string suggestedFileName = "";
                    // maxBytes is passed as 0 because Save computes its own length from the
                    // header.
                    Save(sector, disk, memBmp, 0, ref suggestedFileName);
                    memBmp.Seek(0, SeekOrigin.Begin);

                    GetPreview(memBmp, ref imagePreview, ref textPreview, ref previewType, propertyList);
                }
            }
            catch { }

        }

        /// <summary>
        /// Reads a 24-byte header from the stream's current position. The little-endian value at 12
        /// is used as the absolute offset of the first entry, and the value at 20 as the entry
        /// count. Each entry has a 28-byte header: the value at 4 is the entry's total size and the
        /// value at 24 its image data length. The data is taken from the end of the entry, so after
        /// reading it the stream sits at the next entry.
        /// </summary>
        public override void GetPreview(System.IO.Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;

            try
            {
                stream.Read(tempBytes, 0, 24);

                uint firstJump = BitConverter.ToUInt32(tempBytes, 12);
                int numThumbs = (int)BitConverter.ToUInt32(tempBytes, 20);
                stream.Seek(firstJump, SeekOrigin.Begin);

                if (numThumbs == 0) //no thumbs
                    return;

                // The cap bounds the grid at 11 columns by 10 rows.
                if (numThumbs > 100) //too many, let's only take 100
                    numThumbs = 100;

                // Keeps the grid roughly square: 10 thumbnails give 3 + 1 = 4 columns and (10 + 3)
                // / 4 = 3 rows. Because of the +1, a perfect square such as 9 also gets 4 columns
                // and 3 rows.
                int cols = (int)Math.Sqrt(numThumbs) + 1;
                int rows = (numThumbs + cols - 1) / cols;

                if (cols < 1)
                    cols = 1;

                if (rows < 1)
                    rows = 1;

                int x = 0;
                int y = 0;
                int xOffset = 0;
                int yOffset = 0;

                for (int i = 0; i < numThumbs; i++)
                {
                    stream.Read(tempBytes, 0, 28);

                    // A missing CMMM tag ends the walk, keeping any thumbnails already drawn.
                    if (tempBytes[0] != 0x43 ||
                        tempBytes[1] != 0x4D ||
                        tempBytes[2] != 0x4D ||
                        tempBytes[3] != 0x4D)
                        break;

                    uint nextEntryOffsetPtr = BitConverter.ToUInt32(tempBytes, 4);
                    uint dataLength = BitConverter.ToUInt32(tempBytes, 24);

                    if (dataLength == 0)
                    {
                        stream.Seek(nextEntryOffsetPtr - 28, SeekOrigin.Current);
                        continue;
                    }

                    // Skips the bytes between the entry header and its data, e.g. a 1000-byte
                    // entry with 900 bytes of data moves 1000 - 900 - 28 = 72 bytes forward.
                    stream.Seek(nextEntryOffsetPtr - dataLength - 28, SeekOrigin.Current);

                    // Grows the shared buffer when an image is larger than it; the bigger buffer
                    // stays in tempBytes for later calls.
                    if (dataLength > tempBytes.Length)
                        tempBytes = new byte[dataLength];

                    stream.Read(tempBytes, 0, (int)dataLength);

                    try
                    {
                        using (MemoryStream stream2 = new MemoryStream(tempBytes))
                        {
                            // An entry that fails to decode takes no grid cell, since x only
                            // advances after a successful draw.
                            Image pic = new Bitmap(stream2);
                            if (imagePreview == null)
                            {
                                // Cell size comes from the first decoded thumbnail, with its
                                // larger side used as the width, e.g. a first image of 96x128
                                // makes 128x96 cells. Later thumbnails are placed at the top-left
                                // corner of their cells.
                                xOffset = pic.Width;
                                yOffset = pic.Height;
                                if (yOffset > xOffset)
                                {
                                    xOffset = pic.Height;
                                    yOffset = pic.Width;
                                }

                                imagePreview = new Bitmap(xOffset * cols, yOffset * rows, PixelFormat.Format32bppArgb);
                            }
                            Graphics g = Graphics.FromImage(imagePreview);
                            g.DrawImage(pic, x * xOffset, y * yOffset);
                            x++;
                            if (x >= cols)
                            {
                                x = 0;
                                y++;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// The saved length is the value at header offset 16, used as the first entry's offset,
        /// plus that entry's size from offset 4 when it starts with CMMM. For example, 24 plus a
        /// 5000-byte entry saves 5024 bytes. If the total is not positive, nothing is written;
        /// failures are logged.
        /// </summary>
        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                disk.SeekSector(sector);
                disk.ReadBytes(tempBytes, 0, 24);

                uint firstElementOffset = BitConverter.ToUInt32(tempBytes, 16);

                // Seeking back to the sector start lets SkipBytes move to the first entry relative
                // to the beginning of the file.
                disk.SeekSector(sector);
                disk.SkipBytes(firstElementOffset);
                int bytesToWrite = (int)firstElementOffset;

                disk.ReadBytes(tempBytes, 0, 8);
                if (tempBytes[0] == 0x43 &&
                    tempBytes[1] == 0x4D &&
                    tempBytes[2] == 0x4D &&
                    tempBytes[3] == 0x4D)
                {
                    // A size with its top bit set becomes negative after the cast, which can bring
                    // bytesToWrite to zero or below and stop the save.
                    Int32 length = (Int32)BitConverter.ToUInt32(tempBytes, 4);
                    bytesToWrite += length;
                }

                if (bytesToWrite <= 0)
                    return;

                base.Save(sector, disk, outStream, bytesToWrite, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
