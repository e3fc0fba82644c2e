/*
 * Recognizes three binary formats by fixed bytes at their start and derives each file's length
 * from its header. The LUCAM handler parses a 178-byte header that gives both the length and
 * display properties. Its ReadSize passes the record's own Length, Width, Height and Description
 * fields by reference, so the parse fills them in place. The StuffIt and SQLite handlers read 256
 * bytes at the record start and take the length from one or two header fields; their ExtractInfo
 * only sets the content kind.
 */
using System.Drawing;
using System.IO;
using App.Cleanup;
using App.Text;
using Core;
using Support;
using FormatType = DiskDigger.Formats.FormatType;

namespace FileSystems
{
    public class LucamRawHandler : FileFormat
    {
        public LucamRawHandler()
        {
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Video, true, StringTable.GetString883(), StringTable.GetString1825()));
        }

        public override FormatDescriptor? MatchSignature(byte[] bytes, BlockDevice dr, long batchSize)
        {
            FormatDescriptor? result = null;

            if (bytes[0] == 'L' && bytes[1] == 'U' && bytes[2] == 'C' && bytes[3] == 'A' && bytes[4] == 'M' && bytes[5] == '-')//LUCAM
            {
                result = SupportedFormats()[0];
            }
            return result;
        }

        public override void ExtractInfo(Stream stream, ref Image? preview, ref string fileExtension, ref ContentKind formatType, MetadataWriter propertyList, bool scanEverything)
        {
            // The header parse runs here only for its properties; the length and dimensions it
            // produces go into locals and are dropped.
            preview = null;
            formatType = ContentKind.Icon;
            long size = stream.Length;
            int width = 0;
            int height = 0;
            string timecodestr = StringTable.GetString59();
            this.ParseHeader(stream, ref size, propertyList, ref width, ref height, ref timecodestr);
        }

        public override void ReadSize(BlockDevice dr, FileRecord refFrr)
        {
            using (OffsetStream stream = new OffsetStream(dr, refFrr.StartPosition))
            {
                this.ParseHeader(stream, ref refFrr.Length, new MetadataWriter(), ref refFrr.Width, ref refFrr.Height, ref refFrr.Description);
            }
        }

        /// <summary>
        /// Reads exactly 178 bytes and checks the 14-byte signature; on a mismatch s stays 0 and
        /// width, height and properties are left alone. The layout after the signature is seven
        /// 4-byte little-endian fields, three 40-byte ASCII strings passed through Log.EndAtZero,
        /// and two 8-byte fields, 178 bytes in all.
        /// </summary>
        public void ParseHeader(Stream stream, ref long s, MetadataWriter propertyList, ref int width, ref int height, ref string timecodestr)
        {
            s = 0;

            stream.ReadExactly(sharedBuffer, 0, 178);

            int pos = 0;
            string signaturestr = System.Text.Encoding.ASCII.GetString(sharedBuffer, pos, 14);
            pos += 14;

            if (signaturestr != StringTable.GetString1826())
            {
                return;
            }

            uint version = Log.LittleEndian(System.BitConverter.ToUInt32(sharedBuffer, pos));
            pos += 4;

            uint format = Log.LittleEndian(System.BitConverter.ToUInt32(sharedBuffer, pos));
            pos += 4;

            uint unknown = Log.LittleEndian(System.BitConverter.ToUInt32(sharedBuffer, pos));
            pos += 4;

            width = (int)Log.LittleEndian(System.BitConverter.ToUInt32(sharedBuffer, pos));
            pos += 4;

            height = (int)Log.LittleEndian(System.BitConverter.ToUInt32(sharedBuffer, pos));
            pos += 4;

            int bpp = (int)Log.LittleEndian(System.BitConverter.ToUInt32(sharedBuffer, pos));
            pos += 4;

            uint frameCount = Log.LittleEndian(System.BitConverter.ToUInt32(sharedBuffer, pos));
            pos += 4;

            string artiststr = Log.EndAtZero(System.Text.Encoding.ASCII.GetString(sharedBuffer, pos, 40));
            pos += 40;

            string titlestr = Log.EndAtZero(System.Text.Encoding.ASCII.GetString(sharedBuffer, pos, 40));
            pos += 40;

            string copyrightstr = Log.EndAtZero(System.Text.Encoding.ASCII.GetString(sharedBuffer, pos, 40));
            pos += 40;

            long date = (long)Log.LittleEndian(System.BitConverter.ToUInt64(sharedBuffer, pos));
            pos += 8;

            ulong index = Log.LittleEndian(System.BitConverter.ToUInt64(sharedBuffer, pos));
            pos += 8;

            // Bytes per pixel are bpp / 8, tripled when format is 100 or more: bpp 8 with format
            // 100 gives 3, and bpp 16 with format 1 gives 2.
            int frame_size = (format >= 100 ? 3 : 1) * (bpp / 8);

            // Length is the header plus every frame's pixel bytes. Because frameCount is uint and
            // width is int, the product is computed as long. 10 frames of 640 by 480 at 3 bytes
            // give 178 + 9216000 = 9216178.
            s = 178 + frameCount * width * height * frame_size;
            // A positive date adds 8 bytes per frame to the length. The date is read as DateTime
            // ticks, and a value beyond DateTime's range throws inside the try, so only the date
            // property is skipped.
            if (date > 0)
            {
                s += frameCount * 8u;
                try
                {
                    propertyList?.SetProperty(StringTable.GetString1325(), new System.DateTime(date).ToString());
                }
                catch { }
            }

            propertyList?.SetProperty(StringTable.GetString1827(), artiststr);
            propertyList?.SetProperty(StringTable.GetString1828(), titlestr);
            propertyList?.SetProperty(StringTable.GetString1829(), copyrightstr);
            propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1178()), width.ToString());
            propertyList?.SetProperty(Localizer.Translate(StringTable.GetString1179()), height.ToString());
            propertyList?.SetProperty(StringTable.GetString1830(), frameCount.ToString());
        }
    }

    public class StuffItHandler : FileFormat
    {
        public StuffItHandler()
        {
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.GetString865(), StringTable.GetString1831()));
        }

        public override FormatDescriptor? MatchSignature(byte[] bytes, BlockDevice dr, long batchSize)
        {
            FormatDescriptor? result = null;

            // Matches five fixed letters at offset 0 plus the two characters at offsets 8 and 9.
            if (bytes[0] == 'S' && bytes[1] == 't' && bytes[2] == 'u' && bytes[3] == 'f' && bytes[4] == 'f' && bytes[8] == '(' && bytes[9] == 'c')
            {
                result = SupportedFormats()[0];
            }
            return result;
        }

        public override void ExtractInfo(Stream stream, ref Image? preview, ref string fileExtension, ref ContentKind formatType, MetadataWriter propertyList, bool scanEverything)
        {
            formatType = ContentKind.Icon;
            preview = null;
        }

        public override void ReadSize(BlockDevice dr, FileRecord refFrr)
        {
            refFrr.Length = 0;
            dr.Seek(refFrr.StartPosition);
            dr.ReadExactly(sharedBuffer, 0, 256);

            // Looks for a CR LF pair via Log.IndexOf with arguments 0 and 200; if none is found,
            // the length stays 0. Otherwise the 4-byte field 6 bytes past the pair's start, passed
            // through Log.ReverseBytes, becomes the length.
            int pos = Log.IndexOf(sharedBuffer, new byte[] { 13, 10 }, 0, 200);
            if (pos == -1)
            {
                return;
            }

            pos += 6;
            refFrr.Length = Log.ReverseBytes(System.BitConverter.ToUInt32(sharedBuffer, pos));
        }
    }

    public class SQLiteHandler : FileFormat
    {
        public SQLiteHandler()
        {
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.GetString878(), StringTable.GetString1832()));
        }

        public override FormatDescriptor? MatchSignature(byte[] bytes, BlockDevice dr, long batchSize)
        {
            FormatDescriptor? result = null;

            // Checks the SQLite text at offset 0 and the digit 3 at offset 14 of the header.
            if (bytes[0] == 'S' && bytes[1] == 'Q' && bytes[2] == 'L' && bytes[3] == 'i' && bytes[4] == 't' && bytes[5] == 'e' && bytes[14] == '3')
            {
                result = SupportedFormats()[0];
            }
            return result;
        }

        public override void ExtractInfo(Stream stream, ref Image? preview, ref string fileExtension, ref ContentKind formatType, MetadataWriter propertyList, bool scanEverything)
        {
            formatType = ContentKind.Icon;
            preview = null;
        }

        public override void ReadSize(BlockDevice dr, FileRecord refFrr)
        {
            refFrr.Length = 0;
            dr.Seek(refFrr.StartPosition);
            dr.ReadExactly(sharedBuffer, 0, 256);

            // The 2-byte page size at offset 16 is stored big-endian, and the value 1 stands for
            // 65536 because that size does not fit in 16 bits.
            int pageSize = Log.ReverseBytes(System.BitConverter.ToUInt16(sharedBuffer, 16));
            if (pageSize == 1)
            {
                pageSize = 65536;
            }

            // The 4-byte page count at offset 28 times the page size gives the length, multiplied
            // as long: 4096-byte pages times 250 give 1024000. A zero count yields length 0.
            int pageCount = (int)Log.ReverseBytes(System.BitConverter.ToUInt32(sharedBuffer, 28));
            refFrr.Length = (long)pageSize * pageCount;
        }
    }
}
