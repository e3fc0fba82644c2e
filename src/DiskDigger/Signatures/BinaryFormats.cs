/*
 * Recognizes RIFF-container and RealMedia data by their leading bytes, works out how long each
 * recovered file is, and pulls display properties from its header. Each handler registers its
 * FormatDescriptor entries in its constructor, and MatchSignature returns one of them by list
 * index, so the constructor order and the indices used in MatchSignature must stay in step.
 * ReadSize works on the raw BlockDevice at a record's start. ExtractInfo works on a stream of the
 * recovered file and writes properties into a MetadataWriter. Both handlers parse through
 * sharedBuffer, the scratch buffer from the FileFormat base, so each read overwrites whatever an
 * earlier call left there.
 */
using System;
using System.Drawing;
using System.IO;
using App.Cleanup;
using App.Text;
using Core;
using Support;
using FormatType = DiskDigger.Formats.FormatType;

namespace DiskDigger.Signatures
{
    /// <summary>
    /// Handles data whose first four bytes spell RIFF; the four-character form type at offset 8
    /// decides which of the seven registered descriptors applies.
    /// </summary>
    public class RiffMediaHandler : FileFormat
    {
        /// <summary>
        /// The registration order is the index map used by MatchSignature: entries 0 through 6 are
        /// returned by its branches in the same order, so inserting or reordering entries here
        /// changes what a signature resolves to.
        /// </summary>
        public RiffMediaHandler()
        {
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Video, true, StringTable.GetString883(), StringTable.GetString1783()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Audio, true, StringTable.GetString879(), StringTable.GetString1784()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.GetString882(), StringTable.GetString1785()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Audio, true, StringTable.GetString879(), StringTable.GetString1786()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Video, true, StringTable.GetString883(), StringTable.GetString1787()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.GetString882(), StringTable.GetString1788()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.GetString882(), StringTable.GetString1789()));
        }
        /// <summary>
        /// Needs at least 12 readable bytes, because the form type is taken from offsets 8 to 11.
        /// Data that does not start with RIFF, or whose form type matches none of the branches,
        /// yields null.
        /// </summary>
        public override FormatDescriptor? MatchSignature(byte[] bytes, BlockDevice dr, long batchSize)
        {
            FormatDescriptor? result = null;

            if (bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F')//RIFF
            {
                string type = System.Text.Encoding.ASCII.GetString(bytes, 8, 4);
                if (type == StringTable.GetString1790())
                {
                    result = SupportedFormats()[0];
                }
                else if (type == StringTable.GetString1791() || type == StringTable.GetString1792())
                {
                    result = SupportedFormats()[1];
                }
                else if (type == StringTable.GetString1793())
                {
                    result = SupportedFormats()[2];
                }
                else if (type == StringTable.GetString1786())
                {
                    result = SupportedFormats()[3];
                }
                else if (type == StringTable.GetString1787())
                {
                    result = SupportedFormats()[4];
                }
                else if (type == StringTable.GetString1788())
                {
                    result = SupportedFormats()[5];
                }
                else if (type.Substring(0, 3) == StringTable.GetString1789() || type == StringTable.GetString1794())
                {
                    result = SupportedFormats()[6];
                }
            }
            return result;
        }
        /// <summary>
        /// The little-endian size field at offset 4 counts the bytes after the 8-byte tag-and-size
        /// header, so 8 is added back: a field of 1000 gives a Length of 1008.
        /// </summary>
        public override void ReadSize(BlockDevice dr, FileRecord refFrr)
        {
            dr.Seek(refFrr.StartPosition);
            dr.ReadExactly(sharedBuffer, 0, 16);
            refFrr.Length = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, 4)) + 8u;
        }

        /// <summary>
        /// Reads the first 1024 bytes and branches on the form type at offset 8. Sub-headers are
        /// located by searching for a marker only inside those 1024 bytes, so a header placed later
        /// is not found and only formatType gets set. A form type with no branch here leaves
        /// formatType unchanged.
        /// </summary>
        public override void ExtractInfo(Stream stream, ref Image? preview, ref string fileExtension, ref ContentKind formatType, MetadataWriter propertyList, bool scanEverything)
        {
            preview = null;
            stream.ReadExactly(sharedBuffer, 0, 1024);

            uint filesize = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, 4));
            string type = System.Text.Encoding.ASCII.GetString(sharedBuffer, 8, 4);

            if (type == StringTable.GetString1790())
            {
                formatType = ContentKind.Video;

                // Only a hit past offset 0 is used; any other result skips the header fields
                // entirely.
                int pos = Log.IndexOf(sharedBuffer, StringTable.GetString1795(), 0, 1024);
                if (pos > 0)
                {
                    // Steps 4 bytes past the match to the size field; from there the fields are
                    // consecutive 4-byte little-endian values.
                    pos += 4;

                    // Of the values read below, only the frame duration, frame count, width and
                    // height feed properties; the rest are read just to advance pos.
                    uint mainhdrsize = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint microsecperframe = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint maxbytespersec = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint padding = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint flags = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint totalframes = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint initialframes = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint streams = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint buffersize = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint wide = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;
                    uint high = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1178()), wide.ToString());
                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1179()), high.ToString());

                    // Converts the per-frame duration in microseconds into frames per second:
                    // 40000 becomes 0.04 seconds and then 25. A zero duration stays 0, and that
                    // also skips the length calculation below.
                    double spms = microsecperframe / 1e6;
                    if (spms > 0)
                    {
                        spms = (1 / spms);
                    }
                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1703()), spms.ToString(StringTable.GetString264()));

                    // Length in whole seconds is the frame count divided by the frame rate: 1500
                    // frames at 25 per second give 60. The cast drops fractions.
                    int length = 0;
                    if (spms > 0)
                    {
                        length = (int)(totalframes / spms);
                    }

                    // Builds hours, minutes and seconds right to left by repeated mod and divide
                    // by 60, formats each part with GetString274 and joins them with GetString106;
                    // 3725 seconds gives the parts 1, 2 and 5. Hours are not wrapped.
                    string timestr = (length % 60).ToString(StringTable.GetString274());
                    length = length / 60;
                    timestr = (length % 60).ToString(StringTable.GetString274()) + StringTable.GetString106() + timestr;
                    length = length / 60;
                    timestr = length.ToString(StringTable.GetString274()) + StringTable.GetString106() + timestr;

                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1197()), timestr);
                }
            }
            else if (type == StringTable.GetString1791() || type == StringTable.GetString1792())
            {
                formatType = ContentKind.Audio;
                int pos = Log.IndexOf(sharedBuffer, StringTable.GetString1796(), 0, 1024);
                if (pos > 0)
                {
                    // Channel count, sample rate and bit depth come from this sub-header as 2- and
                    // 4-byte little-endian values read in sequence; the format tag, byte rate and
                    // block alignment are read only to advance pos.
                    pos += 4;

                    uint chunksize = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    ushort audioformat = Log.LittleEndian(BitConverter.ToUInt16(sharedBuffer, pos));
                    pos += 2;

                    ushort channels = Log.LittleEndian(BitConverter.ToUInt16(sharedBuffer, pos));
                    pos += 2;

                    uint samplesPerSec = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint bytesPerSec = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    ushort blockAlign = Log.LittleEndian(BitConverter.ToUInt16(sharedBuffer, pos));
                    pos += 2;

                    ushort bits = Log.LittleEndian(BitConverter.ToUInt16(sharedBuffer, pos));
                    pos += 2;

                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1229()), channels.ToString());
                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1230()), samplesPerSec.ToString());
                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1797()), bits.ToString());
                }
            }
            else if (type == StringTable.GetString1793())
            {
                formatType = ContentKind.Video;
                // This form type is searched for three separate markers, each from the start of
                // the 1024 bytes, so their order in the file does not matter and a missing one is
                // simply skipped.
                int pos = Log.IndexOf(sharedBuffer, StringTable.GetString1798(), 0, 1024);
                if (pos > 0)
                {
                    pos += 4;

                    uint mainhdrsize = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    // The text is stored only when its size is 1 to 255 and it ends inside
                    // sharedBuffer; the ASCII text then has every GetString117 replaced by
                    // GetString59.
                    if (mainhdrsize > 0 && mainhdrsize < 256 && (pos + mainhdrsize) < sharedBuffer.Length)
                    {
                        propertyList?.SetProperty(StringTable.GetString635(), System.Text.Encoding.ASCII.GetString(sharedBuffer, pos, (int)mainhdrsize).Replace(StringTable.GetString117(), StringTable.GetString59()));
                    }
                }
                pos = Log.IndexOf(sharedBuffer, StringTable.GetString1799(), 0, 1024);
                if (pos > 0)
                {
                    pos += 4;

                    uint mainhdrsize = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    if (mainhdrsize > 0 && mainhdrsize < 256 && (pos + mainhdrsize) < sharedBuffer.Length)
                    {
                        propertyList?.SetProperty(StringTable.GetString1651(), System.Text.Encoding.ASCII.GetString(sharedBuffer, pos, (int)mainhdrsize).Replace(StringTable.GetString117(), StringTable.GetString59()));
                    }
                }

                pos = Log.IndexOf(sharedBuffer, StringTable.GetString1800(), 0, 1024);
                if (pos > 0)
                {
                    pos += 4;

                    uint mainhdrsize = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint frames = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint unknown1 = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint width = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint height = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint count = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint unknown2 = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint rate = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    uint unknown3 = Log.LittleEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                    pos += 4;

                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1178()), width.ToString());
                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1179()), height.ToString());
                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1760()), count.ToString());

                    // The rate is turned into 60 divided by rate, and that value then divides the
                    // frame count to give the length: a rate of 120 gives 0.5, and 300 frames then
                    // give 600, formatted with GetString262 and followed by GetString1801. A zero
                    // rate leaves both values at 0.
                    double spms = rate;
                    if (spms > 0)
                    {
                        spms = (60 / spms);
                    }
                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1703()), spms.ToString(StringTable.GetString264()));

                    if (spms > 0)
                    {
                        spms = (frames / spms);
                    }

                    propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1197()), spms.ToString(StringTable.GetString262()) + StringTable.GetString1801());
                }
            }
            else if (type == StringTable.GetString1788())
            {
                preview = null;
                formatType = ContentKind.Icon;
                // This form type is decoded as a whole image. The stream is rewound past the 1024
                // bytes already read and handed to Bitmap, whose size supplies width and height;
                // data Bitmap cannot decode makes its constructor throw out of this method.
                stream.Seek(0, SeekOrigin.Begin);
                preview = new Bitmap(stream);
                propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1178()), (long)preview.Width, true);
                propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1179()), (long)preview.Height, true);
            }
        }
    }

    /// <summary>
    /// Handles data that starts with .RMF followed by two zero bytes. Its length is the sum of the
    /// sizes of consecutive known chunks, and multi-byte fields are passed through
    /// Log.ReverseBytes.
    /// </summary>
    public class RealMediaHandler : FileFormat
    {
        public RealMediaHandler()
        {
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Video, true, StringTable.GetString883(), StringTable.GetString1802()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Video, true, StringTable.GetString883(), StringTable.GetString1803()));
        }

        /// <summary>
        /// A header match alone returns descriptor 0. Descriptor 1 is chosen only when all of these
        /// hold: a GetString1804 match is found past offset 0 with more than 32 bytes after it, the
        /// 2-byte field after 8 skipped bytes is 0, and the two 4-byte values that follow differ.
        /// </summary>
        public override FormatDescriptor? MatchSignature(byte[] bytes, BlockDevice dr, long batchSize)
        {
            FormatDescriptor? result = null;

            if (bytes[0] == '.' && bytes[1] == 'R' && bytes[2] == 'M' && bytes[3] == 'F' && bytes[4] == 0 && bytes[5] == 0)
            {
                result = SupportedFormats()[0];

                int pos = Log.IndexOf(bytes, StringTable.GetString1804(), 0, 0);

                // The 32-byte margin keeps the fixed reads below (8 skipped, then 2, 4 and 4
                // bytes) inside the array.
                if (pos > 0 && pos < bytes.Length - 32)
                {
                    pos += 4;
                    pos += 4;

                    ushort objectid = Log.ReverseBytes(BitConverter.ToUInt16(bytes, pos));
                    pos += 2;
                    if (objectid == 0)
                    {
                        uint wordsize = Log.ReverseBytes(BitConverter.ToUInt32(bytes, pos));
                        pos += 4;

                        uint dwordsize = Log.ReverseBytes(BitConverter.ToUInt32(bytes, pos));
                        pos += 4;

                        if (dwordsize != wordsize)
                        {
                            result = SupportedFormats()[1];
                        }
                    }
                }
            }
            return result;
        }

        public override void ExtractInfo(Stream stream, ref Image? preview, ref string fileExtension, ref ContentKind formatType, MetadataWriter propertyList, bool scanEverything)
        {
            // The chunk walk runs here only for its properties; the length it computes goes into a
            // local and is dropped.
            preview = null;
            formatType = ContentKind.Icon;
            long filePosition = 0;
            this.ReadChunks(stream, ref filePosition, propertyList);
        }

        public override void ReadSize(BlockDevice dr, FileRecord refFrr)
        {
            // The OffsetStream makes ReadChunks see the record start as offset 0. The ref writes
            // the length straight into refFrr.Length, and properties go to a throwaway
            // MetadataWriter.
            using (OffsetStream stream = new OffsetStream(dr, refFrr.StartPosition))
            {
                this.ReadChunks(stream, ref refFrr.Length, new MetadataWriter());
            }
        }

        /// <summary>
        /// Walks chunk headers, each an ASCII four-character tag and a 4-byte size that includes
        /// the 8-byte header, and adds each size to s. The walk stops at the end of the stream or
        /// at the first tag not in chunks, so s ends as the size of the leading run of known
        /// chunks: tags of size 18 and 50 followed by unknown bytes give 68. Bodies are skipped by
        /// seeking, except GetString1806 chunks, which are read and parsed for name and value
        /// pairs.
        /// </summary>
        public void ReadChunks(Stream r, ref long s, MetadataWriter propertyList)
        {
            s = 0;
            string[] chunks =
                [
                    StringTable.GetString1805(),
                    StringTable.GetString1804(),
                    StringTable.GetString1806(),
                    StringTable.GetString1807(),
                    StringTable.GetString1808(),
                    StringTable.GetString1809(),

                    StringTable.GetString1810(),
                    StringTable.GetString1811(),
                    StringTable.GetString1812(),
                ];

            while (r.Position < r.Length)
            {
                r.ReadExactly(sharedBuffer, 0, 8);

                int pos = 0;
                string typestr = System.Text.Encoding.ASCII.GetString(sharedBuffer, pos, 4);
                pos += 4;
                bool isValid = false;
                for (int i = 0; i < chunks.Length; i++)
                {
                    if (typestr == chunks[i])
                    {
                        isValid = true;
                        break;
                    }
                }
                if (!isValid)
                {
                    break;
                }

                uint chunksize = Log.ReverseBytes(BitConverter.ToUInt32(sharedBuffer, pos));
                pos += 4;

                // The size is counted before the body is handled, so a chunk whose parsing fails
                // still adds to the length.
                s += chunksize;
                if (typestr == StringTable.GetString1806())
                {
                    // Only bodies of 8 to 65535 bytes are loaded into memory. A larger chunk with
                    // this tag is skipped by seeking, and one under 8 bytes has nothing to skip.
                    if (chunksize >= 8 && chunksize < 65536)
                    {
                        byte[] chunkdata = new byte[(int)chunksize - 8];
                        r.ReadExactly(chunkdata, 0, (int)chunksize - 8);
                        // Once the body is loaded, every continue moves on to the next chunk
                        // header because the body is already consumed; a missing GetString1813
                        // marker or a nonzero 2-byte field ends parsing of this chunk without
                        // error.
                        pos = Log.IndexOf(chunkdata, StringTable.GetString1813(), 0, 0);
                        if (pos <= 0)
                        {
                            continue;
                        }

                        // An out-of-range read in the parsing below lands in the catch and moves
                        // on to the next chunk, keeping any properties already set.
                        try
                        {
                            // Skips 24 fixed bytes from the marker's position to reach a 2-byte
                            // field that must be 0.
                            pos += 16;
                            pos += 4;
                            pos += 4;

                            if (Log.ReverseBytes(BitConverter.ToUInt16(chunkdata, pos)) != 0)
                            {
                                continue;
                            }

                            pos += 2;

                            ushort name_count = Log.ReverseBytes(BitConverter.ToUInt16(chunkdata, pos));
                            pos += 2;

                            // Name entries and mime entries are stepped over at 6 and 2 bytes each
                            // without being read.
                            for (int i = 0; i < name_count; i++)
                            {
                                pos += 6;
                            }

                            ushort mime_count = Log.ReverseBytes(BitConverter.ToUInt16(chunkdata, pos));
                            pos += 2;

                            for (int i = 0; i < mime_count; i++)
                            {
                                pos += 2;
                            }

                            ushort attrib_count = Log.ReverseBytes(BitConverter.ToUInt16(chunkdata, pos));
                            pos += 2;

                            string valuestr = StringTable.GetString59();

                            // Each attribute has 4 skipped bytes, then a 2-byte field that must be
                            // 0 for the attribute to be read, a 1-byte name length and the name, a
                            // 4-byte value type, a 2-byte value length and the value. Type 0 is
                            // shown as a number taken from the value's first 4 bytes; type 2 is
                            // shown as ASCII text.
                            for (int i = 0; i < attrib_count; i++)
                            {
                                pos += 4;
                                if (Log.ReverseBytes(BitConverter.ToUInt16(chunkdata, pos)) == 0)
                                {
                                    pos += 2;

                                    int len = (int)chunkdata[pos++];
                                    string namestr = Log.AsciiEncoding.GetString(chunkdata, pos, len);
                                    pos += len;

                                    uint val_type = Log.ReverseBytes(BitConverter.ToUInt32(chunkdata, pos));
                                    pos += 4;

                                    len = Log.ReverseBytes(BitConverter.ToUInt16(chunkdata, pos));
                                    pos += 2;

                                    if (val_type == 0)
                                    {
                                        valuestr = Log.ReverseBytes(BitConverter.ToUInt32(chunkdata, pos)).ToString();
                                    }
                                    else if (val_type == 2)
                                    {
                                        valuestr = Log.AsciiEncoding.GetString(chunkdata, pos, len);
                                    }
                                    pos += len;
                                    propertyList?.SetProperty(namestr, valuestr);
                                }
                            }
                            continue;
                        }
                        catch { continue; }
                    }
                    else if (chunksize > 8)
                    {
                        // Seeks relative to the current position, which is just past the 8-byte
                        // header, so chunksize - 8 lands on the next header.
                        r.Seek((chunksize - 8), SeekOrigin.Current);
                    }
                }
                else
                {
                    if (chunksize > 8)
                    {
                        r.Seek((chunksize - 8), SeekOrigin.Current);
                    }
                }
            }
        }
    }
}
