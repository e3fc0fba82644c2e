/*
 * Holds four audio and video handlers that follow one pattern. Identify checks a fixed signature
 * in a block's first bytes and returns a descriptor or null. Decode never produces an image and at
 * most fills a property list from the header. Recover works out how many bytes belong to the file
 * and stores that in exactFile.Size, taking it from a header field, a header offset plus a length,
 * a walk over audio frames, or a walk over top-level objects. Header parsing reads into the
 * handler's buffer from GetBuffer(), so each read overwrites what the previous one left there.
 */
using System;
using System.IO;
using System.Text;
using ViewModels;
using System.Drawing;
using Imaging;
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
using r = Framework.Messages;

namespace FileFormats
{
    /// <summary>
    /// Recognizes one audio format by a four-byte signature plus a version range, and sizes it from
    /// a single header field.
    /// </summary>
    public class MonkeysAudioFormat : FormatHandler
    {
        public MonkeysAudioFormat()
            : base()
        {
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true,
                r.AudioGroup(), r.MonkeysAudioName()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;
            // Four signature bytes come first. The 16-bit little-endian value right after them
            // must lie strictly between 3000 and 8000, so 3990 passes while 3000 and 8000 are
            // rejected.
            if (bytes[0] == 0x4D && bytes[1] == 0x41 && bytes[2] == 0x43 && bytes[3] == 0x20)
            {
                ushort version = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, 4));
                if (version > 3000 && version < 8000)
                {
                    fhe = this.Descriptors()[0];
                }
            }
            return fhe;
        }

        public override void Decode(System.IO.Stream stream, ref Image image, ref string suggestedFileName, ref LoadStatus parseResult, PropertyWriter propertyList, bool GetImage)
        {
            // No audio is decoded: the result is LoadStatus.Image with a null image and no
            // properties.
            image = null;
            parseResult = LoadStatus.Image;
        }

        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            exactFile.Size = 0;
            stream.Seek(exactFile.TotalBytes);
            // The first 256 bytes of the file are read from its start on the disk.
            stream.Read(GetBuffer(), 0, 256);
            exactFile.Size = 124;
            // The size is 124 plus the 32-bit little-endian value at offset 24 of that block, so a
            // field of 1,000,000 gives 1,000,124.
            exactFile.Size += EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 24));
        }
    }
    /// <summary>
    /// Recognizes a big-endian audio format and takes both its properties and its file size from
    /// the fixed header parsed in ReadHeader.
    /// </summary>
    public class SunAudioFormat : FormatHandler
    {
        public SunAudioFormat()
            : base()
        {
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true,
                r.SunAudioGroup(), r.SunAudioName()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;

            // Four signature bytes must be followed by two zero bytes. Those are the high bytes of
            // the big-endian word at offset 4 that ReadHeader reads, so that word must be below
            // 65536.
            if (bytes[0] == 0x2E && bytes[1] == 0x73 && bytes[2] == 0x6E && bytes[3] == 0x64 && bytes[4] == 0x00 && bytes[5] == 0x00)
                fhe = this.Descriptors()[0];

            return fhe;
        }

        public override void Decode(System.IO.Stream stream, ref Image image, ref string suggestedFileName, ref LoadStatus parseResult, PropertyWriter propertyList, bool GetImage)
        {
            parseResult = LoadStatus.Image;
            image = null;
            // The size computed here is discarded, because Decode only needs the properties.
            long filesize = 0;
          
            ReadHeader(stream, ref filesize, propertyList);
        }

        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            using (SourceStream source = new SourceStream(stream, exactFile.TotalBytes))
            {
                // ReadHeader writes straight into exactFile.Size. The properties go into a
                // PropertyWriter that nothing keeps.
                ReadHeader(source, ref exactFile.Size, new PropertyWriter());
            }
        }

        /// <summary>
        /// Maps the header's encoding number to a localized name. Codes with no case, which are 14
        /// to 17, 22, anything below 1 and anything above 27, return r.EncodingUnknown().
        /// </summary>
        public string EncodingName(int val)
        {
            string ret = "";
            switch (val)
            {
                case 1:
                    ret = r.Encoding1();
                    break;
                case 2:
                    ret = r.Encoding2();
                    break;
                case 3:
                    ret = r.Encoding3();
                    break;
                case 4:
                    ret = r.Encoding4();
                    break;
                case 5:
                    ret = r.Encoding5();
                    break;
                case 6:
                    ret = r.Encoding6();
                    break;
                case 7:
                    ret = r.Encoding7();
                    break;
                case 8:
                    ret = r.Encoding8();
                    break;
                case 9:
                    ret = r.Encoding9();
                    break;
                case 10:
                    ret = r.Encoding10();
                    break;
                case 11:
                    ret = r.Encoding11();
                    break;
                case 12:
                    ret = r.Encoding12();
                    break;
                case 13:
                    ret = r.Encoding13();
                    break;
                case 18:
                    ret = r.Encoding18();
                    break;
                case 19:
                    ret = r.Encoding19();
                    break;
                case 20:
                    ret = r.Encoding20();
                    break;
                case 21:
                    ret = r.Encoding21();
                    break;
                case 23:
                    ret = r.Encoding23();
                    break;
                case 24:
                    ret = r.Encoding24();
                    break;
                case 25:
                    ret = r.Encoding25();
                    break;
                case 26:
                    ret = r.Encoding26();
                    break;
                case 27:
                    ret = r.Encoding27();
                    break;
                default:
                    ret = r.EncodingUnknown();
                    break;
            }
            return ret;
        }

        private void ReadHeader(Stream stream, ref Int64 filesize, PropertyWriter propertyList)
        {
            // At or past the end of the stream nothing is read, and filesize keeps whatever value
            // the caller passed in.
            if (stream.Position >= stream.Length) return;

            // ReadExactly throws EndOfStreamException if fewer than 48 bytes remain, although only
            // the first 24 are decoded.
            stream.ReadExactly(GetBuffer(), 0, 48);
            //now read the data
            int i = 4;
            // Every header word is big-endian, hence Swap. The size is the word at byte 4 plus the
            // word at byte 8, so 24 and 8000 give 8024.
            filesize = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), i));
            i += 4;
            filesize += EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), i));
            i += 4;
            uint encoding = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), i));
            i += 4;
            uint sampleRate = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), i));
            i += 4;
            uint channelCount = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), i));
            i += 4;

            if (propertyList != null)
            {
                propertyList.Add(Localizer.Translate(r.ChannelsLabel()), channelCount.ToString());
                propertyList.Add(Localizer.Translate(r.SampleRateLabel()), sampleRate.ToString());
                // The encoding label is passed through untranslated, unlike the two labels above
                // it.
                propertyList.Add(r.EncodingLabel(), this.EncodingName((int)encoding));
            }
        }
    }

    /// <summary>
    /// Sizes a recovered audio file by stepping through its frames, one header byte at a time,
    /// until a byte no longer fits the frame rules.
    /// </summary>
    public class AmrFormat : FormatHandler
    {
        /// <summary>
        /// These tables give the payload bytes that follow each frame-header byte, indexed by the
        /// four-bit frame type. An entry of -1 ends the scan, and 0 means a header byte with no
        /// payload.
        /// </summary>
        private readonly int[] narrowBandFrameSizes = new int[] { 12, 13, 15, 17, 19, 20, 26, 31, 5, 6, 5, 5, -1, -1, -1, 0 };
        private readonly int[] wideBandFrameSizes = new int[] { 17, 23, 32, 36, 40, 46, 50, 58, 60, 5, -1, -1, -1, -1, 0, 0 };

        public AmrFormat()
            : base()
        {
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true,
                r.AudioGroup(), r.AmrName()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;
            // Only five signature bytes are checked here; ReadFrames decides later which header
            // variant follows them.
            if (bytes[0] == 0x23 && bytes[1] == 0x21 && bytes[2] == 0x41 && bytes[3] == 0x4D && bytes[4] == 0x52)
            {
                fhe = this.Descriptors()[0];
            }
            return fhe;
        }

        public override void Decode(System.IO.Stream stream, ref Image image, ref string suggestedFileName, ref LoadStatus parseResult, PropertyWriter propertyList, bool GetImage)
        {
            image = null;
            parseResult = LoadStatus.Image;
        }

        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            using (SourceStream source = new SourceStream(stream, exactFile.TotalBytes))
            {
                // A null property list is passed, and ReadFrames never uses its list.
                ReadFrames(source, ref exactFile.Size, null);
            }
        }

        /// <summary>
        /// Leaves filesize as the header length plus every accepted frame. It stops at the first
        /// frame byte that fails the checks, or once the total passes 50,000,000 bytes.
        /// </summary>
        private void ReadFrames(Stream stream, ref Int64 filesize, PropertyWriter propertyList)
        {
            filesize = 0;
            int headerLength = 0;
            bool multiChannel = false;
            bool wideBand = false;

            // The variant is chosen by the first of offsets 5, 8, 11 and 14 that holds 0x0A. These
            // give header lengths of 6, 9 (wideband), 12 (multichannel) and 15 (wideband
            // multichannel). If none matches, headerLength stays 0 and frames are read from offset
            // 0 as narrowband.
            stream.ReadExactly(GetBuffer(), 0, 16);
            if (GetBuffer()[5] == 0x0A)
            {
                headerLength = 6;
            }
            else if (GetBuffer()[8] == 0x0A)
            {
                headerLength = 9;
                wideBand = true;
            }
            else if (GetBuffer()[11] == 0x0A)
            {
                multiChannel = true;
                headerLength = 12;
            }
            else if (GetBuffer()[14] == 0x0A)
            {
                multiChannel = true;
                wideBand = true;
                headerLength = 15;
            }

            // Seeking from the beginning is needed because the 16-byte probe read past the end of
            // the shorter headers.
            stream.Seek(headerLength, SeekOrigin.Begin);
            filesize += headerLength;

            if (multiChannel)
            {
                // Multichannel files carry four more bytes after the header, and those bytes are
                // counted in the size.
                stream.ReadExactly(GetBuffer(), 0, 4);
                filesize += 4;
                uint channelDescription = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0));
            }

            int firstFrameType = -1;
            do
            {
                stream.ReadExactly(GetBuffer(), 0, 1);
                // A frame-header byte must have its top bit and its two lowest bits clear; if any
                // of them is set, the file ends.
                if ((GetBuffer()[0] & 0x83) != 0)
                    break;

                // Bits 3 to 6 give the frame type. For example, 0x3C passes the mask, yields type
                // 7, and in narrowband adds 1 + 31 = 32 bytes.
                int frameType = (GetBuffer()[0] >> 3) & 0xF;
                int frameSize = wideBand ? wideBandFrameSizes[frameType] : narrowBandFrameSizes[frameType];

                // The first type below 8 fixes the mode for the whole file. Types 8 and above may
                // appear anywhere without setting or breaking it.
                if (firstFrameType == -1 && frameType < 8)
                    firstFrameType = frameType;

                // A later type below 8 that differs from the first one, or a type whose table
                // entry is -1, ends the scan before that byte is counted.
                if ((firstFrameType != -1 && frameType != firstFrameType && frameType < 8) || frameSize == -1)
                    break;

                // Reaching the end of the stream makes the next ReadExactly throw
                // EndOfStreamException, and Recover does not catch it.
                stream.Seek(frameSize, SeekOrigin.Current);
                filesize += 1 + frameSize;
            }
            while (filesize <= 50000000);
        }
    }

    /// <summary>
    /// Identifies and sizes files made of objects, each a 16-byte GUID followed by a 64-bit
    /// little-endian size. It reports audio or video according to the stream types its header
    /// declares.
    /// </summary>
    public class AsfFormat : FormatHandler
    {
        /// <summary>
        /// Each GUID is parsed from a message string once per handler instance and kept in
        /// ToByteArray order, so it can be compared directly against raw file bytes.
        /// </summary>
        private byte[] headerObjectGuid = new Guid(r.AsfHeaderObjectGuid()).ToByteArray();
        private byte[] topLevelObjectGuid1 = new Guid(r.AsfTopLevelGuid1()).ToByteArray();
        private byte[] topLevelObjectGuid2 = new Guid(r.AsfTopLevelGuid2()).ToByteArray();
        private byte[] topLevelObjectGuid3 = new Guid(r.AsfTopLevelGuid3()).ToByteArray();
        private byte[] topLevelObjectGuid4 = new Guid(r.AsfTopLevelGuid4()).ToByteArray();
        private byte[] topLevelObjectGuid5 = new Guid(r.AsfTopLevelGuid5()).ToByteArray();
        private byte[] filePropertiesGuid = new Guid(r.AsfFilePropertiesGuid()).ToByteArray();
        private byte[] streamPropertiesGuid = new Guid(r.AsfStreamPropertiesGuid()).ToByteArray();
        private byte[] contentDescriptionGuid = new Guid(r.AsfContentDescriptionGuid()).ToByteArray();
        private byte[] extendedContentDescriptionGuid = new Guid(r.AsfExtendedContentDescriptionGuid()).ToByteArray();
        private byte[] audioMediaGuid = new Guid(r.AsfAudioMediaGuid()).ToByteArray();
        private byte[] videoMediaGuid = new Guid(r.AsfVideoMediaGuid()).ToByteArray();

        public AsfFormat()
            : base()
        {
            // Index 0 is the audio descriptor and index 1 the video one; Identify and ReadMetadata
            // choose between them by index.
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true,
                r.AudioGroup(), r.AsfAudioName()));
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Video, true,
                r.VideoGroup(), r.AsfVideoName()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;
            // Byte 29 lies inside the first 30 bytes, which ReadMetadata reads as the start of the
            // header object.
            if (bytes[0] == 0x30 && bytes[1] == 0x26 && bytes[2] == 0xB2 && bytes[3] == 0x75 && bytes[4] == 0x8E
                && bytes[5] == 0x66 && bytes[6] == 0xCF && bytes[29] == 0x02)
            {
                long size = 0;
                Image image = null;
                string name = r.EmptyText();
                DateTime creationDate = DateTime.MinValue;
                try
                {
                    // With disk access, the header is parsed to choose audio or video, and fhe
                    // stays null if no audio or video stream properties turn up. Without a stream,
                    // the block is taken to be video.
                    if (stream != null)
                    {
                        using (SourceStream source = new SourceStream(stream, cluster))
                        {
                            ReadMetadata(source, ref fhe, ref size, new PropertyWriter(), ref image, false, ref name, ref creationDate, true);
                        }
                    }
                    else
                    {
                        fhe = this.Descriptors()[1];
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors are logged and swallowed. fhe keeps any value set before the
                    // failure, and ReadMetadata only assigns it after its header loop.
                    EndianConverter.Log(string.Format(r.IdentifyErrorFormat(), this.Descriptors()[0].Name(), cluster.ToString(), ex.Message));
                }
            }
            return fhe;
        }

        public override void Decode(System.IO.Stream stream, ref Image image, ref string suggestedFileName, ref LoadStatus parseResult, PropertyWriter propertyList, bool GetImage)
        {
            image = null;
            parseResult = LoadStatus.Image;
            long filesize = 0;
            FormatDescriptor descriptor = null;
            string name = r.EmptyText();
            DateTime creationDate = DateTime.MinValue;
            // With headerOnly set, only properties and any embedded picture are read. The
            // descriptor and size are discarded, but image can receive the picture.
            ReadMetadata(stream, ref descriptor, ref filesize, propertyList, ref image, true, ref name, ref creationDate, true);
        }

        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            FormatDescriptor descriptor = null;
            Image image = null;
            DateTime creationDate = DateTime.MinValue;
            using (SourceStream source = new SourceStream(stream, exactFile.TotalBytes))
            {
                // Clearing headerOnly makes ReadMetadata replace the size with the sum of the
                // top-level objects. The item's Caption receives any title and author from the
                // content description.
                ReadMetadata(source, ref descriptor, ref exactFile.Size, new PropertyWriter(), ref image, false, ref exactFile.Caption, ref creationDate, false);
            }
            // The modification time is taken over only when a file-properties object produced a
            // date.
            if (creationDate.Ticks != DateTime.MinValue.Ticks)
            {
                exactFile.ModifiedTicks = creationDate.Ticks;
            }
        }

        /// <summary>
        /// Parses the header object and then, unless headerOnly is set, measures the whole file. In
        /// each child branch, i counts the bytes consumed from the current object, starting at 24
        /// for its GUID and size, so Seek(objectSize - i) lands on the next object.
        /// </summary>
        public void ReadMetadata(Stream stream, ref FormatDescriptor descriptor, ref long filesize, PropertyWriter propertyList, ref Image image, bool getImage, ref string suggestedFileName, ref DateTime creationDate, bool headerOnly)
        {
            // The first 30 bytes hold the header object's GUID, its size and its 32-bit child
            // count. A GUID mismatch returns with nothing set.
            stream.ReadExactly(GetBuffer(), 0, 30);
            if (!EndianConverter.BytesEqual(GetBuffer(), 0, headerObjectGuid, 0, 16))
                return;

            long headerSize = EndianConverter.ToLong(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), 16)));
            long objectSize;
            int objectCount = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 24));
            // At most 24 children are read, whatever count the header claims.
            if (objectCount > 24)
                objectCount = 24;

            bool hasAudio = false;
            bool hasVideo = false;

            for (int obj = 0; obj < objectCount; obj++)
            {
                if (stream.Position >= stream.Length)
                    break;

                stream.ReadExactly(GetBuffer(), 0, 24);
                int i = 16;
                objectSize = EndianConverter.ToLong(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i)));
                i += 8;

                // File properties need an object of at least 104 bytes. The remaining 80 bytes of
                // that fixed part are read after the 24-byte header, and a 16-byte field is
                // stepped over first.
                if (EndianConverter.BytesEqual(GetBuffer(), 0, filePropertiesGuid, 0, 16))
                {
                    if (objectSize < 104)
                        break;

                    stream.ReadExactly(GetBuffer(), i, 104 - i);
                    i += 16;
                    filesize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i));
                    i += 8;
                    long creationTime = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i));
                    i += 8;
                    ulong packetCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i));
                    i += 8;
                    long duration = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i));
                    i += 8;

                    try
                    {
                        // The creation time counts 100-nanosecond ticks from the base date built
                        // on this line, the same unit DateTime uses. An out-of-range value throws,
                        // is ignored, and leaves creationDate unchanged.
                        creationDate = new DateTime(new DateTime(1601, 1, 1).Ticks + creationTime);
                        propertyList?.Add(Localizer.Translate(r.CreationDateLabel()), creationDate.ToString());
                    }
                    catch
                    { }

                    propertyList?.Add(Localizer.Translate(r.FileSizeLabel()), filesize.ToString());

                    // Duration is in 100-nanosecond units, so dividing by 10,000,000 gives
                    // seconds; seconds, minutes and hours are then split off in turn. For
                    // 37,230,000,000 units that is 3723 seconds, or 1 hour, 2 minutes and 3
                    // seconds, joined hours first. Hours are not wrapped.
                    duration /= 10000000;
                    string durationText = (duration % 60).ToString(r.TwoDigitFormat());
                    duration /= 60;
                    durationText = (duration % 60).ToString(r.TwoDigitFormat()) + r.TimeSeparator() + durationText;
                    duration /= 60;
                    durationText = duration.ToString(r.TwoDigitFormat()) + r.TimeSeparator() + durationText;
                    propertyList?.Add(Localizer.Translate(r.DurationLabel()), durationText);

                    // Anything after the fixed 104 bytes is skipped.
                    if (objectSize > 104)
                        stream.Seek(objectSize - 104, SeekOrigin.Current);
                }
                else if (EndianConverter.BytesEqual(GetBuffer(), 0, streamPropertiesGuid, 0, 16))
                {
                    // Stream properties need at least 40 bytes so the 16-byte stream type after
                    // the header can be read. Only audio and video types are noted, and the rest
                    // of the object is skipped.
                    if (objectSize < 40)
                        break;

                    stream.ReadExactly(GetBuffer(), i, 16);
                    if (EndianConverter.BytesEqual(GetBuffer(), i, audioMediaGuid, 0, 16))
                        hasAudio = true;
                    else if (EndianConverter.BytesEqual(GetBuffer(), i, videoMediaGuid, 0, 16))
                        hasVideo = true;
                    i += 16;
                    stream.Seek(objectSize - i, SeekOrigin.Current);
                }
                else if (EndianConverter.BytesEqual(GetBuffer(), 0, contentDescriptionGuid, 0, 16))
                {
                    // Content description: five 16-bit byte lengths follow the header, then five
                    // UTF-16 strings of those lengths in order. Each string is read into buffer
                    // offset 0, over the lengths already decoded.
                    if (objectSize < 34)
                        break;

                    stream.ReadExactly(GetBuffer(), i, 10);
                    string title, author;
                    ushort titleLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                    i += 2;
                    ushort authorLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                    i += 2;
                    ushort copyrightLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                    i += 2;
                    ushort descriptionLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                    i += 2;
                    ushort ratingLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                    i += 2;

                    stream.ReadExactly(GetBuffer(), 0, titleLength);
                    title = EndianConverter.CleanText(Encoding.Unicode.GetString(GetBuffer(), 0, titleLength)).Trim();
                    propertyList?.Add(Localizer.Translate(r.TitleLabel()), title);
                    i += titleLength;

                    stream.ReadExactly(GetBuffer(), 0, authorLength);
                    author = EndianConverter.CleanText(Encoding.Unicode.GetString(GetBuffer(), 0, authorLength)).Trim();
                    propertyList?.Add(Localizer.Translate(r.AuthorLabel()), author);
                    i += authorLength;

                    // A title becomes the suggested name, and an author is put in front of it with
                    // NameSeparator. With only an author, it is put in front of the name the
                    // caller passed in.
                    if (title != r.EmptyText())
                        suggestedFileName = title;
                    if (author != r.EmptyText())
                        suggestedFileName = author + r.NameSeparator() + suggestedFileName;

                    stream.ReadExactly(GetBuffer(), 0, copyrightLength);
                    propertyList?.Add(Localizer.Translate(r.CopyrightLabel()), Encoding.Unicode.GetString(GetBuffer(), 0, copyrightLength).Trim());
                    i += copyrightLength;

                    stream.ReadExactly(GetBuffer(), 0, descriptionLength);
                    propertyList?.Add(Localizer.Translate(r.DescriptionLabel()), Encoding.Unicode.GetString(GetBuffer(), 0, descriptionLength).Trim());
                    i += descriptionLength;

                    stream.ReadExactly(GetBuffer(), 0, ratingLength);
                    propertyList?.Add(Localizer.Translate(r.RatingLabel()), Encoding.Unicode.GetString(GetBuffer(), 0, ratingLength).Trim());
                    i += ratingLength;

                    stream.Seek(objectSize - i, SeekOrigin.Current);
                }
                else if (EndianConverter.BytesEqual(GetBuffer(), 0, extendedContentDescriptionGuid, 0, 16))
                {
                    // Extended content description: a 16-bit descriptor count, capped at 64. Each
                    // descriptor is a length-prefixed UTF-16 name, a 16-bit value type, a 16-bit
                    // value length and then the value bytes.
                    if (objectSize < 26)
                        break;

                    stream.ReadExactly(GetBuffer(), i, 2);
                    ushort descriptorCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                    i += 2;
                    if (descriptorCount > 64)
                        descriptorCount = 64;

                    for (int d = 0; d < descriptorCount; d++)
                    {
                        stream.ReadExactly(GetBuffer(), 0, 2);
                        ushort nameLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 0));
                        i += 2;
                        stream.ReadExactly(GetBuffer(), 0, nameLength);
                        i += nameLength;

                        string name = Encoding.Unicode.GetString(GetBuffer(), 0, nameLength).Trim();
                        // Names, like string values below, are cut at the first null character.
                        int nullIndex = name.IndexOf('\0');
                        if (nullIndex >= 0)
                            name = name.Substring(0, nullIndex);

                        stream.ReadExactly(GetBuffer(), 0, 4);
                        ushort valueType = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 0));
                        i += 2;
                        ushort valueLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 2));
                        i += 2;
                        stream.ReadExactly(GetBuffer(), 0, valueLength);
                        i += valueLength;

                        // Type 0 values are strings and are listed as properties under their own
                        // names.
                        if (valueType == 0)
                        {
                            string value = Encoding.Unicode.GetString(GetBuffer(), 0, valueLength);
                            nullIndex = value.IndexOf('\0');
                            if (nullIndex >= 0)
                                value = value.Substring(0, nullIndex);
                            propertyList?.Add(name, value);
                        }
                        else if ((name == r.PictureAttributeName() && valueType == 1) & getImage)
                        {
                            // The picture is located by searching the value for a zero byte
                            // followed by the JPEG start marker FF D8 FF. Decoding begins one byte
                            // later, at FF.
                            int jpegStart = EndianConverter.IndexOf(GetBuffer(), new byte[] { 0x00, 0xFF, 0xD8, 0xFF }, 0, valueLength);
                            if (jpegStart != -1)
                            {
                                try
                                {
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        ms.Write(GetBuffer(), jpegStart + 1, valueLength - jpegStart - 1);
                                        ms.Seek(0, SeekOrigin.Begin);
                                        image = new Bitmap(ms);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A picture that fails to decode is logged, and image keeps
                                    // its previous value.
                                    EndianConverter.Log(r.PictureErrorPrefix() + ex.Message);
                                }
                            }
                        }
                    }
                    stream.Seek(objectSize - i, SeekOrigin.Current);
                }
                else
                {
                    stream.Seek(objectSize - 24, SeekOrigin.Current);
                }
            }

            // Video wins when both stream kinds are declared. With neither, descriptor keeps its
            // incoming value.
            if (hasVideo)
                descriptor = this.Descriptors()[1];
            else if (hasAudio)
                descriptor = this.Descriptors()[0];

            if (headerOnly)
                return;

            // Walks objects from the file start and adds up their sizes. It stops at a GUID that
            // is neither the header nor one of the five top-level GUIDs, at a size below 24, or
            // after 65536 objects. Objects of 5000 and 2,000,000 bytes followed by other data give
            // 2,005,000, replacing the file-properties size.
            stream.Seek(0, SeekOrigin.Begin);
            filesize = 0;
            for (int obj = 0; obj < 65536; obj++)
            {
                // ReadExactly throws EndOfStreamException when fewer than 24 bytes remain, and
                // Recover does not catch it.
                stream.ReadExactly(GetBuffer(), 0, 24);
                if (!EndianConverter.BytesEqual(GetBuffer(), 0, headerObjectGuid, 0, 16)
                    && !EndianConverter.BytesEqual(GetBuffer(), 0, topLevelObjectGuid1, 0, 16)
                    && !EndianConverter.BytesEqual(GetBuffer(), 0, topLevelObjectGuid2, 0, 16)
                    && !EndianConverter.BytesEqual(GetBuffer(), 0, topLevelObjectGuid3, 0, 16)
                    && !EndianConverter.BytesEqual(GetBuffer(), 0, topLevelObjectGuid4, 0, 16)
                    && !EndianConverter.BytesEqual(GetBuffer(), 0, topLevelObjectGuid5, 0, 16))
                    break;

                long size = EndianConverter.ToLong(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), 16)));
                if (size < 24)
                    break;

                filesize += size;
                stream.Seek(size - 24, SeekOrigin.Current);
            }
        }
    }
}
