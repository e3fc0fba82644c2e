/*
 * Recognizes JPEG data on a block device and reads its metadata, size and preview image. It
 * handles plain JPEGs, stereo multi-picture files, files preceded by a 70-byte prefix and files
 * marked by a description tag. Every entry point goes through ParseSegments, which walks the
 * marker segments of a stream and collects EXIF and MPF tags into one list. Along the way it
 * writes JFIF, Ducky, Photoshop and comment details to a MetadataWriter, and it reports length,
 * end-of-image, stereo and prefix facts through ref parameters. Detect, LoadImage and DescribeFile
 * stop parsing once the first scan has begun, while ExtractMetadata walks on to the end marker to
 * size the file. Segment payloads are read into the inherited sharedBuffer, so each parse
 * overwrites what the last one left there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using App.Cleanup;
using App.Text;
using App.Views;
using Core;
using DiskDigger.Formats;
using FileSystems;
using Support;

namespace DiskDigger.Signatures
{
    public class JpegFormat : FileFormat
    {
        /// <summary>
        /// Registers four descriptors whose positions matter: Detect picks index 0 for a plain
        /// JPEG, 1 for a stereo pair, 2 for the prefixed form and 3 for the tagged form, so
        /// reordering these calls changes what Detect reports.
        /// </summary>
        public JpegFormat()
        {
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.ImageCategory(),
            [
                StringTable.JpegExtension(), StringTable.JpegExtensionLong(), StringTable.JpegExtensionShort()
            ]));

            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.ImageCategory(), StringTable.StereoJpegExtension()));
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.ImageCategory(), StringTable.PrefixedJpegExtension()));
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.ImageCategory(), StringTable.TaggedJpegExtension()));
        }

        /// <summary>
        /// The header bytes alone choose the candidate descriptor. When a device is given, a plain
        /// match is then parsed up to the first scan to choose between the plain, stereo and tagged
        /// descriptors. A failed parse is only logged, so the plain descriptor is still returned.
        /// </summary>
        public override FormatDescriptor Detect(byte[] bytes, BlockDevice device, long position)
        {
            FormatDescriptor type = null;
            // The fourth byte must be the code of the first marker after start-of-image, i.e.
            // anything from 0xC0 to 0xFE.
            if (bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff &&
                (bytes[3] >= 0xc0 && bytes[3] <= 0xfe))
            {
                type = this.GetDescriptors()[0];

                //try and load the file to make sure it's really a jpeg
                if (device != null)
                {
                    using (OffsetStream jpegStream = new OffsetStream(device, position))
                    {
                        try
                        {
                            int length = 0;
                            bool hasStereoImage = false;
                            bool foundEnd = false;
                            int prefixOffset = 0;
                            Image thumbnail = null;

                            List<MpfEntry> mpfEntries = new List<MpfEntry>();
                            // With stopAtScan set to true, parsing ends soon after the first scan
                            // begins, so only the header segments are read. Their metadata goes to
                            // a throwaway MetadataWriter.
                            List<ExifReader.ExifTag> tags = this.ParseSegments(jpegStream, ref thumbnail, false, ref length,
                                ref mpfEntries, true, new MetadataWriter(), ref hasStereoImage, ref foundEnd, ref prefixOffset);

                            if (hasStereoImage) { type = this.GetDescriptors()[1]; }

                            // The tagged descriptor is assigned after the stereo check, so a file
                            // that is both stereo and tagged is reported as tagged.
                            ExifReader.ExifTag description = tags.Find(item => item.Id == 270);
                            if (description != null && description.Value.Trim().EndsWith(StringTable.TaggedJpegExtension(), StringComparison.OrdinalIgnoreCase))
                            {
                                type = this.GetDescriptors()[3];
                            }
                        }
                        catch (Exception e)
                        {
                            // ParseSegments catches its own errors, so this mostly covers opening
                            // the OffsetStream. The descriptor chosen so far is kept.
                            Log.WriteLine(StringTable.DetectErrorPrefix() + this.GetDescriptors()[0].GetName() + StringTable.GetString96() + position.ToString() + StringTable.GetString123() + e.Message);
                        }
                    }
                }
            }
            else if (bytes[0] == 0x07 && bytes[1] == 0x20 && bytes[2] == 0x4d && bytes[70] == 0xff &&
                 bytes[71] == 0xd8 && bytes[72] == 0xff && (bytes[73] >= 0xc0 && bytes[73] <= 0xfe))
            {
                // The prefixed form needs at least 74 header bytes, because it checks the JPEG
                // start at bytes 70 to 73. No parse is run to confirm it.
                type = this.GetDescriptors()[2];
            }
            return type;
        }

        /// <summary>
        /// The image starts as the EXIF thumbnail, if ParseSegments finds one. It is then replaced
        /// by a full decode of the stream, or by two MPF images superimposed into one. Every tag
        /// found is copied to detailsList under its EXIF tag name.
        /// </summary>
        public override void LoadImage(Stream stream, ref Image img, ref string imgCache, ref ContentKind kind, MetadataWriter detailsList, bool exitAfterFindingThumb)
        {
            img = null;
            kind = ContentKind.Icon;

            List<MpfEntry> mpfEntries = new List<MpfEntry>();
            int length = 0;
            bool hasStereoImage = false;
            bool foundEnd = false;
            int prefixOffset = 0;

            // JFIF, Ducky, Photoshop and comment details go straight to detailsList as the
            // properties writer. Only the EXIF and MPF tags come back in the returned list.
            foreach (ExifReader.ExifTag tag in this.ParseSegments(stream, ref img, true, ref length, ref mpfEntries, true,
                detailsList, ref hasStereoImage, ref foundEnd, ref prefixOffset))
            {
                detailsList?.Add(ExifReader.GetTagName(tag.Id, tag.Group, tag.Type), tag.Value);
            }

            //if we wanted to exit after finding thumb...
            if (exitAfterFindingThumb && img != null && ScanOptions.UseThumbnails)
            {
                // This returns the thumbnail alone when the caller asks for it and thumbnails are
                // enabled, so the full image is never decoded.
                return;
            }

            //try to load the additional MPO images
            try
            {
                // Keeps only the entries whose type code is 0x020002. After a removal, i is
                // stepped back so the element that slid into slot i is checked too. For types [A,
                // 0x020002, B], A is removed at i = 0, the loop re-checks index 0, keeps it, then
                // removes B.
                for (int i = 0; i < mpfEntries.Count; i++)
                {
                    if (mpfEntries[i].TypeCode != 0x020002)
                    {
                        mpfEntries.RemoveAt(i);
                        i--;
                    }
                }

                // With fewer than two matching entries, the whole file is decoded as a single
                // image.
                if (mpfEntries.Count < 2) //not a problem, just one image is in the jpeg
                {
                    if (prefixOffset == 0)
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        // Seeking to 0 is needed because ParseSegments left the stream positioned
                        // somewhere inside the file.
                        img = new Bitmap(stream);
                    }
                    else
                    {
                        using (MemoryStream imageStream = new MemoryStream())
                        {
                            // A prefixed file is decoded from offset 70, so that Bitmap sees the
                            // start-of-image marker first.
                            stream.Seek(prefixOffset, SeekOrigin.Begin);
                            byte[] bufferOrg = new byte[stream.Length];
                            stream.ReadExactly(bufferOrg, 0, (int)stream.Length - prefixOffset);
                            imageStream.Write(bufferOrg, 0, bufferOrg.Length);
                            imageStream.Seek(0, SeekOrigin.Begin);
                            img = new Bitmap(imageStream);
                        }
                    }
                }
                else
                {
                    try
                    {
                        //load the bytes into a buffer
                        stream.Seek(0, SeekOrigin.Begin);
                        // The whole file is buffered so that each of the first two remaining MPF
                        // entries can be decoded through its own MemoryStream view, starting at
                        // that entry's Offset.
                        byte[] bufferOrg = new byte[stream.Length];
                        stream.ReadExactly(bufferOrg, 0, (int)(stream.Length));

                        //load the streams as images
                        using (MemoryStream bufferStream1 = new MemoryStream(bufferOrg, mpfEntries[0].Offset,
                            bufferOrg.Length - mpfEntries[0].Offset))
                        using (MemoryStream bufferStream2 = new MemoryStream(bufferOrg, mpfEntries[1].Offset,
                            bufferOrg.Length - mpfEntries[1].Offset))
                        using (Image left = new Bitmap(bufferStream1))
                        using (Image right = new Bitmap(bufferStream2))
                            img = ImageBuilder.Superimpose(left, right);
                    }
                    catch
                    {
                        //just load the first one as an image
                        stream.Seek(0, SeekOrigin.Begin);
                        // If any step of the stereo path throws, including a bad offset or an
                        // undecodable image, the file is decoded as one image from the start.
                        img = new Bitmap(stream);
                    }
                }
                // The dimensions come from whichever image ended up in img: the single decode, the
                // superimposed pair or the fallback.
                detailsList?.Add(Localizer.Translate(StringTable.WidthKey()), img.Width.ToString());
                detailsList?.Add(Localizer.Translate(StringTable.HeightKey()), img.Height.ToString());
            }
            catch (Exception e)
            {
                Log.WriteLine(StringTable.LoadImageErrorPrefix() + e.Message);
            }
        }

        /// <summary>
        /// Walks every segment to the end marker (stopAtScan is false) so that length covers the
        /// whole file. For a multi-picture file, length runs to the end of the last MPF image.
        /// </summary>
        public override void ExtractMetadata(BlockDevice device, FileRecord record)
        {
            List<ExifReader.ExifTag> tags = new List<ExifReader.ExifTag>();
            int length = 0;
            using (OffsetStream jpegStream = new OffsetStream(device, record.Offset))
            {
                bool hasStereoImage = false;
                bool foundEnd = false;
                int prefixOffset = 0;
                Image img = null;
                List<MpfEntry> mpfEntries = new List<MpfEntry>();
                tags = this.ParseSegments(jpegStream, ref img, false, ref length, ref mpfEntries, false,
                    new MetadataWriter(), ref hasStereoImage, ref foundEnd, ref prefixOffset);
                // The record is marked complete only when the end-of-image marker was actually
                // reached. An early stop leaves it unmarked.
                if (foundEnd)
                {
                    record.SetComplete(true);
                }
            }
            // Size is set even after an early stop, in which case it counts only the bytes
            // consumed before parsing gave up.
            record.Size = length;
            ExifReader.ApplyTags(record, tags);
        }

        /// <summary>
        /// Copies at most the first 1 MiB of the entry into memory and applies its header tags to
        /// the entry. Any error is swallowed, so the HTML description is produced in every case.
        /// </summary>
        public override string DescribeFile(DiskEntry fi)
        {
            if (fi is FileEntry fileStream)
            {
                try
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // If drive is null the stream stays empty. ParseSegments then fails on its
                        // first read, logs the error and returns no tags.
                        fileStream.drive?.LoadToStream(fileStream, stream, 1024 * 1024);
                        stream.Seek(0, SeekOrigin.Begin);
                        bool hasStereoImage = false;
                        bool foundEnd = false;
                        int prefixOffset = 0;
                        Image img = null;
                        int length = 0;

                        List<MpfEntry> mpfEntries = new List<MpfEntry>();

                        List<ExifReader.ExifTag> tags = this.ParseSegments(stream, ref img, false, ref length,
                            ref mpfEntries, true, new MetadataWriter(), ref hasStereoImage, ref foundEnd, ref prefixOffset);

                        ExifReader.ApplyTags(fileStream, tags);
                    }
                }
                catch
                {
                }
            }

            // This is reached for every entry, whether or not it is a FileEntry and whether or not
            // the tags could be read.
            return this.GetImageHtml(fi, StringTable.JpegHtmlTemplate());
        }

        /// <summary>
        /// Reads the stream from its current position, expecting the start-of-image marker, then
        /// loops: find 0xFF, skip fill bytes, read the marker and, for markers that have a length,
        /// read the payload into sharedBuffer and parse the known kinds. The loop stops at the end
        /// marker, on a malformed marker, at the byte cap or, when stopAtScan is set, once the
        /// first scan has begun. Any exception is logged, and whatever tags were gathered so far
        /// are returned.
        /// </summary>
        private List<ExifReader.ExifTag> ParseSegments(Stream stream, ref Image thumbnail, bool loadThumbnail, ref int length,
            ref List<MpfEntry> mpfEntries, bool stopAtScan, MetadataWriter properties, ref bool hasStereoImage,
            ref bool foundEnd, ref int prefixOffset)
        {
            // These outputs are reset on entry so that values from an earlier call never leak into
            // this one. prefixOffset is not reset and is only ever set to 70.
            foundEnd = false;
            hasStereoImage = false;
            length = 0;
            byte marker;
            ushort segmentLength;
            List<ExifReader.ExifTag> tags = new List<ExifReader.ExifTag>();
            try
            {
                // A file starting with 0x07 0x20 carries a 70-byte prefix: 2 bytes here, 68
                // skipped, then the 2 bytes that must be the start-of-image marker. length becomes
                // 72 at that point.
                stream.ReadExactly(sharedBuffer, 0, 2);
                length += 2;
                if (sharedBuffer[0] == 0x07 && sharedBuffer[1] == 0x20)
                {
                    //the image is preceded by a 70-byte prefix
                    prefixOffset = 70;
                    stream.ReadExactly(sharedBuffer, 0, 68);
                    length += 68;
                    stream.ReadExactly(sharedBuffer, 0, 2);
                    length += 2;
                }
                // Without the start-of-image marker nothing is parsed, and length is left at 2 or
                // 72.
                if (sharedBuffer[0] != 0xff || sharedBuffer[1] != 0xd8)
                {
                    return tags;
                }

                // Becomes true once a start-of-scan segment has been read. From then on, 0xFF may
                // be followed by stuffing or restart bytes instead of a segment marker.
                bool inScan = false;
                while (true)
                {
                    //look for the next marker prefix
                    int count = 0;
                    bool found = false;
                    do
                    {
                        // At the end of the stream ReadByte returns -1, and the cast turns that
                        // into 0xFF. Running off the end is therefore caught by the limit checks
                        // and the scan-marker check, not by an exception.
                        byte b = (byte)stream.ReadByte();
                        length++;
                        count++;
                        if (b == 0xff)
                        {
                            found = true;
                            break;
                        }
                        // This caps the total bytes examined at 100,000,000, so a scan through
                        // corrupt or unrelated data stops.
                        if (length > 100000000)
                        {
                            Log.WriteLine(StringTable.ScanLimitReached());
                            return tags;
                        }
                    } while (count <= 65536);
                    // The search above gives up after 65,537 bytes without a 0xFF.
                    if (!found)
                    {
                        Log.WriteLine(StringTable.MarkerNotFound());
                        return tags;
                    }

                    count = 0;
                    // Outside a scan, any run of 0xFF bytes is padding before the real marker. Up
                    // to 65,537 of them are skipped.
                    if (!inScan)
                    {
                        //skip any fill bytes
                        found = false;
                        do
                        {
                            marker = (byte)stream.ReadByte();
                            length++;
                            count++;
                            if (marker != 0xff)
                            {
                                found = true;
                                break;
                            }
                            if (length > 100000000)
                            {
                                Log.WriteLine(StringTable.ScanLimitReached());
                                return tags;
                            }
                        } while (count <= 65536);
                        if (!found)
                        {
                            Log.WriteLine(StringTable.MarkerNotFound());
                            return tags;
                        }
                    }
                    else
                    {
                        // With stopAtScan set, parsing ends at the first 0xFF found after the
                        // start-of-scan segment. By then all header segments have been read.
                        if (stopAtScan)
                        {
                            return tags;
                        }
                        marker = (byte)stream.ReadByte();
                        length++;
                        if (marker == 0)
                        {
                            //stuffed byte inside the scan data
                            continue;
                        }
                        // Inside a scan, a byte below 0xC0 (other than the stuffed zero) or a
                        // second 0xFF cannot be a valid marker, so the parse stops.
                        if (marker < 0xc0 || marker == 0xff)
                        {
                            Log.WriteLine(StringTable.InvalidScanMarker());
                            return tags;
                        }
                    }

                    // The end-of-image marker ends the loop normally. Only this path reaches the
                    // MPF length adjustment after the loop.
                    if (marker == 0xd9)
                    {
                        foundEnd = true;
                        break;
                    }
                    if (marker < 0xc0)
                    {
                        Log.WriteLine(StringTable.InvalidMarker());
                        return tags;
                    }
                    // The start-of-scan segment still has a length field, so it is read below like
                    // any other segment.
                    if (marker == 0xda)
                    {
                        inScan = true;
                    }
                    if (marker >= 0xd0 && marker <= 0xd7)
                    {
                        //restart markers carry no length
                        continue;
                    }

                    // The length field is big-endian and counts its own two bytes, which are
                    // subtracted to leave the payload size.
                    stream.ReadExactly(sharedBuffer, 0, 2);
                    segmentLength = Log.FromBigEndian(BitConverter.ToUInt16(sharedBuffer, 0));
                    length += 2;
                    // segmentLength is unsigned, so a declared length of 0 or 1 wraps to 65534 or
                    // 65535. The check below then rejects it, while a declared length of 2 gives
                    // an empty payload that is skipped.
                    segmentLength -= 2;
                    if (segmentLength == 0)
                    {
                        continue;
                    }
                    if (segmentLength > 65533)
                    {
                        Log.WriteLine(StringTable.SegmentTooLong());
                        return tags;
                    }
                    // The payload is at most 65533 bytes, and all the per-marker parsing below
                    // indexes into this copy.
                    stream.ReadExactly(sharedBuffer, 0, segmentLength);
                    length += segmentLength;

                    // The payload offsets follow the identifier and its terminator: version at 5
                    // and 6, density units at 7, big-endian X and Y density at 8 and 10, and
                    // thumbnail width and height at 12 and 13.
                    if (marker == 0xe0)
                    {
                        //JFIF header
                        if (sharedBuffer[0] == 0x4a && sharedBuffer[1] == 0x46 && sharedBuffer[2] == 0x49 && sharedBuffer[3] == 0x46)
                        {
                            try
                            {
                                properties?.Add(StringTable.JfifVersionKey(), sharedBuffer[5].ToString() + StringTable.GetString278() + sharedBuffer[6].ToString());
                                int xDensity = Log.FromBigEndian(BitConverter.ToUInt16(sharedBuffer, 8));
                                int yDensity = Log.FromBigEndian(BitConverter.ToUInt16(sharedBuffer, 10));
                                // A units byte of 0 selects GetString59, 1 selects per inch and
                                // any other value selects per centimetre.
                                properties?.Add(StringTable.HorizontalDensityKey(), xDensity.ToString() + StringTable.GetString142() +
                                    (sharedBuffer[7] == 0 ? StringTable.GetString59() : sharedBuffer[7] == 1 ? StringTable.DensityPerInch() : StringTable.DensityPerCentimeter()));
                                properties?.Add(StringTable.VerticalDensityKey(), yDensity.ToString() + StringTable.GetString142() +
                                    (sharedBuffer[7] == 0 ? StringTable.GetString59() : sharedBuffer[7] == 1 ? StringTable.DensityPerInch() : StringTable.DensityPerCentimeter()));
                                if (sharedBuffer[12] > 0)
                                {
                                    properties?.Add(StringTable.ThumbnailSizeKey(), sharedBuffer[12].ToString() + StringTable.SizeSeparator() + sharedBuffer[13].ToString());
                                }
                            }
                            catch (Exception e)
                            {
                                Log.WriteLine(StringTable.JfifErrorPrefix() + e.Message);
                            }
                        }
                    }
                    else if (marker == 0xe1 && sharedBuffer[0] == 0x45 && sharedBuffer[1] == 0x78 && sharedBuffer[2] == 0x69 && sharedBuffer[3] == 0x66)
                    {
                        //EXIF block
                        if (sharedBuffer[6] == 0x4d && sharedBuffer[7] == 0x4d || sharedBuffer[6] == 0x49 && sharedBuffer[7] == 0x49)
                        {
                            // The copy starts at payload offset 6, just past the identifier, so
                            // the EXIF stream begins at its byte-order mark. Offsets inside the
                            // EXIF data are relative to that point.
                            using (MemoryStream exifStream = new MemoryStream())
                            {
                                exifStream.Write(sharedBuffer, 6, segmentLength - 6);
                                exifStream.Seek(0, SeekOrigin.Begin);
                                ExifReader reader = new ExifReader();
                                long position = 0;
                                bool bigEndian = false;
                                try
                                {
                                    reader.ReadTags(exifStream, 0, ref tags, ref position, ref bigEndian);
                                }
                                catch (Exception)
                                {
                                    Log.WriteLine(StringTable.ExifParseFailed());
                                }
                            }

                            // Tags 513 and 514 give the embedded thumbnail's offset and length.
                            // Both are relative to the EXIF stream, hence the extra 6 when
                            // indexing sharedBuffer.
                            if (loadThumbnail)
                            {
                                try
                                {
                                    ExifReader.ExifTag offsetTag = tags.Find(item => item.Id == 513);
                                    ExifReader.ExifTag lengthTag = tags.Find(item => item.Id == 514);
                                    if (offsetTag != null && lengthTag != null)
                                    {
                                        int thumbOffset = Convert.ToInt32(offsetTag.Value);
                                        int thumbLength = Convert.ToInt32(lengthTag.Value);
                                        // The thumbnail must lie inside the payload. With
                                        // segmentLength 20000, offset 500 and length 8000 give
                                        // 8500 ≤ 19994, so bytes 506 to 8505 of sharedBuffer are
                                        // decoded.
                                        if (thumbOffset + thumbLength <= segmentLength - 6)
                                        {
                                            using (MemoryStream thumbStream = new MemoryStream())
                                            {
                                                thumbStream.Write(sharedBuffer, 6 + thumbOffset, thumbLength);
                                                thumbStream.Seek(0, SeekOrigin.Begin);
                                                thumbnail = new Bitmap(thumbStream);
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    Log.WriteLine(StringTable.ThumbnailLoadFailed());
                                }
                            }
                        }
                    }
                    else if (marker == 0xe2 && sharedBuffer[0] == 0x4d && sharedBuffer[1] == 0x50 && sharedBuffer[2] == 0x46 && sharedBuffer[3] == 0)
                    {
                        //multi-picture format block
                        if (sharedBuffer[4] == 0x4d && sharedBuffer[5] == 0x4d || sharedBuffer[4] == 0x49 && sharedBuffer[5] == 0x49)
                        {
                            // The copy starts at payload offset 4, at the byte-order mark, and
                            // bigEndian is passed by ref to ReadTags. The same flag then decides
                            // how MpfEntry decodes the entry table.
                            bool bigEndian = false;
                            using (MemoryStream mpfStream = new MemoryStream())
                            {
                                mpfStream.Write(sharedBuffer, 4, segmentLength - 4);
                                mpfStream.Seek(0, SeekOrigin.Begin);
                                ExifReader reader = new ExifReader();
                                long position = 0;
                                try
                                {
                                    // MPF tags are appended to the same list as the EXIF tags
                                    // under group 4660, which is why the lookups below filter on
                                    // both Id and Group.
                                    reader.ReadTags(mpfStream, 4660, ref tags, ref position, ref bigEndian);
                                }
                                catch (Exception)
                                {
                                    Log.WriteLine(StringTable.MpfParseFailed());
                                }
                            }

                            int imageCount = 0;
                            // The count tag sets how many 16-byte entries are read. If the tag is
                            // missing or not numeric, the count stays 0 and no entries are added.
                            ExifReader.ExifTag mpfTag = tags.Find(item => item.Id == 45057 && item.Group == 4660);
                            if (mpfTag != null)
                            {
                                try
                                {
                                    imageCount = Convert.ToInt32(mpfTag.Value);
                                }
                                catch (Exception)
                                {
                                    Log.WriteLine(StringTable.MpfCountInvalid());
                                }
                            }

                            mpfTag = tags.Find(item => item.Id == 45058 && item.Group == 4660);
                            // The entry table must hold at least imageCount × 16 bytes. Otherwise
                            // this segment is skipped and parsing moves on to the next marker.
                            if (mpfTag == null || mpfTag.RawData == null || mpfTag.RawData.Length < imageCount * 16)
                            {
                                continue;
                            }

                            for (int i = 0; i < imageCount; i++)
                            {
                                MpfEntry entry = new MpfEntry(mpfTag.RawData, i * 16, bigEndian);
                                // Entry offsets count from the MPF byte-order mark, so the mark's
                                // position in the stream is added. If the payload started at
                                // position 20 with segmentLength 500, Position is now 520 and the
                                // base is 520 − 500 + 4 = 24, so an entry offset of 1000 becomes
                                // 1024.
                                entry.Offset += (int)(stream.Position - segmentLength + 4);
                                mpfEntries.Add(entry);
                            }
                            if (mpfEntries.Count > 0)
                            {
                                // The first entry is the file itself and must start at 0, so the
                                // base added above is undone for it.
                                mpfEntries[0].Offset = 0;
                            }
                            if (mpfEntries.Count > 1)
                            {
                                foreach (MpfEntry entry in mpfEntries)
                                {
                                    //disparity image of a stereo pair
                                    if (entry.TypeCode == 0x020002)
                                    {
                                        hasStereoImage = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if (marker == 0xec && sharedBuffer[0] == 0x44 && sharedBuffer[1] == 0x75 && sharedBuffer[2] == 0x63 && sharedBuffer[3] == 0x6b)
                    {
                        //Ducky block
                        int pos = 5;
                        try
                        {
                            // Each block is a big-endian type and length followed by its data. A
                            // read past the payload throws, which ends the loop, and the details
                            // already added are kept.
                            while (pos < segmentLength)
                            {
                                int blockType = Log.FromBigEndian(BitConverter.ToUInt16(sharedBuffer, pos));
                                pos += 2;
                                int blockLength = Log.FromBigEndian(BitConverter.ToUInt16(sharedBuffer, pos));
                                pos += 2;
                                // Blocks of 4096 bytes or more are not reported, but pos still
                                // advances past them.
                                if (blockLength < 4096)
                                {
                                    if (blockType == 1)
                                    {
                                        properties?.Add(StringTable.DuckyQualityKey(), Log.FromBigEndian(BitConverter.ToUInt32(sharedBuffer, pos)).ToString());
                                    }
                                    else if (blockType == 2)
                                    {
                                        properties?.Add(StringTable.DuckyCommentKey(), Encoding.UTF8.GetString(sharedBuffer, pos, blockLength));
                                    }
                                    else if (blockType == 3)
                                    {
                                        properties?.Add(StringTable.DuckyCopyrightKey(), Encoding.UTF8.GetString(sharedBuffer, pos, blockLength));
                                    }
                                }
                                pos += blockLength;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine(StringTable.DuckyErrorPrefix() + e.Message);
                        }
                    }
                    else if (marker == 0xed && sharedBuffer[0] == 0x50 && sharedBuffer[1] == 0x68 && sharedBuffer[2] == 0x6f && sharedBuffer[3] == 0x74)
                    {
                        //Photoshop resource block
                        int pos = 14;
                        try
                        {
                            // Parsing starts at offset 14, past the identifier string. Each
                            // resource is a signature, a big-endian ID, a padded name, a
                            // big-endian data length and the data, padded to an even size. Only
                            // the ID is recorded.
                            while (pos < segmentLength)
                            {
                                string signature = Encoding.ASCII.GetString(sharedBuffer, pos, 4);
                                pos += 4;
                                if (signature != StringTable.PhotoshopSignature() && signature != StringTable.PhotoshopSignatureAlt() && signature != StringTable.PhotoshopSignatureOther())
                                {
                                    break;
                                }
                                int resourceId = Log.FromBigEndian(BitConverter.ToUInt16(sharedBuffer, pos));
                                pos += 2;
                                // The length byte and the name together are padded to an even
                                // size. A length of 0 takes 2 bytes in total, and a length of 3
                                // takes exactly 4.
                                int nameLength = sharedBuffer[pos++];
                                pos += nameLength;
                                pos += (nameLength + 1) % 2;
                                int dataLength = (int)Log.FromBigEndian(BitConverter.ToUInt32(sharedBuffer, pos));
                                pos += 4;
                                // A stored length above int.MaxValue turns negative in the cast,
                                // which ends the walk.
                                if (dataLength < 0)
                                {
                                    break;
                                }
                                properties?.Add(signature + StringTable.ResourceKeySuffix(), resourceId.ToString());
                                pos += dataLength;
                                pos += dataLength % 2;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine(StringTable.PhotoshopErrorPrefix() + e.Message);
                        }
                    }
                    else if (marker == 0xfe)
                    {
                        //comment block
                        if (segmentLength < 1000)
                        {
                            // Only comments shorter than 1000 bytes are recorded, decoded with
                            // Log.DefaultEncoding.
                            try
                            {
                                properties?.Add(StringTable.CommentKey(), Log.DefaultEncoding.GetString(sharedBuffer, 0, segmentLength));
                            }
                            catch (Exception e)
                            {
                                Log.WriteLine(StringTable.CommentErrorPrefix() + e.Message);
                            }
                        }
                    }
                }

                if (mpfEntries.Count > 0)
                {
                    // For a multi-picture file, the length runs to the end of the last MPF image
                    // rather than the first end marker. An entry at offset 2,000,000 with size
                    // 1,500,000 gives 3,500,000.
                    length = mpfEntries[mpfEntries.Count - 1].Offset + mpfEntries[mpfEntries.Count - 1].Size;
                }
            }
            catch (Exception e)
            {
                // Errors such as a short read are logged here, and the tags gathered so far are
                // still returned.
                Log.WriteLine(StringTable.ParseErrorPrefix() + this.GetDescriptors()[0].GetName() + StringTable.ParseErrorSeparator() + e.Message);
            }
            return tags;
        }

        /// <summary>
        /// One 16-byte MPF entry: attributes, size and offset, each a 32-bit value in the stream's
        /// byte order. The last 4 bytes are not read.
        /// </summary>
        private class MpfEntry
        {
            public int Offset;
            public int Size;
            public bool IsRepresentative;
            public bool IsParent;
            public bool IsDependent;
            public int TypeCode;

            public MpfEntry(byte[] data, int start, bool bigEndian)
            {
                int pos = start;
                uint attributes = bigEndian ? Log.FromBigEndian(BitConverter.ToUInt32(data, pos)) : Log.FromLittleEndian(BitConverter.ToUInt32(data, pos));
                pos += 4;
                this.Size = (int)(bigEndian ? Log.FromBigEndian(BitConverter.ToUInt32(data, pos)) : Log.FromLittleEndian(BitConverter.ToUInt32(data, pos)));
                pos += 4;
                this.Offset = (int)(bigEndian ? Log.FromBigEndian(BitConverter.ToUInt32(data, pos)) : Log.FromLittleEndian(BitConverter.ToUInt32(data, pos)));
                pos += 4;
                // The top three attribute bits set the flags, and the low 24 bits give TypeCode.
                // For example, 0x20020002 sets IsRepresentative and gives TypeCode 0x020002.
                this.IsParent = (attributes & 0x80000000u) != 0u;
                this.IsDependent = (attributes & 0x40000000u) != 0u;
                this.IsRepresentative = (attributes & 0x20000000u) != 0u;
                this.TypeCode = (int)attributes & 0xffffff;
            }
        }
    }
}
