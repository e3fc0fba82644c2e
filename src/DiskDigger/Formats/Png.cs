/*
 * Recognizes PNG and MNG data by its 4-byte signature and recovers it by copying it chunk by chunk
 * from the disk. ReadPNG is the core: it copies the 8-byte signature, then each chunk's length,
 * type, data and CRC into a target stream until the end chunk or an implausible chunk is met. Save
 * writes that copy straight to the output. GetInfo and the sector preview copy into memory first,
 * to learn the size or to decode the image through the stream preview.
 */
using System;

using System.IO;

using System.Drawing;
using System.Drawing.Imaging;

namespace DiskDigger.Formats
{
    class Png : FormatBase
    {
        /// <summary>
        /// Upper bound in bytes on the copied output; ReadPNG stops looping once the output stream
        /// grows past it.
        /// </summary>
        const int MaxPngSize = 50000000;

        /// <summary>
        /// DetectFormat relies on index 0 being PNG and index 1 being MNG.
        /// </summary>
        public Png()
        {
            Extensions.Add(new FormatExtension(
                    this,
                    FormatType.Pictures,
                    true,
                    "imagefile",
                    "PNG",
                    Localizer.GetLocalizedUIString("filedesc_png")
                ));
            Extensions.Add(new FormatExtension(
                    this,
                    FormatType.Pictures,
                    true,
                    "imagefile",
                    "MNG",
                    Localizer.GetLocalizedUIString("filedesc_mng")
                ));
        }

        /// <summary>
        /// Compares only the first four bytes against the PNG signature (0x89 then PNG) and the MNG
        /// signature (0x8A then MNG). Returns null when neither matches or the matching extension
        /// is excluded.
        /// </summary>
        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension result = null;

            if (bytes[0] == 0x89 &&
                bytes[1] == 0x50 &&
                bytes[2] == 0x4E &&
                bytes[3] == 0x47 &&
                Extensions[0].include)
                result = Extensions[0];

            if (bytes[0] == 0x8A &&
                bytes[1] == 0x4D &&
                bytes[2] == 0x4E &&
                bytes[3] == 0x47 &&
                Extensions[1].include)
                result = Extensions[1];

            return result;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        /// <summary>
        /// Copies the image into memory with ReadPNG, rewinds, and decodes it through the stream
        /// overload. Any failure leaves imagePreview null.
        /// </summary>
        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;

            try
            {
                using (MemoryStream memBmp = new MemoryStream())
                {
                    ReadPNG(memBmp, sector, disk);
                    memBmp.Seek(0, SeekOrigin.Begin);
                    GetPreview(memBmp, ref imagePreview, ref textPreview, ref previewType, propertyList);
                }
            }
            catch { }
        }

        /// <summary>
        /// Decoding goes through the System.Drawing Bitmap constructor. If it throws, the failure
        /// is swallowed and neither a preview nor properties are added.
        /// </summary>
        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;

            try
            {
                imagePreview = new Bitmap(stream);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), imagePreview.Width.ToString());
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), imagePreview.Height.ToString());
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_PixelFormat"), imagePreview.PixelFormat.ToString());
            }
            catch { }

        }

        /// <summary>
        /// The reported size is the length of the chunk-by-chunk copy, so it reflects where ReadPNG
        /// stopped, not a size stored in the file.
        /// </summary>
        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                using (MemoryStream memBmp = new MemoryStream())
                {
                    ReadPNG(memBmp, sector, disk);
                    s.fileSize = memBmp.Length;
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies straight into outStream; maxBytes is not used, because the length comes from the
        /// chunk walk.
        /// </summary>
        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                ReadPNG(outStream, sector, disk);
                outStream.Flush();
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }

        /// <summary>
        /// Every byte read from disk is written to stream before it is checked, so on an early
        /// return the output already holds the chunk data that caused the stop. The walk ends after
        /// the IEND (PNG) or MEND (MNG) chunk. It also ends if the first chunk is not IHDR or MHDR,
        /// a later type byte falls outside 65 to 122, a length exceeds 10,000,000, or the stream
        /// exceeds MaxPngSize.
        /// </summary>
        public void ReadPNG(Stream stream, long sector, DiskReader disk)
        {
            byte[] dword = new byte[4];
            byte[] temp = new byte[8];
            disk.SeekSector(sector);
            disk.ReadBytes(temp, 0, 8); //signature
            stream.Write(temp, 0, 8);
            bool isMNG = false;
            if (temp[0] == 0x8A && temp[1] == 0x4D && temp[2] == 0x4E && temp[3] == 0x47)
                isMNG = true;

            // first becomes true once the header chunk is seen. Only the very first chunk is
            // matched against the header type; later ones get the byte range check.
            bool first = false;
            uint chunkLength;
            do //png chunks
            {
                //chunk length
                disk.ReadBytes(dword, 0, 4);
                stream.Write(dword, 0, 4);
                // Chunk lengths are big-endian and count only the data, not the length, type or
                // CRC fields.
                chunkLength = Functions.conv_endian(BitConverter.ToUInt32(dword, 0));

                //chunk type
                disk.ReadBytes(dword, 0, 4);
                stream.Write(dword, 0, 4);
                if (!first) //first chunk must be header chunk
                {
                    if (isMNG)
                    {
                        if (dword[0] != 0x4D || dword[1] != 0x48 || dword[2] != 0x44 || dword[3] != 0x52)
                            return;
                        first = true;
                    }
                    else
                    {
                        if (dword[0] != 0x49 || dword[1] != 0x48 || dword[2] != 0x44 || dword[3] != 0x52)
                            return;
                        first = true;
                    }
                }
                else
                {
                    if (dword[0] < 65 || dword[0] > 122) //chunk type chars must be alphabetic (A-Z and a-z)
                        return;
                    if (dword[1] < 65 || dword[1] > 122)
                        return;
                    if (dword[2] < 65 || dword[2] > 122)
                        return;
                    if (dword[3] < 65 || dword[3] > 122)
                        return;
                }

                //if chunk is too large (> 10 megabytes), don't read it
                if (chunkLength > 10000000)
                    return;

                //if chunk is empty, forget reading it
                if (chunkLength > 0)
                {
                    // A new buffer is allocated for each non-empty chunk. temp is then reused for
                    // the CRC, so it is grown to at least 4 bytes when the chunk was shorter.
                    temp = new byte[chunkLength];
                    disk.ReadBytes(temp, 0, (int)chunkLength);
                    stream.Write(temp, 0, (int)chunkLength);
                }

                //CRC
                if (temp.Length < 4)
                    temp = new byte[4];

                // Each chunk ends with a 4-byte CRC that is copied as is, not verified.
                disk.ReadBytes(temp, 0, 4);
                stream.Write(temp, 0, 4);

                //read until we've reached the last chunk
                if (isMNG)
                {
                    if (dword[0] == 0x4D && dword[1] == 0x45 && dword[2] == 0x4E && dword[3] == 0x44)
                        return;
                }
                else
                {
                    if (dword[0] == 0x49 && dword[1] == 0x45 && dword[2] == 0x4E && dword[3] == 0x44)
                        return;
                }
            } while (stream.Length <= MaxPngSize);
            //loop will automatically end on bad png structure
        }
    }
}
