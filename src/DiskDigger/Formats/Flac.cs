/*
 * Recognizes and recovers FLAC audio. DetectFormat checks the first bytes of a sector for the fLaC
 * marker followed by a first metadata block 34 bytes long. GetFlacInfo walks the metadata blocks
 * from either a disk sector or a stream, adding Vorbis comments to the property list and decoding
 * embedded album art. Save calls GetFlacInfo only to get a title, then seeks back to the sector,
 * walks the metadata again and scans the audio for frame sync patterns to estimate where the file
 * ends. That length is passed to the base Save. Every read goes into the inherited tempBytes
 * buffer, so each read overwrites the previous contents.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace DiskDigger.Formats
{
    class Flac : FormatBase
    {
        public Flac()
            : base()
        {
            // Registers a single extension, so Extensions[0] is the only entry that DetectFormat
            // and Save's error message use.
            Extensions.Add(new FormatExtension(this, Formats.FormatType.AudioVideo, true, "musicfile", "FLAC", Localizer.GetLocalizedUIString("filedesc_flac")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension foundFormat = null;

            // Bytes 5 to 7 are the 24-bit length of the first metadata block, and 0x000022 is 34,
            // the size of a STREAMINFO block. Byte 4, which holds the block type and last flag, is
            // not tested. A match also needs the extension to be included.
            if (bytes[0] == (byte)'f' &&
                bytes[1] == (byte)'L' &&
                bytes[2] == (byte)'a' &&
                bytes[3] == (byte)'C' &&
                bytes[5] == (byte)'\0' &&
                bytes[6] == (byte)'\0' &&
                bytes[7] == (byte)0x22 &&
                Extensions[0].include)
            {

                foundFormat = Extensions[0];
            }

            return foundFormat;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            // DetectFormat never uses disk or sector, so passing null and 0 gives the same result
            // as the full overload.
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            // The preview type is set before parsing, so it stays Image even when parsing throws
            // partway. The empty catch keeps whatever properties were added before the failure.
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                string suggestedFileName = "";
                GetFlacInfo(sector, disk, null, ref fileSize, propertyList, ref imagePreview, true, ref suggestedFileName);
            }
            catch { }
        }

        public override void GetPreview(Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;

            try
            {
                long fileSize = 0;
                string suggestedFileName = "";
                GetFlacInfo(0, null, stream, ref fileSize, propertyList, ref imagePreview, true, ref suggestedFileName);
            }
            catch { }

        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {

        }

        public void GetFlacInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList, ref System.Drawing.Image albumArt, bool wantImage, ref string suggestedFileName)
        {
            // Only one source is used: a non-null disk takes priority, otherwise stream must be
            // non-null. Reads from the stream return early at end of stream, while disk reads have
            // no such check.
            if (disk != null)
                disk.SeekSector(sector);

            // fileSize counts the 4-byte marker plus every block header and block body. The
            // callers shown here discard it.
            fileSize = 0;

            if (disk != null)
                disk.ReadBytes(tempBytes, 0, 4);
            else
            {
                if (stream.Position >= stream.Length)
                    return;
                stream.Read(tempBytes, 0, 4);
            }
            fileSize += 4;

            int ptr = 0;

            string marker = Encoding.ASCII.GetString(tempBytes, ptr, 4);
            if (marker != "fLaC")
                return;

            // read metadata
            bool last;
            int length;
            int blockType;
            do
            {
                if (disk != null)
                    disk.ReadBytes(tempBytes, 0, 4);
                else
                {
                    if (stream.Position >= stream.Length)
                        return;
                    stream.Read(tempBytes, 0, 4);
                }
                fileSize += 4;

                ptr = 0;

                // The high bit of the header byte marks the last metadata block and the low 7 bits
                // give the block type. For example, header bytes 84 00 00 22 give block type 4,
                // last set, and length 34.
                blockType = tempBytes[ptr] & 0x7F;
                last = ((tempBytes[ptr])&0x80) != 0;
                ptr++;
                // The four bytes from offset 1 are read and shifted right by 8, so only bytes 1 to
                // 3 remain as the 24-bit block length. The fourth byte read is a stale buffer byte
                // and gets discarded.
                length = (int)(Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr)) >> 8);
                ptr += 3;

                fileSize += length;

                // STREAMINFO is read only to move past it. Nothing from it is parsed.
                if (blockType == 0 && length < 1024)
                {
                    // STREAMINFO
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, length);
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Read(tempBytes, 0, length);
                    }
                }
                else if (blockType == 4 && length < 32768)
                {
                    // VORBIS_COMMENT
                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, length);
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Read(tempBytes, 0, length);
                    }

                    // Vorbis comment lengths are little-endian, so unlike the block header and the
                    // PICTURE fields they are not passed through conv_endian.
                    ptr = 0;
                    int item_length = (int)BitConverter.ToUInt32(tempBytes, ptr);
                    ptr += 4;
                    string vendorString = Encoding.UTF8.GetString(tempBytes, ptr, item_length);
                    ptr += item_length;

                    Functions.AddPropertyListItem(propertyList, "Vendor name", vendorString);

                    int comments = (int)BitConverter.ToUInt32(tempBytes, ptr);
                    ptr += 4;
                    // Each comment is a length-prefixed UTF-8 string. The pointer advances by each
                    // length with no check against the block length.
                    for (int c = 0; c < comments; c++)
                    {
                        item_length = (int)BitConverter.ToUInt32(tempBytes, ptr);
                        ptr += 4;
                        string str = Encoding.UTF8.GetString(tempBytes, ptr, item_length);
                        ptr += item_length;

                        // Only the first two pieces are kept. For example, "ARTIST=A=B" is listed
                        // as ARTIST with value "A". A string with no '=' is listed under
                        // "Comment".
                        string[] items = str.Split(new char[] { '=' });
                        if (items.Length > 1)
                        {
                            Functions.AddPropertyListItem(propertyList, items[0], items[1]);
                            // The match is case-sensitive. If there are several TITLE comments,
                            // the last one sets the suggested file name.
                            if (items[0] == "TITLE")
                                suggestedFileName = items[1];
                        }
                        else
                            Functions.AddPropertyListItem(propertyList, "Comment", str);
                    }

                }
                else if (blockType == 6 && length < 1024 * 1024)
                {
                    // PICTURE
                    if (tempBytes.Length < length)
                        Array.Resize<byte>(ref tempBytes, length);

                    if (disk != null)
                        disk.ReadBytes(tempBytes, 0, length);
                    else
                    {
                        if (stream.Position >= stream.Length)
                            return;
                        stream.Read(tempBytes, 0, length);
                    }

                    ptr = 0;

                    // PICTURE fields are big-endian 32-bit values. picType and mimeString are read
                    // only to advance the pointer.
                    uint picType = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;

                    uint mimeLength = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;

                    // mimeString contents aren't trustworthy.
                    string mimeString = Encoding.ASCII.GetString(tempBytes, ptr, (int)mimeLength);
                    ptr += (int)mimeLength;

                    uint descriptionLength = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;

                    string description = Encoding.ASCII.GetString(tempBytes, ptr, (int)descriptionLength);
                    ptr += (int)descriptionLength;

                    Functions.AddPropertyListItem(propertyList, "Album art description", description);

                    // These five 32-bit fields are read only to step ptr past them. Everything
                    // from ptr to the end of the block is then treated as image bytes.
                    uint width = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;
                    uint height = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;
                    uint colors = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;
                    uint depth = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;
                    uint palette = Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr));
                    ptr += 4;

                    if (wantImage)
                    {
                        MemoryStream ms = new MemoryStream();
                        {
                            // If there are several PICTURE blocks, each successful decode replaces
                            // albumArt, so the last one decoded wins. A decode failure is logged
                            // and leaves any earlier image in place.
                            ms.Write(tempBytes, ptr, length - ptr);
                            ms.Position = 0;
                            try
                            {
                                albumArt = new Bitmap(ms);
                            }
                            catch (Exception e) { Functions.AddDebugString(String.Format("Error getting album art: {0}", e.Message)); }
                        }
                    }
                }
                else
                {
                    // skip all other metadata blocks
                    if (disk != null)
                        disk.SkipBytes(length);
                    else
                        stream.Seek(length, SeekOrigin.Current);
                }


            } while (!last);
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                Image img = null;
                // This first pass only collects suggestedFileName from a TITLE comment. Both the
                // property list and the image are turned off.
                GetFlacInfo(sector, disk, null, ref fileSize, null, ref img, false, ref suggestedFileName);

                // The first pass moved the disk position, so the sector is sought again before the
                // size is measured.
                disk.SeekSector(sector);
                fileSize = 0;

                disk.ReadBytes(tempBytes, 0, 4);
                fileSize += 4;

                int ptr = 0;

                string marker = Encoding.ASCII.GetString(tempBytes, ptr, 4);
                if (marker != "fLaC")
                    return;

                // read metadata
                bool last;
                int length;
                do
                {
                    disk.ReadBytes(tempBytes, 0, 4);
                    fileSize += 4;

                    ptr = 0;

                    int byte0 = tempBytes[ptr];
                    last = ((tempBytes[ptr]) & 0x80) != 0;
                    ptr++;
                    length = (int)(Functions.conv_endian(BitConverter.ToUInt32(tempBytes, ptr)) >> 8);
                    ptr += 3;

                    fileSize += length;

                    // After the shift, length is at most 0xFFFFFF, so this test holds for every
                    // block and each body is read to advance the disk.
                    if (length < 268435456)
                    {
                        if (tempBytes.Length < length)
                            Array.Resize<byte>(ref tempBytes, length);

                        disk.ReadBytes(tempBytes, 0, length);
                    }


                } while (!last);

                // now find the next frame header or the start of another FLAC file
                byte[] flacSignature = new byte[] { (byte)'f', (byte)'L', (byte)'a', (byte)'C' };
                byte[] mp3sync1 = new byte[] { 0xFF, 0xF8 };
                byte[] mp3sync2 = new byte[] { 0xFF, 0xF9 };

                // Audio is scanned in 32768-byte windows. Each loop pass either ends the scan or
                // rewinds so the next read starts at a frame sync.
                int len = 32768;

                int framesInSuccession = 0;
                int maxFramesInSuccession = 5;
                while (true)
                {
                    disk.ReadBytes(tempBytes, 0, len);
                    // The 0xFFF9 pattern is searched only when no 0xFFF8 is found in the window,
                    // so a later 0xFFF8 is chosen over an earlier 0xFFF9.
                    int ptrInMP3Sync = Functions.SearchBytes(tempBytes, mp3sync1, 0, len);
                    if (ptrInMP3Sync == -1)
                    {
                        ptrInMP3Sync = Functions.SearchBytes(tempBytes, mp3sync2, 0, len);
                        if (ptrInMP3Sync == -1)
                        {
                            // A window with neither pattern ends the scan, and the whole window is
                            // counted toward the file size.
                            fileSize += len;
                            break;
                        }
                    }
                    fileSize += ptrInMP3Sync;

                    // This rewind leaves the disk positioned at the sync bytes, so the header read
                    // below starts exactly there.
                    disk.RewindBytes(len - ptrInMP3Sync);
                    // The signature is searched from the start of the window, not from the sync.
                    // Adding flacPtr minus the sync offset nets to flacPtr: with sync at 100 and
                    // fLaC at 5000, fileSize grows by 100 and then by 4900.
                    int flacPtr = Functions.SearchBytes(tempBytes, flacSignature, 0, len);

                    if (flacPtr >= 0)
                    {
                        fileSize += flacPtr - ptrInMP3Sync;
                        break;
                    }
                    else
                    {
                        // found a frame, but keep going
                        // but make sure the header is not bogus
                        bool error = false;
                        disk.ReadBytes(tempBytes, 0, 4);
                        fileSize += 4;

                        int byte0 = tempBytes[0];
                        int byte1 = tempBytes[1];
                        int byte2 = tempBytes[2];
                        int byte3 = tempBytes[3];

                        // Each check rejects one field value in the 4-byte header: a zero high
                        // nibble or 0xF low nibble in byte 2, or in byte 3 a high nibble above 10,
                        // a 3-bit field equal to 7, or a set low bit.
                        int spf = (byte2 >> 4) & 0xF;
                        if (spf == 0)
                            error = true;

                        int spf2 = byte2 & 0xF;
                        if (spf2 == 0xF)
                            error = true;

                        int brif = (byte3 >> 4) & 0xF;
                        if (brif > 10)
                            error = true;

                        int sampFreqIndex = (byte3 >> 1) & 0x7;
                        if (sampFreqIndex == 0x7)
                            error = true;

                        if ((byte3 & 1) != 0)
                            error = true;

                        // framesInSuccession counts consecutive rejected headers and resets on any
                        // accepted one. Five rejections in a row end the scan. Either way the next
                        // window starts just past this 4-byte header.
                        if (error)
                        {
                            framesInSuccession++;
                            if (framesInSuccession >= maxFramesInSuccession)
                                break;
                        }
                        else
                            framesInSuccession = 0;
                    }

                }

                

                // fileSize is passed as the maximum byte count, so the base class copies that many
                // bytes from the sector.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception e)
            {
                // Any exception from either pass ends the save and is only logged, with the
                // extension and sector in the message.
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), e.Message));
            }
        }
    }
}
