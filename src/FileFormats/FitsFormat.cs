/*
 * Two format handlers follow the same pattern: Identify checks magic bytes in the leading bytes
 * passed in and picks a descriptor, Decode fills a preview image and a property list from a
 * stream, and Recover wraps the disk reader in a SourceStream to measure a found file. The FITS
 * handler hands all parsing to FitsReader. The FLAC handler walks the metadata blocks itself in
 * GetChunks. When recovering, it also scans audio frames until the data stops looking like FLAC.
 * Both handlers read through the base class's GetBuffer() array, so each call overwrites whatever
 * an earlier one left there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DmitryBrant.ImageFormats;
using App.Errors;
using Framework;
using Imaging;
using ViewModels;
using FormatType = DiskDigger.Formats.FormatType;
namespace FileFormats
{
    public class FitsFormat : FormatHandler
    {
        public FitsFormat()
        {
            // Descriptor 0 is the default match and descriptor 1 is picked by Identify when a
            // marker string appears deeper in the data, so the order of these two Add calls
            // matters.
            Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true, Messages.Lf(), new List<string> { Messages.qX(), Messages.qx() }));
            Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.Lf(), Messages.qx()));
        }
        public override FormatDescriptor Identify(byte[] bytes, DiskReader p, long phySize)
        {
            FormatDescriptor filetype = null;
            // Indexes up to 29, so the array must hold at least 30 bytes. It matches a FITS
            // primary header: the SIMPLE keyword first, '=' in column 9 and the logical value T in
            // column 30.
            if (bytes[0] == 'S' && bytes[1] == 'I' && bytes[2] == 'M' && bytes[3] == 'P' && bytes[4] == 'L' &&
                bytes[5] == 'E' && bytes[8] == '=' && bytes[29] == 'T')
            {
                filetype = Descriptors()[0];

                if (p != null)
                {
                    // Fills the shared buffer with 32768 bytes from the reader; the marker search
                    // below looks only inside this window.
                    p.Read(GetBuffer(), 0, 32768);

                    // A match for either string at a positive index switches to the second
                    // descriptor; any other result keeps the first.
                    if (EndianConverter.IndexOf(GetBuffer(), Messages.qY(), 0, 0) > 0 ||
                        EndianConverter.IndexOf(GetBuffer(), Messages.qy(), 0, 0) > 0)
                    {
                        filetype = Descriptors()[1];
                    }
                }
            }

            return filetype;
        }

        public override void Decode(Stream stream, ref System.Drawing.Image image,
            ref string audioDataPath, ref LoadStatus img_source, PropertyWriter messages, bool canParseAudio)
        {
            img_source = LoadStatus.Image;
            // FitsReader.Load is always handed the stream from offset 0, whatever position an
            // earlier reader left it at.
            stream.Seek(0, SeekOrigin.Begin);
            ImageData imageData = FitsReader.Load(stream);
            // Width and height are reported only when parsing produced data, but the result is
            // passed on to ImageFactory either way.
            if (imageData != null)
            {
                messages?.Add(Localizer.Translate(Messages.Oo()), imageData.Width.ToString());
                messages?.Add(Localizer.Translate(Messages.OP()), imageData.Height.ToString());
            }

            image = ImageFactory.FromImageData(imageData);
        }

        public override void Recover(DiskReader p, FileItem f)
        {
            using SourceStream sw = new(p, f.TotalBytes);
            // FitsReader.Load gets ref access to f.Size, f.SortOrder2 and f.IconIndex, so any
            // values it writes there become the recovered item's metadata.
            FitsReader.Load(sw, false, ref f.Size, ref f.SortOrder2, ref f.IconIndex);
        }

    }

    public class FlacFormat : FormatHandler
    {
        public FlacFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true, Messages.Le(), Messages.qZ()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader p, long phySize)
        {
            FormatDescriptor filetype = null;
            // Matches the fLaC marker followed by a metadata block header. Bytes 5 to 7 form the
            // 24-bit length 0x000022 = 34, the fixed STREAMINFO size; byte 4, the type byte, is
            // not checked.
            if (bytes[0] == 'f' && bytes[1] == 'L' && bytes[2] == 'a' && bytes[3] == 'C' && bytes[5] == 0 && bytes[6] == 0 && bytes[7] == '"')
            {
                filetype = Descriptors()[0];
            }
            return filetype;
        }
        public override void Decode(Stream stream, ref System.Drawing.Image image,
            ref string audioDataPath, ref LoadStatus img_source, PropertyWriter messages, bool canParseAudio
        )
        {
            // Decode parses only the metadata, because isPareseWholeFile is false and the frame
            // scan never runs; the byte count and title land in locals that are thrown away.
            image = null;
            img_source = LoadStatus.Image;

            long audioFileOffset = 0;
            string title = null;

            this.GetChunks(stream, ref audioFileOffset, false, messages, ref image, true, ref title);
        }

        public override void Recover(DiskReader p, FileItem f)
        {
            System.Drawing.Image image = null;

            using SourceStream sw = new(p, f.TotalBytes);
            // Recovery runs the full frame scan to measure the file. The byte count goes into
            // f.Size, and the value of a matching comment tag, if one is found, goes into
            // f.Caption. No properties or image are produced.
            this.GetChunks(sw, ref f.Size, true, null, ref image, false, ref f.Caption);
        }

        /// <summary>
        /// Parses from the stream's current position, so the stream must sit at the marker.
        /// sizeOfAudioChunk counts every byte consumed or skipped: 4 for the marker, 4 for each
        /// block header plus its declared length and, when isPareseWholeFile is set, the audio
        /// region found by the frame scan.
        /// </summary>
        private void GetChunks(Stream stream, ref long sizeOfAudioChunk, bool isPareseWholeFile, PropertyWriter messages, ref System.Drawing.Image image, bool isNeedImage, ref string sourceFileName
        )
        {
            sizeOfAudioChunk = 0;
            if (stream.Position >= stream.Length)
            {
                return;
            }

            stream.ReadExactly(GetBuffer(), 0, 4);
            sizeOfAudioChunk += 4;
            int idx = 0;
            string headerStr = System.Text.Encoding.ASCII.GetString(GetBuffer(), idx, 4);
            // When the first four bytes are not the marker, the method returns with
            // sizeOfAudioChunk at 4.
            if (headerStr != Messages.qz())
            {
                // not a flac
                return;
            }
            bool isLastChunk = false;
            do
            {
                // Running out of stream ends the metadata walk early; the frame scan below still
                // runs when isPareseWholeFile is set.
                if (stream.Position >= stream.Length)
                {
                    break;
                }

                stream.ReadExactly(GetBuffer(), 0, 4);
                sizeOfAudioChunk += 4;
                idx = 0;
                // FLAC block header: the top bit flags the last metadata block and the low 7 bits
                // give the block type.
                int chunkType = GetBuffer()[idx] & 0x7f;
                isLastChunk = (GetBuffer()[idx] & 0x80) != 0;
                idx++;
                // The block length is a 24-bit big-endian value in bytes 1 to 3. Four bytes are
                // read from offset 1, and the shift by 8 drops the extra one. Example: header
                // bytes 04 00 01 2A give type 4 and length 0x12A = 298.
                int chunkLen = (int)(EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), idx)) >> 8);
                idx += 3;
                // The declared length is counted before the body is read, so a block cut short by
                // a break still adds its full length.
                sizeOfAudioChunk += chunkLen;
                // A STREAMINFO block of 0x400 bytes or more is not read here; it falls through to
                // the seek at the bottom of the loop.
                if (chunkType == 0 && chunkLen < 0x400)
                {
                    // STREAMINFO - just skip over it
                    if (stream.Position >= stream.Length)
                    {
                        break;
                    }

                    stream.ReadExactly(GetBuffer(), 0, chunkLen);
                    continue;
                }

                if (chunkType == 4 && chunkLen < 0x8000)
                {
                    // VORBIS_COMMENT
                    if (stream.Position >= stream.Length)
                    {
                        break;
                    }

                    stream.ReadExactly(GetBuffer(), 0, chunkLen);
                    idx = 0;
                    // This is a do-while, so continue jumps to the last-block test; a malformed
                    // final block still ends the walk.
                    if (!FitsInChunk(idx, 4, chunkLen))
                    {
                        continue;
                    }
                    // Vorbis comment lengths and counts are little-endian, unlike the big-endian
                    // FLAC fields around them.
                    int stringLenVendor = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), idx));
                    idx += 4;
                    if (!FitsInChunk(idx, stringLenVendor, chunkLen))
                    {
                        continue;
                    }
                    string vendorString =
                        System.Text.Encoding.UTF8.GetString(GetBuffer(), idx, stringLenVendor);
                    idx += stringLenVendor;
                    messages?.Add(Messages.RA(), vendorString);

                    if (!FitsInChunk(idx, 4, chunkLen))
                    {
                        continue;
                    }
                    int numCommentTags = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), idx));
                    idx += 4;

                    // The tag count comes from the file and is not capped; the loop stops once the
                    // bounds checks find the block's bytes used up.
                    for (int n = 0; n < numCommentTags; n++)
                    {
                        if (!FitsInChunk(idx, 4, chunkLen))
                        {
                            break;
                        }
                        int stringLen = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), idx));
                        idx += 4;
                        if (!FitsInChunk(idx, stringLen, chunkLen))
                        {
                            break;
                        }
                        string comment = System.Text.Encoding.UTF8.GetString(GetBuffer(), idx, stringLen);
                        idx += stringLen;
                        // Split cuts at every '=', so a value that contains '=' is reported only
                        // up to its second '='. A comment with no '=' is reported whole under a
                        // fixed label.
                        string[] tags = comment.Split('=');
                        if (tags.Length > 1)
                        {
                            messages?.Add(tags[0], tags[1]);
                            // In Recover, sourceFileName is f.Caption; a later matching tag
                            // overwrites an earlier one.
                            if (tags[0] == Messages.Ra())
                            {
                                sourceFileName = tags[1];
                            }
                        }
                        else
                        {
                            messages?.Add(Messages.RB(), comment);
                        }
                    }
                }
                else if (chunkType == 6 && chunkLen < 0x100000)
                {
                    byte[] pictureBuf;
                    // Bodies that fit use the shared buffer; larger ones, up to the 0x100000
                    // limit, get their own array.
                    if (chunkLen <= GetBuffer().Length)
                    {
                        pictureBuf = GetBuffer();
                    }
                    else
                    {
                        pictureBuf = new byte[chunkLen];
                    }

                    if (stream.Position >= stream.Length)
                    {
                        break;
                    }

                    stream.ReadExactly(pictureBuf, 0, chunkLen);
                    idx = 0;
                    // Covers the picture type and the MIME length together (8 bytes). The MIME
                    // string is decoded but not kept; only the description is reported.
                    if (!FitsInChunk(idx, 8, chunkLen))
                    {
                        continue;
                    }
                    int imageTypeEnum = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;
                    int strLenMimeType = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;
                    if (!FitsInChunk(idx, strLenMimeType, chunkLen))
                    {
                        continue;
                    }
                    System.Text.Encoding.ASCII.GetString(pictureBuf, idx, strLenMimeType);
                    idx += strLenMimeType;
                    if (!FitsInChunk(idx, 4, chunkLen))
                    {
                        continue;
                    }
                    int strLenDescription = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;
                    if (!FitsInChunk(idx, strLenDescription, chunkLen))
                    {
                        continue;
                    }
                    string imageDescription =
                        System.Text.Encoding.ASCII.GetString(pictureBuf, idx, strLenDescription);
                    idx += strLenDescription;
                    messages?.Add(Messages.Rb(), imageDescription);

                    // Width, height, depth, color count and data length take 20 bytes. The image
                    // is decoded from every byte after them to the end of the block.
                    if (!FitsInChunk(idx, 20, chunkLen))
                    {
                        continue;
                    }
                    int width = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;
                    int height = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;
                    int bitDepth = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;
                    int colors = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;
                    int dataLen = (int)EndianConverter.Swap(BitConverter.ToUInt32(pictureBuf, idx));
                    idx += 4;

                    if (isNeedImage)
                    {
                        using MemoryStream ms = new MemoryStream();
                        ms.Write(pictureBuf, idx, chunkLen - idx);
                        ms.Seek(0, SeekOrigin.Begin);
                        try
                        {
                            // A decode failure is logged and leaves image as it was, so an earlier
                            // picture block's image survives; a later successful block replaces
                            // it.
                            image = new System.Drawing.Bitmap(ms);
                        }
                        catch (Exception ex)
                        {
                            EndianConverter.Log(Messages.RC() + ex.Message);
                        }
                    }
                }
                else
                {
                    // Unknown and oversized blocks are skipped by seeking, without touching the
                    // buffer; their length is already counted.
                    stream.Seek(chunkLen, SeekOrigin.Current);
                }
            } while (!isLastChunk);

            // Decode stops here; only recovery measures the audio that follows the metadata.
            if (!isPareseWholeFile)
            {
                return;
            }

            byte[] faHeader = new byte[4] { 0x66, 0x4C, 0x61, 0x43 }; // "fLaC"
            // FLAC frame sync codes: 0xFFF8 for fixed block size and 0xFFF9 for variable block
            // size.
            byte[] syncHeader = new byte[2] { 0xff, 0xf8 };
            byte[] syncHeader2 = new byte[2] { 0xff, 0xf9 };
            int readAheadSize = 32768;
            // frameInt is how many bad frame headers in a row are tolerated before the scan stops;
            // idxFail counts the current run.
            int frameInt = 5;
            int idxFail = 0;
            do
            {
                // readAheadSize is overwritten with the count actually read, so one short read
                // also caps every later read at that size.
                readAheadSize = stream.ReadAtLeast(GetBuffer().AsSpan(0, readAheadSize), readAheadSize, false);
                if (readAheadSize == 0)
                {
                    return;
                }
                int idx2 = EndianConverter.IndexOf(GetBuffer(), syncHeader, 0, readAheadSize);
                if (idx2 == -1)
                {
                    // The 0xFFF8 search runs first, so a 0xFFF9 sync is used only when the window
                    // holds no 0xFFF8 at all.
                    idx2 = EndianConverter.IndexOf(GetBuffer(), syncHeader2, 0, readAheadSize);
                    if (idx2 == -1)
                    {
                        // could not find FLAC frame synch
                        sizeOfAudioChunk += readAheadSize;
                        return;
                    }
                }

                sizeOfAudioChunk += idx2;
                // Rewinds so the stream sits at the sync code; the bytes before it have already
                // been counted as audio.
                stream.Seek(-(readAheadSize - idx2), SeekOrigin.Current);
                // The marker search covers the whole window, including bytes before the sync.
                // Example: sync at 100 and marker at 5000 add 100 and then 4900, so the count
                // stops exactly at the marker.
                int idxMarker = EndianConverter.IndexOf(GetBuffer(), faHeader, 0, readAheadSize);
                if (idxMarker >= 0)
                {
                    // FLAC section UID found
                    sizeOfAudioChunk += idxMarker - idx2;
                    break;
                }

                bool isBadFrameHeader = false;
                // The 4 header bytes are counted and consumed, so the next window starts past this
                // sync and the search keeps moving forward.
                int headerRead = stream.ReadAtLeast(GetBuffer().AsSpan(0, 4), 4, false);

                sizeOfAudioChunk += headerRead;
                if (headerRead < 4)
                {
                    return;
                }

                // Bytes 2 and 3 hold the block-size, sample-rate, channel, sample-size and
                // reserved fields, which the checks below compare against values FLAC reserves or
                // forbids.
                byte header1 = GetBuffer()[1];
                byte header2 = GetBuffer()[2];
                byte header3 = GetBuffer()[3];

                // some more rigorous checks of the frame header to make sure it is a valid header
                if (((header2 & 0xF0) >> 4) == 0)
                {
                    // Block-size code 0 is reserved.
                    isBadFrameHeader = true;
                }

                if ((header2 & 0x0F) == 0x0F)
                {
                    // Sample-rate code 15 is invalid.
                    isBadFrameHeader = true;
                }

                if (((header3 & 0xF0) >> 4) > 10)
                {
                    // Channel assignments above 10 are reserved.
                    isBadFrameHeader = true;
                }

                if (((header3 & 0xE) >> 1) == 0x7)
                {
                    // Sample-size code 7 is reserved.
                    isBadFrameHeader = true;
                }

                if ((header3 & 0x1) != 0)
                {
                    // The last bit is reserved and must be zero.
                    isBadFrameHeader = true;
                }

                // Only a run of 5 bad headers in a row ends the scan, and one good header resets
                // the run. Apart from this, the loop exits only through a return or the marker
                // break.
                if (isBadFrameHeader)
                {
                    idxFail++;
                    if (idxFail >= frameInt)
                    {
                        return;
                    }
                }
                else
                {
                    idxFail = 0;
                }
            } while (true);
        }

        /// <summary>
        /// True when length bytes starting at offset lie inside a chunkLen-byte block. Comparing
        /// against chunkLen - offset instead of offset + length avoids int overflow. The sign
        /// checks reject lengths that turned negative when a large uint was cast to int. Example:
        /// offset 4, length 10, chunkLen 12 gives 10 &lt;= 8, so false.
        /// </summary>
        private static bool FitsInChunk(int offset, int length, int chunkLen)
        {
            return length >= 0 && offset >= 0 && offset <= chunkLen && length <= chunkLen - offset;
        }

    }
}
