/*
 * Static helpers that decode raw records straight from byte buffers. VisitBTreeEntries walks a
 * node's entry table and hands each key and value span to a callback. Other helpers split a 64-bit
 * word into a 60-bit id and a 4-bit type, or pull a zero-terminated UTF-8 name.
 * VisitExtendedAttributes walks a counted field list, and ReadFileSize and ReadFileNameValue
 * search it. Callers pass the buffer plus offsets. The B-tree, name and field walkers drop spans
 * that fall outside their bounds rather than reading them.
 */
using System;
using System.Text;
using App.Views;
using DiskDigger.FileSystem.Apfs;
using Imaging;

namespace Compression
{
    internal static class ApfsParser
    {
        /// <summary>
        /// Receives absolute positions in the buffer for one key and its value. valueLength may be
        /// 0.
        /// </summary>
        public delegate void EntryVisitor(byte[] data, int keyOffset, int keyLength, int valueOffset, int valueLength);

        /// <summary>
        /// The entry table starts at 56 + KeyArea.Offset. Keys are counted forward from the table's
        /// end and values backward from valueEnd, and a root node stops 40 bytes before offset.
        /// Example: KeyArea is (0, 64), the node is not a root, offset is 4096, and a fixed entry
        /// holds key offset 16 and value offset 8. The table starts at 56, the key at 120 + 16 =
        /// 136, and the value at 4096 − 8 = 4088, each 8 bytes long.
        /// </summary>
        public static void VisitBTreeEntries(byte[] data, int offset, BTreeNode2 node, bool isRoot, EntryVisitor visitor)
        {
            int count = (int)node.EntryCount;
            // With flag value 4 set, each entry holds only a key offset and a value offset, and
            // both lengths are fixed at 8. Otherwise each entry carries all four 16-bit values.
            bool fixedSize = (node.Flags3 & 4) != 0;
            int tableStart = 56 + node.KeyArea.Offset;
            int keyStart = 56 + node.KeyArea.Offset + node.KeyArea.Length;
            int valueEnd = isRoot ? offset - 40 : offset;
            int entrySize = fixedSize ? 4 : 8;
            for (int index = 0; index < count; index++)
            {
                int entryOffset = tableStart + index * entrySize;
                // A table that runs past the buffer ends the walk, and the remaining entries are
                // not visited.
                if (entryOffset + entrySize > data.Length)
                {
                    break;
                }

                ushort keyOffset;
                ushort keyLength;
                ushort valueOffset;
                ushort valueLength;
                if (fixedSize)
                {
                    keyOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, entryOffset));
                    valueOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, entryOffset + 2));
                    keyLength = 8;
                    valueLength = 8;
                }
                else
                {
                    keyOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, entryOffset));
                    keyLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, entryOffset + 2));
                    valueOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, entryOffset + 4));
                    valueLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, entryOffset + 6));
                }

                int keyPosition = keyStart + keyOffset;
                int valuePosition = valueEnd - valueOffset;
                // Entries with a zero key length or an out-of-range key are skipped. A zero value
                // length bypasses the value bounds check, so the visitor is still called.
                if (keyLength != 0 && keyPosition >= keyStart && keyPosition + keyLength <= data.Length)
                {
                    if (valueLength <= 0 || valuePosition >= 0 && valuePosition + valueLength <= data.Length)
                    {
                        visitor(data, keyPosition, keyLength, valuePosition, valueLength);
                    }
                }
            }
        }

        public static ulong ReadObjectId(byte[] data, int offset)
        {
            // The mask keeps the low 60 bits, and ReadEntryType takes the top 4 bits of the same 8
            // bytes.
            return EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset)) & 1152921504606846975UL;
        }

        public static EntryType ReadEntryType(byte[] data, int offset)
        {
            return (EntryType)(int)(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, offset)) >> 60);
        }

        /// <summary>
        /// The name starts 12 bytes into the record, or 10 when hashed is false. It ends at the
        /// first zero byte or at the record's end. Example: offset 100, length 20 and hashed give
        /// start 112, with at most 8 bytes scanned. Empty text and the two strings compared below
        /// all return the same aC() value as the failure cases.
        /// </summary>
        public static string ReadName(byte[] data, int offset, int length, bool hashed = true)
        {
            int start = offset + (hashed ? 12 : 10);
            int available = length - (start - offset);
            if (available <= 0 || start + available > data.Length)
            {
                return Framework.Messages.aC();
            }

            int end = start;
            while (end < start + available && data[end] != 0)
            {
                end++;
            }

            if (end <= start)
            {
                return Framework.Messages.aC();
            }

            string name = Encoding.UTF8.GetString(data, start, end - start);
            if (name.Length == 0 || name.Equals(Framework.Messages.gx()) || name.Equals(Framework.Messages.cr()))
            {
                return Framework.Messages.aC();
            }

            return name;
        }

        /// <summary>
        /// A 16-bit count sits 92 bytes into the record. Four bytes later comes a table of 4-byte
        /// entries, each with its type byte at +0 and value length at +2. The values follow the
        /// table in order, each padded to a multiple of 8. Counts of 0 or above 100 are rejected.
        /// Bounds are checked against offset + length, not against the buffer's length.
        /// </summary>
        public static void VisitExtendedAttributes(byte[] data, int offset, int length, Action<byte, int, int> visitor)
        {
            int headerOffset = offset + 92;
            int end = offset + length;
            if (headerOffset + 4 > end)
            {
                return;
            }

            ushort count = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, headerOffset));
            if (count == 0 || count > 100)
            {
                return;
            }

            int tableStart = headerOffset + 4;
            int valueStart = tableStart + count * 4;
            for (int index = 0; index < count; index++)
            {
                int entryOffset = tableStart + index * 4;
                if (entryOffset + 4 > end)
                {
                    break;
                }

                byte type = data[entryOffset];
                ushort valueLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, entryOffset + 2));
                if (valueLength > 0 && valueStart + valueLength <= end)
                {
                    visitor(type, valueStart, valueLength);
                }

                // Because + binds before &, this is (valueLength + 7) & -8, which rounds up to 8.
                // A 13-byte value advances by 16. Skipped values still advance the position.
                valueStart += valueLength + 7 & -8;
            }
        }

        /// <summary>
        /// Returns the first 8-byte value found in a type-8 field, or 0 if there is none. A stored
        /// 0 lets a later type-8 field replace it.
        /// </summary>
        public static ulong ReadFileSize(byte[] data, int offset, int length)
        {
            ulong fileSize = 0ul;
            VisitExtendedAttributes(data, offset, length, (type, valueOffset, valueLength) =>
            {
                if (type == 8 && valueLength >= 8 && fileSize == 0ul)
                {
                    fileSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, valueOffset));
                }
            });
            return fileSize;
        }

        /// <summary>
        /// The lambda stops once name is non-empty, so the first type-4 field that yields text
        /// wins. Text ends at a zero byte or at the end of the field.
        /// </summary>
        public static string ReadFileNameValue(byte[] data, int offset, int length)
        {
            string name = Framework.Messages.aC();
            VisitExtendedAttributes(data, offset, length, (type, valueOffset, valueLength) =>
            {
                if (type != 4 || name.Length > 0)
                {
                    return;
                }

                int end = valueOffset;
                while (end < valueOffset + valueLength && data[end] != 0)
                {
                    end++;
                }

                if (end > valueOffset)
                {
                    name = Encoding.UTF8.GetString(data, valueOffset, end - valueOffset);
                }
            });
            return name;
        }

        /// <summary>
        /// Reads the 4-bit type in bits 12–15 of a Unix-style mode: 4 is a directory, 10 a symbolic
        /// link, and anything else a file. Example: mode 0x41ED shifts to 4.
        /// </summary>
        public static ItemType GetItemType(ushort mode)
        {
            switch (mode >> 12 & 15)
            {
                case 4:
                    return ItemType.Directory;
                case 10:
                    return ItemType.SymLink;
                default:
                    return ItemType.File;
            }
        }
    }
}
