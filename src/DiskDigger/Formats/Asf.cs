/*
 * Recognizes and parses ASF-container audio and video files (offered as WMA and WMV) from raw disk
 * sectors or from a stream, for detection, preview, size reporting and recovery. Each public entry
 * point funnels into GetAsfInfo, which makes two passes over the data through the shared tempBytes
 * buffer. The first pass walks the header's child objects to classify the file, fill an optional
 * property list and pull embedded album art. The second pass rewinds and adds up the sizes of
 * consecutive top-level objects to find the file's length. Every entry point wraps the parse in a
 * catch, so malformed data yields a null or partial result rather than an exception.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace DiskDigger.Formats
{
    class Asf : FormatBase
    {
        /// <summary>
        /// GUID constants compared, via ToByteArray, against the first 16 bytes of each object read
        /// into tempBytes; an object's kind is decided only by this match.
        /// </summary>
        private Guid ASF_Header_Object = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        private Guid ASF_Data_Object = new Guid("75B22636-668E-11CF-A6D9-00AA0062CE6C");
        private Guid ASF_Simple_Index_Object = new Guid("33000890-E5B1-11CF-89F4-00A0C90349CB");
        private Guid ASF_Index_Object = new Guid("D6E229D3-35DA-11D1-9034-00A0C90349BE");
        private Guid ASF_Media_Object_Index_Object = new Guid("FEB103F8-12AD-4C64-840F-2A1D2F7AD48C");
        private Guid ASF_Timecode_Index_Object = new Guid("3CB73FD0-0C4A-4803-953D-EDF7B6228F0C");
        private Guid ASF_File_Properties_Object = new Guid("8CABDCA1-A947-11CF-8EE4-00C00C205365");
        private Guid ASF_Stream_Properties_Object = new Guid("B7DC0791-A9B7-11CF-8EE6-00C00C205365");
        private Guid ASF_Content_Description_Object = new Guid("75B22633-668E-11CF-A6D9-00AA0062CE6C");
        private Guid ASF_Extended_Content_Description_Object = new Guid("D2D0A440-E307-11D2-97F0-00A0C95EA850");
        private Guid ASF_Audio_Media = new Guid("F8699E40-5B4D-11CF-A8FD-00805F5C442B");
        private Guid ASF_Video_Media = new Guid("BC19EFC0-5B4D-11CF-A8FD-00805F5C442B");

        /// <summary>
        /// Extensions are added in a fixed order, WMA at index 0 and WMV at index 1, and the rest
        /// of the class picks results by those positions.
        /// </summary>
        public Asf()
        {
            Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "musicfile", "WMA", Localizer.GetLocalizedUIString("filedesc_wma")));
            Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "WMV", Localizer.GetLocalizedUIString("filedesc_wmv")));
        }

        /// <summary>
        /// Returns null unless the signature matches and a usable extension is chosen; with a disk
        /// the real classification comes from parsing the headers.
        /// </summary>
        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;
            // The first seven bytes equal the start of ASF_Header_Object.ToByteArray(), giving a
            // cheap pre-check before any disk read, and byte 29 must also equal 2.
            if (bytes[0] == 0x30 && bytes[1] == 0x26 && bytes[2] == 0xB2 && bytes[3] == 0x75 && bytes[4] == 0x8E && bytes[5] == 0x66 && bytes[6] == 0xCF && bytes[29] == 2)
            {
                // match!
                long fileSize = 0;
                Image image = null;
                string sugName = "";
                try
                {
                    // Without a disk there is nothing more to read, so a match is reported as WMV
                    // whenever that extension is enabled.
                    if (disk != null)
                        GetAsfInfo(sector, disk, null, ref ext, ref fileSize, null, ref image, false, ref sugName);
                    else if (Extensions[1].include)
                        ext = Extensions[1];
                }
                catch { }
            }
            // ext is passed by ref and assigned before GetAsfInfo's size walk, so a classification
            // already made survives an exception thrown later in that walk.
            return ext;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        /// <summary>
        /// Throws unless [offset, offset + count) lies inside tempBytes; comparing count with
        /// Length - offset avoids overflowing offset + count. For example, offset 0 with count
        /// tempBytes.Length + 1 throws. The exception reaches the catch blocks of the public
        /// methods and ends parsing.
        /// </summary>
        private void EnsureFits(int offset, int count)
        {
            if (offset < 0 || count < 0 || count > tempBytes.Length - offset)
                throw new InvalidDataException("ASF object length exceeds read buffer.");
        }

        /// <summary>
        /// Reports the preview as an image even when no album art is found; in that case
        /// imagePreview keeps whatever value the caller passed in.
        /// </summary>
        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;
            try
            {
                long fileSize = 0;
                FormatExtension ext = null;
                string sugName = "";
                GetAsfInfo(sector, disk, null, ref ext, ref fileSize, propertyList, ref imagePreview, true, ref sugName);
            }
            catch { }
        }

        /// <summary>
        /// Parses from the stream's current position: GetAsfInfo treats that position as the file
        /// start for the first pass but seeks to offset 0 before its size walk.
        /// </summary>
        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
            try
            {
                long fileSize = 0;
                FormatExtension ext = null;
                string sugName = "";
                GetAsfInfo(0, null, stream, ref ext, ref fileSize, propertyList, ref imagePreview, true, ref sugName);
            }
            catch { }
        }

        /// <summary>
        /// s.fileSize is passed by ref, so its value is written directly while summing; if an
        /// exception interrupts the walk, the field keeps the partial sum reached so far.
        /// </summary>
        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                string sugName = "";
                Image image = null;
                FormatExtension ext = null;
                GetAsfInfo(sector, disk, null, ref ext, ref s.fileSize, null, ref image, false, ref sugName);
                
            }
            catch { }
        }

        /// <summary>
        /// Exactly one source is used: disk when non-null, otherwise stream. The first pass reads
        /// the header's child objects and sets ext; the second pass rewinds and overwrites fileSize
        /// with a sum of object sizes. propertyList and wantImage decide whether descriptive
        /// objects are parsed or skipped.
        /// </summary>
        public void GetAsfInfo(long sector, DiskReader disk, Stream stream, ref FormatExtension ext, ref long fileSize, ListViewDblBuf propertyList, ref Image previewImage, bool wantImage, ref string suggestedFileName)
        {
            if (disk != null)
            {
                disk.SeekSector(sector);
                // 30 bytes cover the header object's GUID (16), its 64-bit size (8), its 32-bit
                // child-object count (at offset 24) and two more bytes.
                disk.ReadBytes(tempBytes, 0, 30);
            }
            else
            {
                stream.Read(tempBytes, 0, 30);
            }
            
            // A missing header GUID returns with ext and fileSize left as the caller set them.
            if (!Functions.MemCmp(tempBytes, 0, ASF_Header_Object.ToByteArray(), 0, 16))
                return;
            long next = BitConverter.ToInt64(tempBytes, 16);
            
            int skip;
            long headerSize;

            // The child-object count read from the data is capped at 24 iterations, so a corrupt
            // count cannot drive an unbounded loop.
            skip = BitConverter.ToInt32(tempBytes, 24);
            int skip2 = skip;
            if (skip2 > 24)
                skip2 = 24;
            
            
            bool isAudioFile = false;
            bool isVideoFile = false;
            // Each iteration must leave the read position exactly at the next object; every branch
            // either reads or skips to headerSize bytes past the object's start, and x counts the
            // bytes already consumed within the object.
            for (int i = 0; i < skip2; i++)
            {
                if (disk != null)
                    disk.ReadBytes(tempBytes, 0, 24);
                else
                {
                    if (stream.Position >= stream.Length)
                        break;
                    stream.Read(tempBytes, 0, 24);
                }
                int x = 16;
                // Offset 16 holds the object's total size, including this 24-byte GUID-and-size
                // prefix.
                headerSize = BitConverter.ToInt64(tempBytes, x);
                x += 8;
                if (Functions.MemCmp(tempBytes, 0, ASF_File_Properties_Object.ToByteArray(), 0, 16))
                {
                    // The fields read below need 104 bytes; a shorter object ends the first pass
                    // early, and classification uses whatever streams were seen before it.
                    if (headerSize < 104)
                        break;
                // parse the file properties object
                    if (disk != null)
                        disk.ReadBytes(tempBytes, x, 104 - x);
                    else
                        stream.Read(tempBytes, x, 104 - x);
                    x += 16;//skip FileId
                    // With x at 40, after the 24-byte prefix and the 16-byte file ID, this is the
                    // 64-bit file size; it is shown in the property list but replaced by the
                    // summed size at the end.
                    fileSize = BitConverter.ToInt64(tempBytes, x);
                    x += 8;//skip FileSize
                    ulong CreationDate = BitConverter.ToUInt64(tempBytes, x);
                    x += 8;
                  
                    ulong DataPacketsCount = BitConverter.ToUInt64(tempBytes, x);
                    x += 8;
                    long PlayDuration = BitConverter.ToInt64(tempBytes, x);
                    x += 8;


                    if (propertyList != null)
                    {
                        // create date
                        try
                        {
                            DateTime d1 = new DateTime(1601, 1, 1);
                            // The creation value counts 100-nanosecond intervals from 1601, the
                            // same unit as DateTime ticks, so it can be added to the 1601 base's
                            // ticks directly; an out-of-range value throws and is ignored.
                            d1 = new DateTime(d1.Ticks + (long)CreationDate);
                            Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_CreateDate"), d1.ToString());
                        }
                        catch { };


                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());

                        // running time
                        long duration = PlayDuration;
                        // Play duration is also in 100 ns units. For example, 37,230,000,000
                        // becomes 3723 seconds, giving "03", then 62 minutes giving "02", then 1
                        // hour, producing "01:02:03"; hours are not wrapped at 24.
                        duration /= 10000000;
                        string waaa = (duration % 60).ToString("00");
                        duration /= 60;
                        waaa = (duration % 60).ToString("00") + ":" + waaa;
                        duration /= 60;
                        waaa = duration.ToString("00") + ":" + waaa;
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_RunningTime"), waaa);
                    }
                    
                    // Only 104 bytes were consumed, so the remainder is skipped to reach the next
                    // object.
                    if (headerSize > 104)
                    {
                        if (disk != null)
                            disk.SkipBytes(headerSize - 104);
                        else
                            stream.Seek(headerSize - 104, SeekOrigin.Current);
                    }
                }
                else if (Functions.MemCmp(tempBytes, 0, ASF_Stream_Properties_Object.ToByteArray(), 0, 16))
                {
                    // parse the stream properties object
                    if (headerSize < 40)
                        break;

                    // The 16 bytes after the prefix identify the stream type; only the audio and
                    // video media GUIDs are tracked, and a file with both counts as video later.
                    if (disk != null)
                        disk.ReadBytes(tempBytes, x, 16);
                    else
                        stream.Read(tempBytes, x, 16);

                    if (Functions.MemCmp(tempBytes, x, ASF_Audio_Media.ToByteArray(), 0, 16))
                        isAudioFile = true;
                    else if (Functions.MemCmp(tempBytes, x, ASF_Video_Media.ToByteArray(), 0, 16))
                        isVideoFile = true;

                    // x becomes 40, so the skip covers the rest of the stream-properties object,
                    // which the headerSize < 40 check keeps from going negative.
                    x += 16;//skip StreamType
                    if (disk != null)
                        disk.SkipBytes(headerSize - x);
                    else
                        stream.Seek(headerSize - x, SeekOrigin.Current);
                }
                else if (Functions.MemCmp(tempBytes, 0, ASF_Content_Description_Object.ToByteArray(), 0, 16) && (propertyList != null || wantImage))
                {
                    // parse the content description object

                    if (headerSize < 34)
                        break;

                    // Five 16-bit lengths follow the prefix, which is why at least 34 bytes are
                    // required.
                    if (disk != null)
                        disk.ReadBytes(tempBytes, x, 10);
                    else
                        stream.Read(tempBytes, x, 10);

                    ushort TitleLength;
                    ushort AuthorLength;
                    ushort CopyrightLength;
                    ushort DescriptionLength;
                    ushort RatingLength;
                    string Title;
                    string Author;

                    TitleLength = BitConverter.ToUInt16(tempBytes, x);
                    x += 2;
                    AuthorLength = BitConverter.ToUInt16(tempBytes, x);
                    x += 2;
                    CopyrightLength = BitConverter.ToUInt16(tempBytes, x);
                    x += 2;
                    DescriptionLength = BitConverter.ToUInt16(tempBytes, x);
                    x += 2;
                    RatingLength = BitConverter.ToUInt16(tempBytes, x);
                    x += 2;

                    // songname
                    EnsureFits(0, TitleLength);
                    // Each string is read to offset 0 of tempBytes, overwriting earlier contents;
                    // this is safe because all five lengths were already copied into locals.
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, TitleLength);
                    else
                        stream.Read(tempBytes, 0, TitleLength);

                    // Strings are treated as UTF-16; embedded NULs are removed for title and
                    // author because those feed the suggested file name.
                    Title = Encoding.Unicode.GetString(tempBytes, 0, TitleLength).Replace("\0", "").Trim();

                    if (propertyList != null)
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Title"), Title);
                    x += TitleLength;

                    // author
                    EnsureFits(0, AuthorLength);
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, AuthorLength);
                    else
                        stream.Read(tempBytes, 0, AuthorLength);

                    Author = Encoding.Unicode.GetString(tempBytes, 0, AuthorLength).Replace("\0", "").Trim();

                    if (propertyList != null)
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Author"), Author);
                    x += AuthorLength;

                    // The name becomes "Author - Title" when both are present. With only an author
                    // it is "Author - " followed by whatever suggestedFileName already held, and
                    // when both are empty the caller's value is left unchanged.
                    if (Title != "")
                        suggestedFileName = Title;

                    if (Author != "")
                        suggestedFileName = Author + " - " + suggestedFileName;

                    // copyright
                    EnsureFits(0, CopyrightLength);
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, CopyrightLength);
                    else
                        stream.Read(tempBytes, 0, CopyrightLength);
                    if (propertyList != null)
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Copyright"), Encoding.Unicode.GetString(tempBytes, 0, CopyrightLength).Trim());
                    // x keeps growing with each string so that the final skip of headerSize - x
                    // lands on the next object; a declared size smaller than x would make that
                    // skip negative.
                    x += CopyrightLength;

                    // description
                    EnsureFits(0, DescriptionLength);
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, DescriptionLength);
                    else
                        stream.Read(tempBytes, 0, DescriptionLength);
                    if (propertyList != null)
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Description"), Encoding.Unicode.GetString(tempBytes, 0, DescriptionLength).Trim());
                    x += DescriptionLength;

                    // rating
                    EnsureFits(0, RatingLength);
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, RatingLength);
                    else
                        stream.Read(tempBytes, 0, RatingLength);
                    if (propertyList != null)
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Rating"), Encoding.Unicode.GetString(tempBytes, 0, RatingLength).Trim());
                    x += RatingLength;

                    // done with this object
                    if (disk != null)
                        disk.SkipBytes(headerSize - x);
                    else
                        stream.Seek(headerSize - x, SeekOrigin.Current);
                }
                else if (Functions.MemCmp(tempBytes, 0, ASF_Extended_Content_Description_Object.ToByteArray(), 0, 16) && (propertyList != null || wantImage))
                {
                    // parse the extended content description object
                    // this will tell us album/artwork/artist in WMA files

                    if (headerSize < 26)
                        break;

                    // A 16-bit descriptor count follows the prefix, so 26 bytes is the minimum
                    // size.
                    if (disk != null)
                        disk.ReadBytes(tempBytes, x, 2);
                    else
                        stream.Read(tempBytes, x, 2);

                    ushort count = BitConverter.ToUInt16(tempBytes, x);
                    x += 2;
                    // Capped at 64 descriptors so a corrupt count cannot drive a long loop.
                    // Descriptors beyond the cap are never read, but x stops counting there and
                    // the final skip covers them.
                    if (count > 64)
                        count = 64;

                    int j;
                    // Each descriptor is laid out as name length (2), UTF-16 name, value type (2),
                    // value length (2), value; x is advanced by each of these sizes to match what
                    // was read.
                    for (j = 0; j < count; j++)
                    {
                        if (disk != null)
                            disk.ReadBytes(tempBytes, 0, 2);
                        else
                            stream.Read(tempBytes, 0, 2);
                        ushort fieldNameLength = BitConverter.ToUInt16(tempBytes, 0);
                        x += 2;
                        EnsureFits(0, fieldNameLength);
                        if (disk != null)
                            disk.ReadBytes(tempBytes, 0, fieldNameLength);
                        else
                            stream.Read(tempBytes, 0, fieldNameLength);
                        x += fieldNameLength;
                        string fieldName = Encoding.Unicode.GetString(tempBytes, 0, fieldNameLength).Trim();
                        // The name is cut at its first NUL so that comparisons such as
                        // "WM/Picture" match a NUL-terminated name.
                        int k = fieldName.IndexOf('\0');
                        if (k >= 0)
                            fieldName = fieldName.Substring(0, k);

                        // Type and value length are read together as 4 bytes: type at offset 0,
                        // length at offset 2.
                        if (disk != null)
                            disk.ReadBytes(tempBytes, 0, 4);
                        else
                            stream.Read(tempBytes, 0, 4);
                        ushort valueDataType = BitConverter.ToUInt16(tempBytes, 0);
                        x += 2;
                        ushort valueLength = BitConverter.ToUInt16(tempBytes, 2);
                        x += 2;
                        EnsureFits(0, valueLength);
                        if (disk != null)
                            disk.ReadBytes(tempBytes, 0, valueLength);
                        else
                            stream.Read(tempBytes, 0, valueLength);
                        x += valueLength;

                        // Only type 0 values are shown as text; other typed values are read and
                        // skipped, except for the picture case below.
                        if (valueDataType == 0)
                        {
                            // unicode string
                            string val = Encoding.Unicode.GetString(tempBytes, 0, valueLength);

                            k = val.IndexOf('\0');
                            if (k >= 0)
                                val = val.Substring(0, k);

                            if (propertyList != null)
                                Functions.AddPropertyListItem(propertyList, fieldName, val);
                        }
                        else if (fieldName == "WM/Picture" && valueDataType == 1)
                        {
                            // specifically the WM/Picture field with binary type
                            // it will have the album art in it. sometimes
                            if (wantImage)
                            {
                                // Looks for a NUL followed by FF D8 FF, the start-of-image marker
                                // of JPEG data, within the value bytes; only JPEG art found this
                                // way is decoded.
                                int offset = Functions.SearchBytes(tempBytes, new byte[] { 0x00, 0xFF, 0xD8, 0xFF }, 0, valueLength);
                                if (offset != -1)
                                {
                                    try
                                    {
                                        MemoryStream ms = new MemoryStream();
                                        using (ms)
                                        {
                                            // Starts one byte past the match so the copied data
                                            // begins at FF D8 and runs to the end of the value.
                                            ms.Write(tempBytes, offset + 1, valueLength - offset - 1);
                                            ms.Position = 0;
                                            // GDI+ needs a stream-backed Bitmap's stream to stay
                                            // open, so the art is copied into a new Bitmap before
                                            // the MemoryStream is disposed; decode failures are
                                            // only logged.
                                            using (Bitmap art = new Bitmap(ms))
                                                previewImage = new Bitmap(art);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Functions.AddDebugString(string.Format("Error getting album art: {0}", ex.Message));
                                    }
                                }
                            }
                        }
                    }
                    // Skips anything in the object not yet consumed, including descriptors beyond
                    // the 64 cap.
                    if (disk != null)
                        disk.SkipBytes(headerSize - x);
                    else
                        stream.Seek(headerSize - x, SeekOrigin.Current);
                }
                else
                {
                    // Unknown objects, and descriptive objects skipped because neither
                    // propertyList nor wantImage asks for them, are passed over using their
                    // declared size.
                    if (disk != null)
                        disk.SkipBytes(headerSize - 24);
                    else
                        stream.Seek(headerSize - 24, SeekOrigin.Current);
                }
            }
            // done with the headers. don't care about the rest of them.
            if (isVideoFile)
            {
                // Video wins over audio. If WMV is disabled, ext stays null even when an audio
                // stream was also seen, because the audio branch is not tried.
                if (Extensions[1].include)
                    ext = Extensions[1];
            }
            else if (isAudioFile && Extensions[0].include)
            {
                ext = Extensions[0];
            }

            // Rewinds to the file start because the size walk measures top-level objects from the
            // very first one.
            if (disk != null)
                disk.SeekSector(sector);
            else
                stream.Seek(0, SeekOrigin.Begin);
            // fileSize is reset here, so the value from the file properties object never reaches
            // the caller.
            fileSize = 0;

            // check for extra header objects, with the fileSize
            while (true)
            {
                // The disk path has no end-of-data test; the walk stops only when the next 24
                // bytes fail to match a known top-level GUID.
                if (disk != null)
                    disk.ReadBytes(tempBytes, 0, 24);
                else
                {
                    if (stream.Read(tempBytes, 0, 24) < 24)
                        break;
                }
                // Only header, data and the four index object kinds count toward the size; the
                // first other GUID is taken as the end of the file.
                if (!Functions.MemCmp(tempBytes, 0, ASF_Header_Object.ToByteArray(), 0, 16)
                    && !Functions.MemCmp(tempBytes, 0, ASF_Data_Object.ToByteArray(), 0, 16)
                    &&
                !Functions.MemCmp(tempBytes, 0, ASF_Simple_Index_Object.ToByteArray(), 0, 16) &&
                !Functions.MemCmp(tempBytes, 0, ASF_Index_Object.ToByteArray(), 0, 16) &&
                !Functions.MemCmp(tempBytes, 0, ASF_Media_Object_Index_Object.ToByteArray(), 0, 16) &&
                !Functions.MemCmp(tempBytes, 0, ASF_Timecode_Index_Object.ToByteArray(), 0, 16))
                    break;

                headerSize = BitConverter.ToInt64(tempBytes, 16);
                // A size under 24 cannot hold its own prefix and would make the skip move
                // backwards, so the walk returns with the sum gathered so far.
                if (headerSize < 24)
                    return;
                // Sizes add up in object order. For example, a 5,000-byte header, a 1,000,000-byte
                // data object and a 2,000-byte index give fileSize 1,007,000.
                fileSize += headerSize;
                if (disk != null)
                    disk.SkipBytes(headerSize - 24);
                else
                    stream.Seek(headerSize - 24, SeekOrigin.Current);

            }

        }

         /// <summary>
         /// Works out the length by parsing and passes it to base.Save as its maxBytes argument;
         /// suggestedFileName is passed through so the content description can set it.
         /// </summary>
         public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                Image image = null;
                FormatExtension format = null;
                GetAsfInfo(sector, disk, null, ref format, ref fileSize, null, ref image, false, ref suggestedFileName);
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                // Any failure, whether in parsing or in base.Save, is logged under the first
                // extension's name and not rethrown, so the caller sees no error.
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
