/*
 * Recognizes IFF containers (AIFF/AIFC, 8SVX and ILBM) by their FORM header and reports their size
 * and a few properties. DetectFormat picks one of the three registered extensions from the form
 * type at offset 8. The preview, info and save paths all go through GetIffInfo, which reads the
 * FORM header for the total size and then walks the chunks that follow to fill the property list.
 * ExtendedToDouble converts the 80-bit sample rate of an AIFF COMM chunk. The base class's
 * tempBytes buffer holds each header and each small chunk as it is read.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;

namespace DiskDigger.Formats
{
    class Iff : FormatBase
    {
        /// <summary>
        /// Chunk and form type IDs that keep the chunk walk in GetIffInfo going. The first
        /// four-character type not listed here ends the walk, so a new chunk kind must be added
        /// here to be stepped over rather than stopping the scan. Entries are compared as exact
        /// four-character strings, including the trailing space in "(c) ".
        /// </summary>
        List<string> knownChunks = new List<string>() { "FORM", "AIFF", "AIFC", "8SVX", "ILBM", //formats
            "VHDR", "ANNO", "BODY", "BMHD", "FVER", "COMM", "SSND", "MARK", "INST", "AUTH", "NAME", "(c) ", "MIDI", //chunks
                "AESD", "APPL", "COMT",
                "ATAK", "RLSE", //8SVX instr
                "CMAP", "GRAB", "DEST", "SPRT", "CAMG", "CRNG", "CCRT", //ILBM
            };

        /// <summary>
        /// Registers the three extensions in a fixed order. DetectFormat indexes Extensions by
        /// position, so index 0 (AIFF, also used for AIFC), 1 (8SVX) and 2 (ILBM) must stay in this
        /// order.
        /// </summary>
        public Iff()
        {
            Extensions.Add(new FormatExtension(
                    this,
                    FormatType.AudioVideo,
                    true,
                    "soundfile",
                    "AIFF",
                    Localizer.GetLocalizedUIString("filedesc_aiff")
                ));
            Extensions.Add(new FormatExtension(
                    this,
                    FormatType.AudioVideo,
                    true,
                    "soundfile",
                    "8SVX",
                    Localizer.GetLocalizedUIString("filedesc_8svx")
                ));
            Extensions.Add(new FormatExtension(
                    this,
                    FormatType.Pictures,
                    true,
                    "imagefile",
                    "ILBM",
                    Localizer.GetLocalizedUIString("filedesc_ilbm")
                ));
        }

        /// <summary>
        /// Needs at least 12 bytes: the ASCII tag FORM at offset 0 and the form type at offset 8,
        /// skipping the size field at offset 4. Returns null for any other form type, or when the
        /// matching extension's include flag is off. disk and sector are not consulted.
        /// </summary>
        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension result = null;

            if (bytes[0] == 0x46 &&
                bytes[1] == 0x4F &&
                bytes[2] == 0x52 &&
                bytes[3] == 0x4D)
            {
                string formtype = Encoding.ASCII.GetString(bytes, 8, 4);
                if (formtype == "AIFF" || formtype == "AIFC")
                {
                    if (Extensions[0].include)
                        result = Extensions[0];
                }
                else if (formtype == "8SVX")
                {
                    if (Extensions[1].include)
                        result = Extensions[1];
                }
                else if (formtype == "ILBM")
                {
                    if (Extensions[2].include)
                        result = Extensions[2];
                }
            }

            return result;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        /// <summary>
        /// Only fills the property list: previewType is set to Image but no image is produced. Any
        /// read or parse failure is swallowed, leaving whatever properties were added before it.
        /// </summary>
        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;
            try
            {
                long length = 0;
                // GetIffInfo sets length to the padded FORM size and adds chunk properties to
                // propertyList as it walks.
                GetIffInfo(sector, disk, null, ref length, propertyList);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), length.ToString());
            }
            catch { }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long length = 0;
                // Reading starts at the stream's current position, so the caller must place it at
                // the FORM header.
                GetIffInfo(0, null, stream, ref length, propertyList);

                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), length.ToString());
            }
            catch { }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                // The size from the FORM header goes straight into the search result. If a later
                // chunk fails to parse, fileSize keeps the value already written.
                GetIffInfo(sector, disk, null, ref s.fileSize, null);
            }
            catch { }
        }

        /// <summary>
        /// Converts a big-endian 80-bit extended value (sign bit, 15-bit exponent biased by 16383,
        /// 64-bit mantissa with an explicit integer bit) into a double by rebiasing the exponent to
        /// 1023 and keeping the top 52 fraction bits. For 44100 the bytes start 40 0E AC 44:
        /// exponent 0x400E is 16398, and 16398 - 16383 + 1023 gives 1038. The mantissa
        /// 0xAC44000000000000, shifted left 1 then right 12, gives 0x0005888000000000, so the
        /// result is 1.345825 x 2^15 = 44100. Needs 10 bytes from offset.
        /// </summary>
        public double ExtendedToDouble(byte[] bytes, int offset)
        {
            ulong result = 0;
            if ((bytes[offset] & 0x80) != 0) //check if sign bit is set
                result = 0x8000000000000000;

            // The arithmetic is unsigned, so subtracting 16383 wraps for smaller exponents. Adding
            // 1023 brings the value back for any exponent a double can hold.
            ulong value = (ulong)((bytes[offset] & 0x7F) << 8 | bytes[offset + 1]);
            value -= 16383; //to un-bias the exp. apparently.
            value += 1023; //turn it into a double exp, i hope

            ulong mantissa = Functions.conv_endian(BitConverter.ToUInt64(bytes, offset + 2));

            //64 bit mantissa from the extended, with an explicit integer bit
            mantissa <<= 1; //drop the explicit integer bit
            // Together the right shifts move 12 places. With the integer bit already gone, this
            // leaves the 52 highest fraction bits in the low bits and drops the lowest 11.
            mantissa >>= 4;
            mantissa >>= 8; //keep the top 52 bits

            result |= (value << 52);
            result |= (mantissa);

            // Reinterprets the assembled bit pattern as a double rather than converting it
            // numerically.
            return BitConverter.ToDouble(BitConverter.GetBytes(result), 0);
        }

        /// <summary>
        /// Reads from disk at sector when disk is given, otherwise from stream at its current
        /// position. Sets fileSize from the FORM header, then reads chunk headers one after
        /// another, adding properties for text, BMHD and COMM chunks, until a type not in
        /// knownChunks appears. With a stream, reaching its end returns early with what was
        /// collected. GetInfo and Save pass null for propertyList because they only want the size.
        /// </summary>
        public void GetIffInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
        {
            if (disk != null)
                disk.SeekSector(sector);

            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 12);
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 12);
            }

            int pos = 4;
            // The FORM size at bytes 4 to 7 is big-endian and leaves out the 8-byte FORM header
            // itself, so those 8 bytes are added to cover the whole container.
            fileSize = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, pos)) + 8L;
            pos += 4;


            // IFF pads odd-sized data to even length, so the total is rounded up: a FORM size of
            // 101 gives 109, stored as 110.
            if (fileSize % 2 == 1)
                fileSize++;

            string chunkType = "";
            uint chunkSize = 0;

            do // "have to" read at least one chunk
            {
                if (disk != null)
                    disk.ReadBytes(tempBytes, 0, 8);
                else
                {
                    if (stream.Position >= stream.Length)
                        return;
                    stream.Read(tempBytes, 0, 8);
                }

                chunkType = Encoding.ASCII.GetString(tempBytes, 0, 4);
                // Each chunk size is big-endian and excludes the 8-byte chunk header. An odd size
                // is bumped by one for the pad byte, so the next header is read from the right
                // place.
                chunkSize = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 4));
                if (chunkSize % 2 == 1)
                    chunkSize++;

                // Chunks smaller than the shared buffer are read in full so their contents can be
                // parsed below; larger ones are skipped without reading.
                if (chunkSize < tempBytes.Length)
                {
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, (int)chunkSize);
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Read(tempBytes, 0, (int)chunkSize);
                    }
                }
                else
                {
                    if (disk != null)
                        disk.SkipBytes(chunkSize);
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Seek(chunkSize, SeekOrigin.Current);
                    }
                }

                // Text chunks are reported only when they fit in the buffer and were read. Bytes
                // are decoded as Windows code page 1252, and NULs are shown as spaces.
                if (chunkSize < tempBytes.Length && (chunkType == "ANNO" ||
                    chunkType == "NAME" ||
                    chunkType == "AUTH" ||
                    chunkType == "(c) "))
                {
                    string str = Encoding.GetEncoding(1252).GetString(tempBytes, 0, (int)chunkSize);
                    str = str.Replace('\0', ' ');
                    Functions.AddPropertyListItem(propertyList, "Comment", str);
                }
                else if (chunkType == "BMHD")
                {
                    // BMHD begins with a big-endian 16-bit width at offset 0 and height at offset
                    // 2.
                    ushort width = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 0));
                    ushort height = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 2));

                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), width.ToString());
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), height.ToString());
                }
                else if (chunkType == "COMM")
                {
                    // COMM holds a 16-bit channel count at offset 0 and a 32-bit sample frame
                    // count at offset 2. The 80-bit sample rate sits at offset 8; the field at
                    // offset 6 is not used here.
                    ushort numChannels = Functions.conv_endian(BitConverter.ToUInt16(tempBytes, 0));
                    uint numSampleFrames = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, 2));
                    double rate = 0;

                    // A failed conversion leaves rate at 0.
                    try
                    {
                        rate = ExtendedToDouble(tempBytes, 8);
                    }
                    catch { }

                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_NumChannels"), numChannels.ToString());
                    Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_SampleRate"), rate.ToString());

                    try
                    {
                        // Running time in seconds is frames divided by rate, e.g. 441000 frames at
                        // 44100 gives 10.00. The division is in double, so a rate of 0 gives
                        // infinity instead of throwing.
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_RunningTime"), (numSampleFrames / rate).ToString("0.00"));
                    }
                    catch { }

                }

            } while (knownChunks.Contains(chunkType));
        }

        /// <summary>
        /// Uses the padded FORM size from GetIffInfo as the byte count for FormatBase.Save, not
        /// maxBytes. Failures are logged with the first extension's name, whatever form type was
        /// found.
        /// </summary>
        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long bytesToWrite = 0;
                GetIffInfo(sector, disk, null, ref bytesToWrite, null);
                base.Save(sector, disk, outStream, bytesToWrite, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
