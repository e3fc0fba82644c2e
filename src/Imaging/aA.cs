/*
 * Reads fixed little-endian layouts from byte arrays: a FAT-style boot sector, two headers each
 * introduced by a pair of 32-bit magic words, and a start, length and tag extent. The constructors
 * parse whatever bytes are present without checking magic values or bounds, so callers test
 * HasValidMagic, IsRecognized or IsValid afterwards. ChunkHeader and AttributeBlock also write
 * their fields as labelled rows to an App.Errors.PropertyWriter, with labels and separators taken
 * from Framework.Messages.
 */
namespace Imaging {
    /// <summary>
    /// The FAT boot sector.
    /// </summary>
    public class BootSector {
        public string ProductName;
        public int Sequence;
        public int Reserved;
        public int Version;
        public uint Flags;
        public long Size;
        public byte Attributes;
        public uint Checksum;
        public string Title;
        public string Code;
        public bool IsValid;

        /// <summary>
        /// Needs 512 bytes from offset, since IsValid reads the last two. It takes an 8-byte string
        /// at 3, a 16-bit value at 11, the 16-bit sector count at 19, the 32-bit count at 32, a
        /// byte at 36, a word at 39, and strings of 11 and 8 bytes at 43 and 54.
        /// </summary>
        public BootSector(byte[] data, int offset) {
            int pos = offset;
            pos += 3;
            // Each fixed-width string field is decoded as ASCII and trimmed of surrounding
            // whitespace.
            ProductName = EndianConverter.Ascii.GetString(data, pos, 8).Replace(Framework.Messages.BN(), Framework.Messages.aC()).Trim();
            pos += 8;
            Sequence = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;
            // Bytes 13 to 18 are skipped and not kept.
            pos += 1;
            pos += 2;
            pos += 1;
            pos += 2;

            var totalSectors16 = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;

            // Remove media type descriptor
            pos += 1;
            pos += 2;

            Reserved = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;
            Version = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;
            Flags = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            var totalSectors32 = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            // The 32-bit count is used only when the 16-bit count is zero. For example, 0 and
            // 2097152 give 2097152, while a nonzero 16-bit value of 2880 wins over whatever the
            // 32-bit field holds.
            Size = totalSectors16 == 0 ? totalSectors32 : totalSectors16;

            Attributes = data[pos++];

            // Removed reserved
            pos += 1;
            pos += 1;

            Checksum = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Title = EndianConverter.Ascii.GetString(data, pos, 11).Replace(Framework.Messages.BN(), Framework.Messages.aC()).Trim();
            pos += 11;
            Code = EndianConverter.Ascii.GetString(data, pos, 8).Replace(Framework.Messages.BN(), Framework.Messages.aC()).Trim();
            pos += 8;

            // Compares the two bytes at 0x1FE against the standard 0x55 0xAA boot signature.
            IsValid = data[offset + 0x1FE] == 0x55 && data[offset + 0x1FF] == 0xAA;
        }
    }

    /// <summary>
    /// Reads a 100-byte block: two magic words, version bytes at 8 and 9, and 32-bit fields from
    /// 12, with reserved words skipped at 28 and 36. A 32-byte text follows at 64 and a final word
    /// at 96.
    /// </summary>
    public class ChunkHeader {
        public uint MagicA;

        public uint MagicB;

        public byte Major;

        public byte Minor;

        public long TextOffset;

        public long DataOffset;

        public long ImportOffset;

        public long ExportOffset;

        public long ResourceOffset;

        public uint TimeStampLow;

        public uint TimeStampHigh;

        public long RelocOffset;

        public long LinkerOffset;

        public long SymbolOffset;

        public long Span;

        public string Description;

        public long Checksum2;

        /// <summary>
        /// Both words must match; the constructor fills the fields whether or not they do.
        /// </summary>
        public bool HasValidMagic()
            => this.MagicA == 0xF995E849 && this.MagicB == 0xFA53E9C5;

        public ChunkHeader(byte[] data, int offset) {
            int pos = offset;
            MagicA = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            MagicB = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            Major = data[pos++];

            Minor = data[pos++];

            // Removed reserved
            pos += 2;

            TextOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            DataOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            ImportOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            ExportOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            // Removed reserved
            pos += 4;
            ResourceOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            // Reserved
            pos += 4;
            TimeStampLow = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            TimeStampHigh = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            RelocOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            LinkerOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            SymbolOffset = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Span = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Description = EndianConverter.CleanText(EndianConverter.Ascii.GetString(data, pos, 32)).Trim();
            pos += 32;
            Checksum2 = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
        }

        /// <summary>
        /// Writes the Data offset row before the Text offset row, even though Text is read first.
        /// Linker, Symbol and Reloc share one row. Description is written only when it is not
        /// empty.
        /// </summary>
        public void WriteTo(App.Errors.PropertyWriter writer) {
            writer.Add(Framework.Messages.Hs(), Major.ToString() + Framework.Messages.HT() + Minor.ToString() + Framework.Messages.R());
            writer.Add(Framework.Messages.ar(), DataOffset, true);
            writer.Add(Framework.Messages.Ht(), TextOffset, true);
            writer.Add(Framework.Messages.HU(), ImportOffset, true);
            writer.Add(Framework.Messages.Hu(), ExportOffset, true);
            writer.Add(Framework.Messages.HV(), ResourceOffset, true);
            writer.Add(Framework.Messages.Hv(), LinkerOffset.ToString() + Framework.Messages.HW() + SymbolOffset.ToString() + Framework.Messages.q() + RelocOffset.ToString() + Framework.Messages.Hw());
            writer.Add(Framework.Messages.HX(), Span, true);
            // Each timestamp word is shown as its own date, not combined with the other, and a
            // zero word shows a fixed message in place of a date.
            writer.Add(Framework.Messages.Hx(), TimeStampLow == 0 ? Framework.Messages.HY() : (App.Headers.UnixTime.FromSeconds(TimeStampLow).ToString()));
            writer.Add(Framework.Messages.Hy(), TimeStampHigh == 0 ? Framework.Messages.HY() : (App.Headers.UnixTime.FromSeconds(TimeStampHigh).ToString()));

            if (this.Description.Length > 0) {
                writer.Add(Framework.Messages.HZ(), Description);
            }
        }
    }

    /// <summary>
    /// Reads a 48-byte block: two magic words, a flag byte, an unused byte and two skipped bytes,
    /// then nine 32-bit values from offset 12.
    /// </summary>
    public class AttributeBlock {
        public uint MagicC;
        public uint MagicD;
        public byte FlagBits;
        public byte Reserved2;
        public long BaseAddress;
        public long MinSize;
        public long MaxStart;
        public long MaxEnd;
        public long ByteCount;
        public long Limit2;
        public long Count;
        public uint Id;
        public uint Marker;

        /// <summary>
        /// The constructor does not call this, so callers check it before relying on the fields.
        /// </summary>
        public bool IsRecognized()
            => this.MagicC == 0xF9911849 && this.MagicD == 0xFA5229C5;

        public AttributeBlock(byte[] data, int offset) {
            int pos = offset;
            MagicC = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            MagicD = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            FlagBits = data[pos++];

            // Unused
            Reserved2 = data[pos++];

            // Removed reserved
            pos += 2;

            BaseAddress = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            MinSize = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            MaxStart = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            MaxEnd = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            ByteCount = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Limit2 = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Count = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Id = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Marker = EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
        }

        /// <summary>
        /// Adds one label for each set bit from 0x01 to 0x20, and a single shared label when bit
        /// 0x40, bit 0x80 or both are set. For FlagBits 0x85 that gives three labels: for 0x01, for
        /// 0x04 and for the high bits. With no bits set it returns a fixed fallback message instead
        /// of an empty string.
        /// </summary>
        public string DescribeFlags() {
            var names = new System.Collections.Generic.List<string>();
            if((FlagBits & 0x01) != 0) {
                names.Add(Framework.Messages.Hz());
            }
            if ((FlagBits & 0x02) != 0) {
                names.Add(Framework.Messages.hA());
            }
            if ((FlagBits & 0x04) != 0) {
                names.Add(Framework.Messages.ha());
            }
            if ((FlagBits & 0x08) != 0) {
                names.Add(Framework.Messages.hB());
            }
            if ((FlagBits & 0x10) != 0) {
                names.Add(Framework.Messages.hb());
            }
            if ((FlagBits & 0x20) != 0) {
                names.Add(Framework.Messages.hC());
            }
            if ((FlagBits & 0xC0) != 0) {
                names.Add(Framework.Messages.hc());
            }

            if (names.Count > 0) {
                return string.Join(Framework.Messages.bE(), names);
            }
            return Framework.Messages.bS();
        }

        /// <summary>
        /// Count, Id and Marker are parsed but not written. MinSize with MaxStart, and MaxEnd with
        /// ByteCount, each share a row joined by the same separator.
        /// </summary>
        public void WriteTo(App.Errors.PropertyWriter writer) {
            writer.Add(Framework.Messages.hD(), this.DescribeFlags());
            writer.Add(Framework.Messages.hd(), BaseAddress, true);
            writer.Add(Framework.Messages.hE(), MinSize.ToString() + Framework.Messages.GE() + MaxStart.ToString());
            writer.Add(Framework.Messages.he(), MaxEnd.ToString() + Framework.Messages.GE() + ByteCount.ToString());
            writer.Add(Framework.Messages.hF(), Limit2, true);
        }
    }

    /// <summary>
    /// IndexBlock.IsConsistent treats Tag as a position and requires Tag + Length2 to stay within
    /// its limit; Start is carried but not checked there.
    /// </summary>
    public class Extent2 {
        public long Start;

        public long Length2;

        public long Tag;

        public Extent2(long start, long length, long tag) {
            Start = start;
            Length2 = length;
            Tag = tag;
        }
    }
}
