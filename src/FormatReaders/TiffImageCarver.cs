/*
 * Recognizes TIFF-structured image files on a scanned disk, picks a descriptor variant for each,
 * measures how many bytes each spans, and extracts tag metadata and a preview image. Identify
 * checks the byte-order header and marker bytes in the leading bytes, and for one variant it reads
 * the tag tree through a SourceStream to refine the choice. ReadIfds parses the header and walks
 * the chain of IFDs through ReadIfd. ReadIfd recurses into sub-IFD and maker-note directories,
 * stores each tag as text in an ExifTag, and grows a shared size to the farthest byte that any
 * directory, value, strip, tile or referenced block reaches. Decode and Recover both start from
 * that walk: Decode fills the property list and builds an image from the embedded thumbnail or the
 * full file, while Recover stores the measured size, adjusts the descriptor and calls ApplyTags.
 * Descriptor indices used throughout depend on the order in which the constructor adds them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
using TalnoBex.ImageFormats;
using FileFormats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
    /// <summary>
    /// Serves the TIFF family for the carving framework by overriding Identify, Decode, Recover and
    /// GetOutputName. Every helper reads into the same buffer from GetBuffer, so its contents are
    /// only valid until the next read, and that includes reads made by nested ReadIfd calls.
    /// </summary>
    public class TiffImageCarver : FormatHandler
    {
        /// <summary>
        /// Byte size of one value of each TIFF field type, indexed by the entry's type code: 1
        /// byte, 2 ASCII, 3 short, 4 long, 5 rational, 6 signed byte, 7 undefined, 8 signed short,
        /// 9 signed long, 10 signed rational, 11 float, 12 double. Index 0 has size 0. ReadIfd
        /// drops entries whose type is 13 or more, so every later lookup stays inside this table.
        /// </summary>
        private readonly int[] typeSizes = new int[]
        {
            0,
            1,
            1,
            2,
            4,
            8,
            1,
            1,
            2,
            4,
            8,
            4,
            8
        };

        /// <summary>
        /// Registers thirteen picture descriptors in a fixed order. Identify and Recover pick them
        /// by index, 0 to 12, so inserting or reordering entries changes which variant every file
        /// is assigned. All of them share Messages.LF() as the first text and differ in the second.
        /// </summary>
        public TiffImageCarver() : base()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.Vu()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.VV()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.Vv()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.VW()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.Vw()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.VX()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.Vx()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.VY()));
            // Index 8 is the only descriptor created with false as the third argument. Identify
            // selects it for one two-byte code after the little-endian mark, and Recover then sets
            // the measured size to zero for it.
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, false, Messages.LF(), Messages.Vy()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.VZ()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.Vz()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.vA()));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.va()));
        }

        /// <summary>
        /// Chooses a descriptor from the leading bytes, or returns null when they match no known
        /// layout. A full TIFF header leads into a series of marker tests that run in order, so the
        /// first match wins. A bare little-endian mark followed by other codes can select index 7
        /// or 8. The array must hold at least 11 bytes for the marker check at bytes 8 to 10.
        /// </summary>
        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            FormatDescriptor descriptor;
            descriptor = null;
            // Matches the TIFF header in either byte order: 49 49 2A 00 is little-endian and 4D 4D
            // 00 2A is big-endian, and both carry the value 42. Because && binds tighter than ||,
            // each four-byte group is tested as a whole.
            if (bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0x0 || bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0x0 && bytes[3] == 0x2A)
            {
                // Bytes 8 to 10, just after the header, are compared with a fixed three-byte
                // marker. A match picks index 1 before any pattern search runs.
                if (bytes[8] == 0x43 && bytes[9] == 0x52 && bytes[10] == 0x2)
                {
                    descriptor = Descriptors()[1];
                }
                else if (EndianConverter.IndexOf(bytes, Messages.vB(), 0, 0) >= 0)
                {
                    // Index 9 is the default when the Messages.vB() pattern appears. It may be
                    // narrowed to index 2 below if the tag tree can be read from disk.
                    descriptor = Descriptors()[9];

                    // Refinement needs the disk. Without a reader, the byte-level result stands.
                    if (reader != null)
                    {
                        try
                        {
                            // ReadIfds reads the header from this stream's starting position and
                            // seeks IFD offsets from its start, so the stream has to begin at the
                            // candidate's header.
                            using (var stream = new SourceStream(reader, offset))
                            {
                                long fileSize;
                                fileSize = 0;
                                var isBigEndian = false;

                                var tagList = new List<ExifTag>();

                                // Walks the whole IFD tree so that the Exif version tag, 36864,
                                // which sits in the Exif sub-IFD, ends up in tagList.
                                ReadIfds(stream, 0, ref tagList, ref fileSize, ref isBigEndian);

                                foreach (ExifTag tag in tagList)
                                {
                                    // ReadIfd stores tag 36864 as plain text made from its four
                                    // ASCII digits. Bytes 0x30 0x32 0x33 0x30 become 0230, which
                                    // converts to 230; that is below 231, so index 2 is picked.
                                    // 0231 gives 231 and keeps index 9. Index 2 is never undone
                                    // once set, so any qualifying tag decides. A non-numeric value
                                    // throws, and the empty catch keeps whatever descriptor was
                                    // set so far.
                                    if (tag.Tag == 36864 && Convert.ToInt32(tag.Value) < 231)
                                    {
                                        descriptor = Descriptors()[2];
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else if (EndianConverter.IndexOf(bytes, Messages.vb(), 0, 0) >= 0)
                {
                    // Each remaining pattern is checked only when the earlier ones are absent, so
                    // a file that contains several markers gets the index of the first one tested.
                    descriptor = Descriptors()[3];
                }
                else if (EndianConverter.IndexOf(bytes, Messages.vC(), 0, 0) >= 0)
                {
                    descriptor = Descriptors()[4];
                }
                else if (EndianConverter.IndexOf(bytes, Messages.vc(), 0, 0) >= 0)
                {
                    descriptor = Descriptors()[5];
                }
                else if (EndianConverter.IndexOf(bytes, Messages.vD(), 0, 0) >= 0)
                {
                    descriptor = Descriptors()[11];
                }
                else if (EndianConverter.IndexOf(bytes, Messages.vd(), 0, 0) >= 0 || EndianConverter.IndexOf(bytes, Messages.vE(), 0, 0) >= 0)
                {
                    // Either of two patterns selects index 12.
                    descriptor = Descriptors()[12];
                }
                else
                {
                    // A valid header with none of the markers falls back to the first registered
                    // descriptor.
                    descriptor = Descriptors()[0];
                }
            }
            else if (bytes[0] == 0x49 && bytes[1] == 0x49)
            {
                // Without the magic 42, only a little-endian mark followed by specific codes is
                // accepted. 0x52 with 0x4F or 0x53 at byte 3 gives index 7, and 0x55 0x00 gives
                // index 8. Any other II prefix leaves the result null.
                if (bytes[2] == 0x52 && (bytes[3] == 0x4F || bytes[3] == 0x53))
                {
                    descriptor = Descriptors()[7];
                }
                else if (bytes[2] == 0x55 && bytes[3] == 0)
                {
                    descriptor = Descriptors()[8];
                }
            }

            // Null means this handler does not claim the bytes.
            return descriptor;
        }

        /// <summary>
        /// Fills properties with every parsed tag and sets image, preferring a quick thumbnail. The
        /// thumbnail is located by tags 513 and 514, the JPEG offset and length. If preferThumbnail
        /// is set and the thumbnail decodes, the method returns early. Otherwise TiffReader decodes
        /// the whole file when it is under 50,000,000 bytes, replacing the thumbnail. Failures in
        /// either decode are swallowed, so image can stay null or keep the thumbnail. status is
        /// always set to Image, and text is not assigned.
        /// </summary>
        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preferThumbnail)
        {
            Bitmap jpegImage;

            // Cleared first so that a failed parse below leaves no image from before the call.
            image = null;
            status = LoadStatus.Image;

            long fileSize;
            fileSize = 0;
            var isBigEndian = false;

            var tagList = new List<ExifTag>();

            // Reads the header from the current position while IFD offsets are sought from the
            // stream start, so the stream is expected at position 0. An exception here is not
            // caught and leaves Decode.
            ReadIfds(stream, 0, ref tagList, ref fileSize, ref isBigEndian);

            foreach (ExifTag tag in tagList)
            {
                // TagName turns the id, the parent and the kind into a display label. properties
                // may be null; metadata is then skipped, but the image is still decoded.
                properties?.Add(TagName(tag.Tag, tag.ParentTag, tag.Kind), tag.Value);
            }

            try
            {
                int thmOffset;
                int thmSize;

                thmOffset = 0;
                thmSize = 0;

                // If several IFDs carry 513 or 514, the last occurrence in tagList wins, and the
                // two values can come from different IFDs.
                foreach (ExifTag tag in tagList)
                {
                    if (tag.Tag == 513)
                    {
                        thmOffset = Convert.ToInt32(tag.Value);
                    }
                    else if (tag.Tag == 514)
                    {
                        thmSize = Convert.ToInt32(tag.Value);
                    }
                }

                // Both values must be positive. A missing tag leaves 0 and skips the thumbnail.
                if (thmOffset > 0 && thmSize > 0)
                {
                    // The thumbnail bytes are copied into memory so that Bitmap gets a stream
                    // holding only those bytes.
                    using (var ms = new MemoryStream())
                    {
                        // thmOffset counts from the stream start, the same way IFD offsets are
                        // read.
                        stream.Seek(thmOffset, SeekOrigin.Begin);
                        EndianConverter.CopyBytes(stream, ms, thmSize);
                        // Rewinds the copy so that Bitmap reads from its first byte.
                        ms.Seek(0, SeekOrigin.Begin);

                        // A block that is not a decodable image throws here, and the catch leaves
                        // image null.
                        jpegImage = new Bitmap(ms);
                        image = jpegImage;
                    }
                }
            }
            catch
            {
            }

            // refuse to get bigger preview from TIFF if we already have jpeg preview

            if (preferThumbnail && image != null)
            {
                return;
            }

            try
            {
                // Files of 50,000,000 bytes or more are not fully decoded; only a thumbnail, if
                // one was found, is shown for them.
                if (stream.Length < 50000000)
                {
                    // TiffReader needs the stream rewound, because the tag walk left it wherever
                    // the last read ended.
                    stream.Seek(0, SeekOrigin.Begin);

                    ImageData imageData = TiffReader.Load(stream);

                    if (imageData != null)
                    {
                        // Width and height are added under the same localized labels that TagName
                        // uses for tags 256 and 257.
                        properties?.Add(Localizer.Translate(Messages.Oo()), imageData.Width.ToString());
                        properties?.Add(Localizer.Translate(Messages.OP()), imageData.Height.ToString());
                        // Replaces the thumbnail when the full decode succeeds. This point is
                        // reached only when preferThumbnail is false or no thumbnail was decoded.
                        image = ImageFactory.FromImageData(imageData);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Measures the file's length into item.Size and refines item.Filter from the tags.
        /// ReadIfds writes the size straight into the item's field through ref. A tag 50706
        /// switches the filter to index 6. Among those items, a tag 271 whose text contains
        /// Messages.ve() switches the filter to index 10. Items on index 8 get size 0. ApplyTags
        /// then copies dimensions and time.
        /// </summary>
        public override void Recover(DiskReader reader, FileItem item)
        {
            var isBigEndian = false;

            var tagList = new List<ExifTag>();

            using (var stream = new SourceStream(reader, item.TotalBytes))
            {
                // No try block surrounds this walk, unlike in Identify, so a read failure
                // propagates to the caller once the using block has disposed the stream.
                ReadIfds(stream, 0, ref tagList, ref item.Size, ref isBigEndian);
            }

            foreach (ExifTag tag in tagList)
            {
                if (tag.Tag == 50706)
                {
                    item.Filter = Descriptors()[6];
                    // One match is enough, so the break stops scanning the rest.
                    break;
                }
            }

            // Runs whenever the filter is index 6 at this point, whether the loop above just set
            // it or it was already set.
            if (item.Filter.Equals(Descriptors()[6]))
            {
                foreach (ExifTag tag in tagList)
                {
                    // Each match assigns index 10 again, so several matching tags give the same
                    // outcome.
                    if (tag.Tag == 271 && tag.Value.Contains(Messages.ve()))
                    {
                        item.Filter = Descriptors()[10];
                    }
                }
            }

            if (item.Filter.Equals(Descriptors()[8]))
            {
                // This variant stores a size of zero instead of the measured extent.
                item.Size = 0;
            }

            // Dimensions and dates are applied after the filter is settled. ApplyTags does not
            // read the filter.
            ApplyTags(item, tagList);
        }

        /// <summary>
        /// Copies tag data onto a view-model item. A FileItem gets the width and height. For any
        /// item with a date tag, the parsed time goes into ModifiedTicks (FileItem only) and a
        /// caption is built from the raw date text. A null list leaves the item untouched.
        /// </summary>
        public static void ApplyTags(DiskViewModel item, List<ExifTag> tagList)
        {
            if (tagList == null)
                return;

            // The width comes from tag 256, or else 40962, and goes into SortOrder2. The height
            // comes from 257, or else 40963, and goes into IconIndex. GetTagInt gives 0 when
            // neither tag is present or numeric.
            if (item is FileItem fileItem)
            {
                // image dimensions

                fileItem.SortOrder2 = GetTagInt(tagList, 256, 40962);
                fileItem.IconIndex = GetTagInt(tagList, 257, 40963);
            }

            string dateTimeStr;
            // Because GetTagString takes ids in argument order, 36867 beats 36868, and both beat
            // 306.
            dateTimeStr = GetTagString(tagList, 36867, 36868, 306);  // recorded time, digitized time or last modification - get first found

            if (dateTimeStr != null)
            {
                try
                {
                    // The exact-format parse uses Messages.vF() with the current culture. A
                    // mismatch leaves ModifiedTicks unchanged, and the caption below is still
                    // built from the raw text.
                    if (DateTime.TryParseExact(dateTimeStr, Messages.vF(), CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime realTime))
                    {
                        if (item is FileItem datedItem)
                        {
                            datedItem.ModifiedTicks = realTime.Ticks;
                        }
                    }
                }
                catch
                {
                }

                // Colons, which Windows does not allow in file names, become hyphens before
                // SafeFileName. The caption is set for any item type, not only FileItem.
                item.Caption = Messages.vf() + EndianConverter.SafeFileName(dateTimeStr.Replace(':', '-'));
            }
        }

        // get tag as string

        private static string GetTagString(List<ExifTag> tags, params int[] ids)
        {
            // Returns the trimmed value of the first id in ids that has any tag, so the argument
            // order sets the priority. Within one id, List.Find returns the earliest tag in list
            // order, which is the order in which ReadIfd added them. Null means none of the ids
            // occur.
            foreach (int tagId in ids)
            {
                // A fresh matcher per id supplies the one-argument predicate that Find needs.
                var matcher = new TagIdMatcher();
                matcher.Id = tagId;
                ExifTag tag = tags.Find(matcher.Matches);

                if (tag != null)
                {
                    return tag.Value.Trim();
                }
            }

            return null;
        }

        private static int GetTagInt(List<ExifTag> tags, params int[] ids)
        {
            // Returns 0 when no tag is found or the text is not an integer. int.TryParse sets
            // number to 0 on failure, overwriting the initial value anyway.
            int number;
            number = 0;

            string numberStr;
            numberStr = GetTagString(tags, ids);

            if (numberStr != null)
            {
                int.TryParse(numberStr, out number);
            }

            return number;
        }

        public override string GetOutputName(DiskViewModel item)
        {
            // Naming is delegated to the base class, with Messages.rx() as the second argument.
            return base.BuildOutputName(item, Messages.rx());
        }

        /// <summary>
        /// Parses the TIFF header at the stream's current position and walks the top-level IFD
        /// chain. It appends to tags and leaves size at the farthest byte reached, rounded up to
        /// even. isBigEndian reports the header's byte order. A header that is neither II nor MM
        /// returns at once, with size 0 and no tags added. All IFDs reached, including sub-IFDs,
        /// share one visited set, so each offset is parsed at most once per call.
        /// </summary>
        public void ReadIfds(Stream stream, ushort parentTag, ref List<ExifTag> tags, ref long size, ref bool isBigEndian)
        {
            // file size that should be reported
            size = 0;

            int byteIndex;
            byteIndex = 0;

            // Reads eight bytes: two for the byte order, two for the magic number (not checked
            // here) and four for the first IFD offset. ReadExactly throws if fewer bytes remain.
            stream.ReadExactly(GetBuffer(), 0, 8);

            // The byte-order mark decides every multi-byte read that follows, including reads in
            // nested directories.
            if (GetBuffer()[0] == 0x49 && GetBuffer()[1] == 0x49)
            {
                isBigEndian = false;   // little endian
            }
            else if (GetBuffer()[0] == 0x4D && GetBuffer()[1] == 0x4D)
            {
                isBigEndian = true;    // big endian
            }
            else
            {
                return;
            }

            // Skips the order mark and the magic value to reach the first IFD offset at byte 4.
            byteIndex += 4;

            uint offset;

            // Swap reverses the four bytes for big-endian files. FromLittleEndian handles
            // little-endian ones.
            offset = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), byteIndex)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), byteIndex)));
            byteIndex += 4;

            // Shared with every nested ReadIfd call. It breaks offset cycles and caps the total
            // number of directories at 512.
            var visited = new HashSet<uint>();

            for (int i1 = 0; i1 < 32; i1++)   // we can go no more than 32 levels deep from starting point, otherwise that's possibly infinite recursion (can happen in case of bad files)
            {
                // Top-level IFDs all use depth 0 and parent 0; only sub-IFDs and maker notes raise
                // the depth. The returned next-IFD offset feeds the next pass. For example, a
                // first IFD at 8 that links to 0x2000, whose own link is 0, ends the loop after
                // two passes.
                offset = ReadIfd(stream, offset, parentTag, 0, IfdKind.Primary, isBigEndian, ref size, ref tags, 0, visited);

                // Zero ends the chain. ReadIfd also returns 0 when an offset repeats or a limit is
                // hit.
                if (offset == 0)
                {
                    break;
                }
            }

            try
            {
                // try to determine thumb size

                int thmOffset;
                int thmSize;

                thmOffset = 0;
                thmSize = 0;

                // Same lookup as in Decode: the last 513 and 514 values found win.
                foreach (ExifTag tag in tags)
                {
                    if (tag.Tag == 513)
                    {
                        thmOffset = Convert.ToInt32(tag.Value);
                    }
                    else if (tag.Tag == 514)
                    {
                        thmSize = Convert.ToInt32(tag.Value);
                    }
                }

                // The embedded JPEG may lie beyond every strip and directory, so its end also
                // extends size. For example, offset 60000 with length 8000 gives at least 68000.
                // Non-numeric values throw, and the catch leaves size as it was.
                if (thmOffset + thmSize > size)
                {
                    size = thmOffset + thmSize;
                }

            }
            catch
            {
            }

            // need to be even
            if (size % 2 != 0)
            {
                // Rounds up by one byte, so 68001 becomes 68002.
                size += 1;
            }
        }

        /// <summary>
        /// Parses one IFD at ifdOffset, adds its tags, grows size to cover the IFD and all data it
        /// points to, and returns the offset of the next IFD in its chain, or 0. baseOffset is
        /// added to out-of-line value offsets, so maker-note directories whose offsets count from
        /// the note's start resolve to absolute positions. Sub-IFDs and maker notes recurse with
        /// depth + 1 and the same visited set.
        /// </summary>
        public uint ReadIfd(Stream stream, uint ifdOffset, ushort parentTag, uint baseOffset, IfdKind kind, bool isBigEndian, ref long size, ref List<ExifTag> tags, int depth, HashSet<uint> visited)
        {
            uint result;
            result = 0;

            // limit recursion depth and avoid revisiting offsets
            if (depth > 8 || visited.Count >= 512 || !visited.Add(ifdOffset))
            {
                // Returns 0, as if the chain had ended, beyond depth 8, after 512 directories in
                // total, or for an offset already parsed. HashSet.Add returns false for a repeat
                // and records the offset otherwise.
                return 0;
            }

            int byteIndex;
            byteIndex = 0;

            stream.Seek(ifdOffset, SeekOrigin.Begin);

            // An IFD starts with a 16-bit entry count. Each entry takes 12 bytes, and the list
            // ends with a 4-byte next-IFD offset.
            stream.ReadExactly(GetBuffer(), 0, 2);  // uint16 bytes

            ushort entryCount;

            entryCount = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 0)));

            // Covers the directory itself: 2 count bytes, 12 bytes per entry and the 4-byte link.
            // For example, an IFD at 8 with 10 entries ends at 8 + 2 + 120 + 4 = 134.
            if (ifdOffset + 2 + entryCount * 12 + 4u > size)
            {
                size = ifdOffset + 2 + entryCount * 12 + 4;
            }

            // get data about entries
            var entryList = new List<IfdEntry>();
            for (int i1 = 0; i1 < entryCount; i1++)
            {
                // Stops early when the stream has run out, keeping the entries read so far.
                if (stream.Position >= stream.Length)
                {
                    break;
                }

                // Each entry is tag (2 bytes), type (2), count (4) and value or offset (4),
                // decoded in that order in the file's byte order.
                stream.ReadExactly(GetBuffer(), 0, 12);
                byteIndex = 0;

                var entry = new IfdEntry();

                entry.Tag = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), byteIndex)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), byteIndex)));
                byteIndex += 2;

                entry.Type = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), byteIndex)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), byteIndex)));
                byteIndex += 2;

                // Counts above int.MaxValue turn negative in this cast and are dropped below.
                entry.Count = (int)(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), byteIndex)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), byteIndex)));
                byteIndex += 4;

                entry.ValueOffset = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), byteIndex)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), byteIndex)));
                byteIndex += 4;

                // skip entries with unknown data type or count out of range
                if (entry.Type >= typeSizes.Length || entry.Count < 0)
                {
                    // Type codes 13 and above have no entry in typeSizes and would index past it.
                    continue;
                }

                // Entries are listed before the inline test, so both inline and out-of-line
                // entries are parsed later.
                entryList.Add(entry);

                // Values that fit the four-byte field are stored inline: up to 4 one-byte values,
                // 2 shorts or 1 long. These need no offset fix-up or size change. Every other
                // case, including all 8-byte types and type 0, holds an offset.
                if (typeSizes[entry.Type] == 1 && entry.Count <= 4)
                {
                }
                else if (typeSizes[entry.Type] == 2 && entry.Count <= 2)
                {
                }
                else if (typeSizes[entry.Type] == 4 && entry.Count == 1)
                {
                }
                else
                {
                    // Makes the offset absolute. baseOffset is 0 for normal IFDs and the maker
                    // note's start for the first maker-note layout.
                    entry.ValueOffset += baseOffset;

                    // Extends size to the end of the value block. For example, 20 shorts at 500
                    // reach 500 + 2 * 20 = 540.
                    if (entry.ValueOffset + typeSizes[entry.Type] * (uint)entry.Count > size)
                    {
                        size = entry.ValueOffset + (uint)typeSizes[entry.Type] * entry.Count;
                    }
                }
            }

            // get offset to next IFD
            stream.ReadExactly(GetBuffer(), 0, 4);
            // Read straight after the entry list, while the stream is still positioned there. The
            // data reads below seek elsewhere, and that position would otherwise be lost.
            result = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0)));



            // Offset and length lists from this IFD for strips (273 with 279), tiles (324 with
            // 325) and tags 288 with 289. Each stays null when the IFD lacks the tag, and the size
            // pass at the end pairs them by index.
            List<uint> tagStripOffsets;
            List<uint> tagStripOffsetCounts;
            List<uint> tagTileOffsets;
            List<uint> tagTileOffsetCounts;
            List<uint> tagJpegStart;
            List<uint> tagJpegLength;

            tagStripOffsets = null;
            tagStripOffsetCounts = null;
            tagTileOffsets = null;
            tagTileOffsetCounts = null;
            tagJpegStart = null;
            tagJpegLength = null;

            // Entries are handled in directory order. Nested directories add their tags at the
            // point where their pointer tag is reached.
            foreach (IfdEntry entry in entryList)
            {
                // read data for interesting tags

                if (entry.Tag == 273)
                {
                    tagStripOffsets = ReadUnsigned(entry, stream, isBigEndian);
                }
                else if (entry.Tag == 279)
                {
                    tagStripOffsetCounts = ReadUnsigned(entry, stream, isBigEndian);
                }
                else if (entry.Tag == 324)
                {
                    tagTileOffsets = ReadUnsigned(entry, stream, isBigEndian);
                }
                else if (entry.Tag == 325)
                {
                    tagTileOffsetCounts = ReadUnsigned(entry, stream, isBigEndian);
                }
                else if (entry.Tag == 288)
                {
                    tagJpegStart = ReadUnsigned(entry, stream, isBigEndian);
                }
                else if (entry.Tag == 289)
                {
                    tagJpegLength = ReadUnsigned(entry, stream, isBigEndian);
                }
                else if (entry.Tag == 330 || entry.Tag == 34853 || entry.Tag == 40965 || entry.Tag == 34665)  // SubIFD, GPS IFD, Interop IFD, Exif SubIFD
                {
                    // Each offset from a pointer tag starts its own chain. The pointer tag itself
                    // is not added to tags; only the directories it leads to are, with entry.Tag
                    // as their parent so that TagName can choose the GPS table.
                    var subIfdOffsetList = ReadUnsigned(entry, stream, isBigEndian);

                    int subIfdNum;

                    subIfdNum = subIfdOffsetList.Count;

                    // Caps the number of offsets followed from one pointer tag. ReadUnsigned
                    // already returns none when the count exceeds 10000.
                    if (subIfdNum > 32)  // not more than 32 sub-IFDs
                    {
                        subIfdNum = 32;
                    }

                    for (int i1 = 0; i1 < subIfdNum; i1++)
                    {
                        var subIfdOffset = subIfdOffsetList[i1];

                        for (int i2 = 0; i2 < 32; i2++)   // we can go no more than 32 levels deep from starting point, otherwise that's possibly infinite recursion (can happen in case of bad files)
                        {
                            // Nested chains go one level deeper and use baseOffset 0, so their
                            // offsets are absolute. kind is Primary even for GPS and Exif
                            // directories; parentTag is what tells them apart.
                            subIfdOffset = ReadIfd(stream, subIfdOffset, entry.Tag, 0, IfdKind.Primary, isBigEndian, ref size, ref tags, depth + 1, visited);

                            if (subIfdOffset == 0)
                            {
                                break;
                            }
                        }
                    }
                }
                else if (entry.Tag == 37500)   // if found MakerNote
                {
                    // ReadBytes returns a one-byte array for empty counts or counts over 64000,
                    // and four bytes for inline values, so both fail the length check below.
                    var makerNoteBytes1 = ReadBytes(entry, stream, isBigEndian);

                    // Shorter notes are ignored. Both layouts read fixed positions up to byte 17.
                    if (makerNoteBytes1.Length > 16)
                    {
                        // First maker-note layout: a 4-byte IFD offset at byte 8 counts from the
                        // note's start. That start is passed as baseOffset, so offsets inside the
                        // note resolve against it.
                        if (makerNoteBytes1[0] == 0x46 && makerNoteBytes1[1] == 0x55 && makerNoteBytes1[2] == 0x4A && makerNoteBytes1[3] == 0x49)   // starts with 'FUJI'
                        {
                            uint makerIfdOffset;

                            // This offset is always read little-endian, whatever the file's byte
                            // order, although the IFD itself is then read in the file's order.
                            makerIfdOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(makerNoteBytes1, 8));

                            // Parsed with kind Exif, which TagName uses to pick the first
                            // maker-note table. The return value is ignored, so only one directory
                            // is read.
                            ReadIfd(stream, entry.ValueOffset + makerIfdOffset, entry.Tag, entry.ValueOffset, IfdKind.Exif, isBigEndian, ref size, ref tags, depth + 1, visited);
                        }

                        // The second layout needs at least 18 bytes: a five-byte marker, then
                        // bytes 5 and 6 equal to 0 and 2. An embedded TIFF header with its own
                        // byte order follows at byte 10, and at byte 14 an IFD offset that counts
                        // from that header.
                        if (makerNoteBytes1.Length >= 18 &&
                            makerNoteBytes1[0] == 0x4E && makerNoteBytes1[1] == 0x69 && makerNoteBytes1[2] == 0x6B && makerNoteBytes1[3] == 0x6F && makerNoteBytes1[4] == 0x6E &&
                           !(makerNoteBytes1[5] == 0 && makerNoteBytes1[6] == 1) &&
                            (makerNoteBytes1[5] == 0 && makerNoteBytes1[6] == 2))  // starts with 'Nikon'
                        {
                            bool makerBigEndian;

                            // Stays little-endian when bytes 10 to 13 match neither header.
                            makerBigEndian = false;

                            if (makerNoteBytes1[10] == 0x49 && makerNoteBytes1[11] == 0x49 && makerNoteBytes1[12] == 0x2A && makerNoteBytes1[13] == 0)
                            {
                                makerBigEndian = false;   // little endian
                            }
                            else if (makerNoteBytes1[10] == 0x4D && makerNoteBytes1[11] == 0x4D && makerNoteBytes1[12] == 0 && makerNoteBytes1[13] == 0x2A)
                            {
                                makerBigEndian = true;    // big endian

                            }
                            uint makerIfdOffset;

                            makerIfdOffset = (makerBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(makerNoteBytes1, 14)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(makerNoteBytes1, 14)));

                            // The IFD lies at note start + 10 + offset. With an offset of 8, for
                            // example, the base passed for value offsets is note start + 10, the
                            // embedded header. Kind MakerNote selects the second maker-note table.
                            ReadIfd(stream, entry.ValueOffset + 10 + makerIfdOffset, entry.Tag, entry.ValueOffset + 2 + makerIfdOffset, IfdKind.MakerNote, makerBigEndian, ref size, ref tags, depth + 1, visited);
                        }
                    }
                }
                else
                {
                    // parse data for the remaining tags

                    var dataList = new List<object>();

                    // The type code decides the reader. 2 is ASCII text; 5 and 10 are rationals
                    // read as doubles; 1, 3 and 4 are unsigned; 6 to 9 are signed, with undefined
                    // bytes read as signed; 11 is float and 12 is double. Type 0 adds nothing.
                    if (entry.Type == 2)
                    {
                        dataList.Add(ReadString(entry, stream, isBigEndian));
                    }
                    else if (entry.Type == 5)
                    {
                        foreach (var d in ReadURationals(entry, stream, isBigEndian))
                        {
                            dataList.Add(d);
                        }
                    }
                    else if (entry.Type == 1 || entry.Type == 3 || entry.Type == 4)
                    {
                        foreach (var d in ReadUnsigned(entry, stream, isBigEndian))
                        {
                            dataList.Add(d);
                        }
                    }
                    else if (entry.Type == 6 || entry.Type == 7 || entry.Type == 8 || entry.Type == 9)
                    {
                        foreach (var d in ReadSigned(entry, stream, isBigEndian))
                        {
                            dataList.Add(d);
                        }
                    }
                    else if (entry.Type == 10)
                    {
                        foreach (var d in ReadSRationals(entry, stream, isBigEndian))
                        {
                            dataList.Add(d);
                        }
                    }
                    else if (entry.Type == 11)
                    {
                        foreach (var d in ReadFloats(entry, stream, isBigEndian))
                        {
                            dataList.Add(d);
                        }
                    }
                    else if (entry.Type == 12)
                    {
                        foreach (var d in ReadDoubles(entry, stream, isBigEndian))
                        {
                            dataList.Add(d);
                        }
                    }

                    // convert data to string

                    string dataStr;
                    // Default text kept when the list is empty, for example for type 0 or for
                    // counts over a reader's limit.
                    dataStr = Messages.aC();

                    int dataCount;
                    dataCount = dataList.Count;

                    // Only the first 128 values are formatted as text. RawData below still uses
                    // the full list.
                    if (dataCount > 128)   // not saving long tag arrays
                    {
                        dataCount = 128;
                    }

                    if (dataCount == 1)
                    {
                        // A single value is stored as its own ToString, so a rational of 72/1
                        // reads 72 and a string is kept as read.
                        dataStr = dataList[0].ToString() ?? Messages.aC();
                    }
                    else if (dataCount > 1)  // multiple values
                    {
                        // Builds two views of a multi-value tag: all values joined with the
                        // Messages.bA() separator, and the same values as bytes, to see whether
                        // they spell readable text.
                        try
                        {
                            byte[] asciiBytes;
                            asciiBytes = new byte[dataCount];

                            var asciiStr = Messages.aC();

                            bool isAscii;
                            isAscii = true;

                            for (int i1 = 0; i1 < dataCount; i1++)
                            {
                                if (i1 > 0)
                                {
                                    dataStr += Messages.bA();
                                }

                                // One double from a rational, float or double type rules out the
                                // text view for the whole tag.
                                if (dataList[i1] is double)
                                {
                                    isAscii = false;
                                }

                                int asciiChar;

                                // Convert.ToInt32 rounds doubles and throws for NaN or values
                                // outside the int range, including uint values above int.MaxValue.
                                // The catch then keeps dataStr with only the values joined before
                                // that one.
                                asciiChar = Convert.ToInt32(dataList[i1]);

                                dataStr += dataList[i1].ToString();

                                // Only codes 0x20 to 0xFF are copied; every other position stays 0
                                // in asciiBytes.
                                if (isAscii && asciiChar >= 0x20 && asciiChar < 0x100)
                                {
                                    asciiBytes[i1] = (byte)asciiChar;
                                }
                            }

                            if (isAscii)
                            {
                                // Decodes with EndianConverter.Ascii, removes occurrences of
                                // Messages.BN() and trims. Empty text means the values are not
                                // shown as text.
                                asciiStr = EndianConverter.Ascii.GetString(asciiBytes).Replace(Messages.BN(), Messages.aC()).Trim();

                                if (asciiStr.Length > 0)
                                {
                                    // The Exif version is stored as the text alone: values 48 50
                                    // 51 48 become 0230, which Identify then compares as a number.
                                    // Other tags keep both views, wrapped with Messages.BR(),
                                    // Messages.vG() and Messages.R().
                                    if (isAscii && entry.Tag == 36864)
                                    {
                                        dataStr = asciiStr;
                                    }
                                    else
                                    {
                                        dataStr = Messages.BR() + asciiStr + Messages.vG() + dataStr + Messages.R();
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Each ordinary entry becomes one ExifTag carrying the pointer tag of its
                    // directory (0 for the top chain) and the IFD kind, both of which TagName
                    // uses.
                    var tag1 = new ExifTag
                    {
                        Tag = entry.Tag,
                        Value = dataStr,
                        ParentTag = parentTag,
                        Kind = kind
                    };

                    tags.Add(tag1);

                    // For tag 45058 under parent 0x1234, the raw values are also kept as bytes.
                    // The (int) unboxing succeeds for the int values that ReadSigned yields;
                    // elements of any other type throw, and the catch ends the copy.
                    if ((tag1.Tag == 45058) && (parentTag == 0x1234) && (dataList.Count > 0))
                    {
                        try
                        {
                            // Sized from the full list, not the 128-value text cap.
                            tag1.RawData = new byte[dataList.Count];
                            for (int i1 = 0; i1 < dataList.Count; i1++)
                            {
                                tag1.RawData[i1] = (byte)(int)dataList[i1];
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // action on strips

            if (tagStripOffsets != null && tagStripOffsetCounts != null)
            {
                // Strip i spans offset[i] to offset[i] + count[i]. Pairs beyond the shorter list
                // are ignored, and the largest end extends size. For example, strips at 1000 and
                // 5000 of 4000 bytes each give 9000.
                for (int i1 = 0; i1 < tagStripOffsets.Count && i1 < tagStripOffsetCounts.Count; i1++)
                {
                    uint offset;

                    offset = tagStripOffsets[i1];

                    uint offsetCount;

                    offsetCount = tagStripOffsetCounts[i1];

                    if (offset + offsetCount > size)
                    {
                        size = offset + offsetCount;
                    }
                }
            }

            // action on tiles

            if (tagTileOffsets != null && tagTileOffsetCounts != null)
            {
                // Tiles are measured the same way as strips.
                for (int i1 = 0; i1 < tagTileOffsets.Count && i1 < tagTileOffsetCounts.Count; i1++)
                {
                    uint offset;

                    offset = tagTileOffsets[i1];

                    uint offsetCount;

                    offsetCount = tagTileOffsetCounts[i1];

                    if (offset + offsetCount > size)
                    {
                        size = offset + offsetCount;
                    }
                }
            }

            // action on jpegs

            if (tagJpegStart != null && tagJpegLength != null)
            {
                // Tags 288 and 289 are paired and measured the same way.
                for (int i1 = 0; i1 < tagJpegStart.Count && i1 < tagJpegLength.Count; i1++)
                {
                    uint offset;

                    offset = tagJpegStart[i1];

                    uint offsetCount;
                    offsetCount = tagJpegLength[i1];

                    if (offset + offsetCount > size)
                    {
                        size = offset + offsetCount;
                    }
                }
            }

            // The next-IFD offset read earlier. The caller follows it, or stops on 0.
            return result;
        }

        // get array of uint32 out of tag or tag value

        private List<uint> ReadUnsigned(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Returns the entry's values widened to uint, taken from the inline field or from the
            // file. Counts over 10000 yield an empty list, and so do types of size 0 or 8, which
            // match no branch. Callers use it for offset lists, pointer tags and unsigned types,
            // whatever type the entry declares.
            var result = new List<uint>();

            if (entry.Count > 10000)
            {
                return result;
            }

            byte[] pointerBytes;

            // Reverses the earlier conversion of ValueOffset to restore the four field bytes in
            // file order. For example, a big-endian short 0x0102 stored as 01 02 00 00 comes back
            // as those bytes, and the read below swaps 0x0201 back to 0x0102.
            pointerBytes = (isBigEndian ? BitConverter.GetBytes(EndianConverter.Swap(entry.ValueOffset)) : BitConverter.GetBytes(EndianConverter.FromLittleEndian(entry.ValueOffset)));

            // Inline one-byte values come straight from the field. A count of zero gives an empty
            // list.
            if (typeSizes[entry.Type] == 1 && entry.Count <= 4)
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add(pointerBytes[i]);
                }
            }
            else if (typeSizes[entry.Type] == 2 && entry.Count <= 2)
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(pointerBytes, i * 2)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(pointerBytes, i * 2)));
                }
            }
            else if (typeSizes[entry.Type] == 4 && entry.Count == 1)
            {
                // ValueOffset is already in host order, so a single long is the field itself.
                result.Add(entry.ValueOffset);
            }
            else
            {
                // Out-of-line data. ValueOffset already includes baseOffset from ReadIfd, and each
                // value is read in the file's byte order.
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

                for (int i = 0; i < entry.Count; i++)
                {
                    if (typeSizes[entry.Type] == 1)
                    {
                        stream.ReadExactly(GetBuffer(), 0, 1);
                        result.Add(GetBuffer()[0]);
                    }
                    else if (typeSizes[entry.Type] == 2)
                    {
                        stream.ReadExactly(GetBuffer(), 0, 2);
                        result.Add(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 0)));
                    }
                    else if (typeSizes[entry.Type] == 4)
                    {
                        stream.ReadExactly(GetBuffer(), 0, 4);
                        result.Add(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0)));
                    }
                }
            }

            return result;
        }

        // get array of int32 out of tag or tag value

        private List<int> ReadSigned(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Same layout rules as ReadUnsigned, but each value is sign-extended from its own
            // size: 0xFF as a byte gives -1, 0xFFFE as a short gives -2, and 0xFFFFFFFF as a long
            // gives -1.
            var result = new List<int>();

            if (entry.Count > 10000)
            {
                return result;
            }

            byte[] pointerBytes;

            pointerBytes = (isBigEndian ? BitConverter.GetBytes(EndianConverter.Swap(entry.ValueOffset)) : BitConverter.GetBytes(EndianConverter.FromLittleEndian(entry.ValueOffset)));

            if (typeSizes[entry.Type] == 1 && entry.Count <= 4)
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add((int)(sbyte)pointerBytes[i]);
                }
            }
            else if (typeSizes[entry.Type] == 2 && entry.Count <= 2)
            {
                for (int i = 0; i < entry.Count; i++)
                {
                    result.Add((short)(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(pointerBytes, i * 2)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(pointerBytes, i * 2))));
                }
            }
            else if (typeSizes[entry.Type] == 4 && entry.Count == 1)
            {
                // Reinterprets the 32-bit field as signed.
                result.Add((int)entry.ValueOffset);
            }
            else
            {
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

                for (int i = 0; i < entry.Count; i++)
                {
                    if (typeSizes[entry.Type] == 1)
                    {
                        stream.ReadExactly(GetBuffer(), 0, 1);
                        result.Add((sbyte)GetBuffer()[0]);
                    }
                    else if (typeSizes[entry.Type] == 2)
                    {
                        stream.ReadExactly(GetBuffer(), 0, 2);
                        result.Add((short)(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 0))));
                    }
                    else if (typeSizes[entry.Type] == 4)
                    {
                        stream.ReadExactly(GetBuffer(), 0, 4);

                        result.Add((int)(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0))));
                    }
                }
            }

            return result;
        }

        // get string out of value

        private string ReadString(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Returns the entry's text without its last byte, the terminating NUL of a TIFF ASCII
            // value; a count of 3 decodes two bytes. Counts of 0 or above 4096 return
            // Messages.aC().
            if (entry.Count == 0 || entry.Count > 4096)
            {
                return Messages.aC();
            }

            byte[] stringBytes;

            // Counts up to 4 are inline, and the field's four bytes are restored in file order.
            // Larger counts are read from ValueOffset.
            if (entry.Count > 4)
            {
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

                stringBytes = new byte[entry.Count];
                stream.ReadExactly(stringBytes, 0, entry.Count);
            }
            else
            {
                stringBytes = isBigEndian ? BitConverter.GetBytes(EndianConverter.Swap(entry.ValueOffset)) : BitConverter.GetBytes(EndianConverter.FromLittleEndian(entry.ValueOffset));
            }

            // For inline text, at most 3 of the 4 bytes are decoded.
            return EndianConverter.Ascii.GetString(stringBytes, 0, entry.Count - 1);
        }

        // get array of bytes out of value

        private byte[] ReadBytes(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Returns the raw value bytes. The one-byte array is returned for counts of 0 or above
            // 64000.
            var byteArray = new byte[1];

            if (entry.Count == 0 || entry.Count > 64000)
            {
                return byteArray;
            }

            if (entry.Count > 4)
            {
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

                // The length is count times type size, so a 300-entry undefined maker note yields
                // 300 bytes. Size-0 types yield an empty array.
                byteArray = new byte[entry.Count * typeSizes[entry.Type]];

                stream.ReadExactly(byteArray, 0, byteArray.Length);
            }
            else
            {
                // Inline values always give four bytes, whatever the count.
                byteArray = (isBigEndian ? BitConverter.GetBytes(EndianConverter.Swap(entry.ValueOffset)) : BitConverter.GetBytes(EndianConverter.FromLittleEndian(entry.ValueOffset)));
            }

            return byteArray;
        }

        // get array of unsigned rational out of value

        private List<double> ReadURationals(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Reads unsigned rationals as numerator and denominator pairs of 32-bit values, always
            // from ValueOffset, since eight bytes never fit inline. A zero denominator is treated
            // as 1, so 5/0 gives 5.0. Counts over 1024 return an empty list.
            var result = new List<double>();

            if (entry.Count > 1024)
            {
                return result;
            }

            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

            for (int i = 0; i < entry.Count; i++)
            {
                uint valueNum;
                uint valueDen;

                valueNum = 0;
                valueDen = 1;

                stream.ReadExactly(GetBuffer(), 0, 8);
                valueNum = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0)));
                valueDen = (isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 4)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 4)));

                if (valueDen == 0)
                {
                    valueDen = 1;
                }

                result.Add((double)valueNum / valueDen);
            }

            return result;
        }

        // get array of signed rational out of value

        private List<double> ReadSRationals(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Signed counterpart of ReadURationals. Both halves are reinterpreted as int, so
            // 0xFFFFFFFF over 2 gives -0.5. Zero denominators again become 1, and counts over 1024
            // return an empty list.
            var result = new List<double>();

            if (entry.Count > 1024)
            {
                return result;
            }

            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

            for (int i = 0; i < entry.Count; i++)
            {
                int valueNum;
                int valueDen;

                valueNum = 0;
                valueDen = 1;

                stream.ReadExactly(GetBuffer(), 0, 8);

                valueNum = (int)(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0)));
                valueDen = (int)(isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 4)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 4)));

                if (valueDen == 0)
                {
                    valueDen = 1;
                }

                result.Add((double)valueNum / valueDen);
            }

            return result;
        }

        // get array of singleprec out of value

        private List<double> ReadFloats(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Reads IEEE single-precision values and widens them to double. A count of 1 comes
            // from the inline field; any other count, including 0, is read from ValueOffset.
            // Counts over 1024 return an empty list.
            var result = new List<double>();

            if (entry.Count > 1024)
            {
                return result;
            }

            byte[] pointerBytes;

            pointerBytes = (isBigEndian ? BitConverter.GetBytes(EndianConverter.Swap(entry.ValueOffset)) : BitConverter.GetBytes(EndianConverter.FromLittleEndian(entry.ValueOffset)));

            if (entry.Count == 1)
            {
                var num = isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(pointerBytes, 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(pointerBytes, 0));

                // GetBytes followed by ToSingle reinterprets the 32-bit pattern without numeric
                // conversion, so 0x3F800000 gives 1.0.
                result.Add(BitConverter.ToSingle(BitConverter.GetBytes(num), 0));
            }
            else
            {
                stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

                for (int i = 0; i < entry.Count; i++)
                {
                    stream.ReadExactly(GetBuffer(), 0, 4);

                    uint num = isBigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0));

                    result.Add(BitConverter.ToSingle(BitConverter.GetBytes(num), 0));
                }
            }

            return result;
        }

        // get array of doubleprec out of value

        private List<double> ReadDoubles(IfdEntry entry, Stream stream, bool isBigEndian)
        {
            // Reads eight-byte IEEE doubles from ValueOffset. Counts over 1024 return an empty
            // list.
            var result = new List<double>();

            if (entry.Count > 1024)
            {
                return result;
            }

            stream.Seek(entry.ValueOffset, SeekOrigin.Begin);

            for (int i = 0; i < entry.Count; i++)
            {
                stream.ReadExactly(GetBuffer(), 0, 8);

                if (isBigEndian)
                {
                    // Reversing the eight bytes turns big-endian file data into little-endian
                    // order before BitConverter reads it.
                    Array.Reverse(GetBuffer(), 0, 8);
                }

                result.Add(BitConverter.ToDouble(GetBuffer(), 0));
            }

            return result;
        }

        // tag table conversion

        public static string TagName(int tag, int parentTag, IfdKind kind)
        {
            // Returns a display label for a tag id in context. GPS directories (parent 34853),
            // maker notes (parent 37500, split by kind) and parent 0x1234 each have their own
            // table. Every other parent, including 0, 330, 34665 and 40965, uses the main table.
            // Unknown ids keep the fallback text.
            string tagName;
            // Fallback text: the decimal id, Messages.Bw(), the lowercase hex id and Messages.R().
            // For example, 41000 yields 41000 and a028 between those pieces.
            tagName = tag.ToString() + Messages.Bw() + Convert.ToString(tag, 16) + Messages.R();

            // GPS tags are numbered from 0, so they overlap the main table and need their own.
            if (parentTag == 34853)
            {
                switch (tag)
                {
                    case 0: tagName = Messages.vg(); break;
                    case 1: tagName = Messages.vH(); break;
                    case 2: tagName = Messages.vh(); break;
                    case 3: tagName = Messages.vI(); break;
                    case 4: tagName = Messages.vi(); break;
                    case 5: tagName = Messages.vJ(); break;
                    case 6: tagName = Messages.vj(); break;
                    case 7: tagName = Messages.vK(); break;
                    case 8: tagName = Messages.vk(); break;
                    case 9: tagName = Messages.vL(); break;
                    case 10: tagName = Messages.vl(); break;
                    case 11: tagName = Messages.vM(); break;
                    case 12: tagName = Messages.vm(); break;
                    case 13: tagName = Messages.vN(); break;
                    case 14: tagName = Messages.vn(); break;
                    case 15: tagName = Messages.vO(); break;
                    case 16: tagName = Messages.vo(); break;
                    case 17: tagName = Messages.vP(); break;
                    case 18: tagName = Messages.vp(); break;
                    case 19: tagName = Messages.vQ(); break;
                    case 20: tagName = Messages.vq(); break;
                    case 21: tagName = Messages.vR(); break;
                    case 22: tagName = Messages.vr(); break;
                    case 23: tagName = Messages.vS(); break;
                    case 24: tagName = Messages.vs(); break;
                    case 25: tagName = Messages.vT(); break;
                    case 26: tagName = Messages.vt(); break;
                    case 27: tagName = Messages.vU(); break;
                    case 28: tagName = Messages.vu(); break;
                    case 29: tagName = Messages.vV(); break;
                    case 30: tagName = Messages.vv(); break;
                }

                return tagName;
            }

            if (parentTag == 37500)
            {
                // Kind tells apart the two maker-note layouts parsed in ReadIfd, whose tag numbers
                // overlap. Any other kind under this parent keeps the fallback text.
                if (kind == IfdKind.Exif)
                {
                    switch (tag)
                    {
                        case 0x0: tagName = Messages.vW(); break;
                        case 0x10: tagName = Messages.vw(); break;
                        case 0x1000: tagName = Messages.vX(); break;
                        case 0x1001: tagName = Messages.vx(); break;
                        case 0x1002: tagName = Messages.vY(); break;
                        case 0x1003: tagName = Messages.vy(); break;
                        case 0x1004: tagName = Messages.vZ(); break;
                        case 0x1010: tagName = Messages.vz(); break;
                        case 0x1011: tagName = Messages.WA(); break;
                        case 0x1020: tagName = Messages.Wa(); break;
                        case 0x1021: tagName = Messages.WB(); break;
                        case 0x1030: tagName = Messages.Wb(); break;
                        case 0x1031: tagName = Messages.WC(); break;
                        case 0x1032: tagName = Messages.Wc(); break;
                        case 0x1100: tagName = Messages.WD(); break;
                        case 0x1101: tagName = Messages.Wd(); break;
                        case 0x1210: tagName = Messages.WE(); break;
                        case 0x1300: tagName = Messages.We(); break;
                        case 0x1301: tagName = Messages.WF(); break;
                        case 0x1302: tagName = Messages.Wf(); break;
                        case 0x1400: tagName = Messages.WG(); break;
                        case 0x1401: tagName = Messages.Wg(); break;
                        case 0x1402: tagName = Messages.WH(); break;
                        case 0x1403: tagName = Messages.Wh(); break;
                        case 0x1404: tagName = Messages.WI(); break;
                        case 0x1405: tagName = Messages.Wi(); break;
                        case 0x1406: tagName = Messages.WJ(); break;
                        case 0x1407: tagName = Messages.Wj(); break;
                        case 0x8000: tagName = Messages.WK(); break;
                        case 0x8002: tagName = Messages.Wk(); break;
                        case 0x8003: tagName = Messages.WL(); break;
                    }
                }
                else if (kind == IfdKind.MakerNote)
                {
                    switch (tag)
                    {
                        // Some ids share labels with the other maker-note table; for example,
                        // 0x0001 here and 0x0 there both use Messages.vW().
                        case 0x0001: tagName = Messages.vW(); break;
                        case 0x0002: tagName = Messages.Wl(); break;
                        case 0x0003: tagName = Messages.WM(); break;
                        case 0x0004: tagName = Messages.vX(); break;
                        case 0x0005: tagName = Messages.vY(); break;
                        case 0x0006: tagName = Messages.Wm(); break;
                        case 0x0007: tagName = Messages.WB(); break;
                        case 0x0008: tagName = Messages.WN(); break;
                        case 0x0009: tagName = Messages.Wn(); break;
                        case 0x000B: tagName = Messages.WO(); break;
                        case 0x000C: tagName = Messages.Wo(); break;
                        case 0x000D: tagName = Messages.WP(); break;
                        case 0x000E: tagName = Messages.Wp(); break;
                        case 0x000F: tagName = Messages.WQ(); break;
                        case 0x0010: tagName = Messages.Wq(); break;
                        case 0x0011: tagName = Messages.WR(); break;
                        case 0x0012: tagName = Messages.Wr(); break;
                        case 0x0013: tagName = Messages.WS(); break;
                        case 0x0016: tagName = Messages.Ws(); break;
                        case 0x0017: tagName = Messages.WT(); break;
                        case 0x0018: tagName = Messages.Wt(); break;
                        case 0x0019: tagName = Messages.WU(); break;
                        case 0x001A: tagName = Messages.Wu(); break;
                        case 0x001B: tagName = Messages.WV(); break;
                        case 0x001C: tagName = Messages.Wv(); break;
                        case 0x001D: tagName = Messages.vw(); break;
                        case 0x001E: tagName = Messages.WW(); break;
                        case 0x001F: tagName = Messages.Ww(); break;
                        case 0x0020: tagName = Messages.WX(); break;
                        case 0x0021: tagName = Messages.Wx(); break;
                        case 0x0022: tagName = Messages.WY(); break;
                        case 0x0023: tagName = Messages.Wy(); break;
                        case 0x0024: tagName = Messages.WZ(); break;
                        case 0x0025: tagName = Messages.Wz(); break;
                        case 0x002A: tagName = Messages.wA(); break;
                        case 0x002B: tagName = Messages.wa(); break;
                        case 0x0035: tagName = Messages.wB(); break;
                        case 0x0039: tagName = Messages.wb(); break;
                        case 0x0080: tagName = Messages.wC(); break;
                        case 0x0081: tagName = Messages.wc(); break;
                        case 0x0082: tagName = Messages.wD(); break;
                        case 0x0083: tagName = Messages.wd(); break;
                        case 0x0084: tagName = Messages.wE(); break;
                        case 0x0085: tagName = Messages.we(); break;
                        case 0x0086: tagName = Messages.wF(); break;
                        case 0x0087: tagName = Messages.wf(); break;
                        case 0x0088: tagName = Messages.wG(); break;
                        case 0x0089: tagName = Messages.wg(); break;
                        case 0x008B: tagName = Messages.wH(); break;
                        case 0x008C: tagName = Messages.wh(); break;
                        case 0x008D: tagName = Messages.wI(); break;
                        case 0x008F: tagName = Messages.wi(); break;
                        case 0x0090: tagName = Messages.wJ(); break;
                        case 0x0091: tagName = Messages.wj(); break;
                        case 0x0092: tagName = Messages.wK(); break;
                        case 0x0093: tagName = Messages.wk(); break;
                        case 0x0094: tagName = Messages.wL(); break;
                        case 0x0095: tagName = Messages.wl(); break;
                        case 0x0096: tagName = Messages.wM(); break;
                        case 0x0097: tagName = Messages.wm(); break;
                        case 0x0098: tagName = Messages.wN(); break;
                        case 0x0099: tagName = Messages.wn(); break;
                        case 0x009A: tagName = Messages.wO(); break;
                        case 0x009C: tagName = Messages.wo(); break;
                        case 0x009E: tagName = Messages.wP(); break;
                        case 0x00A0: tagName = Messages.vw(); break;
                        case 0x00A2: tagName = Messages.wp(); break;
                        case 0x00A5: tagName = Messages.VU(); break;
                        case 0x00A6: tagName = Messages.wQ(); break;
                        case 0x00A7: tagName = Messages.wq(); break;
                        case 0x00A8: tagName = Messages.wR(); break;
                        case 0x00A9: tagName = Messages.wr(); break;
                        case 0x00AA: tagName = Messages.wL(); break;
                        case 0x00AB: tagName = Messages.wS(); break;
                        case 0x00AC: tagName = Messages.ws(); break;
                        case 0x00AD: tagName = Messages.wT(); break;
                        case 0x00B0: tagName = Messages.wt(); break;
                        case 0x00B1: tagName = Messages.wU(); break;
                        case 0x00B3: tagName = Messages.wu(); break;
                        case 0x00B6: tagName = Messages.wV(); break;
                        case 0x00B7: tagName = Messages.wv(); break;
                        case 0x00B8: tagName = Messages.wW(); break;
                        case 0x00B9: tagName = Messages.ww(); break;
                        case 0x00BD: tagName = Messages.wX(); break;
                        case 0x0E00: tagName = Messages.wx(); break;
                        case 0x0E01: tagName = Messages.wY(); break;
                        case 0x0E09: tagName = Messages.wy(); break;
                        case 0x0E0E: tagName = Messages.wZ(); break;
                        case 0x0E10: tagName = Messages.wz(); break;
                        case 0x0E13: tagName = Messages.XA(); break;
                        case 0x0E1D: tagName = Messages.Xa(); break;
                        case 0x0E1e: tagName = Messages.XB(); break;
                        case 0x0E22: tagName = Messages.Xb(); break;
                    }
                }

                return tagName;
            }

            // Parent 0x1234 comes only from a caller passing it to ReadIfds or ReadIfd, since no
            // pointer tag followed here has that value.
            if (parentTag == 0x1234)
            {
                switch (tag)
                {
                    case 0xB000: tagName = Messages.XC(); break;
                    case 0xB001: tagName = Messages.Xc(); break;
                    case 0xB002: tagName = Messages.XD(); break;
                    case 0xB003: tagName = Messages.Xd(); break;
                    case 0xB004: tagName = Messages.XE(); break;
                    case 0xB101: tagName = Messages.Xe(); break;
                }

                return tagName;
            }

            // Main table. Several ids share one label; for example, 37387 and 41483 both use
            // Messages.Yu().
            switch (tag)
            {
                case 1: tagName = Messages.XF(); break;
                case 2: tagName = Messages.Xf(); break;
                case 11: tagName = Messages.XG(); break;
                case 254: tagName = Messages.Xg(); break;
                case 255: tagName = Messages.XH(); break;
                // Width and height go through Localizer with the same messages that Decode uses
                // for the decoded image size.
                case 256: tagName = Localizer.Translate(Messages.Oo()); break;
                case 257: tagName = Localizer.Translate(Messages.OP()); break;
                case 258: tagName = Localizer.Translate(Messages.uy()); break;
                case 259: tagName = Messages.qf(); break;
                case 262: tagName = Messages.Xh(); break;
                case 263: tagName = Messages.XI(); break;
                case 264: tagName = Messages.Xi(); break;
                case 265: tagName = Messages.XJ(); break;
                case 266: tagName = Messages.Xj(); break;
                case 269: tagName = Messages.XK(); break;
                case 270: tagName = Messages.Xk(); break;
                case 271: tagName = Localizer.Translate(Messages.XL()); break;
                case 272: tagName = Localizer.Translate(Messages.Xl()); break;
                case 274: tagName = Messages.XM(); break;
                case 277: tagName = Messages.Xm(); break;
                case 278: tagName = Messages.XN(); break;
                case 280: tagName = Messages.Xn(); break;
                case 281: tagName = Messages.XO(); break;
                case 282: tagName = Messages.Xo(); break;
                case 283: tagName = Messages.XP(); break;
                case 284: tagName = Messages.Xp(); break;
                case 285: tagName = Messages.XQ(); break;
                case 286: tagName = Messages.Xq(); break;
                case 287: tagName = Messages.XR(); break;
                case 290: tagName = Messages.Xr(); break;
                case 291: tagName = Messages.XS(); break;
                case 292: tagName = Messages.Xs(); break;
                case 293: tagName = Messages.XT(); break;
                case 296: tagName = Messages.Xt(); break;
                case 297: tagName = Messages.XU(); break;
                case 301: tagName = Messages.Xu(); break;
                case 305: tagName = Localizer.Translate(Messages.XV()); break;
                case 306: tagName = Localizer.Translate(Messages.OY()); break;
                case 315: tagName = Messages.TW(); break;
                case 316: tagName = Messages.Xv(); break;
                case 317: tagName = Messages.XW(); break;
                case 318: tagName = Messages.Xw(); break;
                case 319: tagName = Messages.XX(); break;
                case 320: tagName = Messages.Xx(); break;
                case 321: tagName = Messages.XY(); break;
                case 322: tagName = Messages.Xy(); break;
                case 323: tagName = Messages.XZ(); break;
                case 332: tagName = Messages.Xz(); break;
                case 333: tagName = Messages.xA(); break;
                case 334: tagName = Messages.xa(); break;
                case 336: tagName = Messages.xB(); break;
                case 337: tagName = Messages.xb(); break;
                case 338: tagName = Messages.xC(); break;
                case 339: tagName = Messages.xc(); break;
                case 340: tagName = Messages.xD(); break;
                case 341: tagName = Messages.xd(); break;
                case 342: tagName = Messages.xE(); break;
                case 343: tagName = Messages.xe(); break;
                case 344: tagName = Messages.xF(); break;
                case 345: tagName = Messages.xf(); break;
                case 346: tagName = Messages.hS(); break;
                case 347: tagName = Messages.xG(); break;
                case 351: tagName = Messages.xg(); break;
                case 400: tagName = Messages.xH(); break;
                case 401: tagName = Messages.xh(); break;
                case 402: tagName = Messages.xI(); break;
                case 403: tagName = Messages.xi(); break;
                case 404: tagName = Messages.xJ(); break;
                case 405: tagName = Messages.xj(); break;
                case 433: tagName = Messages.xK(); break;
                case 434: tagName = Messages.xk(); break;
                case 512: tagName = Messages.xL(); break;
                case 513: tagName = Messages.xl(); break;
                case 514: tagName = Messages.xM(); break;
                case 515: tagName = Messages.xm(); break;
                case 517: tagName = Messages.xN(); break;
                case 518: tagName = Messages.xn(); break;
                case 519: tagName = Messages.xO(); break;
                case 520: tagName = Messages.xo(); break;
                case 521: tagName = Messages.xP(); break;
                case 529: tagName = Messages.xp(); break;
                case 530: tagName = Messages.xQ(); break;
                case 531: tagName = Messages.xq(); break;
                case 532: tagName = Messages.xR(); break;
                case 559: tagName = Messages.xr(); break;
                case 700: tagName = Messages.xS(); break;
                case 4096: tagName = Messages.xs(); break;
                case 4097: tagName = Messages.xT(); break;
                case 4098: tagName = Messages.xt(); break;
                case 18246: tagName = Messages.xU(); break;
                case 18247: tagName = Messages.xu(); break;
                case 18248: tagName = Messages.xV(); break;
                case 18249: tagName = Messages.xv(); break;
                case 32781: tagName = Messages.xW(); break;
                case 32932: tagName = Messages.xw(); break;
                case 33421: tagName = Messages.xX(); break;
                case 33422: tagName = Messages.xx(); break;
                case 33423: tagName = Messages.xY(); break;
                case 33432: tagName = Messages.xy(); break;
                case 33434: tagName = Messages.xZ(); break;
                case 33437: tagName = Messages.xz(); break;
                case 33445: tagName = Messages.YA(); break;
                case 33446: tagName = Messages.Ya(); break;
                case 33447: tagName = Messages.YB(); break;
                case 33448: tagName = Messages.Yb(); break;
                case 33449: tagName = Messages.YC(); break;
                case 33450: tagName = Messages.Yc(); break;
                case 33451: tagName = Messages.YD(); break;
                case 33452: tagName = Messages.Yd(); break;
                case 33550: tagName = Messages.YE(); break;
                case 33723: tagName = Messages.Ye(); break;
                case 34377: tagName = Messages.YF(); break;
                case 34675: tagName = Messages.Yf(); break;
                case 34732: tagName = Messages.YG(); break;
                case 34850: tagName = Messages.Yg(); break;
                case 34852: tagName = Messages.YH(); break;
                case 34853: tagName = Messages.Yh(); break;
                case 34855: tagName = Messages.YI(); break;
                case 34856: tagName = Messages.Yi(); break;
                case 34857: tagName = Messages.YJ(); break;
                case 34858: tagName = Messages.Yj(); break;
                case 34859: tagName = Messages.YK(); break;
                case 34864: tagName = Messages.Yk(); break;
                case 34865: tagName = Messages.YL(); break;
                case 34866: tagName = Messages.Yl(); break;
                case 34867: tagName = Messages.YM(); break;
                case 34868: tagName = Messages.Ym(); break;
                case 34869: tagName = Messages.YN(); break;
                case 36864: tagName = Messages.Yn(); break;
                case 36867: tagName = Messages.YO(); break;
                case 36868: tagName = Messages.Yo(); break;
                case 37121: tagName = Messages.YP(); break;
                case 37122: tagName = Messages.Yp(); break;
                case 37377: tagName = Messages.YQ(); break;
                case 37378: tagName = Messages.Yq(); break;
                case 37379: tagName = Messages.YR(); break;
                case 37380: tagName = Messages.Yr(); break;
                case 37381: tagName = Messages.YS(); break;
                case 37382: tagName = Messages.Ys(); break;
                case 37383: tagName = Messages.YT(); break;
                case 37384: tagName = Messages.wJ(); break;
                case 37385: tagName = Messages.Yt(); break;
                case 37386: tagName = Messages.YU(); break;
                case 37387: tagName = Messages.Yu(); break;
                case 37388: tagName = Messages.YV(); break;
                case 37389: tagName = Messages.Yv(); break;
                case 37390: tagName = Messages.YW(); break;
                case 37391: tagName = Messages.Yw(); break;
                case 37392: tagName = Messages.YX(); break;
                case 37393: tagName = Messages.Yx(); break;
                case 37394: tagName = Messages.YY(); break;
                case 37395: tagName = Messages.Yy(); break;
                case 37396: tagName = Messages.YZ(); break;
                case 37397: tagName = Messages.Yz(); break;
                case 37398: tagName = Messages.yA(); break;
                case 37399: tagName = Messages.ya(); break;
                case 37500: tagName = Messages.yB(); break;
                case 37510: tagName = Messages.yb(); break;
                case 37520: tagName = Messages.yC(); break;
                case 37521: tagName = Messages.yc(); break;
                case 37522: tagName = Messages.yD(); break;
                case 40091: tagName = Messages.yd(); break;
                case 40092: tagName = Messages.yE(); break;
                case 40093: tagName = Messages.ye(); break;
                case 40094: tagName = Messages.yF(); break;
                case 40095: tagName = Messages.yf(); break;
                case 40960: tagName = Messages.yG(); break;
                case 40961: tagName = Messages.WW(); break;
                case 40962: tagName = Messages.yg(); break;
                case 40963: tagName = Messages.yH(); break;
                case 40964: tagName = Messages.yh(); break;
                case 41483: tagName = Messages.Yu(); break;
                case 41484: tagName = Messages.YV(); break;
                case 41486: tagName = Messages.yI(); break;
                case 41487: tagName = Messages.yi(); break;
                case 41488: tagName = Messages.YX(); break;
                case 41492: tagName = Messages.YZ(); break;
                case 41493: tagName = Messages.Yz(); break;
                case 41495: tagName = Messages.ya(); break;
                case 41728: tagName = Messages.WK(); break;
                case 41729: tagName = Messages.yJ(); break;
                case 41730: tagName = Messages.yj(); break;
                case 41985: tagName = Messages.yK(); break;
                case 41986: tagName = Messages.yk(); break;
                case 41987: tagName = Messages.vY(); break;
                case 41988: tagName = Messages.yL(); break;
                case 41989: tagName = Messages.yl(); break;
                case 41990: tagName = Messages.yM(); break;
                case 41991: tagName = Messages.ym(); break;
                case 41992: tagName = Messages.yN(); break;
                case 41993: tagName = Messages.wL(); break;
                case 41994: tagName = Messages.vx(); break;
                case 41995: tagName = Messages.yn(); break;
                case 41996: tagName = Messages.yO(); break;
                case 42016: tagName = Messages.yo(); break;
                case 42240: tagName = Messages.yP(); break;
                case 45569: tagName = Messages.yp(); break;
                case 45570: tagName = Messages.yQ(); break;
                case 45571: tagName = Messages.yq(); break;
                case 45572: tagName = Messages.yR(); break;
                case 45573: tagName = Messages.yr(); break;
                case 45574: tagName = Messages.yS(); break;
                case 45575: tagName = Messages.ys(); break;
                case 45576: tagName = Messages.yT(); break;
                case 45577: tagName = Messages.yt(); break;
                case 45578: tagName = Messages.yU(); break;
                case 45579: tagName = Messages.yu(); break;
                case 45580: tagName = Messages.yV(); break;
                case 45581: tagName = Messages.yv(); break;
                case 50341: tagName = Messages.yW(); break;
                case 50706: tagName = Messages.yw(); break;
                case 50707: tagName = Messages.yX(); break;
                case 50708: tagName = Messages.yx(); break;
                case 50709: tagName = Messages.yY(); break;
                case 50710: tagName = Messages.yy(); break;
                case 50711: tagName = Messages.yZ(); break;
                case 50712: tagName = Messages.yz(); break;
                case 50713: tagName = Messages.ZA(); break;
                case 50714: tagName = Messages.Za(); break;
                case 50715: tagName = Messages.ZB(); break;
                case 50716: tagName = Messages.Zb(); break;
                case 50717: tagName = Messages.ZC(); break;
                case 50718: tagName = Messages.Zc(); break;
                case 50719: tagName = Messages.ZD(); break;
                case 50720: tagName = Messages.Zd(); break;
                case 50721: tagName = Messages.ZE(); break;
                case 50722: tagName = Messages.Ze(); break;
                case 50723: tagName = Messages.ZF(); break;
                case 50724: tagName = Messages.Zf(); break;
                case 50725: tagName = Messages.ZG(); break;
                case 50726: tagName = Messages.Zg(); break;
                case 50727: tagName = Messages.ZH(); break;
                case 50728: tagName = Messages.Zh(); break;
                case 50729: tagName = Messages.ZI(); break;
                case 50730: tagName = Messages.Zi(); break;
                case 50731: tagName = Messages.ZJ(); break;
                case 50732: tagName = Messages.Zj(); break;
                case 50733: tagName = Messages.ZK(); break;
                case 50734: tagName = Messages.Zk(); break;
                case 50735: tagName = Messages.ZL(); break;
                case 50736: tagName = Messages.Zl(); break;
                case 50737: tagName = Messages.ZM(); break;
                case 50738: tagName = Messages.Zm(); break;
                case 50739: tagName = Messages.ZN(); break;
                case 50740: tagName = Messages.Zn(); break;
                case 50741: tagName = Messages.ZO(); break;
                case 50752: tagName = Messages.Zo(); break;
                case 50778: tagName = Messages.ZP(); break;
                case 50779: tagName = Messages.Zp(); break;
                case 50780: tagName = Messages.ZQ(); break;
                case 50781: tagName = Messages.Zq(); break;
                case 50784: tagName = Messages.ZR(); break;
                case 50827: tagName = Messages.Zr(); break;
                case 50828: tagName = Messages.ZS(); break;
                case 50829: tagName = Messages.Zs(); break;
                case 50830: tagName = Messages.ZT(); break;
                case 50831: tagName = Messages.Zt(); break;
                case 50832: tagName = Messages.ZU(); break;
                case 50833: tagName = Messages.Zu(); break;
                case 50834: tagName = Messages.ZV(); break;
                case 50879: tagName = Messages.Zv(); break;
                case 50898: tagName = Messages.ZW(); break;
                case 50899: tagName = Messages.Zw(); break;
                case 50931: tagName = Messages.ZX(); break;
                case 50932: tagName = Messages.Zx(); break;
                case 50933: tagName = Messages.ZY(); break;
                case 50934: tagName = Messages.Zy(); break;
                case 50935: tagName = Messages.ZZ(); break;
                case 50936: tagName = Messages.Zz(); break;
                case 50937: tagName = Messages.zA(); break;
                case 50938: tagName = Messages.za(); break;
                case 50939: tagName = Messages.zB(); break;
                case 50940: tagName = Messages.zb(); break;
                case 50941: tagName = Messages.zC(); break;
                case 50942: tagName = Messages.zc(); break;
                case 50964: tagName = Messages.zD(); break;
                case 50965: tagName = Messages.zd(); break;
                case 50966: tagName = Messages.zE(); break;
                case 50967: tagName = Messages.ze(); break;
                case 50968: tagName = Messages.zF(); break;
                case 50969: tagName = Messages.zf(); break;
                case 50970: tagName = Messages.zG(); break;
                case 50971: tagName = Messages.zg(); break;
                case 50972: tagName = Messages.zH(); break;
                case 50973: tagName = Messages.zh(); break;
                case 50974: tagName = Messages.zI(); break;
                case 50975: tagName = Messages.zi(); break;
                case 50981: tagName = Messages.zJ(); break;
                case 50982: tagName = Messages.zj(); break;
                case 51008: tagName = Messages.zK(); break;
                case 51009: tagName = Messages.zk(); break;
                case 51022: tagName = Messages.zL(); break;
                case 51041: tagName = Messages.zl(); break;
                case 59932: tagName = Messages.zM(); break;
                case 59933: tagName = Messages.zm(); break;
                case 65000: tagName = Messages.zN(); break;
                case 65001: tagName = Messages.zn(); break;
                case 65002: tagName = Messages.zO(); break;
                case 65024: tagName = Messages.zo(); break;
                case 65100: tagName = Messages.zP(); break;
                case 65101: tagName = Messages.zp(); break;
                case 65102: tagName = Messages.zQ(); break;
                case 65105: tagName = Messages.zq(); break;
                case 65106: tagName = Messages.zR(); break;
                case 65107: tagName = Messages.YR(); break;
                case 65108: tagName = Messages.yN(); break;
                case 65109: tagName = Messages.wL(); break;
                case 65110: tagName = Messages.vx(); break;
                case 65111: tagName = Messages.zr(); break;
                case 65112: tagName = Messages.zS(); break;
            }

            return tagName;
        }

        // data read entry

        private class IfdEntry
        {
            // tag code
            public ushort Tag;

            // data type
            public ushort Type;

            // data count
            public int Count;

            // value or value offset
            public uint ValueOffset;
        }

        /// <summary>
        /// One parsed tag held as text. It records the id, the pointer tag of its directory and the
        /// directory kind. RawData is set only for tag 45058 under parent 0x1234.
        /// </summary>
        public class ExifTag
        {
            public int Tag;

            /// <summary>
            /// 0 for the top-level chain; otherwise the pointer tag (330, 34853, 40965, 34665 or
            /// 37500) whose directory held the tag.
            /// </summary>
            public int ParentTag;

            public IfdKind Kind;

            public byte[] RawData;

            /// <summary>
            /// Stays Messages.aC() unless ReadIfd assigns a value.
            /// </summary>
            public string Value = Messages.aC();
        }

        /// <summary>
        /// Holds the id for List.Find, which takes a one-argument predicate.
        /// </summary>
        private sealed class TagIdMatcher
        {
            public int Id;

            internal bool Matches(ExifTag e)
            {
                return e.Tag == Id;
            }
        }

        /// <summary>
        /// Directory kind recorded on each tag. ReadIfd assigns Primary to the top chain and
        /// sub-IFDs, Exif to the first maker-note layout and MakerNote to the second, and TagName
        /// compares against Exif and MakerNote.
        /// </summary>
        public enum IfdKind
        {
            Primary = 0,
            Exif = 1,
            Interop = 2,
            Gps = 3,
            MakerNote = 4
        }
    }
}
