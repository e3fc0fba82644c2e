/*
 * Parses one block of bytes into an item table and its records, and defines the fixed-layout
 * readers they use. ItemTable reads a FileHeader at the given offset. It then walks a table of
 * 2-byte entry offsets stored backwards from the end of the block and builds one ItemRecord per
 * usable offset. Each ItemRecord reads a length-prefixed name and then either a 4-byte value or,
 * after aligning to an even position, a type byte. That byte selects a ShortSection,
 * ExtendedSection or NamedRecord to parse the bytes that follow. Every reader advances a position
 * through fixed-size fields, so BitConverter throws if fewer bytes remain than a field needs.
 */
using System;

namespace FileModel
{
    /// <summary>
    /// Entries for one block. A gets one slot per header entry, and a slot stays null when its
    /// offset falls inside the header region.
    /// </summary>
    public class ItemTable : FileSystems.FileSystemBase.BranchNode
    {
        public Int32 Ordinal;

        public Format.FileHeader Header;

        public ItemTable(Core.FileSystemBase owner, Int32 ordinal, byte[] data, Int32 offset, Int32 blockSize)
        {
            Ordinal = ordinal;
            int position = (int)offset;
            Header = new Format.FileHeader(data, position);

            // FileHeader consumes 12 bytes, but the table treats the first 14 bytes as header, so
            // the loop below skips entry offsets under 14.
            position += 14;

            // Header kinds B and b carry no entries, so A is set to an empty array rather than
            // left null.
            if (((Header.Kind == FileSystems.FileSystemBase.HeaderKind.B) || (Header.Kind == FileSystems.FileSystemBase.HeaderKind.b)))
            {
                A = System.Array.Empty<FileSystems.FileSystemBase.ItemRecordBase>();

                return;
            }

            // The count is checked against 6 bytes per entry. For example, 100 entries need 600
            // bytes, which is more than a 512-byte block, so the table comes out empty instead of
            // reading offsets from outside the block.
            if (Header.EntryCount * 6 > blockSize)
            {
                A = System.Array.Empty<FileSystems.FileSystemBase.ItemRecordBase>();

                return;
            }

            ItemTable table = this;

            // The array is allocated at the full count before the loop, so slots for skipped
            // offsets stay null.
            FileSystems.FileSystemBase.ItemRecordBase[] records = new ItemRecord[Header.EntryCount];
            table.A = records;

            for (int index = 0; index < Header.EntryCount; index++)
            {

                // Offsets are stored as 2-byte values running backwards from the end of the block.
                // With blockSize 512, entry 0's offset is at 510 and entry 1's is at 508. Each
                // offset indexes data directly, whatever the offset argument was.
                int entryOffset = Core.Log.B(System.BitConverter.ToUInt16(data, blockSize - (index + 1) * 2));

                if (entryOffset >= 14)
                {
                    // Header kind a marks records that end in a 4-byte value instead of a typed
                    // section.
                    A[index] = new ItemRecord(owner, ordinal, data, entryOffset, Header.Kind == FileSystems.FileSystemBase.HeaderKind.a);
                }
            }
        }
    }

    /// <summary>
    /// One entry in this order: a length byte, a skipped byte, a 4-byte value, a name, and then
    /// either a 4-byte value or a typed section.
    /// </summary>
    public class ItemRecord : FileSystems.FileSystemBase.ItemRecordBase
    {
        public ItemRecord(Core.FileSystemBase owner, Int32 ordinal, byte[] data, Int32 offset, bool isDirect)
        {

            int position = (int)offset;

            int entryLength = data[position++];

            position++;

            // A length below 6 returns at once and leaves every field at its default.
            if (entryLength < 6)
            {
                return;
            }

            bgb = Core.Log.B(System.BitConverter.ToUInt32(data, position));

            position += 4;

            if (entryLength > 5)
            {
                A = ReadString(data, position);
            }
            else
            {
                A = App.Text.StringTable.GetString59();
            }

            // Moves past the name region by the entry length, not by the name's own length byte.
            // With entryLength 10, the cursor moves 5 bytes beyond the 4-byte value.
            position += entryLength - 5;

            if (isDirect)
            {
                this.a = Core.Log.B(System.BitConverter.ToUInt32(data, position));

                position += 4;
            }
            else
            {
                // Aligns to an even position: 37 becomes 38, while 38 stays 38.
                position += position % 2;

                // One byte after the type byte is skipped before the section body starts.
                int sectionType = data[position++];

                position++;

                // Type 2 builds an ExtendedSection and type 1 a ShortSection. Each gets the
                // record's name in aoy and the table ordinal in A after it is parsed.
                if (sectionType == 2)
                {
                    bgc = new Chunks.ExtendedSection(owner, data, position);
                    bgc.aoy = A;
                    bgc.A = ordinal;
                    return;
                }

                if (sectionType == 1)
                {
                    bgd = new Chunks.ShortSection(owner, data, position);
                    bgd.aoy = A;
                    bgd.A = ordinal;
                    return;
                }

                // Types 3 and 4 both parse a NamedRecord. Any other type leaves no section
                // attached to the record.
                if (sectionType == 3)
                {
                    bge = new NamedRecord(data, position);
                    return;
                }

                if (sectionType == 4)
                {
                    bge = new NamedRecord(data, position);
                    return;
                }
            }
        }

        /// <summary>
        /// Reads a one-byte length followed by that many bytes, decoded with the encoding selected
        /// by StringTable.it().
        /// </summary>
        public static string ReadString(byte[] data, Int32 offset)
        {
            string text = App.Text.StringTable.GetString59();

            int position = (int)offset;

            // The length comes from a single byte, so a name holds at most 255 bytes. A zero
            // length keeps the default text.
            ushort length = data[position++];

            if (length > 0)
            {
                text = System.Text.Encoding.GetEncoding(App.Text.StringTable.it()).GetString(data, position, (int)length);
            }

            // Every occurrence of one string-table value is replaced by another, and this also
            // applies to the default text returned for a zero length.
            return text.Replace(App.Text.StringTable.GetString117(), App.Text.StringTable.GetString59());
        }
    }
}

namespace Format
{
    /// <summary>
    /// A 12-byte layout: two 4-byte values, a kind byte, a flags byte and a 2-byte entry count.
    /// </summary>
    public class FileHeader
    {
        public UInt32 DataOffset;
        public UInt32 DataLength;
        public FileSystems.FileSystemBase.HeaderKind Kind;
        public byte Flags;
        public Int32 EntryCount;

        public FileHeader(byte[] data, int offset)
        {
            int position = offset;

            DataOffset = Core.Log.B(BitConverter.ToUInt32(data, position));
            position += 4;
            DataLength = Core.Log.B(BitConverter.ToUInt32(data, position));
            position += 4;
            // The byte is cast through sbyte, so raw values from 128 to 255 become negative kind
            // values.
            Kind = (FileSystems.FileSystemBase.HeaderKind)(sbyte)data[position++];
            Flags = data[position++];
            EntryCount = Core.Log.B(BitConverter.ToUInt16(data, position));
            position += 2;
        }
    }

    /// <summary>
    /// A fixed 30-byte layout of nine fields, read in order from the offset.
    /// </summary>
    public class SectionInfo
    {

        private Int32 tag;
        public UInt32 Checksum;
        private UInt32 firstValue;
        private UInt32 secondValue;
        private UInt32 thirdValue;
        public int Alignment;
        private Int32 count;
        public Int32 Length;
        private Int64 extent;


        public SectionInfo(byte[] data, int offset)
        {
            int position = offset;

            tag = Core.Log.B(BitConverter.ToUInt16(data, position));
            position += 2;
            Checksum = Core.Log.B(BitConverter.ToUInt32(data, position));
            position += 4;
            firstValue = Core.Log.B(BitConverter.ToUInt32(data, position));
            position += 4;
            secondValue = Core.Log.B(BitConverter.ToUInt32(data, position));
            position += 4;
            thirdValue = Core.Log.B(BitConverter.ToUInt32(data, position));
            position += 4;
            Alignment = Core.Log.B(BitConverter.ToUInt16(data, position));
            position += 2;
            count = Core.Log.B(BitConverter.ToUInt16(data, position));
            position += 2;
            // A value that turns negative when cast to int, such as 0x80000000, is clamped to 0
            // below.
            Length = (int)(Core.Log.B(BitConverter.ToUInt32(data, position)));
            position += 4;

            if (Length < 0)
            {
                Length = 0;
            }

            extent = Core.Log.B(BitConverter.ToUInt32(data, position));
            position += 4;
        }

        /// <summary>
        /// Writes the nine fields in the same order the constructor reads them. Each value is
        /// widened to long and paired with its own label from the string table.
        /// </summary>
        public void WriteTo(Core.MetadataWriter writer)
        {
            writer.A(App.Text.StringTable.gB(), (long)tag, true);
            writer.A(App.Text.StringTable.gb(), (long)Checksum, true);
            writer.A(App.Text.StringTable.gC(), (long)firstValue, true);
            writer.A(App.Text.StringTable.gc(), (long)secondValue, true);
            writer.A(App.Text.StringTable.gD(), (long)thirdValue, true);
            writer.A(App.Text.StringTable.gd(), (long)Alignment, true);
            writer.A(App.Text.StringTable.gE(), (long)count, true);
            writer.A(App.Text.StringTable.ge(), (long)Length, true);
            writer.A(App.Text.StringTable.gF(), extent, true);
        }
    }

    /// <summary>
    /// A 16-byte layout: two signed 16-bit values into Range, 4 skipped bytes, Group, 2 skipped
    /// bytes and a 4-byte Level.
    /// </summary>
    public class SymbolEntry
    {

        public FileSystems.FileSystemBase.RangeValue Range;
        public UInt16 Group;
        public Int32 Level;


        public SymbolEntry(byte[] data, int offset)
        {
            int position = offset;

            // The 16-bit value is cast to Int16, so 0xFFFF reads as -1.
            this.Range.A = (System.Int16)(Core.Log.B(BitConverter.ToUInt16(data, position)));
            position += 2;
            this.Range.a = (System.Int16)(Core.Log.B(BitConverter.ToUInt16(data, position)));
            position += 2;
            position += 4;
            Group = Core.Log.B(BitConverter.ToUInt16(data, position));
            position += 2;
            position += 2;
            this.Level = (Int32)(Core.Log.B(BitConverter.ToUInt32(data, position)));
            position += 4;
        }
    }
}

namespace FileModel
{
    /// <summary>
    /// Adds the info and symbol blocks. ShortSection fills both, and ExtendedSection leaves them
    /// null.
    /// </summary>
    public class SectionBase : FileSystems.FileSystemBase.SectionBaseType
    {
        public Format.InfoBlock Info;
        public Format.SymbolEntry Symbol;

        public SectionBase(Core.FileSystemBase owner) :
            base(owner)
        {
        }
    }
}

namespace Chunks
{
    /// <summary>
    /// Parses a 68-byte body: 20 bytes of scalar fields, a 16-byte InfoBlock, a 16-byte SymbolEntry
    /// and 16 trailing bytes that are skipped. B is the running cursor and ends just past the body.
    /// </summary>
    public class ShortSection : FileModel.SectionBase
    {

        public ShortSection(Core.FileSystemBase owner, byte[] data, int offset) :
            base(owner)
        {

            this.B = offset;
            this.a = Core.Log.B(System.BitConverter.ToUInt16(data, this.B));
            this.B += 2;
            this.bfz = Core.Log.B(System.BitConverter.ToUInt16(data, this.B));
            this.B += 2;
            this.bfy = Core.Log.B(System.BitConverter.ToUInt32(data, this.B));
            this.B += 4;

            apm = Core.Log.c((ulong)Core.Log.B(System.BitConverter.ToUInt32(data, this.B)));
            this.B += 4;

            apn = Core.Log.c((ulong)Core.Log.B(System.BitConverter.ToUInt32(data, this.B)));
            this.B += 4;

            this.bga = Core.Log.B(System.BitConverter.ToUInt32(data, this.B));
            this.B += 4;

            this.Info = new Format.InfoBlock(data, this.B);
            this.B += 16;

            this.Symbol = new Format.SymbolEntry(data, this.B);
            this.B += 16;

            this.B += 16;
        }
    }

    /// <summary>
    /// Parses a 96-byte body. Several fields are read only to advance B, and their values are
    /// dropped.
    /// </summary>
    public class ExtendedSection : FileModel.SectionBase
    {

        public Format.HeaderBlock Header;
        public Format.FooterBlock Footer;
        public int SegmentCount;
        public Format.ChunkTrio FirstSpan;
        public Format.ChunkTrio SecondSpan;

        public ExtendedSection(Core.FileSystemBase owner, byte[] data, int offset) :
            base(owner)
        {

            this.B = offset;
            this.a = Core.Log.B(System.BitConverter.ToUInt16(data, this.B));
            this.B += 2;

            this.Header = new Format.HeaderBlock(data, this.B);
            this.B += 16;

            this.bfy = Core.Log.B(System.BitConverter.ToUInt32(data, this.B));
            this.B += 4;

            Core.Log.B(System.BitConverter.ToUInt16(data, this.B));
            this.B += 2;

            this.apa = (uint)(Core.Log.B(System.BitConverter.ToUInt32(data, this.B)));
            this.B += 4;

            Core.Log.B(System.BitConverter.ToUInt32(data, this.B));
            this.B += 4;

            Core.Log.B(System.BitConverter.ToUInt16(data, this.B));
            this.B += 2;

            uint fallbackSize = (uint)(Core.Log.B(System.BitConverter.ToUInt32(data, this.B)));
            this.B += 4;

            Core.Log.B(System.BitConverter.ToUInt32(data, this.B));
            this.B += 4;

            // A zero apa falls back to the later field. For example, apa 0 with fallbackSize 4096
            // gives 4096, and if both are 0 then apa stays 0.
            if ((this.apa == 0) && (fallbackSize > 0))
            {
                this.apa = fallbackSize;
            }

            this.apm = Core.Log.c((ulong)Core.Log.B(System.BitConverter.ToUInt32(data, this.B)));
            this.B += 4;

            this.apn = Core.Log.c((ulong)Core.Log.B(System.BitConverter.ToUInt32(data, this.B)));
            this.B += 4;

            this.bga = Core.Log.B(System.BitConverter.ToUInt32(data, this.B));
            this.B += 4;

            this.Footer = new Format.FooterBlock(data, this.B);
            this.B += 16;

            this.SegmentCount = (Core.Log.B(System.BitConverter.ToUInt16(data, this.B)));
            this.B += 2;

            this.FirstSpan = new Format.ChunkTrio(data, this.B);
            this.B += 12;

            this.SecondSpan = new Format.ChunkTrio(data, this.B);
            this.B += 12;
        }

        /// <summary>
        /// Returns SecondSpan when FirstSpan's three values sum to 0, for example quads 0, 0, 0.
        /// Otherwise it returns FirstSpan, even if SecondSpan is also non-zero.
        /// </summary>
        public Format.ChunkTrio PickSpan()
        {
            if ((this.FirstSpan.Total()) == 0)
            {
                return (this.SecondSpan);
            }

            return (this.FirstSpan);
        }
    }
}

namespace FileModel
{
    /// <summary>
    /// Skips 8 bytes, reads a 4-byte value into A, then reads a length-prefixed string into bgf
    /// with ItemRecord.ReadString.
    /// </summary>
    public class NamedRecord : FileSystems.FileSystemBase.RecordBase
    {
        public NamedRecord(byte[] data, int offset)
        {
            int position = offset;

            position += 8;

            this.A = Core.Log.B(System.BitConverter.ToUInt32(data, position));
            position += 4;

            bgf = ItemRecord.ReadString(data, position);
        }
    }
}
