/*
 * Recognises DOS/PE executables in raw data, works out from their headers how many bytes the file
 * occupies, then pulls icons and version strings from its resource section. Identify inspects an
 * in-memory prefix and picks one of the two descriptors the constructor registers, based on the
 * COFF characteristics flags. Decode and Recover both call ParseExecutable. It walks the DOS
 * header, COFF header, optional header and section table through the shared GetBuffer() scratch
 * buffer, growing a confirmed length, then loads the resource section. CollectIconResources
 * gathers raw icon (type 3) and version (type 16) data from the resource directory tree.
 * ParseExecutable renders the icons into an image only on Windows in the Decode path, and
 * ReadVersionStrings turns the version data into name and property entries.
 */
namespace FileFormats;

using Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using App.Errors;
using ViewModels;

public class PeIconFormat : FormatHandler
{
    /// <summary>
    /// Turns the bytes of one icon resource, a bitmap header plus pixel data, into an icon handle
    /// at the requested size; a zero handle means the bytes were rejected.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "CreateIconFromResourceEx")]
    static extern IntPtr CreateIconFromResourceEx(byte[] bytes, uint dwResSize, bool bIcon, uint dwVer, int cxDesired, int cyDesired, uint Flags);

    /// <summary>
    /// Releases a handle made by CreateIconFromResourceEx; ParseExecutable calls it in a finally
    /// block so the handle is freed even when capturing the image throws.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool DeleteObject(IntPtr hObject);

    public PeIconFormat()
    {
        // Registration order matters: this one is index 0, which Identify returns when bit 0x0002
        // is set and bit 0x2000 is not.
        Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, Framework.Messages.kw(), Framework.Messages.qC()));
        // Index 1, returned by Identify whenever bit 0x2000 is set, whether or not bit 0x0002 is
        // also set.
        Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, Framework.Messages.kw(), Framework.Messages.qc()));
    }

    /// <summary>
    /// Expects bytes to hold at least the 64-byte DOS header. Returns null unless the data starts
    /// with MZ, the DOS fields pass sanity checks and a PE signature sits at the stored header
    /// offset with the whole 24-byte COFF header inside the buffer.
    /// </summary>
    public override FormatDescriptor Identify(byte[] bytes, DiskReader sectorSource, long pos)
    {
        FormatDescriptor f = null;
        if (bytes[0] == (byte)'M' && bytes[1] == (byte)'Z') // PE
        {
            // Fields follow the DOS header layout from offset 2: thirteen 16-bit words bring index
            // to 28, the reserved 8 bytes to 36, the OEM words to 40 and the 20 reserved bytes to
            // 60, where the 32-bit PE header offset lives.
            int index = 2;
            ushort cblp = BitConverter.ToUInt16(bytes, index); index += 2; cblp = EndianConverter.FromLittleEndian(cblp);
            ushort cp = BitConverter.ToUInt16(bytes, index); index += 2; cp = EndianConverter.FromLittleEndian(cp);
            ushort crlc = BitConverter.ToUInt16(bytes, index); index += 2; crlc = EndianConverter.FromLittleEndian(crlc);
            ushort cparhdr = BitConverter.ToUInt16(bytes, index); index += 2; cparhdr = EndianConverter.FromLittleEndian(cparhdr);
            ushort minalloc = BitConverter.ToUInt16(bytes, index); index += 2; minalloc = EndianConverter.FromLittleEndian(minalloc);
            ushort maxalloc = BitConverter.ToUInt16(bytes, index); index += 2; maxalloc = EndianConverter.FromLittleEndian(maxalloc);
            ushort ss = BitConverter.ToUInt16(bytes, index); index += 2; ss = EndianConverter.FromLittleEndian(ss);
            ushort sp = BitConverter.ToUInt16(bytes, index); index += 2; sp = EndianConverter.FromLittleEndian(sp);
            ushort csum = BitConverter.ToUInt16(bytes, index); index += 2; csum = EndianConverter.FromLittleEndian(csum);
            ushort ip = BitConverter.ToUInt16(bytes, index); index += 2; ip = EndianConverter.FromLittleEndian(ip);
            ushort cs = BitConverter.ToUInt16(bytes, index); index += 2; cs = EndianConverter.FromLittleEndian(cs);
            ushort lfarlc = BitConverter.ToUInt16(bytes, index); index += 2; lfarlc = EndianConverter.FromLittleEndian(lfarlc);
            ushort ovno = BitConverter.ToUInt16(bytes, index); index += 2; ovno = EndianConverter.FromLittleEndian(ovno);
            index += 8;
            ushort oemid = BitConverter.ToUInt16(bytes, index); index += 2; oemid = EndianConverter.FromLittleEndian(oemid);
            ushort oeminfo = BitConverter.ToUInt16(bytes, index); index += 2; oeminfo = EndianConverter.FromLittleEndian(oeminfo);
            index += 20;
            // Cast to int, so a stored value at or above 0x80000000 becomes negative and is turned
            // away by the index < 0 test below.
            int peOffset = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, index)); index += 4;

            // A DOS page is 512 bytes, so a larger count of bytes on the last page, a zero page
            // count, or a minimum allocation above the maximum means the data is not treated as an
            // executable.
            if (cblp > 512)
                return null;
            if (cp == 0)
                return null;
            if (minalloc > maxalloc)
                return null;
            // Ensures the signature and every COFF field read below lie within the buffer.
            if (bytes.Length < peOffset + 24)
                return null;

            index = peOffset;
            if (index < 0)
                return null;

            // Only the signature and the characteristics word at offset 22 decide the result.
            uint peReserved = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, index)); index += 4;
            ushort peType = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, index)); index += 2;
            ushort peAlign = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, index)); index += 2;
            uint peDBGTabOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, index)); index += 4;
            uint peDBGTabSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, index)); index += 4;
            uint peRVABase = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, index)); index += 4;
            ushort peNumSections = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, index)); index += 2;
            ushort peFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, index)); index += 2;

            if (peReserved != 17744) // PE\0\0
                return null;

            // 0x2000 is the PE DLL flag and is tested first; an image with neither bit set leaves
            // f null.
            if ((peFlags & 0x2000) != 0)
            {
                f = Descriptors()[1];
            }
            else if ((peFlags & 2) != 0)
            {
                f = Descriptors()[0];
            }
        }
        return f;
    }

    /// <summary>
    /// Fills img with the chosen icon and filters with version strings; the length local is reset
    /// and overwritten by ParseExecutable, and the recovered name stays in a local that is dropped.
    /// </summary>
    public override void Decode(Stream stream, ref Image img, ref string name, ref LoadStatus returnImageQuality, PropertyWriter filters, bool extractTextOnly)
    {
        img = null;
        returnImageQuality = LoadStatus.Image;
        long length = stream.Length;
        string fileName = null;

        ParseExecutable(stream, ref length, ref img, true, true, filters, ref fileName);
    }

    /// <summary>
    /// Measures a carved file in place: Size receives the confirmed length and Caption the name
    /// from the version resource, with icon rendering off. Size is zeroed first, so an early
    /// rejection leaves it 0, while Caption changes only when the name key is found.
    /// </summary>
    public override void Recover(DiskReader sectorSource, FileItem channel_)
    {
        Image img = null;
        using (SourceStream stream = new SourceStream(sectorSource, channel_.TotalBytes))
            ParseExecutable(stream, ref channel_.Size, ref img, false, true, new PropertyWriter(), ref channel_.Caption);
    }

    /// <summary>
    /// Reads headers one after another into the shared GetBuffer() buffer, so each read overwrites
    /// the last and fields must be decoded before the next read. lengthConfirmed ends as the
    /// furthest end offset proven by section data, symbols or a validated certificate table. A
    /// failed check returns with the length reached so far, and a short stream makes ReadExactly
    /// throw to the caller.
    /// </summary>
    private void ParseExecutable(Stream stream, ref long lengthConfirmed, ref Image img, bool findBestIcon, bool tryExtractFilename, PropertyWriter filters, ref string fileName)
    {
        lengthConfirmed = 0;

        //IMAGE_DOS_HEADER
        stream.ReadExactly(GetBuffer(), 0, 64);

        // Same DOS field walk as Identify; afterwards index is 64, equal to the bytes consumed
        // from the stream.
        int index = 2;
        ushort cblp = BitConverter.ToUInt16(GetBuffer(), index); index += 2; cblp = EndianConverter.FromLittleEndian(cblp);
        ushort cp = BitConverter.ToUInt16(GetBuffer(), index); index += 2; cp = EndianConverter.FromLittleEndian(cp);
        ushort crlc = BitConverter.ToUInt16(GetBuffer(), index); index += 2; crlc = EndianConverter.FromLittleEndian(crlc);
        ushort cparhdr = BitConverter.ToUInt16(GetBuffer(), index); index += 2; cparhdr = EndianConverter.FromLittleEndian(cparhdr);
        ushort minalloc = BitConverter.ToUInt16(GetBuffer(), index); index += 2; minalloc = EndianConverter.FromLittleEndian(minalloc);
        ushort maxalloc = BitConverter.ToUInt16(GetBuffer(), index); index += 2; maxalloc = EndianConverter.FromLittleEndian(maxalloc);
        ushort ss = BitConverter.ToUInt16(GetBuffer(), index); index += 2; ss = EndianConverter.FromLittleEndian(ss);
        ushort sp = BitConverter.ToUInt16(GetBuffer(), index); index += 2; sp = EndianConverter.FromLittleEndian(sp);
        ushort csum = BitConverter.ToUInt16(GetBuffer(), index); index += 2; csum = EndianConverter.FromLittleEndian(csum);
        ushort ip = BitConverter.ToUInt16(GetBuffer(), index); index += 2; ip = EndianConverter.FromLittleEndian(ip);
        ushort cs = BitConverter.ToUInt16(GetBuffer(), index); index += 2; cs = EndianConverter.FromLittleEndian(cs);
        ushort lfarlc = BitConverter.ToUInt16(GetBuffer(), index); index += 2; lfarlc = EndianConverter.FromLittleEndian(lfarlc);
        ushort ovno = BitConverter.ToUInt16(GetBuffer(), index); index += 2; ovno = EndianConverter.FromLittleEndian(ovno);
        index += 8;
        ushort oemid = BitConverter.ToUInt16(GetBuffer(), index); index += 2; oemid = EndianConverter.FromLittleEndian(oemid);
        ushort oeminfo = BitConverter.ToUInt16(GetBuffer(), index); index += 2; oeminfo = EndianConverter.FromLittleEndian(oeminfo);
        index += 20;
        uint peOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;

        if (cblp > 512)
            return;
        if (cp == 0)
            return;
        if (minalloc > maxalloc)
            return;

        //jump to PE header
        stream.Seek(peOffset - index, SeekOrigin.Current);

        stream.ReadExactly(GetBuffer(), 0, 24);

        index = 0;
        // COFF order: signature, machine, section count, timestamp, symbol table pointer, symbol
        // count, optional header size, characteristics.
        uint peReserved = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
        ushort peType = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index)); index += 2;
        ushort sectionCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index)); index += 2;
        uint peDBGTabOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
        uint symbolTableOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
        uint symbolCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
        ushort optionalHeaderSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index)); index += 2;
        ushort peFlags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index)); index += 2;

        long certOffset = 0;  // certificate table file offset
        long certSize = 0;  // certificate table size

        // Read IMAGE_OPTIONAL_HEADER
        if (optionalHeaderSize > GetBuffer().Length)
            return;
        // The optional header is read whole into the scratch buffer, which is why a size larger
        // than that buffer ends parsing just above.
        stream.ReadExactly(GetBuffer(), 0, optionalHeaderSize);
        ushort magic = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 0));
        // s is the offset of the data directory array: 112 for the PE32+ magic 0x20B, 96 for PE32
        // 0x10B, and 0 for anything else, which disables the certificate lookup.
        int s = magic == 0x20B ? 112 : magic == 0x10B ? 96 : 0;
        // The word at s - 4 is the directory count; more than 4 means entry 4, the certificate
        // table, exists, and s + 40 <= size keeps that 8-byte entry inside what was read. For PE32
        // the entry is at bytes 128 to 135, so the header must be at least 136 bytes.
        if (s > 0 && s + 40 <= optionalHeaderSize && EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), s - 4)) > 4)
        {
            // For this directory the address field is a file offset, not an RVA, so it is compared
            // with stream positions directly below.
            certOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), s + 32));
            certSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), s + 32 + 4));
        }

        lengthConfirmed = 0;

        //section header
        uint iconHeaderOffset = 0;
        uint iconHeaderSize = 0;
        uint rsrcDirOffset = 0;
        // Caps the loop so a corrupt count cannot drive tens of thousands of 40-byte reads.
        if (sectionCount > 256)
            return;
        for (int i = 0; i < sectionCount; i++)
        {
            stream.ReadExactly(GetBuffer(), 0, 40);

            // Returns once the section table reaches the stream end, since no section data could
            // follow it; lengthConfirmed keeps what earlier sections set.
            if (stream.Position >= stream.Length)
                return;

            index = 0;
            string name = System.Text.Encoding.ASCII.GetString(GetBuffer(), index, 8);
            index += 8;
            // Section names are 8 bytes padded with NULs; a full 8-character name has none and is
            // kept whole.
            int nameEnd = name.IndexOf('\0');
            if (nameEnd >= 0)
                name = name.Substring(0, nameEnd);
            uint virtual_size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
            uint virtual_address = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
            uint raw_data_size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
            uint raw_data_offset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
            uint relocations_offset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
            uint line_numbers_offset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;
            ushort relocations_count = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index)); index += 2;
            ushort line_numbers_count = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index)); index += 2;
            uint characteristics = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index)); index += 4;

            // If several sections match, the last one's values remain.
            if (name == Framework.Messages.qD()) //.rsrc
            {
                iconHeaderOffset = raw_data_offset;
                iconHeaderSize = raw_data_size;
                // The section's virtual address is kept so data entry RVAs can be turned into
                // offsets within the section bytes.
                rsrcDirOffset = virtual_address;
            }

            // Only a nonzero raw size that is a multiple of 32 extends the length; for example,
            // offset 0x400 with size 0x1E00 confirms 0x2200 bytes.
            if (raw_data_size > 0 && raw_data_size % 32 == 0 // multiple of 32
                && raw_data_size + raw_data_offset > lengthConfirmed)
            {
                lengthConfirmed = raw_data_size + raw_data_offset;
            }

            if (relocations_count > 0 && relocations_offset + relocations_count > lengthConfirmed)
            {
                lengthConfirmed = relocations_offset + relocations_count;
            }
        }

        // Each COFF symbol record is 18 bytes, so a table at 0x3000 with 100 symbols confirms
        // 12288 + 1800 = 14088 bytes; counts of 65536 or more are ignored.
        if (symbolCount > 0 && symbolCount < 65536
            && symbolTableOffset + (18 * symbolCount) > lengthConfirmed)
        {
            lengthConfirmed = symbolTableOffset + (18 * symbolCount);
        }

        //Catch the certificate table appended beyond all section raw sizes
        if (certSize >= 8 && certOffset >= lengthConfirmed && certOffset + certSize <= stream.Length)
        {
            // The table is only taken when it starts at or after everything confirmed so far and
            // ends within the stream; its first 8 bytes are a WIN_CERTIFICATE header of length,
            // revision and type.
            stream.Seek(certOffset, SeekOrigin.Begin);
            stream.ReadExactly(GetBuffer(), 0, 8);
            uint certLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0));
            ushort certRevision = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 4));
            ushort certType = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 6));
            // The length must fit in the directory size, the revision must be 0x100 or 0x200, and
            // the type must be 1 to 4. Then the whole directory size counts, so offset 0x5000 with
            // size 0x1A00 confirms 0x6A00.
            if (certLength >= 8 && certLength <= certSize
                && (certRevision == 0x100 || certRevision == 0x200)
                && (certType >= 1 && certType <= 4))
            {
                lengthConfirmed = certOffset + certSize;
            }
        }

        // Only resources are read past here; the confirmed length is already final.
        if (!tryExtractFilename)
            return;

        // Needs a resource section that lies fully within the confirmed length and is at most 16
        // MB, since it is loaded into one array.
        if (iconHeaderOffset == 0 || iconHeaderSize == 0
            || iconHeaderSize + iconHeaderOffset > lengthConfirmed
            || iconHeaderSize > 16 * 1024 * 1024) // 16 MB cap
            return;

        //read resource section
        byte[] resourceSection = new byte[iconHeaderSize];
        stream.Seek(iconHeaderOffset, SeekOrigin.Begin);
        stream.ReadExactly(resourceSection, 0, (int)(iconHeaderSize));

        List<byte[]> iconGroupRES = new();
        List<byte[]> versionRES = new();
        try
        {
            // Type IDs 3 and 16 are the Win32 icon and version resource types; each walk fills its
            // own list.
            CollectIconResources(resourceSection, rsrcDirOffset, 0, 0, 3, iconGroupRES);
            CollectIconResources(resourceSection, rsrcDirOffset, 0, 0, 16, versionRES);
        }
        catch (Exception e)
        {
            // A parse error is logged, and any entries already collected are still used below.
            EndianConverter.LogException(e);
        }

        // The icon calls are Win32 APIs, so images are rendered only on Windows, and only when
        // findBestIcon is set, which Decode passes and Recover does not.
        if (EndianConverter.IsWindows)
        {
            if (findBestIcon && iconGroupRES.Count > 0)
            {
                Image resourceImage;
                ushort bestBits = 0;
                for (int i3 = 0; i3 < iconGroupRES.Count; i3++)
                {
                    // A malformed resource, such as one shorter than 16 bytes, throws inside this
                    // try and is skipped without affecting the others.
                    try
                    {
                        // Each icon resource begins with a BITMAPINFOHEADER: width at offset 4,
                        // height at 8, bit count at 14.
                        int ixRes = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(iconGroupRES[i3], 4));
                        int iyRest = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(iconGroupRES[i3], 8));
                        ushort bits = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(iconGroupRES[i3], 12 + 2));
                        // Icon bitmaps store a doubled height covering the colour and mask halves,
                        // so a 32x32 icon recorded as 32 by 64 is requested here as 32 by 32.
                        if (ixRes == iyRest / 2)
                            iyRest /= 2;

                        // 0x00030000 is the format version the call expects, and flags 0 asks for
                        // default loading.
                        IntPtr myPointer = CreateIconFromResourceEx(iconGroupRES[i3], (uint)iconGroupRES[i3].Length, true, 0x00030000, ixRes, iyRest, 0);
                        if (myPointer == nint.Zero)
                            continue;

                        try
                        {
                            // The image is captured from the handle before the finally block
                            // destroys it.
                            resourceImage = ImageFactory.CaptureWindow(myPointer);
                        }
                        finally
                        {
                            DestroyIcon(myPointer);
                        }

                        // Keeps the first image, then prefers higher bit depth, then a wider image
                        // of equal depth. A 48x48 32-bit icon replaces a 32x32 32-bit one, but a
                        // 256x256 8-bit icon replaces neither.
                        if (img == null)
                        {
                            img = resourceImage;
                            bestBits = bits;
                        }
                        else if (bits > bestBits)
                        {
                            img = resourceImage;
                            bestBits = bits;
                        }
                        else if (resourceImage != null && resourceImage.Width > img.Width && bits >= bestBits)
                        {
                            //same quality but larger dims
                            img = resourceImage;
                            bestBits = bits;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Any exception ends version parsing silently, keeping entries already added to filters
        // and any fileName already set.
        try
        {
            // Every key and value from every version resource goes to filters, and a later match
            // of the name key overwrites an earlier fileName.
            foreach (byte[] versionResource in versionRES)
            {
                List<StringTableEntry> descriptions = new();
                ReadVersionStrings(versionResource, 0, descriptions);

                bool dontContinue = false;
                foreach (var description in descriptions)
                {
                    // When the entry's key equals the name key, its value without directory and
                    // extension becomes fileName.
                    if (description.Key == Framework.Messages.qd())
                    {
                        fileName = System.IO.Path.GetFileNameWithoutExtension(description.Value);
                        // An empty result clears fileName, and the loop stops once this resource's
                        // remaining entries have been added.
                        if (fileName.Length == 0)
                        {
                            fileName = null;
                            dontContinue = true;
                        }
                    }
                    filters?.Add(description.Key, description.Value);
                }

                if (dontContinue)
                    break;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// One key and value pair read from a version resource.
    /// </summary>
    private struct StringTableEntry
    {
        public string Key;
        public string Value;
    }
    /// <summary>
    /// Walks a version resource from the position EndianConverter.IndexOf returns and appends each key
    /// and value to Ss in file order. It returns with Ss unchanged when that position is negative.
    /// Reads past the end of MEMS throw and are left to the caller.
    /// </summary>
    private void ReadVersionStrings(byte[] MEMS, int slo, List<StringTableEntry> Ss)
    {
        // Kept so the bytes consumed from here can be subtracted from the size word read below.
        int start_slo = slo;
        slo = EndianConverter.IndexOf(MEMS, Framework.Messages.qE(), slo, 0);
        if (slo < 0)
            return;

        // Skips 30 bytes past the match, then rounds up to a multiple of 4; + binds tighter than
        // &, so (slo + 3) & ~3 turns 37 into 40 and leaves 40 as is.
        slo = slo + 30;
        slo = slo + 3 & (~3); // align on 4 bytes

        // Three 16-bit words; only the first, a byte length, drives the walk below.
        ushort rtcurdiffsize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(MEMS, slo)); slo += 2;
        ushort rtcurdiffvstampMinor = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(MEMS, slo)); slo += 2;
        ushort rtcurdiffvstampMajor = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(MEMS, slo)); slo += 2;

        // Scans UTF-16 code units in 2-byte steps from slo for a 0x0000 unit; k stops on it or
        // near the array end.
        int k = slo;
        while (k < MEMS.Length - 1)
        {
            if (MEMS[k] == 0 && MEMS[k + 1] == 0)
                break;
            k += 2;
        }

        // A terminator at slo itself gives a negative key length and ends the walk.
        if (k - slo - 2 < 0)
            return;

        // Decodes k - slo - 2 bytes, then moves past the terminator and realigns to 4 bytes.
        string szKey = System.Text.Encoding.Unicode.GetString(MEMS, slo, k - slo - 2);
        slo = k + 2;
        slo = slo + 3 & (~3); // align on 4 bytes
                              //VERSIONINFO is now at MEMS[slo]

        int lenRes = rtcurdiffsize - (slo - start_slo);
        // lenRes starts as the size word minus the bytes consumed since start_slo, and each child
        // pass subtracts what it advanced.
        while (lenRes > 0)
        {
            int start_descript = slo;
            //StringFileInfo structure
            ushort wLength_ = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(MEMS, slo)); slo += 2;
            // Each child starts with a length, a value length and a type word, 6 bytes in all.
            ushort wValueLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(MEMS, slo)); slo += 2;
            ushort wType = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(MEMS, slo)); slo += 2;

            //check for terminating nulls
            if (wLength_ == 0)
                break;

            //skip version info
            if (wType == 0)
            {
                // Type 0 blocks are skipped whole, landing on start_descript + wLength_.
                lenRes -= wLength_;
                slo += wLength_ - 6;
                //do not align here, directly continue to next element in group
                continue;
            }

            // A block of 6 bytes or fewer has no key, so lenRes drops by only those 6 bytes.
            if (wLength_ > 6)
            {
                //Get h1
                k = slo;
                // Blocks are not skipped as a whole. The walk reads a key, then one following
                // string only if the block extends past it, so nested blocks are reached one after
                // another in this same loop.
                while (k < MEMS.Length - 1)
                {
                    if (MEMS[k] == 0 && MEMS[k + 1] == 0)
                        break;
                    k += 2;
                }
                string h1 = System.Text.Encoding.Unicode.GetString(MEMS, slo, k - slo);
                slo = k + 2;
                slo = slo + 3 & (~3); // align on 4 bytes
                //VARFILEINFO / STRINGTABLE is now at MEMS[slo]

                if (wLength_ > slo - start_descript)
                {
                    //Read table
                    k = slo;
                    // The value is the UTF-16 run after the aligned key, up to its 0x0000
                    // terminator.
                    while (k < MEMS.Length - 1)
                    {
                        if (MEMS[k] == 0 && MEMS[k + 1] == 0)
                            break;
                        k += 2;
                    }
                    StringTableEntry entry = new StringTableEntry();
                    entry.Key = h1;
                    entry.Value = System.Text.Encoding.Unicode.GetString(MEMS, slo, k - slo);
                    Ss.Add(entry);
                    slo = k + 2;
                    slo = slo + 3 & (~3); // align on 4 bytes
                    //String/Var is now at MEMS[slo]
                }
            }
            // Subtracts the bytes advanced in this pass; the loop ends once lenRes reaches zero or
            // below.
            lenRes -= slo - start_descript;
        }
    }
    /// <summary>
    /// Walks a resource directory tree inside rawBytes, the raw bytes of the resource section, and
    /// appends a copy of each matching data block to icons. Level 0 follows only entries whose ID
    /// equals type_, levels 1 and 2 follow every entry, and deeper levels are not visited.
    /// resDataOffset is the section's virtual address, used to map data RVAs into rawBytes, and
    /// out-of-range reads throw to the caller.
    /// </summary>
    public void CollectIconResources(byte[] rawBytes, uint resDataOffset, uint offset, int level, int type_, List<byte[]> icons)
    {
        if (level > 2)
            return;

        // Returns unless at least one byte follows the 16-byte directory header at offset.
        if (unchecked((ulong)(offset + 16)) >= (ulong)rawBytes.Length)
            return;
        int index = (int)offset;
        // The fields before the entry counts are read only to advance index.
        EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawBytes, index)); index += 4; // Flags
        EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawBytes, index)); index += 4; // DateTimeStamp
        EndianConverter.FromLittleEndian(BitConverter.ToUInt16(rawBytes, index)); index += 2; // MajorVersion
        EndianConverter.FromLittleEndian(BitConverter.ToUInt16(rawBytes, index)); index += 2; // MinorVersion
        UInt16 NamedEntryCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(rawBytes, index)); index += 2;
        UInt16 IdEntryCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(rawBytes, index)); index += 2;

        // Named and ID entries follow the header back to back, 8 bytes each, and at most 256 are
        // examined.
        int EntryCount = NamedEntryCount + IdEntryCount;
        if (EntryCount > 256)
            EntryCount = 256;
        List<uint> deeper_dives = new();
        List<uint> check_resources = new();

        for (int i = 0; i < EntryCount; i++)
        {
            if (index >= rawBytes.Length)
                break;
            uint Name = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawBytes, index)); index += 4;
            uint OffsetToData = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawBytes, index)); index += 4;

            // An offset above 0x10000000, once its high bit is cleared, ends the scan of this
            // directory.
            if ((OffsetToData & 0x7FFFFFFF) > 0x10000000)
                break;

            Name = Name & 0x7FFFFFFF;
            if (level == 0)
            {
                if (Name == type_)
                {
                    // We got a match here, let's recurse deeper
                    if ((OffsetToData & 0x80000000) == 0x80000000)
                        deeper_dives.Add(OffsetToData & 0x7FFFFFFF);
                    else
                        check_resources.Add(OffsetToData);
                }
            }
            else
            {
                // A set high bit means OffsetToData points to a subdirectory, and a clear one
                // means a 16-byte data entry; both are offsets from the start of rawBytes.
                if ((OffsetToData & 0x80000000) == 0x80000000)
                    deeper_dives.Add(OffsetToData & 0x7FFFFFFF);
                else
                    check_resources.Add(OffsetToData);
            }
        }

        // Subdirectories are walked before this level's data entries, so deeper data is appended
        // first.
        foreach (uint OffsetToData in deeper_dives)
        {
            CollectIconResources(rawBytes, resDataOffset, OffsetToData, level + 1, type_, icons);
        }

        foreach (uint OffsetToData in check_resources)
        {
            // Checked before each append, so a list already at 64 still takes one more: at most 65
            // entries are collected.
            if (icons.Count > 64) //More than 64 icons is insane
                break;

            if (unchecked((ulong)OffsetToData) >= (ulong)rawBytes.Length)
                break;

            index = (int)OffsetToData;
            // A data entry holds the data's RVA, then its size; RVA 0x5230 with section address
            // 0x5000 and size 0x2E8 copies 744 bytes from offset 0x230.
            uint resourceDataStart = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawBytes, index));
            index += 4;
            uint resourceDataSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(rawBytes, index));
            index += 4;
            // An oversized or out-of-range entry stops the remaining data entries of this
            // directory, not just that one.
            if (resourceDataSize > 60000)
                break;

            if (unchecked((ulong)(resourceDataStart - resDataOffset + resourceDataSize)) >= (ulong)rawBytes.Length)
                break;

            byte[] resource = new byte[resourceDataSize];
            Array.Copy(rawBytes, resourceDataStart - resDataOffset, resource, 0, resourceDataSize);
            icons.Add(resource);
        }
    }
}
