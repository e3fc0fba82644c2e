/*
 * Holds three archive handlers and one marker scanner. The archive handlers recognize a fixed
 * signature and compute the file size from header fields or by walking block headers. The marker
 * scanner only classifies blocks, reading ahead on disk for marker strings, and reports no size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ViewModels;
using System.Drawing;
using Imaging;
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
using r = Framework.Messages;

namespace FileFormats
{
    public class SevenZipFormat : FormatHandler
    {
        public SevenZipFormat()
            : base()
        {
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, r.ArchivesGroup(), r.SevenZipName()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;
            if (bytes[0] == 0x37 && bytes[1] == 0x7A && bytes[2] == 0xBC && bytes[3] == 0xAF && bytes[4] == 0x27 && bytes[5] == 0x1C)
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
            long result = 0;

            // The first 32 bytes follow the six signature bytes with two version bytes, a CRC and
            // three 8-byte little-endian fields.
            stream.Seek(exactFile.TotalBytes);
            stream.Read(GetBuffer(), 0, 36);
            int i = 6;

            byte majorVersion = GetBuffer()[i++];
            byte minorVersion = GetBuffer()[i++];

            UInt32 startHeaderCrc = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), i));
            i += 4;

            UInt64 nextHeaderOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i));
            i += 8;

            Int64 nextHeaderSize = (Int64)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i));
            i += 8;

            UInt64 nextHeaderCrc = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), i));
            i += 8;

            // The size is the next-header offset plus its length plus 32, so an offset of 1000 and
            // a length of 50 give 1082.
            result = (Int64)nextHeaderOffset + nextHeaderSize + 12 + 20;

            exactFile.Size = result;
        }
    }

    public class AceFormat : FormatHandler
    {
        public AceFormat() : base()
        {
            this.Descriptors().Add(
                new FormatDescriptor(this, FormatType.Other, true, r.ArchivesGroup(), r.AceName())
                );
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;
            // The signature sits at bytes 7 to 12, right after the seven bytes that Recover reads
            // as a block header.
            if (bytes[7] == 0x2A && bytes[8] == 0x2A && bytes[9] == 0x41 && bytes[10] == 0x43 
                && bytes[11] == 0x45 && bytes[12] == 0x2A)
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

        /// <summary>
        /// Walks the block headers of the archive, and sets the size of the file to the end of the last valid block.
        /// </summary>
        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            stream.Seek(exactFile.TotalBytes);
            exactFile.Size = 0;

            while (true)
            {
                int i = 0;
                // Each block starts with a 16-bit CRC, a 16-bit size, a type byte and 16-bit
                // flags, all little-endian.
                stream.Read(GetBuffer(), 0, 7);

                UInt16 headerCrc = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                i += 2;
                UInt16 size = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                i += 2;
                int headerType = GetBuffer()[i++];
                UInt16 flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), i));
                i += 2;

                // A size outside 3 to 1024, or a type other than 0, 1, 2 or 5, ends the walk, and
                // the total so far is kept.
                if (size < 3 || size > 1024 ||
                    (headerType != 0 && headerType != 1 && headerType != 2 && headerType != 5))
                    break;

                // The four bytes of CRC and size fields are counted along with the size bytes that
                // follow them.
                exactFile.Size += 4 + size;


                // The size counts bytes from the type byte onward, and the type and flags are
                // already read.
                Int64 toSkip = size - 3; //we've already read 3 bytes
                // Flag bit 0 means a 32-bit payload length follows, and those payload bytes also
                // belong to the file. For a size of 40 and a length of 5000, the item grows by 44
                // + 5000, and 37 - 4 + 5000 = 5033 bytes are skipped.
                if ((flags & 1) != 0)
                {
                    if (size < 7)
                        break;

                    stream.Read(GetBuffer(), 0, 4);
                    toSkip -= 4;
                    uint fsize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0));
                    exactFile.Size += fsize;
                    toSkip += fsize;
                }

                if (toSkip > 0)
                    stream.Skip(toSkip);
            }
        }
    }
    /// <summary>
    /// Classifies blocks by a 16-byte header pattern. When the disk is available, it upgrades the
    /// match to the second descriptor if enough marker strings follow.
    /// </summary>
    public class MarkerScanFormat : FormatHandler
    {
        private string[] markerStrings = new string[] { r.ScanMarker1(), r.ScanMarker2(), r.ScanMarker3(), r.ScanMarker4(), r.ScanMarker5() };
        /// <summary>
        /// This is the number of distinct entries of markerStrings that must be found before the
        /// second descriptor is reported.
        /// </summary>
        private int numStringsRequired = 3;

        public MarkerScanFormat()
            : base()
        {
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, false,
                r.MarkerScanGroup(), r.MarkerScanName()));
            this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, false,
                r.MarkerScanGroup(), r.MarkerScanMatchedName()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader stream, long cluster)
        {
            FormatDescriptor fhe = null;

            uint v = 0;

            // A three-byte pattern at bytes 12 to 14 with a zero at byte 15 means the value at 16
            // is little-endian. The same pattern reversed, with a zero at byte 12, means that
            // value is big-endian.
            if (bytes[15] == 0x00)
            {
                if ((bytes[12] == 0x62 && bytes[13] == 0x31 && bytes[14] == 0x05) ||
                    (bytes[12] == 0x61 && bytes[13] == 0x15 && bytes[14] == 0x06) ||
                    (bytes[12] == 0x53 && bytes[13] == 0x22 && bytes[14] == 0x04))
                    v = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, 16));
            }
            else if (bytes[12] == 0x00)
            {
                if ((bytes[15] == 0x62 && bytes[14] == 0x31 && bytes[13] == 0x05) ||
                    (bytes[15] == 0x61 && bytes[14] == 0x15 && bytes[13] == 0x06) ||
                    (bytes[15] == 0x53 && bytes[14] == 0x22 && bytes[13] == 0x04))
                    v = EndianConverter.Swap(BitConverter.ToUInt32(bytes, 16));

            }

            // Without a pattern match v stays 0, so only a matched value from 8 to 11 is accepted.
            if (v < 8 || v > 11)
                return null;

            fhe = this.Descriptors()[0];


            //if enough of the marker strings follow the header, report the second type instead
            if (stream != null)
            {
                // Any read failure during the scan keeps the first descriptor.
                try
                {
                    if (SymbolDictionary(stream, cluster).Count >= numStringsRequired)
                        fhe = this.Descriptors()[1];
                }
                catch
                { }

            }
            return fhe;
        }

        public override void Decode(System.IO.Stream stream, ref Image image, ref string suggestedFileName, ref LoadStatus parseResult, PropertyWriter propertyList, bool GetImage)
        {
            parseResult = LoadStatus.Image;
            image = null;
        }

        public override void Recover(DiskReader stream, FileItem exactFile)
        {
            // The recovered size is always reported as 0.
            exactFile.Size = 0;
        }

        /// <summary>
        /// Returns each distinct marker found in 2048 reads of 1024 bytes from the cluster. A
        /// 2048-byte window moves by half each round: the upper half shifts down and fresh data
        /// fills it. The search starts marker.Length + 1 bytes before the middle, so a marker split
        /// across two reads is still found. On the first round, the lower half holds the zeros from
        /// Array.Clear.
        /// </summary>
        private List<string> SymbolDictionary(DiskReader stream, long cluster)
        {
            List<string> found = new List<string>();
            int windowSize = 2048;
            Array.Clear(GetBuffer(), 0, windowSize);
            int halfWindow = windowSize / 2;
            stream.Seek(cluster);
            for (int block = 0; block < 2048; block++)
            {
                Array.Copy(GetBuffer(), halfWindow, GetBuffer(), 0, halfWindow);
                stream.Read(GetBuffer(), halfWindow, halfWindow);
                foreach (string marker in markerStrings)
                {
                    if (EndianConverter.IndexOf(GetBuffer(), marker, halfWindow - marker.Length - 1, windowSize) >= 0 && !found.Contains(marker))
                        found.Add(marker);
                }
            }
            return found;
        }
    }
}
