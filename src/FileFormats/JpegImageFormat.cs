/*
 * Recognises JPEG data, decodes it for display and works out how many bytes a recovered JPEG
 * occupies, including data appended after the end-of-image marker. Identify, Decode, Recover and
 * GetOutputName all rely on ReadSegments, which walks the marker stream, collects EXIF, MPF, JFIF,
 * Ducky, Photoshop and comment properties, and reports the bytes consumed. Several flags come back
 * through ref parameters, such as whether the end-of-image marker was reached and whether a
 * 70-byte prefix was skipped. When ReadSegments reaches the end-of-image marker on a full walk, it
 * hands the end position to DiscoverLength. DiscoverLength tries a set of trailer detectors in a
 * fixed order and keeps the first plausible end. The attached-JPEG detector runs ReadSegments
 * again at a greater depth, which bounds the recursion.
 */
using DiskDigger.Formats;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using App.Errors;
using Framework;
using FormatReaders;
using Imaging;
using ViewModels;

namespace FileFormats
{
    public class JpegImageFormat : FormatHandler
    {
        /// <summary>
        /// Search needles for the length-discovery helpers. Each one is the ASCII bytes of a
        /// Messages string and is compared byte for byte against stream contents.
        /// </summary>
        private static readonly byte[] XmpSignature = System.Text.Encoding.ASCII.GetBytes(Messages.Sn());
        /// <summary>
        /// Start-of-image marker followed by the first byte of the next marker.
        /// FindTrailingMediaTail searches for this exact sequence.
        /// </summary>
        private static readonly byte[] JpegSignature = { 0xFF, 0xD8, 0xFF };
        private static readonly byte[] TrailerHeaderSignature = System.Text.Encoding.ASCII.GetBytes(Messages.SO());
        private static readonly byte[] TrailerFooterSignature = System.Text.Encoding.ASCII.GetBytes(Messages.So());
        private static readonly byte[] WebPSignature = System.Text.Encoding.ASCII.GetBytes(Messages.SP());

        /// <summary>
        /// Decoded form of one 16-byte multi-picture entry, taken from the raw data of the tag
        /// whose number is 45058 in the MPF block.
        /// </summary>
        private class AppSegment
        {
            public int DataOffset;
            public int DataLength;
            public bool IsLowFlag;
            public bool IsHighFlag;
            public bool IsMidFlag;
            public int Kind;
            /// <summary>
            /// Reads three consecutive 32-bit values at offset, offset+4 and offset+8: the id word,
            /// the length and the offset. bigEndian selects Swap versus FromLittleEndian for all
            /// three values. Bytes 12–15 of the entry are not read.
            /// </summary>
            public AppSegment(byte[] bytes, int offset, bool bigEndian)
            {
                int os = offset;
                uint chunkId = bigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(bytes, os)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, os));
                os += 4;
                DataLength = (int)(bigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(bytes, os)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, os)));
                os += 4;
                DataOffset = (int)(bigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(bytes, os)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, os)));
                os += 4;
                // The top three bits of the id word become flags. For example, chunkId 0x80020002
                // sets only IsHighFlag.
                IsHighFlag = (chunkId & 2147483648) != 0;
                IsMidFlag = (chunkId & 1073741824) != 0;
                IsLowFlag = (chunkId & 536870912) != 0;
                // The low 24 bits are Kind. With the chunkId above, Kind is 0x020002 = 131074, the
                // only Kind that Decode keeps and that sets isMisoriented.
                Kind = (int)(chunkId & 16777215);
            }
        }

        /// <summary>
        /// The order of the descriptors matters. Identify returns them by index: 0 for plain JPEG,
        /// 1 when isMisoriented is set, 2 for data behind a 70-byte prefix, and 3 for the
        /// description-suffix match.
        /// </summary>
        public JpegImageFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), new List<string>(new[] { Messages.rU(), Messages.ru(), Messages.rV() })));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.rv()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.rW()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.rw()));
        }

        /// <summary>
        /// Chooses a descriptor from the first sector's bytes. Deeper header parsing happens only
        /// when a reader is supplied. Returns null when neither signature matches.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader sectorReader, long startingSectorOffset)
        {
            FormatDescriptor formato = null;
            // The fourth byte must be the code of some marker in 0xC0–0xFE, so the FF D8 FF
            // sequence is followed by a real marker.
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF && (bytes[3] >= 0xC0 && bytes[3] <= 0xFE))
            { //JPEG
                formato = Descriptors()[0];
                if (sectorReader != null)
                {
                    using (SourceStream sectorStream = new SourceStream(sectorReader, startingSectorOffset))
                    {
                        try
                        {
                            int jpegLength = 0;
                            bool isMisoriented = false;
                            bool isProcessed = false;
                            int mozJpegAdjustment = 0;
                            Image thumbnail = null;
                            List<AppSegment> mpfOffsets = new List<AppSegment>();
                            // stopAfterFirstApp0 is true, so the walk returns at the first marker
                            // after a start-of-scan and never runs DiscoverLength. Identification
                            // only pays for reading the headers.
                            List<TiffImageCarver.ExifTag> props = ReadSegments(sectorStream, ref thumbnail, false, ref jpegLength, ref mpfOffsets, true, new PropertyWriter(), ref isMisoriented, ref isProcessed, ref mozJpegAdjustment);

                            // ReadSegments sets this only when the MPF table has more than one
                            // entry and at least one of them has Kind 131074.
                            if (isMisoriented)
                            {
                                formato = Descriptors()[1];
                            }

                            // Looks for EXIF tag 270 among the collected tags. A value ending in
                            // the rw() string selects descriptor 3, which overrides descriptor 1
                            // when both apply.
                            TiffImageCarver.ExifTag prop = props.Find(delegate (TiffImageCarver.ExifTag rec) { return rec.Tag == 270; });
                            if (prop != null && prop.Value.Trim().EndsWith(Messages.rw(), StringComparison.OrdinalIgnoreCase))
                            {
                                formato = Descriptors()[3];
                            }
                        }
                        catch (Exception e)
                        {
                            // A parse failure is only logged. formato keeps whatever was assigned
                            // before the throw, so at worst it stays Descriptors()[0].
                            EndianConverter.Log(Messages.px() + Descriptors()[0].Name() + Messages.Bc() + startingSectorOffset.ToString() + Messages.BQ() + e.Message);
                        }
                    }
                }

            }
            // JPEG data preceded by a 70-byte header
            else if (bytes[0] == 0x07 && bytes[1] == 0x20 && bytes[2] == 0x4D
                && bytes[70] == 0xFF && bytes[71] == 0xD8 && bytes[72] == 0xFF && (bytes[73] >= 0xC0 && bytes[73] <= 0xFE))
            {
                // The caller must pass at least 74 bytes for this check. Only the signature is
                // tested here; ReadSegments skips the prefix later.
                formato = Descriptors()[2];
            }
            return formato;
        }

        /// <summary>
        /// Parses the headers, publishes their tags, then builds the displayed image. If the MPF
        /// table holds at least two Kind-131074 entries, the first two pictures are joined;
        /// otherwise the whole stream is decoded. Every exception after the tag step is logged
        /// rather than thrown.
        /// </summary>
        public override void Decode(Stream stream, ref Image fileImage, ref string description, ref LoadStatus completeness, PropertyWriter propertyList, bool justThumbnailExtract)
        {
            fileImage = null;
            // The status is set to Image up front and is not changed on any path below.
            completeness = LoadStatus.Image;
            List<AppSegment> mpfOffsetTable = new List<AppSegment>();
            int jpegLength = 0;
            bool isMisoriented = false;
            bool isProcessed = false;
            int mozJpegAdjustment = 0;
            // searchForThumbnail is true, so fileImage may already hold the embedded EXIF
            // thumbnail when this returns. stopAfterFirstApp0 is true, so no length discovery
            // runs.
            List<TiffImageCarver.ExifTag> props = ReadSegments(stream, ref fileImage, true, ref jpegLength, ref mpfOffsetTable, true, propertyList, ref isMisoriented, ref isProcessed, ref mozJpegAdjustment);
            foreach (TiffImageCarver.ExifTag rec in props)
            {
                // Tag names are resolved from the tag number, parent tag and kind, so MPF tags
                // (parent 4660) are named apart from EXIF ones.
                propertyList?.Add(TiffImageCarver.TagName(rec.Tag, rec.ParentTag, rec.Kind), rec.Value);
            }

            // A thumbnail is enough only when the caller asked for one and the global setting
            // allows it. Otherwise a thumbnail found above is replaced by the full decode.
            if (justThumbnailExtract && fileImage != null && AppSettings.Enabled)
            {
                //don't need to calculate
                return;
            }

            //only multi-picture entries of this kind are kept; with two or more, the first two pictures are joined side by side.
            try
            {
                for (int i = 0; i < mpfOffsetTable.Count; i++)
                {
                    if (mpfOffsetTable[i].Kind != 131074)
                    {
                        // After RemoveAt the next element shifts into slot i. The i-- makes the
                        // loop test that element instead of skipping it.
                        mpfOffsetTable.RemoveAt(i);
                        i--;
                    }
                }
                if (mpfOffsetTable.Count < 2)
                {
                    if (mozJpegAdjustment == 0)
                    {
                        // ReadSegments left the stream somewhere in the middle, so decoding must
                        // restart from byte 0.
                        stream.Seek(0, SeekOrigin.Begin);
                        fileImage = new Bitmap(stream);
                    }
                    else
                    {
                        //skip the leading header
                        using (MemoryStream strippedImageStream = new MemoryStream())
                        {
                            // mozJpegAdjustment is 70 when ReadSegments saw the prefix, so the
                            // copy starts at the FF D8 that follows it.
                            stream.Seek(mozJpegAdjustment, SeekOrigin.Begin);

                            byte[] data = new byte[stream.Length];
                            // The array is sized to the full stream, but only the bytes after the
                            // prefix are read into it.
                            stream.ReadExactly(data, 0, (int)stream.Length - mozJpegAdjustment);
                            strippedImageStream.Write(data, 0, data.Length);
                            strippedImageStream.Seek(0, SeekOrigin.Begin);
                            fileImage = new Bitmap(strippedImageStream);
                        }
                    }
                }
                else
                {
                    try
                    {
                        // The whole file goes into one array so that both picture streams can be
                        // cut from it without further seeks.
                        stream.Seek(0, SeekOrigin.Begin);
                        byte[] data = new byte[stream.Length];
                        stream.ReadExactly(data, 0, (int)stream.Length);
                        // The offsets are absolute positions in this stream, because ReadSegments
                        // converted them from MPF-relative values. Each MemoryStream runs from its
                        // picture's start to the end of the data, and the decoder stops at that
                        // picture's own markers.
                        using (MemoryStream secondImageStream = new MemoryStream(data, mpfOffsetTable[1].DataOffset, data.Length - mpfOffsetTable[1].DataOffset))
                        using (MemoryStream firstImageStream = new MemoryStream(data, mpfOffsetTable[0].DataOffset, data.Length - mpfOffsetTable[0].DataOffset))
                        using (Image secondImage = new Bitmap(secondImageStream))
                        using (Image firstImage = new Bitmap(firstImageStream))
                        {
                            // The first table entry is passed as the first argument and the second
                            // entry as the second argument.
                            fileImage = ImageFactory.JoinSideBySide(firstImage, secondImage);
                        }
                    }
                    catch
                    {
                        // Any failure in cutting or decoding the pair falls back to decoding the
                        // stream as one ordinary JPEG.
                        stream.Seek(0, SeekOrigin.Begin);
                        fileImage = new Bitmap(stream);
                    }
                }

                // If fileImage is still null here, the Width access throws and the outer catch
                // logs the message.
                propertyList?.Add(Localizer.Translate(Messages.Oo()), fileImage.Width.ToString());
                propertyList?.Add(Localizer.Translate(Messages.OP()), fileImage.Height.ToString());

            }
            catch (Exception e)
            {
                EndianConverter.Log(Messages.rX() + e.Message);
            }
        }

        /// <summary>
        /// Recomputes the file's size from its content. A full marker walk and DiscoverLength give
        /// jpegLength, and the EXIF tags found on the way are applied to the file.
        /// </summary>
        public override void Recover(DiskReader reader, FileItem file)
        {
            //reads the image's headers to see if we can get a complete file length from the jpegLength

            List<TiffImageCarver.ExifTag> dateProperties = new List<TiffImageCarver.ExifTag>();
            int jpegLength = 0;
            using (SourceStream sectorStream = new SourceStream(reader, file.TotalBytes))
            {
                bool isMisoriented = false;
                bool isProcessed = false;
                int mozJpegAdjustment = 0;
                Image thumbnail = null;
                List<AppSegment> mpfOffsetTable = new List<AppSegment>();

                // stopAfterFirstApp0 is false, so the walk continues through scan data to the
                // end-of-image marker and then probes for appended data.
                dateProperties = ReadSegments(sectorStream, ref thumbnail, false, ref jpegLength, ref mpfOffsetTable, false, new PropertyWriter(), ref isMisoriented, ref isProcessed, ref mozJpegAdjustment);

                // isProcessed is true only if the walk reached an end-of-image marker.
                if (isProcessed)
                {
                    file.SetLoaded(true);
                }
            }

            // jpegLength is assigned even when the walk stopped early. In that case it holds the
            // bytes consumed up to the point of giving up.
            file.Size = jpegLength;

            TiffImageCarver.ApplyTags(file, dateProperties);
        }

        /// <summary>
        /// For archive entries, reads up to the first 1048576 bytes and applies their EXIF tags
        /// before naming. Any failure there is swallowed and the name is built anyway.
        /// </summary>
        public override string GetOutputName(DiskViewModel file)
        {
            if (file is FolderItem folderItem)
            {
                try
                {
                    using (MemoryStream memToSearch = new())
                    {
                        // With a null provider nothing is written, so the empty stream makes
                        // ReadSegments fail on its first read. It logs the failure and returns no
                        // tags.
                        folderItem.Provider?.ExtractEntry(folderItem, memToSearch, 1048576);
                        memToSearch.Seek(0, SeekOrigin.Begin);

                        bool isMisoriented = false;
                        bool isProcessed = false;
                        int mozJpegAdjustment = 0;
                        Image thumbnail = null;
                        int jpegLength = 0;
                        List<AppSegment> mpfOffsetTable = new List<AppSegment>();

                        List<TiffImageCarver.ExifTag> dateProperties = ReadSegments(memToSearch, ref thumbnail, false, ref jpegLength, ref mpfOffsetTable, true, new PropertyWriter(), ref isMisoriented, ref isProcessed, ref mozJpegAdjustment);

                        TiffImageCarver.ApplyTags(folderItem, dateProperties);
                    }
                }
                catch { }
            }
            return BuildOutputName(file, Messages.rx());
        }

        /// <summary>
        /// Walks JPEG markers one by one, reading each segment's payload into the shared
        /// GetBuffer() array and collecting tags into the returned list. jpegLength counts every
        /// byte consumed and becomes the image length. The other ref parameters report what was
        /// seen. Every exception is caught and logged, and the tags gathered so far are still
        /// returned.
        /// </summary>
        private List<TiffImageCarver.ExifTag> ReadSegments(Stream fileStream, ref Image thumbnail, bool searchForThumbnail, ref int jpegLength, ref List<AppSegment> mpfOffsetTable, bool stopAfterFirstApp0, PropertyWriter propertyList, ref bool isMisoriented, ref bool isProcessed, ref int mozJpegAdjustment, int depth = 0)
        {
            string xmpstring = null;
            // The outputs are reset first, so values passed in by the caller never leak into the
            // result.
            isProcessed = false;
            isMisoriented = false;
            jpegLength = 0;
            byte anotherbyte, secbyte;
            ushort segment_length;
            List<TiffImageCarver.ExifTag> dateProperties = new List<TiffImageCarver.ExifTag>();

            try
            {
                // Consumes the first two bytes. jpegLength tracks the stream position from here
                // on, counting the prefix when there is one.
                fileStream.ReadExactly(GetBuffer(), 0, 2);
                jpegLength += 2;

                //some files carry a 70-byte header before the JPEG data
                if (GetBuffer()[0] == 0x07 && GetBuffer()[1] == 0x20)
                {
                    // 2 bytes already read plus the 68 below make up the 70-byte prefix. Decode
                    // uses this value to skip the prefix when it builds the bitmap.
                    mozJpegAdjustment = 70;

                    fileStream.ReadExactly(GetBuffer(), 0, 68);
                    jpegLength += 68;

                    //read the next two bytes, it should be 0xFFD8 now
                    fileStream.ReadExactly(GetBuffer(), 0, 2);
                    jpegLength += 2;
                }
                anotherbyte = GetBuffer()[0];
                secbyte = GetBuffer()[1];
                // Returns the empty list when the opening bytes fail this marker check.
                if (anotherbyte != 0xFF && secbyte != 0xD8)
                {
                    return dateProperties;
                }

                bool isProgressive = false;
                int unsuccessfulReadCount;

                // Each pass of the outer loop handles one marker: find 0xFF, read the marker code,
                // then either stop, skip it or read its payload.
                while (true)
                {
                    unsuccessfulReadCount = 0;
                    int pausedStartsCount = 0;
                    while (true)
                    {
                        // ReadByte returns -1 at end of stream, and the cast turns that into 0xFF.
                        // At end of stream, it is the counters below that stop the walk.
                        anotherbyte = (byte)fileStream.ReadByte();
                        jpegLength += 1;
                        unsuccessfulReadCount++;

                        if (anotherbyte == 0xFF)
                        {
                            break;
                        }
                        else if (anotherbyte == 0)
                        {
                            // Counts consecutive zero bytes. A nonzero byte other than 0xFF resets
                            // the count.
                            pausedStartsCount++;
                        }
                        else
                        {
                            pausedStartsCount = 0;
                        }

                        // Reading more than 100000000 bytes in total ends the walk, and the same
                        // limit appears in every length helper below.
                        if (jpegLength > 100000000)
                        {
                            // then the file is definitely corrupt
                            EndianConverter.Log(Messages.rY());
                            return dateProperties;
                        }

                        // After the first start-of-scan, up to 1048576 bytes of entropy data may
                        // pass between markers, as long as no more than 65536 zeros occur in a
                        // row. Before it, 65536 bytes without a marker is the limit.
                        if ((isProgressive ? (unsuccessfulReadCount > 1048576 || pausedStartsCount > 65536) : unsuccessfulReadCount > 65536))
                        {
                            //We're not finding it, let's break
                            EndianConverter.Log(Messages.ry());
                            return dateProperties;
                        }
                    }
                    unsuccessfulReadCount = 0;
                    // skip any paddings of 0xFF bytes
                    if (!isProgressive)
                    {
                        // Consumes any run of fill bytes so that secbyte becomes the real marker
                        // code. The same 65536 and 100000000 limits apply.
                        do
                        {
                            secbyte = (byte)fileStream.ReadByte();
                            jpegLength += 1;
                            unsuccessfulReadCount++;

                            if (secbyte != 0xFF)
                            {
                                break;
                            }

                            if (jpegLength > 100000000)
                            {
                                // then the file is definitely corrupt
                                EndianConverter.Log(Messages.rY());
                                return dateProperties;
                            }

                            if (unsuccessfulReadCount > 65536)
                            {
                                //We're not finding it, let's break
                                EndianConverter.Log(Messages.ry());
                                return dateProperties;
                            }
                        } while (secbyte == 0xFF);
                    }
                    else // progressive stuffs
                    {
                        // In header-only mode, the first marker seen after a start-of-scan ends
                        // the walk.
                        if (stopAfterFirstApp0)
                        {
                            return dateProperties;
                        }

                        secbyte = (byte)fileStream.ReadByte();
                        jpegLength += 1;

                        //start of another image inside the scan data, so the current one ends before this marker
                        if (secbyte == 0xD8)
                        {
                            // Another start-of-image marker inside scan data means a new image
                            // starts here. Subtracting the 2 bytes of FF D8 makes the length end
                            // just before it.
                            jpegLength -= 2;
                            return dateProperties;
                        }
                        // skip padding blocks of data all 0's
                        else if (secbyte == 0)
                        {
                            // FF 00 is a stuffed data byte inside scan data, not a marker, so
                            // scanning resumes.
                            continue;
                        }
                        //if we encounter this and it isn't the end of the file that is a very bad sign.
                        else if (secbyte < 0xC0 || secbyte == 0xFF)
                        {
                            // Inside scan data, a code below 0xC0 or a second 0xFF is treated as
                            // corruption, and the walk returns without setting isProcessed.
                            EndianConverter.Log(Messages.rZ());
                            return dateProperties;
                        }
                    }

                    // Reaching the end-of-image marker is the only path that sets isProcessed and
                    // goes on to the length discovery after the loop.
                    if (secbyte == 0xD9)
                    {
                        //EOI means we're done.
                        isProcessed = true;
                        break;
                    }
                    //other values < 0xC0 are not valid
                    else if (secbyte < 0xC0)
                    {
                        EndianConverter.Log(Messages.rz());
                        return dateProperties;
                    }

                    //start of scan: the data that follows is entropy-coded
                    if (secbyte == 0xDA)
                    {
                        // isProgressive is never cleared. Once any start-of-scan is seen, every
                        // later marker is handled by the scan-data branch above.
                        isProgressive = true;
                    }

                    // Restart markers D0–D7 have no length field, so the loop moves on to the next
                    // marker without reading one.
                    if (secbyte == 0x01 || (secbyte >= 0xD0 && secbyte <= 0xD7))
                    {
                        continue;
                    }


                    fileStream.ReadExactly(GetBuffer(), 0, 2);
                    segment_length = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 0));
                    jpegLength += 2;
                    segment_length -= 2;   //length bytes

                    if (segment_length != 0)
                    {
                        // The subtraction is unsigned. A stored length of 0 or 1 wraps to 65534 or
                        // 65535, and this check rejects it, while a stored 2 gives 0 and no
                        // payload is read.
                        if (segment_length > 65533)
                        {
                            EndianConverter.Log(Messages.SA());
                            return dateProperties;
                        }
                        // The payload overwrites GetBuffer() from index 0. All the branches below
                        // read fields at fixed offsets in that buffer.
                        fileStream.ReadExactly(GetBuffer(), 0, segment_length);
                        jpegLength += segment_length;
                        if (secbyte == 0xE0)
                        {
                            //if JFIF exists
                            if (GetBuffer()[0] == 0x4A && GetBuffer()[1] == 0x46 && GetBuffer()[2] == 0x49 && GetBuffer()[3] == 0x46)
                            {
                                try
                                {
                                    // Bytes 5 and 6 after the identifier are the two version
                                    // numbers, joined by the gx() separator.
                                    propertyList?.Add(Messages.Sa(), GetBuffer()[5].ToString() + Messages.gx() + GetBuffer()[6].ToString());

                                    // Bytes 8–11 hold two big-endian 16-bit values. They are
                                    // reported as columns and rows, with a unit suffix chosen by
                                    // byte 7.
                                    int columns = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 8));
                                    int rows = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 10));

                                    // Unit byte 0 selects aC(), 1 selects SC(), and any other
                                    // value selects Sb(). The same choice is repeated for rows.
                                    propertyList?.Add(Messages.SB(), columns.ToString() + Messages.bA() + ((GetBuffer()[7] == 0) ? Messages.aC() : ((GetBuffer()[7] == 1) ? Messages.SC() : Messages.Sb())));
                                    propertyList?.Add(Messages.Sc(), rows.ToString() + Messages.bA() + ((GetBuffer()[7] == 0) ? Messages.aC() : ((GetBuffer()[7] == 1) ? Messages.SC() : Messages.Sb())));
                                    // Bytes 12 and 13 are reported only when byte 12 is nonzero.
                                    if (GetBuffer()[12] > 0)
                                    {
                                        propertyList?.Add(Messages.SD(), GetBuffer()[12].ToString() + Messages.Sd() + GetBuffer()[13].ToString());
                                    }

                                    continue;
                                }
                                catch (Exception E)
                                {
                                    EndianConverter.Log(Messages.SE() + E.Message);
                                    continue;
                                }
                            }
                            else if (GetBuffer()[0] == 0x4D && GetBuffer()[1] == 0x4D)
                            {
                                //big-endian data, skip it
                            }
                            else if (GetBuffer()[0] == 0x49 && GetBuffer()[1] == 0x49)
                            {
                                //little-endian data, ignore it
                                continue;
                            }
                        }
                        else if (secbyte == 0xE1)
                        {
                            if (GetBuffer()[0] == 0x45 && GetBuffer()[1] == 0x78 && GetBuffer()[2] == 0x69 && GetBuffer()[3] == 0x66)
                            {
                                // Bytes 6 and 7 must be a TIFF byte-order mark. The TIFF structure
                                // starts there, so it is copied out without the first 6 bytes.
                                if ((GetBuffer()[6] == 0x4D && GetBuffer()[7] == 0x4D) || (GetBuffer()[6] == 0x49 && GetBuffer()[7] == 0x49))
                                {
                                    //parse the EXIF block right away.
                                    using (MemoryStream exifstream = new())
                                    {
                                        exifstream.Write(GetBuffer(), 6, segment_length - 6);
                                        exifstream.Seek(0, SeekOrigin.Begin);

                                        TiffImageCarver findProperties = new();
                                        long tiffOffset = 0;
                                        bool extraTest = false;
                                        try
                                        {
                                            // Parent tag 0 marks these as top-level EXIF tags.
                                            // Tags are appended to the shared list, so later
                                            // segments add to it.
                                            findProperties.ReadIfds(exifstream, 0, ref dateProperties, ref tiffOffset, ref extraTest);
                                        }
                                        catch (Exception)
                                        {
                                            EndianConverter.Log(Messages.Se());
                                        }
                                    }

                                    // Without a thumbnail request, the walk moves on to the next
                                    // marker as soon as the tags are read.
                                    if (!searchForThumbnail)
                                    {
                                        continue;
                                    }

                                    try
                                    {
                                        // Tags 513 and 514 give the thumbnail's offset and length
                                        // relative to the TIFF header. Find returns the first
                                        // match anywhere in the list collected so far.
                                        TiffImageCarver.ExifTag thumbnailOffset = dateProperties.Find(delegate (TiffImageCarver.ExifTag rec) { return rec.Tag == 513; });
                                        TiffImageCarver.ExifTag thumbnailLength = dateProperties.Find(delegate (TiffImageCarver.ExifTag rec) { return rec.Tag == 514; });

                                        if (thumbnailOffset != null && thumbnailLength != null)
                                        {
                                            // add 6 to include the header that was skipped
                                            int tOffset = Convert.ToInt32(thumbnailOffset.Value);
                                            int tLength = Convert.ToInt32(thumbnailLength.Value);

                                            // The thumbnail must lie inside the copied TIFF data.
                                            // For example, segment_length 20000, tOffset 8000 and
                                            // tLength 5000 give 13000 ≤ 19994, so it is accepted.
                                            if ((tOffset + tLength) <= (segment_length - 6))
                                            {
                                                // then construct a memory stream with the thumbnail data, and create an image
                                                using (MemoryStream thumbnailstream = new())
                                                {
                                                    // The buffer index is 6 + tOffset because the buffer
                                                    // still contains the 6 bytes that come before the
                                                    // TIFF header.
                                                    thumbnailstream.Write(GetBuffer(), 6 + tOffset, tLength);
                                                    thumbnailstream.Seek(0, SeekOrigin.Begin);
                                                    thumbnail = new Bitmap(thumbnailstream);
                                                }
                                            }
                                        }
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        EndianConverter.Log(Messages.SF());
                                        continue;
                                    }

                                }
                            }
                            // Reached only by APP1 payloads that the EXIF branch did not finish
                            // with a continue. The text after the signature is kept as XMP.
                            if (segment_length > XmpSignature.Length && GetBuffer().AsSpan(0, XmpSignature.Length).SequenceEqual(XmpSignature))
                            {
                                // A later matching segment replaces an earlier one, so only the
                                // last one is searched for length hints.
                                xmpstring = System.Text.Encoding.UTF8.GetString(GetBuffer(), XmpSignature.Length, segment_length - XmpSignature.Length);
                            }
                        }
                        //look for mpf marker along the filechain
                        else if (secbyte == 0xE2 && GetBuffer()[0] == 0x4D && GetBuffer()[1] == 0x50 && GetBuffer()[2] == 0x46 && GetBuffer()[3] == 0x00)
                        {
                            // Bytes 4 and 5 must be a byte-order mark. The MPF data is parsed like
                            // TIFF from there.
                            if ((GetBuffer()[4] == 0x4D && GetBuffer()[5] == 0x4D) || (GetBuffer()[4] == 0x49 && GetBuffer()[5] == 0x49))
                            {
                                bool isLittleEndian = false;

                                //parse the MPF block right away.
                                using (MemoryStream mpfstream = new())
                                {
                                    mpfstream.Write(GetBuffer(), 4, segment_length - 4);
                                    mpfstream.Seek(0, SeekOrigin.Begin);

                                    TiffImageCarver findProperties = new();
                                    long tiffOffset = 0;
                                    try
                                    {
                                        // Parent tag 4660 keeps MPF tags separate from EXIF tags
                                        // that share the same numbers. isLittleEndian receives the
                                        // byte order found in the header.
                                        findProperties.ReadIfds(mpfstream, 4660, ref dateProperties, ref tiffOffset, ref isLittleEndian);
                                    }
                                    catch (Exception)
                                    {
                                        EndianConverter.Log(Messages.Sf());
                                    }
                                }

                                int appendCount = 0;
                                // Tag 45057 supplies how many 16-byte entries to read. If it is
                                // missing or unparsable, appendCount stays 0.
                                var numberOfImages = dateProperties.Find(delegate (TiffImageCarver.ExifTag rec) { return (rec.Tag == 45057 && rec.ParentTag == 4660); });

                                if (numberOfImages != null)
                                {
                                    try
                                    {
                                        appendCount = Convert.ToInt32(numberOfImages.Value);
                                    }
                                    catch (Exception)
                                    {
                                        EndianConverter.Log(Messages.SG());
                                    }
                                }



                                var offsetLocation = dateProperties.Find(delegate (TiffImageCarver.ExifTag rec) { return (rec.Tag == 45058 && rec.ParentTag == 4660); });
                                if (offsetLocation == null)
                                {
                                    continue;   //no offsets!?  Must be a corrupt MPF file
                                }

                                if (offsetLocation.RawData == null)
                                {
                                    continue;   //no offset data
                                }

                                // The entry data must hold at least appendCount × 16 bytes. For
                                // example, 2 entries need 32 bytes.
                                if (offsetLocation.RawData.Length < (appendCount * 16))
                                {
                                    //corrupt mpf file!  Its OK, we just avoid carving more.
                                    continue;
                                }

                                for (int i = 0; i < appendCount; i++)
                                {
                                    AppSegment myOffset = new(offsetLocation.RawData, i * 16, isLittleEndian);
                                    // MPF offsets count from the MPF header. After the payload is
                                    // read, the payload starts at Position − segment_length and
                                    // the header 4 bytes later. For example, a payload starting at
                                    // 100 and an entry offset of 5000 give 5104.
                                    myOffset.DataOffset += (int)(fileStream.Position - segment_length + 4);
                                    mpfOffsetTable.Add(myOffset);
                                }
                                //fix the first offset to be the main image spot.
                                mpfOffsetTable[0].DataOffset = 0;

                                //nice way to tell if we have more than one image, that happens to work in some test cases i've run.
                                if (mpfOffsetTable.Count > 1)
                                {
                                    foreach (AppSegment imageInfo in mpfOffsetTable)
                                    {
                                        // One entry of Kind 131074 in a table of more than one
                                        // entry is enough to flag the image. Decode joins such
                                        // entries.
                                        if (imageInfo.Kind == 131074)
                                        {
                                            isMisoriented = true;
                                            break;
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                        //Ducky segment
                        else if (secbyte == 0xEC && GetBuffer()[0] == 0x44 && GetBuffer()[1] == 0x75 && GetBuffer()[2] == 0x63 && GetBuffer()[3] == 0x6B)
                        {
                            // Ducky records start 5 bytes into the payload. Each record is a
                            // big-endian tag, a big-endian length and then that many data bytes.
                            int duckyOffset = 5;
                            try
                            {
                                while (duckyOffset < segment_length)
                                {
                                    int duckyTag = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), duckyOffset));
                                    duckyOffset += 2;
                                    int duckyLength = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), duckyOffset));
                                    duckyOffset += 2;

                                    // Records of 4096 bytes or more are not reported, but the
                                    // offset still moves past them.
                                    if (duckyLength < 4096)
                                    {
                                        if (duckyTag == 1)
                                        {
                                            // Tag 1 is reported as a big-endian 32-bit number.
                                            // Tags 2 and 3 are decoded as UTF-8 text of the
                                            // record's length.
                                            propertyList?.Add(Messages.Sg(), EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), duckyOffset)).ToString());
                                        }
                                        else if (duckyTag == 2)
                                        {
                                            propertyList?.Add(Messages.SH(), System.Text.Encoding.UTF8.GetString(GetBuffer(), duckyOffset, duckyLength));
                                        }
                                        else if (duckyTag == 3)
                                        {
                                            propertyList?.Add(Messages.Sh(), System.Text.Encoding.UTF8.GetString(GetBuffer(), duckyOffset, duckyLength));
                                        }
                                    }
                                    // A record that claims more bytes than remain makes the next
                                    // read throw. The catch logs it and moves on to the next
                                    // marker.
                                    duckyOffset += duckyLength;
                                }
                                continue;
                            }
                            catch (Exception E)
                            {
                                EndianConverter.Log(Messages.SI() + E.Message);
                                continue;
                            }
                        }
                        //Photoshop irb data (To record if a image file was saved in PS)
                        else if (secbyte == 0xED)
                        {
                            if (GetBuffer()[0] == 0x50 && GetBuffer()[1] == 0x68 && GetBuffer()[2] == 0x6F && GetBuffer()[3] == 0x74)
                            {
                                // Resource blocks start 14 bytes into the payload, after the
                                // identifier string. Each block holds a 4-byte type, a 2-byte ID,
                                // a padded name and a length-prefixed data area.
                                int irbOffset = 14;
                                try
                                {
                                    //while there is data remaining...
                                    while (irbOffset < segment_length)
                                    {
                                        //see what 4 bytes are there to see if they indicate the OSType
                                        string OSType = System.Text.Encoding.ASCII.GetString(GetBuffer(), irbOffset, 4);
                                        irbOffset += 4;
                                        //stop when the 4 bytes are not one of the expected signatures
                                        if (OSType != Messages.Si() && OSType != Messages.SJ() && OSType != Messages.Sj())
                                        {
                                            // An unknown type ends the scan of this segment, and
                                            // blocks after it are not read.
                                            break;
                                        }
                                        //read the 2 bytes that follow to define ID
                                        int ID = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), irbOffset));
                                        irbOffset += 2;
                                        //read the byte that holds the length of the name parameter
                                        int stringLength = GetBuffer()[irbOffset++];
                                        irbOffset += stringLength;
                                        // The length byte plus the name is padded to an even size.
                                        // A name of length 0 takes 2 bytes in total; a name of
                                        // length 3 takes 4 bytes with no pad.
                                        irbOffset += (stringLength + 1) % 2;

                                        // A stored size of 2^31 or more becomes negative in the
                                        // cast, and the check below stops on it.
                                        int dataLength = (int)EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), irbOffset));
                                        irbOffset += 4;

                                        if (dataLength < 0)
                                        {
                                            break;
                                        }

                                        //data found. Record its ID under the OSType
                                        propertyList?.Add(OSType + Messages.SK(), ID.ToString());

                                        irbOffset += dataLength;
                                        // The data area is padded to an even size as well. For
                                        // example, 7 data bytes advance the offset by 8.
                                        irbOffset += dataLength % 2;
                                    }
                                    continue;
                                }
                                catch (Exception E)
                                {
                                    EndianConverter.Log(Messages.Sk() + E.Message);
                                    continue;
                                }
                            }
                        }
                        //comment segment
                        else if (secbyte == 0xFE)
                        {
                            if (segment_length > 0)
                            {
                                // Comments of 1000 bytes or more are treated as corrupt and are
                                // not reported.
                                if (segment_length < 1000) //no way we'd have a comment that long. corrupt data
                                {
                                    //Some simple ASCII formatting for a possible comment string.
                                    try
                                    {
                                        propertyList?.Add(Messages.RB(), EndianConverter.Ascii.GetString(GetBuffer(), 0, (int)segment_length));
                                    }
                                    catch (Exception E)
                                    {
                                        EndianConverter.Log(Messages.SL() + E.Message);
                                    }
                                }
                            }
                        }
                    }
                }

                // With an MPF table, the image extends to the end of its last entry. That value
                // replaces the byte count walked so far.
                if (mpfOffsetTable.Count > 0)
                {
                    // For example, a last entry at DataOffset 2000000 with DataLength 500000 gives
                    // jpegLength 2500000.
                    jpegLength = mpfOffsetTable[mpfOffsetTable.Count - 1].DataOffset + mpfOffsetTable[mpfOffsetTable.Count - 1].DataLength;
                }

                // Length discovery runs only for full walks. Header-only callers keep the counted
                // length.
                if (!stopAfterFirstApp0)
                {
                    //let's first adjust the file length so at least we have something
                    bool makeSureItsWebp = dateProperties.Find(delegate (TiffImageCarver.ExifTag rec) { return (rec.Tag == 270); })?.Value.Trim().EndsWith(Messages.rw(), StringComparison.OrdinalIgnoreCase) ?? false;
                    // The WebP probe runs only when tag 270 ends with the same suffix that
                    // Identify uses for descriptor 3.
                    jpegLength = (int)DiscoverLength(fileStream, jpegLength, xmpstring, makeSureItsWebp, depth);
                }
            }
            catch (Exception E)
            {
                // Any read failure ends the walk here. jpegLength keeps the count reached so far,
                // and the tags already collected are returned.
                EndianConverter.Log(Messages.qB() + Descriptors()[0].Name() + Messages.qb() + E.Message);
            }
            return dateProperties;
        }

        /// <summary>
        /// Starts at the end of the image, steps over APPn segments placed after it, then tries the
        /// detectors in order. The trailer directory comes first, then the XMP-declared length,
        /// then the WebP chunk, then a sector-aligned attached JPEG. A result is kept only if it
        /// lies after offset and within 100000000 bytes; otherwise offset is returned.
        /// </summary>
        private long DiscoverLength(Stream fileStream, long offset, string xmp, bool searchWebPRiffChunk, int depth)
        {
            offset = SkipTrailingAppSegments(fileStream, offset);
            long length = FindTrailerLength(fileStream, offset);
            if (length < 0 && xmp != null)
            {
                length = FindLengthInXmp(fileStream, offset, xmp);
            }

            //check for webp and see if we have the RIFF chunk
            if (length < 0 && searchWebPRiffChunk)
            {
                length = FindWebPRiffChunk(fileStream, offset);
            }

            // Limits nesting: a top-level walk at depth 0 may parse an attachment at depth 1,
            // which may parse one at depth 2, and no deeper.
            if (length < 0 && depth < 2)
            {
                length = FindTrailingMediaTail(fileStream, offset, depth);
            }
            if (length <= offset || length > 100000000)
            {
                return offset;
            }

            return length;
        }

        /// <summary>
        /// Reads up to count bytes at an absolute position. Near the end of the stream it returns a
        /// shorter array instead of throwing, so callers check the Length.
        /// </summary>
        private static byte[] ReadAt(Stream fileStream, long offset, int count)
        {
            byte[] data = new byte[count];
            fileStream.Seek(offset, SeekOrigin.Begin);
            int read = fileStream.ReadAtLeast(data, count, false);
            return read == count ? data : data[..read];
        }

        /// <summary>
        /// True only if every byte is in the printable ASCII range 0x20–0x7E. An empty span counts
        /// as printable.
        /// </summary>
        private static bool IsPrintable(ReadOnlySpan<byte> ascii4)
        {
            foreach (byte b in ascii4)
            {
                if (b < 0x20 || b > 0x7E) return false;
            }
            return true;
        }

        /// <summary>
        /// Scans forward in 65536-byte windows and returns the absolute position of the first
        /// match. Returns -1 at end of data or once the start passes 100000000.
        /// </summary>
        private static long FindPattern(Stream fileStream, long offset, byte[] needle)
        {
            const int chunkSize = 65536;
            byte[] buffer = new byte[chunkSize];
            while (offset < 100000000)
            {
                fileStream.Seek(offset, SeekOrigin.Begin);
                int n = fileStream.ReadAtLeast(buffer, buffer.Length, false);
                int index = buffer.AsSpan(0, n).IndexOf(needle);
                if (index >= 0)
                {
                    return offset + index;
                }
                if (n < buffer.Length)
                {
                    return -1;
                }
                // Consecutive windows overlap by needle.Length − 1 bytes, so a match that crosses
                // a window edge is still found. For example, with a 4-byte needle the next window
                // starts at 65533.
                offset += n - needle.Length + 1;
            }
            return -1;
        }

        // Skips any APPn segments that follow the end of the image.
        private static long SkipTrailingAppSegments(Stream fileStream, long offset)
        {
            // Each candidate must start with FF E0–FF EF and have a big-endian length of at least
            // 6, followed by 4 printable identifier bytes. After the first segment, a bare length
            // of 2 (an empty segment) is also accepted.
            bool first = true;
            while (offset < 100000000)
            {
                byte[] hdr = ReadAt(fileStream, offset, 8);
                if (hdr.Length < 8 || hdr[0] != 0xFF || hdr[1] < 0xE0 || hdr[1] > 0xEF)
                {
                    break;
                }
                int length = ((hdr[2] << 8) | hdr[3]);
                // For example, FF E1 00 10 followed by four printable bytes is accepted and moves
                // the offset by 2 + 16 = 18.
                if ((length < 6 || !IsPrintable(hdr.AsSpan(4, 4))) && (first || length != 2))
                {
                    break;
                }
                offset += 2 + length;
                first = false;
            }
            return offset;
        }

        // Looks for a data directory appended after the image whose entries reach back to the offset;
        // returns the end of its closing signature.
        private static long FindTrailerLength(Stream fileStream, long offset)
        {
            // The data at offset must begin with two zero bytes and a little-endian int32 between
            // 1 and 64. That many bytes after the 8-byte header must be printable.
            byte[] header = ReadAt(fileStream, offset, 8);
            if (header.Length < 8 || header[0] != 0x00 || header[1] != 0x00)
            {
                return -1;
            }

            int sep = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            if (sep < 1 || sep > 64 || !IsPrintable(ReadAt(fileStream, offset + 8, sep)))
            {
                return -1;
            }

            // Each footer occurrence is a candidate end. The directory is found by working
            // backwards from it.
            long nextChunk = FindPattern(fileStream, offset, TrailerFooterSignature);
            while (nextChunk >= 0)
            {
                int chunkLength = BinaryPrimitives.ReadInt32LittleEndian(ReadAt(fileStream, nextChunk - 4, 4));
                // The 4 bytes just before the footer give the directory's length, so the directory
                // starts that far before them.
                long chunkStart = nextChunk - 4 - chunkLength;
                if (chunkLength >= 24 && chunkLength <= 65536 && chunkStart >= offset)
                {
                    byte[] chunk = ReadAt(fileStream, chunkStart, chunkLength);
                    int entries = BinaryPrimitives.ReadInt32LittleEndian(chunk.AsSpan(8));
                    // The directory must begin with the header signature and measure exactly 12
                    // bytes plus 12 per entry. For example, 3 entries need 48 bytes. The product
                    // is computed in long so it cannot overflow.
                    if (chunk.AsSpan(0, 4).SequenceEqual(TrailerHeaderSignature) && 12L + 12L * entries == chunkLength)
                    {
                        long dataEnd = 0;
                        for (int i = 0; i < entries; i++)
                        {
                            // Takes the largest unsigned 32-bit value found at byte 4 of each
                            // 12-byte entry.
                            dataEnd = Math.Max(dataEnd, BinaryPrimitives.ReadUInt32LittleEndian(chunk.AsSpan(12 + 12 * i + 4)));
                        }
                        // The directory must reach back exactly to offset. For example, chunkStart
                        // 5000 with a largest value of 4000 matches offset 1000, and the result is
                        // the end of the footer.
                        if (chunkStart - dataEnd == offset)
                        {
                            return nextChunk + TrailerFooterSignature.Length;
                        }
                    }
                }
                // A candidate that fails is skipped, and the search resumes one byte after it.
                nextChunk = FindPattern(fileStream, nextChunk + 1, TrailerFooterSignature);
            }
            return -1;
        }

        /// <summary>
        /// Gets a total length of appended data from the XMP text, then confirms it by finding an
        /// ftyp box shortly after offset. Returns -1 if either step fails.
        /// </summary>
        private static long FindLengthInXmp(Stream fileStream, long offset, string xmp)
        {
            long fileLength = 0;
            Match match = Regex.Match(xmp, Messages.Sl());
            if (match.Success)
            {
                fileLength = long.Parse(match.Groups[1].Value);
            }
            else
            {
                bool isMotionPhoto = false;
                // The boxes are visited in order. Once one matches Sm(), the length captured from
                // it and from every later box is added up.
                foreach (Match box in Regex.Matches(xmp, Messages.SM()))
                {
                    isMotionPhoto |= Regex.IsMatch(box.Value, Messages.Sm());
                    Match length = Regex.Match(box.Value, Messages.SN());
                    if (isMotionPhoto && length.Success)
                    {
                        fileLength += long.Parse(length.Groups[1].Value);
                    }
                }
            }

            // Zero, negative or over-limit totals are rejected before any data is read.
            if (fileLength <= 0 || fileLength > 100000000)
            {
                return -1;
            }

            //look for the ftyp box of the appended video
            byte[] data = ReadAt(fileStream, offset, 65536 + 12);
            // Searches up to 65548 bytes after offset for a box header. Each candidate needs 12
            // bytes: size, type and a 4-byte printable brand.
            for (int i = 0; i + 12 <= data.Length; i++)
            {
                if (data[i + 4] == (byte)'f' && data[i + 5] == (byte)'t' && data[i + 6] == (byte)'y' && data[i + 7] == (byte)'p'
                    && IsPrintable(data.AsSpan(i + 8, 4)))
                {
                    uint boxSize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i));
                    // The big-endian box size must be between 16 and 4096 and smaller than the
                    // declared total.
                    if (boxSize >= 16 && boxSize <= 4096 && (long)boxSize < fileLength)
                    {
                        // The declared length counts from the box header. For example, offset
                        // 3000000, i = 0 and fileLength 2000000 give 5000000.
                        return offset + i + fileLength;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the WebP signature after offset and checks the little-endian size stored 8 bytes
        /// before it. The size must reach exactly from offset to the end of the signature. Returns
        /// -1 if no occurrence fits.
        /// </summary>
        private static long FindWebPRiffChunk(Stream fileStream, long offset)
        {
            long riffSizePosition = FindPattern(fileStream, offset, WebPSignature);
            while (riffSizePosition >= 0)
            {
                long webpTag = riffSizePosition + WebPSignature.Length;
                long riffChunkStart = riffSizePosition - 8;
                if (riffChunkStart >= offset)
                {
                    uint riffSize = BinaryPrimitives.ReadUInt32LittleEndian(ReadAt(fileStream, riffSizePosition - 8, 4));
                    // For example, if the signature ends at 10500 and the stored size is 500, then
                    // 10500 − 500 = 10000, which matches offset 10000.
                    if (webpTag - riffSize == offset)
                    {
                        return webpTag;
                    }
                }
                // A non-matching hit is skipped, and the search resumes one byte later.
                riffSizePosition = FindPattern(fileStream, riffSizePosition + 1, WebPSignature);
            }
            return -1;
        }

        /// <summary>
        /// Looks in the first 515 bytes after offset for FF D8 FF at a 512-aligned absolute
        /// position. It parses that data as a JPEG of its own and returns where that JPEG ends, or
        /// -1.
        /// </summary>
        private long FindTrailingMediaTail(Stream fileStream, long offset, int depth)
        {
            int searchLength = 512 + JpegSignature.Length;
            byte[] header = ReadAt(fileStream, offset, searchLength);
            int attachmentOffset = header.AsSpan().IndexOf(JpegSignature);
            long jpegHeaderOffset = offset + attachmentOffset;
            // The candidate's position must be a multiple of 512. That position is
            // jpegHeaderOffset plus the value from OuterStart() of a SubStream, and 0 for any other stream.
            // The search covers 512 bytes plus the signature length, so a match that starts at
            // byte 512 still fits in the window.
            if (attachmentOffset < 0 || (((fileStream as SubStream)?.OuterStart() ?? 0) + jpegHeaderOffset) % 512 != 0)
            {
                return -1;
            }
            // the embedded image is a real sector-aligned JPEG attachment, so use it as its own image data stream
            using SubStream attachmentStream = new SubStream(fileStream, jpegHeaderOffset, null);
            // Fresh locals keep the nested walk's outputs apart from those of the walk that called
            // this method.
            Image image = null;
            int attachmentLength = 0;
            List<AppSegment> mpfOffsetTable = new();
            bool isMisoriented = false;
            bool isProcessed = false;
            int mozJpegAdjustment = 0;
            // A null property list means nothing from the attachment is reported. depth + 1 stops
            // DiscoverLength from nesting again past depth 2.
            ReadSegments(attachmentStream, ref image, false, ref attachmentLength, ref mpfOffsetTable, false, null, ref isMisoriented, ref isProcessed, ref mozJpegAdjustment, depth + 1);
            // Only an attachment that reached its own end-of-image marker counts. Its length
            // includes any trailer found for it at the deeper level.
            return isProcessed ? jpegHeaderOffset + attachmentLength : -1;
        }
    }
}
