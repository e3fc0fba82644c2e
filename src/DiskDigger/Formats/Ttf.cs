/*
 * Recognizes TrueType fonts and font collections, works out their length from the table directory,
 * lists their name-table strings and renders a glyph sheet as a preview. GetTtfInfo drives
 * GetTtfSubInfo once per contained font. Save and the sector-based GetPreview copy the size it
 * returns. GetTtfImage loads those bytes into a private GDI+ font collection and draws characters
 * 32 to 127.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DiskDigger;
using DiskDigger.Formats;

namespace DiskDigger.Formats
{
    class Ttf : FormatBase
    {
        /// <summary>
        /// Makes GetGlyphIndices return 0xFFFF for characters the font has no glyph for, which
        /// GetTtfImage tests.
        /// </summary>
        private const uint GGI_MARK_NONEXISTING_GLYPHS = 0x00000001;

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetGlyphIndices([In] IntPtr hdc,
      [In, MarshalAs(UnmanagedType.LPTStr)] string lpsz,
      int c,
      [Out] ushort[] pgi,
      uint fl);

        [DllImport("gdi32.dll")]
        static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        /// <summary>
        /// Labels indexed by name ID 0 to 22; GetTtfSubInfo lists only records whose nameId is
        /// below this array's length.
        /// </summary>
        string[] ttfNameId = { "Copyright",
                               "Font family",
                               "Font subfamily",
                               "Unique identifier",
                               "Full font name",
                               "Version",
                               "Postscript name",
                               "Trademark",
                               "Manufacturer",
                               "Designer",
                               "Desription",
                               "Vendor URL",
                               "Designer URL",
                               "License",
                               "License URL",
                               "Reserved",
                               "Preferred family",
                               "Preferred subfamily",
                               "Compatible full",
                               "Sample text",
                               "PostScript CID name",
                               "WWS family name",
                               "WWS subfamily name" };

        /// <summary>
        /// Index 0 is the single-font entry and index 1 the collection entry; DetectFormat relies
        /// on that order.
        /// </summary>
        public Ttf()
        {
            this.Extensions.Add(new FormatExtension(this, FormatType.Other, true, "fontfile", "TTF", Localizer.GetLocalizedUIString("filedesc_ttf")));
            this.Extensions.Add(new FormatExtension(this, FormatType.Other, true, "fontfile", "TTC", Localizer.GetLocalizedUIString("filedesc_ttc")));

        }

        /// <summary>
        /// Returns an extension only if its include flag is set, else null; disk and sector are
        /// never read, and bytes needs at least ten bytes.
        /// </summary>
        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;

            // Bytes 0 to 3 are the version 0x00010000 and byte 4 is the high byte of the
            // big-endian numTables, so only fonts with fewer than 256 tables match.
            if (bytes[0] == 0x00 && bytes[1] == 0x01 && bytes[2] == 0x00 && bytes[3] == 0x00 && bytes[4] == 0x00)
            {
                // possible TTF file
                ushort numTables = Functions.conv_endian(BitConverter.ToUInt16(bytes, 4));
                ushort searchRange = Functions.conv_endian(BitConverter.ToUInt16(bytes, 6));
                ushort entrySelector = Functions.conv_endian(BitConverter.ToUInt16(bytes, 8));

                // check search range and entry selector
                ushort es = (ushort)Math.Log(numTables, 2);
                // The cast truncates log2, so es is floor(log2(numTables)); e.g. 12 tables give es
                // 3, and searchRange must then be 16 * 2^3 = 128.
                if (es == entrySelector && 16 * Math.Pow(2, entrySelector) == searchRange)
                {
                    if (Extensions[0].include)
                        ext = this.Extensions[0];
                }

            }
            else if (bytes[0] == 0x74 && bytes[1] == 0x74 && bytes[2] == 0x63 && bytes[3] == 0x66)
            {
                // possible TTC file
                uint ttcVer = Functions.conv_endian(BitConverter.ToUInt32(bytes, 4));
                // Only collection header versions 0x00010000 and 0x00020000 are accepted; anything
                // else returns null.
                if (ttcVer == 0x00010000 || ttcVer == 0x00020000)
                {
                    if (Extensions[1].include)
                        ext = this.Extensions[1];
                }

            }

            return ext;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        /// <summary>
        /// Exceptions are swallowed, so a failure part way keeps whatever propertyList rows were
        /// already added and can skip the size row; the suggested file name is discarded.
        /// </summary>
        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                string suggestedFileName = "";
                this.GetTtfInfo(sector, disk, null, ref fileSize, propertyList, ref suggestedFileName);
                // Rendering calls gdi32, hence Windows only, and is limited to sizes strictly
                // between 1000 and 50,000,000 bytes; a rejected header gives size 0 and skips it.
                if (Functions.IsWindows && fileSize > 1000 && fileSize < 50000000)
                {
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        // base.Save gets fileSize as its limit, and the in-memory stream it fills
                        // is what GetTtfImage renders from.
                        base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
                        this.GetTtfImage(outStream, ref imagePreview);
                    }
                }

                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());

            }
            catch { }


        }

        /// <summary>
        /// The stream must start with the font and be positioned at 0: GetTtfInfo reads the header
        /// from the current position, while GetTtfSubInfo and GetTtfImage seek to absolute offsets.
        /// No size limit applies here.
        /// </summary>
        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                string suggestedFileName = "";
                this.GetTtfInfo(0, null, stream, ref fileSize, propertyList, ref suggestedFileName);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());

                if (Functions.IsWindows)
                {
                    GetTtfImage(stream, ref imagePreview);
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws each character from 32 to 127 that has a glyph into a 16-column grid of equal
        /// cells. On any exception the error is logged and img stays as it was at that point; the
        /// unmanaged font copy is freed either way.
        /// </summary>
        void GetTtfImage(Stream stream, ref Image img)
        {
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, (int)stream.Length);

            float fontSize = 36;

            var ptr_fontdata = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, ptr_fontdata, bytes.Length);

            PrivateFontCollection pfc = new PrivateFontCollection();
            try
            {
                pfc.AddMemoryFont(ptr_fontdata, bytes.Length);

                // Styles are tried Regular, Italic, Bold, since creating a Font in a style the
                // family lacks throws; the last Bold | Italic attempt is unguarded, so failing it
                // ends in the outer catch.
                Font f = null;
                try
                {
                    f = new Font(pfc.Families[0], fontSize, FontStyle.Regular);
                }
                catch { }
                if (f == null)
                {
                    try
                    {
                        f = new Font(pfc.Families[0], fontSize, FontStyle.Italic);
                    }
                    catch { }
                }
                if (f == null)
                {
                    try
                    {
                        f = new Font(pfc.Families[0], fontSize, FontStyle.Bold);
                    }
                    catch { }
                }
                if (f == null)
                {
                    f = new Font(pfc.Families[0], fontSize, FontStyle.Bold | FontStyle.Italic);
                }

                string drawString;
                int numPerRow = 16;

                Image measureImg = new Bitmap(10, 10);
                Graphics gpx = Graphics.FromImage(measureImg);
                IntPtr hdc = gpx.GetHdc();
                //stick the font to the Device Context
                IntPtr hOldFont = f.ToHfont();
                // The font must be selected into hdc, or GetGlyphIndices would answer for the
                // context's default font.
                SelectObject(hdc, hOldFont);

                float w = 0, h = 0;
                int numChars = 0;
                int rangeEnd = 128;
                // glyphIndex[k] belongs to character k + 32, so only 96 entries are filled;
                // validChar is indexed by character code and stays false for 0 to 31.
                ushort[] glyphIndex = new ushort[rangeEnd];
                bool[] validChar = new bool[rangeEnd];

                drawString = "";
                for (int i = 32; i < rangeEnd; i++)
                    drawString += (char)i;
                // E.g. a font without 'A' yields 0xFFFF at glyphIndex[33], leaving validChar[65]
                // false.
                GetGlyphIndices(hdc, drawString, drawString.Length, glyphIndex, GGI_MARK_NONEXISTING_GLYPHS);

                for (int i = 32; i < rangeEnd; i++)
                    validChar[i] = glyphIndex[i - 32] != 0xFFFF;

                // Must come before MeasureString, because GDI+ rejects Graphics calls while the
                // HDC from GetHdc is held.
                gpx.ReleaseHdc(hdc);

                // Every cell takes the largest width and height of any valid character, measured
                // one at a time.
                for (int i = 0; i < rangeEnd; i++)
                {
                    if (validChar[i])
                    {
                        drawString = "";
                        drawString += (char)i;
                        numChars++;
                        SizeF sz = gpx.MeasureString(drawString, f);
                        if (sz.Width > w)
                            w = sz.Width;
                        if (sz.Height > h)
                            h = sz.Height;
                    }
                }

                // 16 cells wide and numChars / 16 + 1 rows tall, e.g. 95 valid characters give 5 +
                // 1 = 6 rows. With no valid character w is 0, the Bitmap constructor throws and
                // the catch logs it.
                img = new Bitmap((int)(w * numPerRow), (int)((numChars / numPerRow + 1) * h), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                Graphics g = Graphics.FromImage(img);

                g.SmoothingMode = SmoothingMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                g.Clear(Color.Transparent);

                SolidBrush myBrush = new System.Drawing.SolidBrush(SystemColors.ControlText);
                int x = 0, y = 0, n = 0;
                for (int i = 0; i < rangeEnd; i++)
                {
                    if (validChar[i])
                    {
                        drawString = "";
                        drawString += (char)i;

                        g.DrawString(drawString, f, myBrush, x, y);
                        n++;
                        x += (int)w;
                        // After the 16th cell of a row, x returns to 0 and y moves down one cell.
                        if (n > numPerRow - 1)
                        {
                            n = 0;
                            x = 0;
                            y += (int)h;
                        }
                    }

                }




            }
            catch (Exception ex)
            {
                Functions.AddDebugString("Error while rendering font: " + ex.Message);
            }

            Marshal.FreeHGlobal(ptr_fontdata);
        }



        /// <summary>
        /// The length written comes from the font's own tables, not from maxBytes, and
        /// suggestedFileName may become family plus subfamily. Errors are logged, not thrown, and
        /// name Extensions[0] even for a collection.
        /// </summary>
        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                this.GetTtfInfo(sector, disk, null, ref fileSize, null, ref suggestedFileName);
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", this.Extensions[0].ext, sector.ToString(), ex.Message));
            }

        }

        /// <summary>
        /// Reads one font's table directory at ttfOffset, sets fileSize to the end of the table
        /// with the highest offset (0 if rejected) and decodes the name table. Table offsets count
        /// from the file start, not from ttfOffset, since collection members share one file.
        /// </summary>
        public void GetTtfSubInfo(long sector, DiskReader disk, Stream stream, uint ttfOffset, ref long fileSize, ListViewDblBuf propertyList, ref string suggestedFileName)
        {
            if (disk != null)
            {
                disk.SeekSector(sector);
                disk.SkipBytes(ttfOffset);
            }
            else
            {
                stream.Seek(ttfOffset, SeekOrigin.Begin);
            }

            // Reset so an early return reports 0 rather than a previous member's end passed in by
            // GetTtfInfo.
            fileSize = 0;

            // The 12-byte offset table, with numTables at offset 4; tempBytes is then reused for
            // each 16-byte table record.
            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 12);
            else
                stream.Read(tempBytes, 0, 12);

            ushort numTables = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 4));

            if (numTables > 1000)
                return;


            string tag;
            uint offset;
            uint length;
            uint maxOffset = 0;

            uint nameTableOffset = 0;
            uint nameTableLength = 0;

            // Records are tag, checksum, offset and length. Only the largest offset counts, in any
            // listing order: tables at 0x100 (length 0x50) and 0x400 (length 0x20) give 0x420.
            for (int i = 0; i < numTables; i++)
            {
                if (disk != null)
                    disk.ReadBytes(tempBytes, 0, 16);
                else
                    stream.Read(tempBytes, 0, 16);

                tag = Encoding.ASCII.GetString(tempBytes, 0, 4);
                offset = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 8));
                length = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 12));

                if (maxOffset < offset)
                {
                    maxOffset = offset;
                    fileSize = maxOffset + length;
                }

                if (tag == "name")
                {
                    nameTableOffset = offset;
                    nameTableLength = length;
                }

            }

            // Parsed only if present and under 100000 bytes; seeking back to the sector start
            // keeps the offset file-relative.
            if (nameTableOffset != 0 && nameTableLength < 100000)
            {
                byte[] nameTable = new byte[nameTableLength];
                if (disk != null)
                {
                    disk.SeekSector(sector);
                    disk.SkipBytes(nameTableOffset);
                }
                else
                {
                    stream.Seek(nameTableOffset, SeekOrigin.Begin);
                }
                if (disk != null)
                    disk.ReadBytes(nameTable, 0, (int)nameTableLength);
                else
                    stream.Read(nameTable, 0, (int)nameTableLength);

                int rdr = 0;

                // stringOffset marks where string storage starts, relative to the name table.
                ushort format = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                rdr += 2;
                ushort count = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                rdr += 2;
                ushort stringOffset = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                rdr += 2;

                // Unsupported format or over 1000 records ends parsing without changing
                // suggestedFileName.
                if (format > 2)
                    return;
                if (count > 1000)
                    return;

                // parse name table

                ushort platformId, encodingId, languageId, nameId, nameLength, nameOffset;

                string nameVal = "";
                string fontFamily = "";
                string fontSubfamily = "";

                for (int i = 0; i < count; i++)
                {
                    platformId = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                    rdr += 2;
                    encodingId = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                    rdr += 2;
                    languageId = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                    rdr += 2;
                    nameId = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                    rdr += 2;
                    nameLength = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                    rdr += 2;
                    nameOffset = Functions.conv_endian(BitConverter.ToUInt16(nameTable, rdr));
                    rdr += 2;

                    // Names over 1000 bytes are skipped. An offset past the table end stops
                    // parsing altogether. A string running past the table end is skipped.
                    if (nameLength > 1000)
                        continue;
                    if (nameOffset > nameTableLength)
                        break;
                    if (stringOffset + nameOffset + nameLength > nameTableLength)
                        continue;

                    if (nameId < ttfNameId.Length)
                    {
                        // Platforms 3/1 and 0 are decoded as UTF-16 big-endian, 1/0 as code page
                        // 1252; other pairs are skipped.
                        if (platformId == 3 && encodingId == 1)
                        {
                            nameVal = Encoding.BigEndianUnicode.GetString(nameTable, stringOffset + nameOffset, nameLength);
                        }
                        else if (platformId == 1 && encodingId == 0)
                        {
                            nameVal = Encoding.GetEncoding(1252).GetString(nameTable, stringOffset + nameOffset, nameLength);
                        }
                        else if (platformId == 0)
                        {
                            nameVal = Encoding.BigEndianUnicode.GetString(nameTable, stringOffset + nameOffset, nameLength);
                        }
                        else
                            continue;

                        string name = ttfNameId[nameId];
                        // A nonzero languageId is treated as an LCID, e.g. 0x409 appends that
                        // culture's native name; IDs CultureInfo rejects keep the plain label.
                        if (languageId > 0)
                        {
                            try
                            {
                                name += " - " + new System.Globalization.CultureInfo(languageId).NativeName;
                            }
                            catch { }
                        }

                        // Only the first family (ID 1) and subfamily (ID 2) strings in record
                        // order feed the file name.
                        if (nameId == 0x01 && fontFamily == "")
                            fontFamily = nameVal;
                        if (nameId == 0x02 && fontSubfamily == "")
                            fontSubfamily = nameVal;

                        Functions.AddPropertyListItem(propertyList, name, nameVal);
                    }

                }
                // Family 'Sans' and subfamily 'Italic' give 'Sans Italic'; without a family the
                // caller's value stays. Each collection member may overwrite it, so the last one
                // with a family wins.
                if (fontFamily != "")
                {
                    suggestedFileName = fontFamily;
                    if (fontSubfamily != "")
                        suggestedFileName += " " + fontSubfamily;
                }
            }

        }

        /// <summary>
        /// For a single font it delegates once with offset 0; for a collection it takes the largest
        /// member end, extended by a DSIG block that ends later.
        /// </summary>
        public void GetTtfInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList, ref string suggestedFileName)
        {
            if (disk != null)
                disk.SeekSector(sector);

            fileSize = 0;

            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 12);
            else
                stream.Read(tempBytes, 0, 12);
            // numFonts is taken out of tempBytes here, before GetTtfSubInfo reuses that buffer for
            // its own reads.
            if (tempBytes[0] == 0x74 && tempBytes[1] == 0x74 && tempBytes[2] == 0x63 && tempBytes[3] == 0x66)
            {
                uint numFonts = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 8));

                if (numFonts > 256)
                    return;

                // numFonts offsets plus three words after them for a DSIG tag, offset and length.
                byte[] offsetTable = new byte[(numFonts + 3) * 4];

                if (disk != null)
                    disk.ReadBytes(offsetTable, 0, ((int)numFonts + 3) * 4);
                else
                    stream.Read(offsetTable, 0, ((int)numFonts + 3) * 4);

                long thisEof = 0;
                uint ttfOffset;

                int ptr = 0;
                // fileSize ends as the largest member end, e.g. members ending at 0x3000 and
                // 0x5000 give 0x5000.
                for (int i = 0; i < numFonts; i++)
                {
                    ttfOffset = Functions.conv_endian(BitConverter.ToUInt32(offsetTable, ptr));
                    ptr += 4;
                    GetTtfSubInfo(sector, disk, stream, ttfOffset, ref thisEof, propertyList, ref suggestedFileName);
                    if (thisEof > fileSize)
                        fileSize = thisEof;
                }

                string dsigTag = Encoding.ASCII.GetString(offsetTable, ptr, 4);
                ptr += 4;
                // E.g. members ending at 0x5000 with DSIG at 0x5000, length 0x1800, give 0x6800.
                if (dsigTag == "DSIG")
                {
                    uint dsigOffset = Functions.conv_endian(BitConverter.ToUInt32(offsetTable, ptr));
                    ptr += 4;
                    uint dsigLength = Functions.conv_endian(BitConverter.ToUInt32(offsetTable, ptr));
                    ptr += 4;
                    if (dsigOffset + dsigLength > fileSize)
                    {
                        fileSize = dsigOffset + dsigLength;
                        return;
                    }
                }
            }
            else
            {
                GetTtfSubInfo(sector, disk, stream, 0, ref fileSize, propertyList, ref suggestedFileName);
            }
        }

    }
}
