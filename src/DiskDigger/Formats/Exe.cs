/*
 * Recognizes Windows executables by their DOS header and a signature at the PE header offset, and
 * classes them as DLL or EXE by a characteristics bit. GetExeInfo walks the DOS header, the COFF
 * header and the section table to estimate the file length. It then follows the .rsrc section's
 * resource tree to pull out icon images and version strings. ParseResourceDirectory gathers raw
 * resources recursively, and ParseVersionInfo turns version data into key/value pairs. Previews,
 * GetInfo and Save all use GetExeInfo; Save takes the length as its byte limit and the original
 * file name as the suggested name. Reads are relative to the file's sector on a DiskReader, or
 * absolute on a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;

namespace DiskDigger.Formats
{
    class Exe : FormatBase
    {

        /// <summary>
        /// Builds an icon handle from one raw icon resource. The handle must be released with
        /// DestroyIcon.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr CreateIconFromResourceEx(byte[] pbIconBits, uint cbIconBits, bool fIcon, uint dwVersion, int cxDesired, int cyDesired, uint uFlags);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        public Exe()
        {
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "exefile", "EXE", Localizer.GetLocalizedUIString("filedesc_exe")));
            Extensions.Add(new FormatExtension(this, FormatType.Other, true, "exefile", "DLL", Localizer.GetLocalizedUIString("filedesc_dll")));
        }

        public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
        {
            FormatExtension ext = null;
            // Header fields are read at fixed offsets, and most are parsed only to advance pos.
            // The PE header offset ends up read from byte 60 (28 bytes of fields, 8 skipped, 4
            // more, 20 skipped).
            if (bytes[0] == 0x4D && bytes[1] == 0x5A)
            {
                int pos = 2;
                ushort usWord_LastBlockBytes = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_FileBlocks = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_RelocItemCnt = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_HeaderParagraphs = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_MinimumParagraphs = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_MaxParagraphs = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_InitialSS = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_InitialSP = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_HeaderCheckSum = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_InitialIP = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_InitialCS = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_RelocOffset = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_OverlayNumber = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                pos += 8;
                ushort usWord_OEMId = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                ushort usWord_OEMInfo = BitConverter.ToUInt16(bytes, pos);
                pos += 2;
                pos += 20;
                int iDWord_PEHeaderOffset = BitConverter.ToInt32(bytes, pos);
                pos += 4;

                // These checks reject random data: a last-block count above 512, zero blocks, or a
                // minimum allocation larger than the maximum.
                if (usWord_LastBlockBytes > 512) return null;
                if (usWord_FileBlocks == 0) return null;
                if (usWord_MinimumParagraphs > usWord_MaxParagraphs) return null;

                // end of first 64-byte header
                // now go to the PE/LE header

                if (bytes.Length < iDWord_PEHeaderOffset + 24) return null;

                // The PE header must fit inside the detection buffer, and a negative offset is
                // refused before it is used as an index.
                pos = iDWord_PEHeaderOffset;
                
                if(pos < 0) return null;

                UInt32 PE_Signature = BitConverter.ToUInt32(bytes, pos);
                pos += 4;
                pos += 2;
                pos += 2;
                pos += 4;
                pos += 4;
                pos += 4;
                pos += 2;
                // Characteristics sits 22 bytes into the PE header: 4 signature bytes plus the 18
                // bytes of COFF fields skipped above.
                ushort Characteristics = BitConverter.ToUInt16(bytes, pos);
                pos += 2;

                if (PE_Signature != 0x00004550) return null;
                // The DLL bit takes precedence, so a DLL is never reported as EXE even when DLL is
                // excluded. A header with neither bit yields null.
                if ((Characteristics & 0x2000) != 0)
                {
                    if (Extensions[1].include) ext = Extensions[1];
                }
                else if ((Characteristics & 0x0002) != 0)
                {
                    if (Extensions[0].include) ext = Extensions[0];
                }
            }
            return ext;
        }

        public override FormatExtension DetectFormat(byte[] bytes)
        {
            return DetectFormat(bytes, null, 0);
        }

        public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            previewType = PreviewType.Image;
            try
            {
                long fileSize = 0;
                string tempFileName = "";
                // The disk preview asks for the icon image and version rows, then adds the
                // estimated size as one more row.
                GetExeInfo(sector, disk, null, ref fileSize, ref imagePreview, true, propertyList, ref tempFileName);
                Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
            }
            catch
            {
            }
        }

        public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
            imagePreview = null;
            previewType = PreviewType.Image;
            try
            {
                long fileSize = stream.Length;
                string tempFileName = "";
                GetExeInfo(0, null, stream, ref fileSize, ref imagePreview, true, propertyList, ref tempFileName);
            }
            catch
            {
            }
        }

        public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {
            try
            {
                string tempFileName = "";
                Image tempImage = null;
                // Only the size estimate is wanted here, so no image is built and no rows are
                // written; the value lands directly in s.fileSize.
                GetExeInfo(sector, disk, null, ref s.fileSize, ref tempImage, false, null, ref tempFileName);
            }
            catch
            {
            }
        }

        public void GetExeInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ref Image previewImage, bool wantImage, ListViewDblBuf propertyList, ref string suggestedFileName)
        {
            // fileSize stays 0 until the section table is read, so any earlier return reports 0.
            fileSize = 0;

            if (disk != null) disk.SeekSector(sector);

            // Later resource reads seek from the stream's beginning, so this current position has
            // to be the file start for the two to agree.
            if (disk != null) disk.ReadBytes(tempBytes, 0, 64);
            else stream.Read(tempBytes,0,64);

            int pos = 2;
            ushort usWord_LastBlockBytes = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_FileBlocks = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_RelocItemCnt = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_HeaderParagraphs = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_MinimumParagraphs = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_MaxParagraphs = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_InitialSS = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_InitialSP = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_HeaderCheckSum = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_InitialIP = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_InitialCS = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_RelocOffset = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_OverlayNumber = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            pos += 8;
            ushort usWord_OEMId = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort usWord_OEMInfo = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            pos += 20;
            uint iDWord_PEHeaderOffset = BitConverter.ToUInt32(tempBytes, pos);
            pos += 4;

            // Unlike DetectFormat, this path does not check the PE signature.
            if (usWord_LastBlockBytes > 512) return;
            if (usWord_FileBlocks == 0) return;
            if (usWord_MinimumParagraphs > usWord_MaxParagraphs) return;

            // end of first 64-byte header
            // now go to the PE/LE header

            if (disk != null)
            {
                // pos is 64 after the DOS header, so skipping the offset minus 64 reaches the PE
                // header measured from the file start.
                disk.SkipBytes(iDWord_PEHeaderOffset - pos);
                disk.ReadBytes(tempBytes, 0, 24);
            }
            else
            {
                stream.Seek(iDWord_PEHeaderOffset - pos, SeekOrigin.Current);
                stream.Read(tempBytes, 0, 24);
            }

            // These 24 bytes are the signature and the 20-byte COFF header. Only the section
            // count, the symbol table fields and the optional-header size are used later.
            pos = 0;
            UInt32 PE_Signature = BitConverter.ToUInt32(tempBytes, pos);
            pos += 4;
            ushort PE_Machine = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort PE_NumberOfSections = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            UInt32 PE_TimeDateStamp = BitConverter.ToUInt32(tempBytes, pos);
            pos += 4;
            UInt32 PE_PointerToSymbolTable = BitConverter.ToUInt32(tempBytes, pos);
            pos += 4;
            UInt32 PE_NumberOfSymbols = BitConverter.ToUInt32(tempBytes, pos);
            pos += 4;
            ushort PE_SizeOfOptionalHeader = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort PE_Charactertistics = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;

            // now skip the optional headers and go to the sections
            if (disk != null) disk.SkipBytes(PE_SizeOfOptionalHeader);
            else stream.Seek(PE_SizeOfOptionalHeader, SeekOrigin.Current);

            fileSize = 0;

            UInt32 rsrcRealAddress = 0;
            UInt32 rsrcVirtualAddress = 0;
            UInt32 rsrcSize = 0;

            // Each 40-byte section header is read in turn. The size estimate is the farthest end
            // point among raw data, relocations and the symbol table.
            for (int i = 0; i < PE_NumberOfSections; i++)
            {
                if (disk != null) disk.ReadBytes(tempBytes, 0, 40);
                else
                {
                    stream.Read(tempBytes, 0, 40);
                    // On a stream, reaching the end while reading a section header stops parsing
                    // and keeps the size reached so far.
                    if (stream.Position >= stream.Length) return;
                }

                pos = 0;

                string SH_Name = System.Text.Encoding.ASCII.GetString(tempBytes, pos, 8);
                pos += 8;

                // Names are 8 bytes padded with NULs, so cutting at the first NUL lets the name
                // compare equal to .rsrc.
                int terminator = SH_Name.IndexOf('\0');
                if (terminator >= 0)
                    SH_Name = SH_Name.Substring(0, terminator);

                UInt32 SH_VirtualSize = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                UInt32 SH_VirtualAddress = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                UInt32 SH_SizeOfRawData = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                UInt32 SH_PointerToRawData = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                UInt32 SH_PointerToRelocations = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                UInt32 SH_PointerToLinenumbers = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                ushort SH_NumberOfRelocations = BitConverter.ToUInt16(tempBytes, pos);
                pos += 2;
                ushort SH_NumberOfLinenumbers = BitConverter.ToUInt16(tempBytes, pos);
                pos += 2;
                UInt32 SH_Characteristics = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;

                // If several sections are named .rsrc, the last one wins.
                if (SH_Name == ".rsrc")
                {
                    rsrcRealAddress = SH_PointerToRawData;
                    rsrcVirtualAddress = SH_VirtualAddress;
                    rsrcSize = SH_SizeOfRawData;
                }

                // Only raw sizes that are nonzero multiples of 32 count. For example, pointer
                // 0x400 with size 0x1E00 extends the estimate to 0x2200 (8704) bytes.
                if (SH_SizeOfRawData > 0 && (SH_SizeOfRawData % 32) == 0)
                {
                    if (SH_PointerToRawData + SH_SizeOfRawData > fileSize)
                        fileSize = SH_PointerToRawData + SH_SizeOfRawData;
                }

                // Relocations extend the estimate to the relocation pointer plus the entry count;
                // the count is not scaled by an entry size.
                if (SH_NumberOfRelocations > 0)
                {
                    if (SH_PointerToRelocations + SH_NumberOfRelocations > fileSize)
                        fileSize = SH_PointerToRelocations + SH_NumberOfRelocations;
                }
            }

            // Symbols count as 18 bytes each. A count of zero, or of 65536 or more, is ignored.
            if (PE_NumberOfSymbols > 0 && PE_NumberOfSymbols < 65536)
            {
                if (PE_PointerToSymbolTable + 18 * PE_NumberOfSymbols > fileSize)
                    fileSize = PE_PointerToSymbolTable + 18 * PE_NumberOfSymbols;
            }

            // Without a resource section, no icons or version strings are extracted, but the size
            // estimate stands.
            if (rsrcRealAddress == 0 || rsrcSize == 0) return;

            List<byte[]> resourceBytes = new List<byte[]>();
            List<byte[]> versionBytes = new List<byte[]>();

            // Two separate walks from the root directory collect resource types 3 and 16, which
            // are icons and version data in the PE resource scheme.
            ParseResourceDirectory(sector, disk, stream, rsrcRealAddress, rsrcVirtualAddress, 0, 0, 3, resourceBytes);
            ParseResourceDirectory(sector, disk, stream, rsrcRealAddress, rsrcVirtualAddress, 0, 0, 16, versionBytes);

            // if icons are available, find the biggest one
            if (Functions.IsWindows && resourceBytes.Count > 0)
            {
                // Icons become images only on Windows, because CreateIconFromResourceEx is a
                // native Windows call, and only when the caller asks for them.
                if (wantImage)
                {
                    Image tempImage = null;
                    ushort tempDepth = 0;

                    for (int i = 0; i < resourceBytes.Count; i++)
                    {
                        try
                        {
                            // Each icon resource starts with a bitmap header: width at 4, height
                            // at 8, and bits per pixel at 14.
                            int width = BitConverter.ToInt32(resourceBytes[i], 4);
                            int height = BitConverter.ToInt32(resourceBytes[i], 8);
                            ushort depth = BitConverter.ToUInt16(resourceBytes[i], 14);

                            // The stored height covers two stacked masks, so a 32 x 64 entry is
                            // treated as 32 x 32.
                            if (width == height / 2) height = width;

                            // A zero handle means the bytes could not be turned into an icon, and
                            // that entry is skipped.
                            IntPtr hIcon = CreateIconFromResourceEx(resourceBytes[i], (uint)resourceBytes[i].Length, true, 0x00030000, width, height, 0);

                            if (hIcon == IntPtr.Zero)
                                continue;

                            Icon retIcon = Icon.FromHandle(hIcon);

                            // nasty hack
                            tempImage = (Image)retIcon.ToBitmap();

                            // DestroyIcon comes after ToBitmap because an Icon made from a handle
                            // does not free that handle itself, and the bitmap has to exist first.
                            DestroyIcon(hIcon);

                            // The first icon is kept. A later one replaces it if it has more bits
                            // per pixel, or if it is wider at equal depth. For example, 32 px
                            // 8-bit is replaced by 48 px 8-bit, but a later 256 px 4-bit does not
                            // replace it.
                            if (previewImage == null)
                            {
                                previewImage = tempImage;
                                tempDepth = depth;
                            }
                            else
                            {
                                if (depth > tempDepth)
                                {
                                    previewImage = tempImage;
                                    tempDepth = depth;
                                }
                                else
                                {
                                    if (tempImage.Width > previewImage.Width && depth >= tempDepth)
                                    {
                                        previewImage = tempImage;
                                        tempDepth = depth;
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Only the first version resource is parsed, and every key/value pair becomes a
            // property row.
            if (versionBytes.Count > 0)
            {
                try
                {
                    List<VersionInfoItem> viiList = new List<VersionInfoItem>();
                    ParseVersionInfo(versionBytes[0], 0, viiList);

                    foreach (VersionInfoItem vii in viiList)
                    {
                        if (vii.key == "OriginalFilename")
                        {
                            suggestedFileName = vii.value;

                            // A dot fourth from the end marks a three-letter extension, which is
                            // dropped: setup.exe becomes setup. The length check keeps the index
                            // at zero or above.
                            if (suggestedFileName.Length > 3
                                && suggestedFileName[suggestedFileName.Length - 4] == '.')
                                suggestedFileName = suggestedFileName.Substring(0, suggestedFileName.Length - 4);
                        }

                        Functions.AddPropertyListItem(propertyList, vii.key, vii.value);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One key/value string from a version resource.
        /// </summary>
        private class VersionInfoItem
        {
            public string key, value;
        }

        /// <summary>
        /// Reads the first string table after the StringFileInfo key as UTF-16 key/value pairs.
        /// Each entry header gives length, value length and type. Strings are scanned up to a
        /// two-byte zero, and offsets are rounded up to 4-byte boundaries. Reading past the array
        /// throws, and GetExeInfo's catch absorbs that.
        /// </summary>
        void ParseVersionInfo(byte[] bytes,
            int offset, List<VersionInfoItem> items)
        {
            int saveOffset = offset;

            // find the StringFileInfo structure
            offset = Functions.SearchBytes(bytes, "S\0t\0r\0i\0n\0g\0F\0i\0l\0e\0I\0n\0f\0o\0", offset, bytes.Length);
            if (offset < 0) return;
            // Skipping 30 bytes (14 UTF-16 characters plus a 2-byte terminator) passes the key.
            // The rounding below turns, for example, 0x7E into 0x80.
            offset += 30;
            // pad to 32-bit boundary
            offset = (offset + 3) & ~3;

            // now after that is a StringTable structure
            saveOffset = offset;

            // parse StringTable structure
            ushort wLength = BitConverter.ToUInt16(bytes, offset);
            offset += 2;
            ushort wValueLength = BitConverter.ToUInt16(bytes, offset);
            offset += 2;
            ushort wType = BitConverter.ToUInt16(bytes, offset);
            offset += 2;
            // skip szKey
            int wStart = offset;
            // The table key is scanned two bytes at a time from its start until a zero code unit.
            while (true)
            {
                if (bytes[offset] == 0 && bytes[offset + 1] == 0)
                    break;
                offset += 2;
            }
            string szKey = System.Text.Encoding.Unicode.GetString(bytes, wStart, offset - wStart - 2);
            offset += 2;
            // pad to 32-bit boundary
            offset = (offset + 3) & ~3;
            // we're now at the first String structure

            // calc how much data is left in the structure
            int cbLeft = wLength - (offset - saveOffset);

            // cbLeft is the table's declared length minus the bytes consumed since its start. Each
            // pass subtracts the bytes it advanced.
            while (cbLeft > 0)
            {
                int startOffset = offset;

                ushort wFileInfoLength = BitConverter.ToUInt16(bytes, offset);
                offset += 2;
                ushort wFileInfoValueLength = BitConverter.ToUInt16(bytes, offset);
                offset += 2;
                ushort wFileInfoType = BitConverter.ToUInt16(bytes, offset);
                offset += 2;

                // skip binary entries
                if (wFileInfoType == 0)
                {
                    // A zero length would never advance, so the walk stops there. Otherwise the
                    // whole entry is skipped, its 6 header bytes already read.
                    if (wFileInfoLength == 0) break;
                    cbLeft -= wFileInfoLength;
                    offset += wFileInfoLength - 6;
                    continue;
                }

                // Entries of 6 bytes or fewer are only a header and add no item.
                if (wFileInfoLength > 6)
                {
                    // parse "szKey"
                    int wStart2 = offset;
                    while (true)
                    {
                        if (bytes[offset] == 0 && bytes[offset + 1] == 0)
                            break;
                        offset += 2;
                    }
                    string szKey2 = System.Text.Encoding.Unicode.GetString(bytes, wStart2, offset - wStart2);
                    offset += 2;
                    // pad to 32-bit boundary
                    offset = (offset + 3) & ~3;

                    // A value is read only if the declared length reaches past the key and its
                    // padding.
                    if (wFileInfoLength > offset - startOffset)
                    {
                        // parse "Value"
                        wStart2 = offset;
                        while (true)
                        {
                            if (bytes[offset] == 0 && bytes[offset + 1] == 0)
                                break;
                            offset += 2;
                        }
                        string szValue = System.Text.Encoding.Unicode.GetString(bytes, wStart2, offset - wStart2);

                        VersionInfoItem vii = new VersionInfoItem();
                        vii.key = szKey2;
                        vii.value = szValue;
                        items.Add(vii);

                        offset += 2;
                        // pad to 32-bit boundary
                        offset = (offset + 3) & ~3;
                    }
                }

                cbLeft -= offset - startOffset;
            }

        }

        /// <summary>
        /// Recursively walks a resource directory tree at most five levels deep (levels 0 to 4).
        /// Level 0 follows only entries whose ID equals resIdToLookFor; deeper levels follow every
        /// entry. Data entries are read in full into resourceBytes. Directory offsets are relative
        /// to baseAddress, the section's file position, while data entries hold addresses relative
        /// to virtualAddress.
        /// </summary>
        public void ParseResourceDirectory(long sector, DiskReader disk, Stream stream,
            UInt32 baseAddress,
            UInt32 virtualAddress, UInt32 offset,
            int level, int resIdToLookFor, List<byte[]> resourceBytes)
        {
            if (level > 4) return;

            // The disk path seeks back to the file's sector before skipping, so each read is
            // relative to the file start. The stream path seeks from the stream's beginning.
            if (disk != null)
            {
                disk.SeekSector(sector);
                disk.SkipBytes(baseAddress + offset);
                disk.ReadBytes(tempBytes, 0, 16);
            }
            else
            {
                stream.Seek(baseAddress + offset, SeekOrigin.Begin);
                stream.Read(tempBytes, 0, 16);
                if (stream.Position >= stream.Length) return;
            }

            int pos = 0;
            UInt32 Characteristics = BitConverter.ToUInt32(tempBytes, pos);
            pos += 4;
            UInt32 TimeDateStamp = BitConverter.ToUInt32(tempBytes, pos);
            pos += 4;
            ushort MajorVersion = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;
            ushort MinorVersion = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;

            ushort NumberOfNamedEntries = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;

            ushort NumberOfIdEntries = BitConverter.ToUInt16(tempBytes, pos);
            pos += 2;

            // At most 256 entries of 8 bytes are read, which is 2048 bytes, so tempBytes must hold
            // that many.
            int NumResources = NumberOfNamedEntries + NumberOfIdEntries;
            if (NumResources > 256) NumResources = 256; // limit to prevent weird crashes

            if (disk != null) disk.ReadBytes(tempBytes, 0, NumResources * 8);
            else stream.Read(tempBytes, 0, NumResources * 8);

            pos = 0;

            List<UInt32> dirOffsets = new List<uint>();
            List<UInt32> dataOffsets = new List<uint>();

            for (int i = 0; i < NumResources; i++)
            {
                UInt32 dwName = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                UInt32 dwOffsetToData = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;

                // A masked offset above 0x10000000 ends the scan and drops the remaining entries
                // at this level.
                if ((dwOffsetToData & 0x7FFFFFFF) > 0x10000000) break;

                dwName &= 0x7FFFFFFF;

                if (level == 0)
                {
                    if (dwName == resIdToLookFor)
                    {
                        // The top bit marks a subdirectory; the lower 31 bits are its offset
                        // within the section.
                        if ((dwOffsetToData & 0x80000000) != 0)
                            dirOffsets.Add(dwOffsetToData & 0x7FFFFFFF);
                        else
                            dataOffsets.Add(dwOffsetToData);
                    }
                }
                else
                {
                    if ((dwOffsetToData & 0x80000000) != 0)
                        dirOffsets.Add(dwOffsetToData & 0x7FFFFFFF);
                    else
                        dataOffsets.Add(dwOffsetToData);
                }
            }

            // Subdirectories are walked first. Every read seeks afresh, so the recursion does not
            // disturb the data entries gathered here.
            foreach (uint ourOffset in dirOffsets)
                ParseResourceDirectory(sector, disk, stream, baseAddress, virtualAddress, ourOffset, level + 1, resIdToLookFor, resourceBytes);

            foreach (uint ourOffset in dataOffsets)
            {
                // Collection stops once more than 64 resources are held, so at most 65 are kept
                // for the whole walk.
                if (resourceBytes.Count > 64) return;

                if (disk != null)
                {
                    disk.SeekSector(sector);
                    disk.SkipBytes(baseAddress + ourOffset);
                    disk.ReadBytes(tempBytes, 0, 16);
                }
                else
                {
                    stream.Seek(baseAddress + ourOffset, SeekOrigin.Begin);
                    stream.Read(tempBytes, 0, 16);
                }

                pos = 0;
                // A data entry gives the resource's virtual address and its size.
                UInt32 offsetOfData = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;
                UInt32 sizeOfData = BitConverter.ToUInt32(tempBytes, pos);
                pos += 4;

                // A size above 60000 bytes stops the remaining data entries at this level.
                if (sizeOfData > 60000) break;

                byte[] resBytes = new byte[sizeOfData];
                if (disk != null)
                {
                    disk.SeekSector(sector);
                    // The virtual address is mapped to a file offset. For example, a section at
                    // file 0x6000 and virtual 0x8000, with data at 0x8450, gives 0x6000 + 0x450 =
                    // 0x6450.
                    disk.SkipBytes(baseAddress + (offsetOfData - virtualAddress));
                    disk.ReadBytes(resBytes, 0, (int)sizeOfData);
                }
                else
                {
                    stream.Seek(baseAddress + (offsetOfData - virtualAddress), SeekOrigin.Begin);
                    stream.Read(resBytes, 0, (int)sizeOfData);
                }
                resourceBytes.Add(resBytes);
            }
        }

        public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
        {
            try
            {
                long fileSize = 0;
                Image tempImage = null;
                // Parsing yields the byte limit for base.Save and, through suggestedFileName, the
                // original file name without its extension. A parse that returns before the
                // section table leaves the limit at 0.
                GetExeInfo(sector, disk, null, ref fileSize, ref tempImage, false, null, ref suggestedFileName);
                base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
            }
            catch (Exception e)
            {
                Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), e.Message));
            }
        }
    }
}
