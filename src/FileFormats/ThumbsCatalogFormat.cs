/*
 * Parses a tagged binary catalog laid out as a magic number and version word, a header table of
 * name/type/length attributes for each entry, an offset table, and data blocks. ReadCatalog walks
 * these in order. It fills CatalogEntry objects through ReadField, validates each entry and
 * derives each entry's offset count with ComputeDataSize and its level helpers. It then reads the
 * header of the block at the highest offset to find where the file ends. Decode turns the parsed
 * catalog into properties and a preview taken from an embedded pixel attribute. Recover uses only
 * the end offset and the first entry's bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Errors;
using Framework;
using Imaging;
using ViewModels;

namespace FileFormats
{
    public class ThumbsCatalogFormat : FormatHandler
    {
        /// <summary>
        /// Indexed by CatalogEntry.PixelFormatIndex; GetPixelFormatName falls back to the number
        /// for indexes past the end.
        /// </summary>
        private static readonly string[] PixelFormatNames = new string[]
        {
            Messages.qQ(), Messages.qq(), Messages.qR(), Messages.qr(), Messages.qS(), Messages.qs(), Messages.qT(),
            Messages.qt(), Messages.qU(), Messages.qu(), Messages.qV(), Messages.qv(), Messages.qW(), Messages.qw()
        };

        /// <summary>
        /// Rows covered by one offset-table slot for non-bitmap entries, indexed like
        /// PixelFormatNames. ComputeDataSize divides the image height by this value.
        /// </summary>
        private static readonly int[] RowsPerBlock = new int[] { 1, 1, 1, 16, 32, 16, 32, 32, 32, 256, 256, 32, 256, 1 };

        public ThumbsCatalogFormat()
        {
            Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, true, Messages.Lf(), Messages.qe()));
        }

        public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long size)
        {
            FormatDescriptor descriptor = null;
            // Bytes 0 to 3 are the magic that ReadCatalog reads as the little-endian Int32
            // 20000630 (0x01312F76). Bytes 4 to 7 apply the same version rules as ReadCatalog.
            // Byte 8 starts the first attribute name, which ReadString rejects below 32.
            if (bytes[0] == 0x76 && bytes[1] == 0x2F && bytes[2] == 0x31 && bytes[3] == 0x01 && bytes[4] == 0x02 &&
                (bytes[5] & 0xE1) == 0 && bytes[6] == 0 && bytes[7] == 0 && bytes[8] >= 32)
            {
                descriptor = Descriptors()[0];
            }
            return descriptor;
        }

        public override void Decode(Stream stream, ref System.Drawing.Image image, ref string audioPath,
            ref LoadStatus status, PropertyWriter properties, bool parseAudio)
        {
            image = null;
            status = LoadStatus.Image;
            // ReadCatalog relies on absolute offsets, so parsing must start at the file start.
            stream.Seek(0, SeekOrigin.Begin);
            Catalog catalog = ReadCatalog(stream, true);
            if (catalog == null)
            {
                return;
            }

            // ReadCatalog never returns a catalog without entries, so index 0 exists.
            CatalogEntry first = catalog.Entries[0];
            ImageBounds bounds = GetBounds(first);
            properties?.Add(Localizer.Translate(Messages.Oo()), bounds.Width.ToString());
            properties?.Add(Localizer.Translate(Messages.OP()), bounds.Height.ToString());

            if (catalog.Entries.Count == 1)
            {
                properties?.Add(Messages.qF(), GetKindName(first));
                properties?.Add(Messages.qf(), GetPixelFormatName(first));
                properties?.Add(Messages.qG(), string.Join(Messages.bE(), first.Values));
            }
            else
            {
                properties?.Add(Messages.qg(), catalog.Entries.Count.ToString());
                for (int i = 0; i < catalog.Entries.Count; i++)
                {
                    CatalogEntry entry = catalog.Entries[i];
                    properties?.Add(Messages.qH() + (i + 1).ToString(),
                        entry.Label + Messages.q() + GetKindName(entry) + Messages.bE() + GetPixelFormatName(entry) +
                        Messages.fr() + string.Join(Messages.bE(), entry.Values));
                }
            }

            foreach (CatalogEntry entry in catalog.Entries)
            {
                if (entry.Pixels == null)
                {
                    continue;
                }

                // Copies each 4-byte pixel with its first and third bytes exchanged and its second
                // and fourth kept. The pixel length is a multiple of 4 because ReadField accepts
                // only width * height * 4 bytes.
                byte[] pixels = new byte[entry.Pixels.Length];
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    pixels[i] = entry.Pixels[i + 2];
                    pixels[i + 1] = entry.Pixels[i + 1];
                    pixels[i + 2] = entry.Pixels[i];
                    pixels[i + 3] = entry.Pixels[i + 3];
                }
                // The first entry that carries pixels supplies the preview; when none does, image
                // stays null.
                image = ImageFactory.FromRawBits(pixels, entry.PixelWidth, entry.PixelHeight, PixelFormat.i);
                return;
            }
        }

        public override void Recover(DiskReader reader, FileItem item)
        {
            using SourceStream stream = new(reader, item.TotalBytes);
            Catalog catalog = ReadCatalog(stream, false);
            if (catalog == null)
            {
                return;
            }

            // EndOffset marks the end of the last data block, so the recovered size covers the
            // whole catalog.
            item.Size = catalog.EndOffset;
            ImageBounds bounds = GetBounds(catalog.Entries[0]);
            // Bounds are capped at 16777216 by validation, so the casts to int cannot overflow.
            item.SortOrder2 = (int)bounds.Width;
            item.IconIndex = (int)bounds.Height;
        }

        private static ImageBounds GetBounds(CatalogEntry entry)
        {
            // The secondary bounds are preferred when present and within the same 1 to 16777216
            // range the default bounds must meet. Otherwise the default bounds are used;
            // ReadCatalog guarantees they exist for every returned entry.
            if (entry.Bounds is ImageBounds bounds && bounds.Width > 0 && bounds.Height > 0 &&
                bounds.Width <= 16777216 && bounds.Height <= 16777216)
            {
                return bounds;
            }
            return entry.DefaultBounds.Value;
        }

        /// <summary>
        /// Maps three accepted kind strings to display names; the fourth accepted kind, which is
        /// also the default, takes the last return.
        /// </summary>
        private static string GetKindName(CatalogEntry entry)
        {
            string kind = entry.Kind;
            if (kind == Messages.qh())
            {
                return Messages.qJ();
            }
            if (kind == Messages.qI())
            {
                return Messages.qj();
            }
            if (kind == Messages.qi())
            {
                return Messages.qK();
            }
            return Messages.qk();
        }

        private static string GetPixelFormatName(CatalogEntry entry)
        {
            if (entry.PixelFormatIndex >= PixelFormatNames.Length)
            {
                return entry.PixelFormatIndex.ToString();
            }
            return PixelFormatNames[entry.PixelFormatIndex];
        }

        /// <summary>
        /// Returns null on the first check that fails. readPixels is true only for Decode, so
        /// Recover skips loading preview pixel data. The stream must start at the magic, because
        /// every offset read later is absolute.
        /// </summary>
        private static Catalog ReadCatalog(Stream stream, bool readPixels)
        {
            // Position, Length and Seek below all go through this wrapper, so offsets are measured
            // on the wrapped stream.
            BufferedStream buffered = new BufferedStream(stream, 65536);
            BinaryReader reader = new BinaryReader(buffered);
            if (reader.ReadInt32() != 20000630)
            {
                return null;
            }

            int version = reader.ReadInt32();
            // The low byte must be 2, and only the bits in 0x1E00 may be set above it.
            if ((version & 0xFF) != 2 || (version & ~0x1EFF) != 0)
            {
                return null;
            }

            // The 0x1000 bit allows several entries. The 0x200 bit sets the default kind, and it
            // may not be combined with 0x800 or 0x1000.
            bool multiPart = (version & 0x1000) != 0;
            bool singleTiled = (version & 0x200) != 0;
            if (singleTiled && (version & 0x1800) != 0)
            {
                return null;
            }

            Catalog catalog = new Catalog();
            CatalogEntry entry = new CatalogEntry();
            while (true)
            {
                // Caps the header table at 64 MiB of stream so random data cannot keep the loop
                // going.
                if (buffered.Position > 67108864)
                {
                    return null;
                }

                string name = ReadString(reader);
                if (name == null)
                {
                    return null;
                }

                // An empty name ends one entry's attribute list. In a multi-part file, an empty
                // name right after a completed entry (FieldCount 0) ends the whole table. A table
                // that ends with no entries is rejected.
                if (name.Length == 0)
                {
                    if (entry.FieldCount == 0)
                    {
                        if (multiPart && catalog.Entries.Count > 0)
                        {
                            break;
                        }
                        return null;
                    }

                    catalog.Entries.Add(entry);
                    // A single-part file has exactly one entry, so its table ends after the first
                    // terminator.
                    if (!multiPart)
                    {
                        break;
                    }
                    // Caps the entry count at 65536 so a table of terminators cannot grow without
                    // bound.
                    if (catalog.Entries.Count > 65536)
                    {
                        return null;
                    }
                    entry = new CatalogEntry();
                    continue;
                }

                string type = ReadString(reader);
                if (string.IsNullOrEmpty(type))
                {
                    return null;
                }

                // Lengths above 16 MiB are rejected before anything is read or skipped.
                int length = reader.ReadInt32();
                if (length < 0 || length > 16777216)
                {
                    return null;
                }

                // FieldCount counts every attribute, recognized or not, so any attribute makes the
                // entry non-empty.
                entry.FieldCount++;
                ReadField(reader, entry, name, type, length, readPixels);
            }

            foreach (CatalogEntry item in catalog.Entries)
            {
                // Entries with no kind attribute get a default kind chosen by the single-tiled
                // version bit.
                item.Kind ??= singleTiled ? Messages.qh() : Messages.qL();

                string kind = item.Kind;
                if (kind != Messages.qL() && kind != Messages.qh() && kind != Messages.qI() && kind != Messages.qi())
                {
                    return null;
                }

                // A missing default-bounds attribute or pixel-format attribute (index still -1)
                // rejects the catalog.
                if (!item.DefaultBounds.HasValue || item.PixelFormatIndex < 0)
                {
                    return null;
                }

                ImageBounds bounds = item.DefaultBounds.Value;
                if (bounds.Width <= 0 || bounds.Height <= 0 || bounds.Width > 16777216 || bounds.Height > 16777216)
                {
                    return null;
                }

                // An explicit 4-byte size attribute wins; otherwise the size is derived from the
                // bounds. ComputeDataSize returns 0 for unusable settings, which the range check
                // then rejects.
                item.DataSize ??= ComputeDataSize(item, bounds);
                if (item.DataSize <= 0 || item.DataSize > 4194304)
                {
                    return null;
                }
            }

            // The offset table starts right after the header and holds 8 bytes per slot. Example:
            // a header ending at 300 with entries of 10 and 6 slots gives tableEnd 300 + 16 * 8 =
            // 428.
            long tableEnd = buffered.Position;
            foreach (CatalogEntry item in catalog.Entries)
            {
                tableEnd += item.DataSize.Value * 8;
            }

            long lastOffset = 0;
            int lastIndex = -1;
            for (int i = 0; i < catalog.Entries.Count; i++)
            {
                for (long n = 0; n < catalog.Entries[i].DataSize; n++)
                {
                    long offset = reader.ReadInt64();
                    // Zero offsets are skipped and do not count as the last block.
                    if (offset == 0)
                    {
                        continue;
                    }
                    // Every nonzero offset must point past the offset table and inside the stream.
                    if (offset < tableEnd || offset >= buffered.Length)
                    {
                        return null;
                    }
                    // Strict comparison keeps the first entry whose table holds the highest
                    // offset; that block is taken as the last one in the file.
                    if (offset > lastOffset)
                    {
                        lastOffset = offset;
                        lastIndex = i;
                    }
                }
            }

            if (lastIndex < 0)
            {
                return null;
            }

            CatalogEntry last = catalog.Entries[lastIndex];
            buffered.Seek(lastOffset, SeekOrigin.Begin);
            // In a multi-part file, each block starts with its entry index, which must match the
            // table the offset came from.
            if (multiPart && reader.ReadInt32() != lastIndex)
            {
                return null;
            }

            // Bitmap-kind blocks start with four tile and level coordinates, which must be
            // non-negative. Other blocks start with a row number, which must lie inside the
            // default bounds.
            if (last.IsBitmapKind)
            {
                int tileX = reader.ReadInt32();
                int tileY = reader.ReadInt32();
                int levelX = reader.ReadInt32();
                int levelY = reader.ReadInt32();
                if (tileX < 0 || tileY < 0 || levelX < 0 || levelY < 0)
                {
                    return null;
                }
            }
            else
            {
                int row = reader.ReadInt32();
                if (row < last.DefaultBounds.Value.Top || row > last.DefaultBounds.Value.Bottom)
                {
                    return null;
                }
            }

            long dataLength;
            // Indexed kinds store two 64-bit sizes plus a third 64-bit value that is skipped; the
            // data length is the sum of the two sizes. Other kinds store a single 32-bit length.
            if (last.IsIndexedKind)
            {
                long packedSize = reader.ReadInt64();
                long unpackedSize = reader.ReadInt64();
                reader.ReadInt64();
                if (packedSize < 0 || packedSize > buffered.Length || unpackedSize < 0 || unpackedSize > buffered.Length)
                {
                    return null;
                }
                dataLength = packedSize + unpackedSize;
            }
            else
            {
                dataLength = reader.ReadInt32();
                if (dataLength < 0)
                {
                    return null;
                }
            }

            // The end offset is the position after the block header plus its data length, and it
            // must not run past the stream.
            catalog.EndOffset = buffered.Position + dataLength;
            if (catalog.EndOffset > buffered.Length)
            {
                return null;
            }
            return catalog;
        }

        private static void ReadField(BinaryReader reader, CatalogEntry entry, string name, string type, int length, bool readPixels)
        {
            // Every path seeks to the end of the value afterwards, so unknown names, mismatched
            // types or lengths, and partly read values all leave the reader at the next attribute.
            long next = reader.BaseStream.Position + length;

            if (name == Messages.PJ())
            {
                if (type == Messages.qP())
                {
                    entry.Kind = Encoding.UTF8.GetString(reader.ReadBytes(length));
                }
            }
            else if (name == Messages.ql())
            {
                if (type == Messages.qP())
                {
                    entry.Label = Encoding.UTF8.GetString(reader.ReadBytes(length));
                }
            }
            else if (name == Messages.Jj())
            {
                if (length == 1)
                {
                    entry.PixelFormatIndex = reader.ReadByte();
                }
            }
            else if (name == Messages.qM())
            {
                if (length == 16)
                {
                    entry.DefaultBounds = new ImageBounds(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                }
            }
            else if (name == Messages.qN())
            {
                if (length == 16)
                {
                    entry.Bounds = new ImageBounds(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                }
            }
            else if (name == Messages.qn())
            {
                if (length == 9)
                {
                    entry.BlockWidth = reader.ReadUInt32();
                    entry.BlockHeight = reader.ReadUInt32();
                    entry.PackingMode = reader.ReadByte();
                }
            }
            else if (name == Messages.qm())
            {
                if (length == 4)
                {
                    entry.DataSize = reader.ReadInt32();
                }
            }
            else if (name == Messages.qO())
            {
                if (type == Messages.qp())
                {
                    entry.Values = ParseValues(reader.ReadBytes(length));
                }
            }
            else if (name == Messages.qo())
            {
                // The pixel attribute is recognized only when its name and type are the same
                // string, and only when readPixels is set.
                if (readPixels && type == Messages.qo() && length >= 8)
                {
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    // Dimensions are capped at 4096, so width * height * 4 is at most 67108864 and
                    // fits in int. The length must match the header exactly, 8 + w * h * 4 bytes.
                    if (width > 0 && height > 0 && width <= 4096 && height <= 4096 && length == 8 + width * height * 4)
                    {
                        entry.PixelWidth = width;
                        entry.PixelHeight = height;
                        entry.Pixels = reader.ReadBytes(width * height * 4);
                    }
                }
            }

            reader.BaseStream.Seek(next, SeekOrigin.Begin);
        }

        /// <summary>
        /// Reads bytes up to a NUL, each byte becoming one char. Returns an empty string for an
        /// immediate NUL and null for a control byte or a string longer than 255 chars.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            StringBuilder builder = new StringBuilder();
            while (true)
            {
                byte value = reader.ReadByte();
                if (value == 0)
                {
                    return builder.ToString();
                }
                if (value < 32 || builder.Length >= 255)
                {
                    return null;
                }
                builder.Append((char)value);
            }
        }

        /// <summary>
        /// The data holds NUL-terminated strings, each followed by 16 bytes that are skipped.
        /// Parsing stops at an empty string, at the end of the data or at a missing terminator.
        /// Example: "R\0", 16 bytes, "G\0", 16 bytes, "\0" gives start 0, 18, 36 and the list [R,
        /// G].
        /// </summary>
        private static List<string> ParseValues(byte[] data)
        {
            List<string> values = new List<string>();
            int start = 0;
            while (start < data.Length && data[start] != 0)
            {
                int end = Array.IndexOf(data, (byte)0, start);
                if (end < 0)
                {
                    break;
                }
                values.Add(Encoding.UTF8.GetString(data, start, end - start));
                start = end + 1 + 16;
            }
            return values;
        }

        /// <summary>
        /// Returns the number of offset-table slots for an entry, or 0 when its settings are
        /// unusable.
        /// </summary>
        private static long ComputeDataSize(CatalogEntry entry, ImageBounds bounds)
        {
            if (!entry.IsBitmapKind)
            {
                if (entry.PixelFormatIndex >= RowsPerBlock.Length)
                {
                    return 0;
                }
                // Example: height 100 with 16 rows per slot gives (100 + 15) / 16 = 7 slots.
                int rows = RowsPerBlock[entry.PixelFormatIndex];
                return (bounds.Height + rows - 1) / rows;
            }

            if (entry.BlockWidth == 0 || entry.BlockHeight == 0)
            {
                return 0;
            }

            // The low nibble selects the level mode (0, 1 or 2) and the high nibble the rounding
            // (0 down, 1 up); any other value gives 0.
            int levelMode = entry.PackingMode & 15;
            int roundingMode = entry.PackingMode >> 4;
            if (levelMode > 2 || roundingMode > 1)
            {
                return 0;
            }

            bool roundUp = roundingMode == 1;
            long width = bounds.Width;
            long height = bounds.Height;
            int xLevels = 1;
            int yLevels = 1;
            // Mode 0 has a single level. Mode 1 gives both axes the same level count, taken from
            // the larger side. Mode 2 counts levels per axis and sums every x/y pair.
            if (levelMode == 1)
            {
                xLevels = yLevels = CountLevels(Math.Max(width, height), roundUp) + 1;
            }
            else if (levelMode == 2)
            {
                xLevels = CountLevels(width, roundUp) + 1;
                yLevels = CountLevels(height, roundUp) + 1;
            }

            long total = 0;
            for (int x = 0; x < xLevels; x++)
            {
                long columns = DivideRoundUp(LevelSize(width, x, roundUp), entry.BlockWidth);
                if (levelMode == 2)
                {
                    for (int y = 0; y < yLevels; y++)
                    {
                        total += columns * DivideRoundUp(LevelSize(height, y, roundUp), entry.BlockHeight);
                    }
                }
                else
                {
                    // Example for mode 1: width 8, height 4, 4x4 blocks, rounding down. There are
                    // 4 levels, with widths 8, 4, 2, 1 and heights 4, 2, 1, 1, giving columns 2,
                    // 1, 1, 1 and rows 1, 1, 1, 1, for a total of 5.
                    total += columns * DivideRoundUp(LevelSize(height, x, roundUp), entry.BlockHeight);
                }
            }
            return total;
        }

        /// <summary>
        /// Returns floor(log2(size)), plus one when rounding up and a 1 bit was shifted out.
        /// Example: 5 gives 2, or 3 when rounding up; 8 gives 3 either way.
        /// </summary>
        private static int CountLevels(long size, bool roundUp)
        {
            int levels = 0;
            bool remainder = false;
            for (; size > 1; size >>= 1)
            {
                if ((size & 1) != 0)
                {
                    remainder = true;
                }
                levels++;
            }
            if (!(roundUp && remainder))
            {
                return levels;
            }
            return levels + 1;
        }

        /// <summary>
        /// Halves size level times, rounding up when bits were lost and roundUp is set, and never
        /// returns less than 1. Example: size 5, level 1, rounding up gives 3.
        /// </summary>
        private static long LevelSize(long size, int level, bool roundUp)
        {
            long result = size >> level;
            if (roundUp && result << level < size)
            {
                result++;
            }
            return Math.Max(result, 1);
        }

        /// <summary>
        /// Ceiling division for positive values; callers pass non-zero block sizes.
        /// </summary>
        private static long DivideRoundUp(long value, long divisor)
        {
            return (value + divisor - 1) / divisor;
        }

        /// <summary>
        /// Inclusive corner coordinates. Width and Height are computed in long, so extreme int
        /// corners cannot overflow. Example: left 0, right 1919 gives width 1920.
        /// </summary>
        private readonly struct ImageBounds : IEquatable<ImageBounds>
        {
            private readonly int left;
            private readonly int top;
            private readonly int right;
            private readonly int bottom;

            public ImageBounds(int x1, int y1, int x2, int y2)
            {
                left = x1;
                top = y1;
                right = x2;
                bottom = y2;
            }

            public int Left => left;
            public int Top => top;
            public int Right => right;
            public int Bottom => bottom;

            public long Width => (long)Right - Left + 1;

            public long Height => (long)Bottom - Top + 1;

            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append(Messages.aHk());
                builder.Append(Messages.nh());
                // selectMembers always returns true, so a space always comes before the closing
                // brace.
                if (selectMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }

            private bool selectMembers(StringBuilder builder)
            {
                builder.Append(Messages.aHL());
                builder.Append(Left.ToString());
                builder.Append(Messages.aHl());
                builder.Append(Top.ToString());
                builder.Append(Messages.aHM());
                builder.Append(Right.ToString());
                builder.Append(Messages.aHm());
                builder.Append(Bottom.ToString());
                builder.Append(Messages.aHN());
                builder.Append(Width.ToString());
                builder.Append(Messages.aHn());
                builder.Append(Height.ToString());
                return true;
            }

            #region Equality Members

            public static bool operator !=(ImageBounds left, ImageBounds right)
            {
                return !left.Equals(right);
            }

            public static bool operator ==(ImageBounds left, ImageBounds right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Combines all four coordinates, the same fields Equals compares, so equal values hash
            /// alike.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = left.GetHashCode();
                    hash = (hash * -1521134295) + top.GetHashCode();
                    hash = (hash * -1521134295) + right.GetHashCode();
                    hash = (hash * -1521134295) + bottom.GetHashCode();
                    return hash;
                }
            }

            public override bool Equals(object obj)
            {
                return obj is ImageBounds other && Equals(other);
            }

            public bool Equals(ImageBounds other)
            {
                return left == other.left &&
                       top == other.top &&
                       right == other.right &&
                       bottom == other.bottom;
            }

            #endregion
        }

        /// <summary>
        /// Mutable holder filled attribute by attribute in ReadField, then checked and completed in
        /// ReadCatalog.
        /// </summary>
        private class CatalogEntry
        {
            public int FieldCount;
            public string Kind;
            public string Label;
            public ImageBounds? DefaultBounds;
            public ImageBounds? Bounds;
            public uint BlockWidth;
            public uint BlockHeight;
            public int PackingMode;
            /// <summary>
            /// Null means no explicit size attribute was read; ReadCatalog then computes it.
            /// </summary>
            public long? DataSize;
            public int PixelWidth;
            public int PixelHeight;
            public byte[] Pixels;
            /// <summary>
            /// One kind string counts as both bitmap and indexed, so its blocks use the tile header
            /// and the two-size length.
            /// </summary>
            public bool IsBitmapKind => Kind == Messages.qh() || Kind == Messages.qi();
            public bool IsIndexedKind => Kind == Messages.qI() || Kind == Messages.qi();
            /// <summary>
            /// -1 marks that no pixel-format attribute was read; ReadCatalog rejects entries left
            /// at -1.
            /// </summary>
            public int PixelFormatIndex = -1;
            public List<string> Values = new();
        }

        private class Catalog
        {
            /// <summary>
            /// Set only when ReadCatalog succeeds; it is the byte offset just past the last data
            /// block.
            /// </summary>
            public long EndOffset;
            public List<CatalogEntry> Entries = new();
        }
    }
}
