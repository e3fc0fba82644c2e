/*
 * Parses fixed-layout little-endian headers from byte arrays and judges whether they look valid.
 * ImageHeader reads 196 fixed bytes and embeds an IndexBlock at byte 56. Its static IsPlausible
 * screens raw bytes, while Validate checks the parsed fields against a caller's limit.
 * RecordHeader2.Parse returns null for records that fail its size checks, and
 * ImageHeader.IsPlausible shares its IsNameChar rule. The constructors do no bounds checks, so the
 * arrays must cover every read.
 */
namespace App.Headers {
    /// <summary>
    /// Table with an 8-byte head: Attributes, three skipped bytes, Kind, EntryCount and a 16-bit
    /// Code. Bit 0x80 of Attributes selects 8-byte pairs; otherwise entries are 12-byte extents.
    /// </summary>
    public class IndexBlock {
        public byte Attributes;
        public byte Kind;
        public byte EntryCount;
        public int Code;
        public long Tail;

        public bool IsExtended()
            => (this.Attributes & 0x80) != 0;
        public readonly System.Collections.Generic.List<Imaging.Extent2> Extents = new System.Collections.Generic.List<Imaging.Extent2>();
        public readonly System.Collections.Generic.List<(long, long)> Pairs = new System.Collections.Generic.List<(long, long)>();

        /// <summary>
        /// Reads entries from offset + 8, but never more than maxExtents or maxPairs of them,
        /// whatever EntryCount says.
        /// </summary>
        public IndexBlock(byte[] data, int offset, int maxExtents, int maxPairs) {
            var pos = offset;
            this.Attributes = data[pos++];
            pos += 3;
            this.Kind = data[pos++];
            this.EntryCount = data[pos++];
            this.Code = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;

            if (this.IsExtended()) {
                for (int count = System.Math.Min(this.EntryCount, maxPairs), index = 0; index < count; index++) {
                    var first = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
                    var second = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos + 4));
                    this.Pairs.Add((first, second));
                    pos += 8;
                }
            }
            else {
                // pos + 8 is offset + 16, which are the same four bytes as the tag of the first
                // extent slot.
                this.Tail = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos + 0x8));
                for (int count = System.Math.Min(this.EntryCount, maxExtents), index = 0; index < count; index++) {
                    var start = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
                    var length = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos + 4));
                    var tag = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos + 8));
                    // Zero-length slots are dropped but pos still advances, so Extents can be
                    // shorter than the count read while later slots keep their positions.
                    if (length > 0) {
                        this.Extents.Add(new Imaging.Extent2(start, length, tag));
                    }
                    pos += 12;
                }
            }
        }

        /// <summary>
        /// Checks a raw table head without parsing its entries. The byte at +4 plus the count at +5
        /// must equal the limit for the chosen layout, and the 16-bit value at +6 must equal the
        /// table's byte size. For example, a 12-byte layout with limit 8, byte +4 equal to 3 and
        /// count 5 passes only with size 8 + 5 * 12 = 68.
        /// </summary>
        public static bool Matches(byte[] data, int offset, int extentLimit, int pairLimit) {
            bool extended = (data[offset] & 0x80) != 0;
            var first = data[offset + 4];
            var count = data[offset + 5];
            var size = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, offset + 6));
            if (first + count == (extended ? pairLimit : extentLimit)) {
                return size == (8 + count * (extended ? 8 : 12));
            }
            return false;
        }

        /// <summary>
        /// Fails when EntryCount exceeds the layout's limit, when an extent's Tag is not positive
        /// or Tag + Length2 exceeds limit, or when a pair's second value is not strictly between 0
        /// and limit. Pair first values and extent Starts are not checked.
        /// </summary>
        public bool IsConsistent(long limit, int extentLimit, int pairLimit) {
            if (this.EntryCount > (IsExtended() ? pairLimit : extentLimit)) {
                return false;
            }

            foreach (var extent in this.Extents) {
                if (extent.Tag <= 0 || extent.Tag + extent.Length2 > limit) {
                    return false;
                }
            }

            foreach (var pair in this.Pairs) {
                var second = pair.Item2;
                if (second <= 0 || second >= limit) {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Field offsets from the block start match those IsPlausible checks: name length at 0xC,
    /// Characteristics at 0x36, the table at 56 and Offset at 0xB8.
    /// </summary>
    public class ImageHeader {
        public int NameLength;

        public byte[] NameBytes;

        public long Section;

        public long Reserved1;

        public long Reserved2Value;

        public int SectionCount;

        public byte HeaderFlags;

        public long Entry;

        public long Timestamp;

        public int TableSize;

        public int Characteristics;

        public IndexBlock Table;

        public long Symbol;

        public long Pointer;

        public int Offset;

        public long Limit1;

        public long Limit3;

        public byte[] Raw;

        public bool IsMissingSignature;

        public bool HasExtra()
            => (Characteristics & 0x100) != 0;

        public long TailValue()
            => Table.Tail;

        public byte[] Payload = System.Array.Empty<byte>();

        public ImageHeader(byte[] data, int offset) {
            IsMissingSignature = !HasSignature(data, offset);
            var pos = offset + 4;
            pos += 8;

            NameLength = data[pos++];
            // Only the first 15 name bytes are kept, yet pos always skips the whole 15-byte field;
            // NameLength keeps the raw count, which can reach 255.
            NameBytes = new byte[System.Math.Min(this.NameLength, 0xF)];
            System.Array.Copy(data, pos, NameBytes, 0, NameBytes.Length);
            pos += 0xF;

            Section = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Reserved1 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Reserved2Value = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            SectionCount = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;
            HeaderFlags = data[pos++];
            pos++;
            Entry = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Timestamp = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            TableSize = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;
            Characteristics = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;

            // The table is parsed in place and the same 104 bytes are also copied raw. 104 is both
            // 8 + 8 * 12 and 8 + 12 * 8, the largest table either layout can have with these caps.
            Table = new IndexBlock(data, pos, 8, 12);
            Raw = new byte[104];
            System.Array.Copy(data, pos, Raw, 0, Raw.Length);
            pos += Raw.Length;
            Symbol = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Pointer = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            pos += 0x10;
            Offset = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, pos));
            pos += 2;
            pos += 2;
            Limit1 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Limit3 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;

            // Here pos - offset is 196, so the payload must start at or after the parsed fields
            // and end within 512 bytes of the header. For example, Offset 196, SectionCount 0 and
            // TableSize 100 copy header bytes 196 to 295.
            int payloadOffset = Offset + SectionCount;
            if (TableSize > 0 && payloadOffset >= (pos - offset) && payloadOffset + TableSize <= 512) {
                Payload = new byte[TableSize];
                System.Array.Copy(data, offset + payloadOffset, Payload, 0, TableSize);
            }
        }

        public static bool HasSignature(byte[] data, int offset)
            => (Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset))) == 0xF7E40AAE;

        /// <summary>
        /// Screens raw bytes before an ImageHeader is built. It requires a zero first word, so a
        /// block it accepts never carries the value HasSignature looks for.
        /// </summary>
        public static bool IsPlausible(byte[] data, int offset) {
            if (System.BitConverter.ToUInt32(data, offset) != 0) {
                return false;
            }
            var nameLength = data[offset + 0xC];
            var flags = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, offset + 0x36));
            var marker = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, offset + 0xB8));
            // Characteristics may hold only bits 0x01, 0x02 and 0x100; any other bit rejects the
            // block.
            if (nameLength == 0 || marker != 196 || (flags & (~(0x01 | 0x02 | 0x100))) != 0 || !IndexBlock.Matches(data, offset + 56, 8, 12)) {
                return false;
            }

            for (int index = 0; index < System.Math.Min((int)nameLength, 0xF); index++) {
                if (!RecordHeader2.IsNameChar(data[offset + 0xD + index])) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Requires a nonzero name length, Section strictly between 0 and limit, no name byte below
        /// 32, and a consistent table. With HasExtra set, Tail must also lie in that range, and
        /// since an extended table never sets Tail it fails here.
        /// </summary>
        public bool Validate(long limit) {
            if (this.NameLength == 0 || this.Section <= 0 || this.Section >= limit) {
                return false;
            }

            for (var index = 0; index < NameBytes.Length; index++) {
                if (NameBytes[index] < 32) {
                    return false;
                }
            }

            if (!this.Table.IsConsistent(limit, 8, 12)) {
                return false;
            }

            if (HasExtra()) {
                if (this.TailValue() <= 0 || this.TailValue() >= limit) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares the full length against NameLength but compares bytes only for the 15 that were
        /// kept, so two equal-length names longer than 15 bytes match when their first 15 bytes
        /// agree.
        /// </summary>
        public bool MatchesName(byte[] name) {
            if (name.Length != NameLength) {
                return false;
            }

            for (int index = 0; index < NameBytes.Length; index++) {
                if (NameBytes[index] != name[index]) {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Reads a 20-byte block: the magic, a data size, a flag word at +8 of which only bit 0 is
    /// used, then 32-bit values at +12 and +16.
    /// </summary>
    public class VersionHeader {
        public uint Magic;

        public int DataSize;

        public bool IsPresent;

        public long Offset2;

        public long Checksum3;

        public VersionHeader(byte[] data, int offset) {
            int pos = offset;
            Magic = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            DataSize = (int)System.Math.Min(Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos)), 2147483647u);
            pos += 4;
            IsPresent = (data[pos] & 1) != 0;
            pos += 4;
            Offset2 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
            Checksum3 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, pos));
            pos += 4;
        }

        public static bool HasMagic(byte[] data, int offset)
            => Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset)) == 0x77E40AAE;

        /// <summary>
        /// A block carrying the magic passes at once with no further checks. Otherwise it passes
        /// only when allowEmpty is set, the first word is zero, Checksum3 equals expected, and
        /// DataSize is from 52 to 2048 inclusive.
        /// </summary>
        public static bool IsValid(byte[] data, int offset, long expected, bool allowEmpty) {
            if (VersionHeader.HasMagic(data, offset)) {
                return true;
            }

            if (!allowEmpty || System.BitConverter.ToUInt32(data, offset) != 0) {
                return false;
            }

            var header = new VersionHeader(data, offset);
            return header.Checksum3 == expected && header.DataSize >= 52 && header.DataSize <= 2048;
        }
    }

    /// <summary>
    /// Variable-length record: a 31-byte fixed head, then nameLength name bytes at +31, padding to
    /// a multiple of 4 and, when flag bit 0x4 is set, a trailer in the last four bytes.
    /// </summary>
    public class RecordHeader2 {
        public int TotalSize;
        public byte RecordFlags;
        public byte Mode;
        public long BaseAddress2;
        public uint Rva1;
        public long Rva2;
        public uint Rva3;
        public uint Rva4;
        public long Extra;
        public int Kind2;
        public int Ordinal2;
        public long Trailer;

        public bool IsRelocatable()
            => (this.RecordFlags & 0x1) != 0;

        public bool IsSigned()
            => (this.RecordFlags & 0x4) != 0;

        public bool IsDebug()
            => (this.RecordFlags & 0x8) != 0;

        public bool IsPacked()
            => (this.Mode & 0x10) != 0;

        /// <summary>
        /// Returns the size of a record with the given name length.
        /// </summary>
        /// <param name="nameLength"></param>
        /// <param name="hasTrailer"></param>
        public static int ComputeSize(int nameLength, bool hasTrailer)
            => ((31 + nameLength + 3) & ~3) + (hasTrailer ? 4 : 0);

        /// <summary>
        /// Returns null when fewer than 32 bytes remain before end. It also returns null when the
        /// 16-bit size is under 32, not a multiple of 4, runs past end, or is too small for the
        /// name plus trailer, or when the name length is zero.
        /// </summary>
        public static RecordHeader2 Parse(byte[] data, int offset, int end, bool strict) {
            if (offset < 0 || offset + 32 > end) {
                return null;
            }

            var size = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt16(data, offset));
            var flags = data[offset + 2];
            var nameLength = data[offset + 30];
            bool hasTrailer = (flags & 4) != 0;

            if (size < 32 || (size & 3) != 0 || offset + size > end || nameLength == 0 || 31 + nameLength + (hasTrailer ? 4 : 0) > size) {
                return null;
            }

            // Strict mode forbids extra padding: ComputeSize rounds 31 + nameLength up to a
            // multiple of 4 and adds 4 for a trailer. For nameLength 5 that is 36, or 40 with a
            // trailer, so a 44-byte record passes only when strict is false.
            if (strict && size != ComputeSize(nameLength, hasTrailer)) {
                return null;
            }

            var record = new RecordHeader2() {
                TotalSize = size,
                RecordFlags = flags,
                Mode = data[offset + 3],
                BaseAddress2 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset + 4)),
                Rva1 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset + 8)),
                Rva2 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset + 12)),
                Rva3 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset + 16)),
                Rva4 = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset + 20)),
                Extra = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset + 24)),
                Kind2 = data[offset + 28] & 0x07,
                Ordinal2 = data[offset + 29],
                Names = new byte[nameLength]
            };
            System.Array.Copy(data, offset + 31, record.Names, 0, nameLength);

            if (hasTrailer) {
                // The trailer is read from the record's end, after any padding, not directly after
                // the name.
                record.Trailer = Imaging.EndianConverter.FromLittleEndian(System.BitConverter.ToUInt32(data, offset + size - 4));
            }

            return record;
        }

        public byte[] Names = System.Array.Empty<byte>();
        public RecordHeader2() {
        }

        /// <summary>
        /// Validates whether a byte is a valid name character.
        /// </summary>
        /// <param name="value">The byte.</param>
        public static bool IsNameChar(byte value)
            => (value >= 0x20 && value != 0x22 && value != 0x2A && value != 0x2F && value != 0x3A && value != 0x3C && value != 0x3E && value != 0x3F && value != 0x5C && value != 0x7C);
        /// <summary>
        /// IsNameChar accepts every byte from 0x20 up, bytes above 0x7F included, except the ASCII
        /// codes of " * / : &lt; &gt; ? \ and |. An empty Names array passes.
        /// </summary>
        public bool HasValidNames() {
            foreach (var value in this.Names) {
                if (!IsNameChar(value)) {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Provides data for converting numerical values into DateTime objects.
    /// </summary>
    public static class UnixTime {
        private static readonly System.DateTime Epoch = new System.DateTime(1970, 1, 1);

        /// <summary>The time a count of seconds since 1 January 1970 stands for.</summary>
        public static System.DateTime FromSeconds(uint seconds) {
            return Epoch.AddSeconds(seconds);
        }
    }
}
