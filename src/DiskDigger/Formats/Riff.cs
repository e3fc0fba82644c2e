/*
 * Handles RIFF containers, telling AVI, WAV, ANI, RMID, CDXA, WEBP and CDR apart by the
 * four-character form type at offset 8. The file size is the RIFF length field at offset 4 plus 8,
 * and it drives both the size lookup and saving. Previews read the first 1024 bytes into one
 * shared buffer. They then search it for known chunk identifiers and add the values found there to
 * the property list.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Riff : FormatBase
    {
        /// <summary>
        /// Shared by GetInfo and the stream preview; each call overwrites its contents.
        /// </summary>
        private byte[] previewBytes;
        private int numPreviewBytes = 1024;
        public Riff()
        {
            // The order of these additions fixes the indexes 0 to 6 that DetectFormat uses, so
            // inserting or reordering entries changes which extension each form type maps to.
            this.Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "AVI", Localizer.GetLocalizedUIString("filedesc_avi")));
            this.Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "soundfile", "WAV", Localizer.GetLocalizedUIString("filedesc_wav")));
            this.Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "ANI", Localizer.GetLocalizedUIString("filedesc_ani")));
            this.Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "soundfile", "RMID", Localizer.GetLocalizedUIString("filedesc_mid")));
            this.Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "videofile", "CDXA", Localizer.GetLocalizedUIString("filedesc_cdxa")));
            this.Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "WEBP", Localizer.GetLocalizedUIString("filedesc_webp")));
            this.Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "CDR", Localizer.GetLocalizedUIString("filedesc_cdr")));    // cdr v2-4 "CDR\x000*"; cdr 5 "RIFF( )(h)\x000CDR87_PP"; cdr 6+ "RIFF( )(h)\x000CDRv*"
            this.previewBytes = new byte[this.numPreviewBytes];
        }
        public override FormatExtension DetectFormat(Byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ret = null;
            // Bytes 4 to 7 hold the length, so the form type check needs at least 12 bytes.
            if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46)   // "RIFF"
            {
                string riffType = System.Text.Encoding.ASCII.GetString(bytes, 8, 4);
                if (riffType == "AVI ")
                {
                    // A recognised form whose extension is not included returns null instead of
                    // trying the later branches.
                    if (this.Extensions[0].include)
                        ret = this.Extensions[0];
                }
                else if (riffType == "WAVE" || riffType == "RMP3")
                {
                    // WAVE and RMP3 forms both map to the WAV extension at index 1.
                    if (this.Extensions[1].include)
                        ret = this.Extensions[1];
                }
                else if (riffType == "ACON")
                {
                    if (this.Extensions[2].include)
                        ret = this.Extensions[2];
                }
                else if (riffType == "RMID")
                {
                    if (this.Extensions[3].include)
                        ret = this.Extensions[3];
                }
                else if (riffType == "CDXA")
                {
                    if (this.Extensions[4].include)
                        ret = this.Extensions[4];
                }
                else if (riffType == "WEBP")
                {
                    if (this.Extensions[5].include)
                        ret = this.Extensions[5];
                }
                else if (riffType.Substring(0, 3) == "CDR" || riffType == "cdr6") // cdr v2-4 "CDR\x000*"; cdr 5 "RIFF( )(h)\x000CDR87_PP"; cdr 6+ "RIFF( )(h)\x000CDRv*"
                {
                    // Any form type starting with CDR, or exactly cdr6, maps to the CDR extension
                    // at index 6.
                    if (this.Extensions[6].include)
                        ret = this.Extensions[6];
                }
            }
            // Null for non-RIFF data and for form types not listed above.
            return ret;
        }
        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return this.DetectFormat(bytes, null, 0);
        }
        public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    disk.SeekSector(sector);
                    // Only the first 1024 bytes are copied, so the preview never finds chunks that
                    // start later.
                    disk.ReadBytes(stream, this.numPreviewBytes);
                    stream.Seek(0, SeekOrigin.Begin);
                    this.GetPreview(stream, ref imagePreview, ref textPreview, ref previewType, propertyList);
                }
            }
            catch
            {
            }
        }
        public override void GetPreview(System.IO.Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            try
            {
                // The buffer is filled once from the stream, and every chunk search below scans
                // only these bytes.
                int numBytesRead = stream.Read(this.previewBytes, 0, this.numPreviewBytes);
                // Adds 8 for the "RIFF" identifier and the length field itself, so a length field
                // of 1,000,000 gives 1,000,008 bytes. BitConverter reads in machine byte order,
                // which matches RIFF's little-endian fields on little-endian hosts.
                uint fileSize = (uint)(BitConverter.ToUInt32(this.previewBytes, 4) + 8);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
                // Same form-type test as DetectFormat, but here it picks the preview type and the
                // chunk to parse. Other forms leave previewType unchanged and add only the size.
                string riffType = System.Text.Encoding.ASCII.GetString(this.previewBytes, 8, 4);
                if (riffType == "AVI ") // avi
                {
                    previewType = PreviewType.Video;
                    // The > 0 test below also skips a match at 0, which holds "RIFF" in any
                    // detected file.
                    int searchPos = Functions.SearchBytes(this.previewBytes, "avih", 0, this.numPreviewBytes);
                    if (searchPos > 0)   // load the main header "avih"
                    {
                        // Skips the 4-byte identifier and the 4-byte chunk length to reach the ten
                        // header fields, of which only microSecPerFrame, totalFrames, width and
                        // height are used.
                        searchPos += 8;

                        // read avi main header
                        uint microSecPerFrame = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint maxBytesPerSec = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint paddingGranularity = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint flags = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint totalFrames = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint initialFrames = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint streams = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint suggestedBufferSize = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint width = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint height = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        // If the header runs past the 1024-byte buffer, a read above throws and
                        // the outer catch ends the preview with only the file size added.
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), width.ToString());
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), height.ToString());
                        // Converts microseconds per frame to seconds and then inverts the result:
                        // 40000 gives 0.04 s and then 25 fps. A value of 0 stays 0 and leaves the
                        // running time at 0.
                        double frameRate = microSecPerFrame / 1e6;
                        if (frameRate > 0)
                            frameRate = 1 / frameRate;
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FramesPerSec"), frameRate.ToString("0.##"));
                        int runningTimeSeconds = 0;
                        // Truncates toward zero, so 7500 frames at 25 fps give 300 seconds.
                        if (frameRate > 0)
                            runningTimeSeconds = (int)(totalFrames / frameRate);
                        // Built as hh:mm:ss from right to left, so 300 seconds gives "00:05:00".
                        // Hours are not wrapped, so 100 hours shows as "100:00:00".
                        string runningTime = (runningTimeSeconds % 60).ToString("00");
                        runningTimeSeconds /= 60;
                        runningTime = (runningTimeSeconds % 60).ToString("00") + ":" + runningTime;
                        runningTimeSeconds /= 60;
                        runningTime = runningTimeSeconds.ToString("00") + ":" + runningTime;
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_RunningTime"), runningTime);
                    }//if avih exists
                }//if avi file
                else if (riffType == "WAVE" || riffType == "RMP3") // wav
                {
                    previewType = PreviewType.Sound;
                    // The identifier includes a trailing space to fill all four characters.
                    int searchPos = Functions.SearchBytes(this.previewBytes, "fmt ", 0, this.numPreviewBytes);
                    if (searchPos > 0)   // load the format chunk "fmt "
                    {
                        // Only the identifier is skipped here; the chunk length is read next as
                        // sectionSize and left unused.
                        searchPos += 4;

                        // read format chunk
                        uint sectionSize = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        ushort audioFormat = BitConverter.ToUInt16(this.previewBytes, searchPos);
                        searchPos += 2;
                        ushort numChannels = BitConverter.ToUInt16(this.previewBytes, searchPos);
                        searchPos += 2;
                        uint sampleRate = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint avgBytesPerSec = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        ushort blockAlign = BitConverter.ToUInt16(this.previewBytes, searchPos);
                        searchPos += 2;
                        ushort bitsPerSample = BitConverter.ToUInt16(this.previewBytes, searchPos);
                        searchPos += 2;
                        // Of the format fields, only channel count, sample rate and bits per
                        // sample are shown, for example 2, 44100 and 16.
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_NumChannels"), numChannels.ToString());
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_SampleRate"), sampleRate.ToString());
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_BitsPerSample"), bitsPerSample.ToString());
                    }//if fmt exists
                }//if wav file
                else if (riffType == "ACON") // ani cursor
                {
                    // Animated cursors use the video preview type, but imagePreview stays null and
                    // only properties are filled in.
                    previewType = PreviewType.Video;
                    int searchPos = Functions.SearchBytes(this.previewBytes, "INAM", 0, this.numPreviewBytes);
                    if (searchPos > 0)   // load the main header "INAM"
                    {
                        searchPos += 4;
                        uint stringSize = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        // A name must be 1 to 255 bytes long and end inside the buffer, and
                        // embedded nulls are removed. A 12-byte name at position 200 ends at 212
                        // and is accepted.
                        if (stringSize > 0 && stringSize < 256 && searchPos + stringSize < this.previewBytes.Length)
                            Functions.AddPropertyListItem(propertyList, "Name", System.Text.Encoding.ASCII.GetString(this.previewBytes, searchPos, (int)stringSize).Replace("\0", ""));
                    }//if INAM exists
                    // Each search starts again at 0, so the INAM, IART and anih chunks may appear
                    // in any order.
                    searchPos = Functions.SearchBytes(this.previewBytes, "IART", 0, this.numPreviewBytes);
                    if (searchPos > 0)   // load the main header "IART"
                    {
                        searchPos += 4;
                        uint stringSize = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        // Same length and bounds rule as for the name.
                        if (stringSize > 0 && stringSize < 256 && searchPos + stringSize < this.previewBytes.Length)
                            Functions.AddPropertyListItem(propertyList, "Artist", System.Text.Encoding.ASCII.GetString(this.previewBytes, searchPos, (int)stringSize).Replace("\0", ""));
                    }//if IART exists
                    // The ten 32-bit words after the identifier are read in order, so this chunk
                    // must start at least 44 bytes before the buffer end.
                    searchPos = Functions.SearchBytes(this.previewBytes, "anih", 0, this.numPreviewBytes);
                    if (searchPos > 0)   // load the main header "anih"
                    {
                        searchPos += 4;
                        uint headerSize = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint numFrames = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint numSteps = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint width = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint height = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint bitCount = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint numPlanes = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint frameRate = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        uint flags = BitConverter.ToUInt32(this.previewBytes, searchPos);
                        searchPos += 4;
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Width"), width.ToString());
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_Height"), height.ToString());
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_BitsPerPixel"), bitCount.ToString());
                        // The rate is taken as sixtieths of a second per frame, so 6 gives 60/6 =
                        // 10 frames per second.
                        double freqRate = frameRate;
                        if (freqRate > 0)
                            freqRate = 60 / freqRate;
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FramesPerSec"), freqRate.ToString("0.##"));
                        // freqRate is reused for the running time: 20 frames at 10 fps give 2 sec,
                        // and with a zero rate both values show 0.
                        if (freqRate > 0)
                            freqRate = numFrames / freqRate;
                        Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_RunningTime"), freqRate.ToString("0.#") + " sec");
                    }//if anih exists
                }//if aniCursor
            }
            catch
            {
            }
        }
        /// <summary>
        /// Reads the full 1024-byte preview buffer but uses only the length field at offset 4; a
        /// failed read leaves s.fileSize unchanged.
        /// </summary>
        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                disk.SeekSector(sector);
                disk.ReadBytes(this.previewBytes, 0, this.numPreviewBytes);
                // Same length-plus-8 rule as the preview, so a length field of 36 gives 44 bytes.
                s.fileSize = BitConverter.ToUInt32(this.previewBytes, 4) + 8;
            }
            catch
            {
            }
        }
        public override void Save(long sector, DiskReader disk, System.IO.Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                // Only the 8-byte RIFF header is needed to compute the size.
                byte[] bytes = new byte[8];
                disk.SeekSector(sector);
                disk.ReadBytes(bytes, 0, 8);
                UInt32 fileSize = BitConverter.ToUInt32(bytes, 4);
                fileSize += 8;
                // The caller's maxBytes is replaced by the declared RIFF length plus 8.
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, and the message always names the first
                // extension.
                Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", this.Extensions[0].ext, sector.ToString(), ex.Message));
            }
        }
    }
}
