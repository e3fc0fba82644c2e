/*
 * Parses a B-tree node header from a byte buffer. After the common header it reads flags, level,
 * entry count and four offset/length locations, which ApfsParser.VisitBTreeEntries uses to find
 * the node's entry table, keys and values.
 */
using System;
using App.Errors;
using Compression;
using Imaging;

namespace App.Views
{
    public class BTreeNode2 : ObjectHeader
    {
        /// <summary>
        /// VisitBTreeEntries tests bit value 4 here to choose 4-byte fixed-size table entries over
        /// 8-byte ones.
        /// </summary>
        public ushort Flags3;

        public ushort Level;

        public uint EntryCount;

        public FieldLocation KeyArea;

        public FieldLocation ValueArea;

        public FieldLocation TableArea;

        public FieldLocation FreeArea;

        public BTreeNode2(long position, byte[] data, int offset) : base(position, data, offset)
        {
            // All fields are little-endian from offset + 32. The four locations end at offset +
            // 56, the same 56 that VisitBTreeEntries adds to table offsets.
            int cursor = offset + 32;
            Flags3 = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, cursor));
            cursor += 2;
            Level = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, cursor));
            cursor += 2;
            EntryCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            KeyArea = new FieldLocation(data, cursor);
            cursor += 4;
            ValueArea = new FieldLocation(data, cursor);
            cursor += 4;
            TableArea = new FieldLocation(data, cursor);
            cursor += 4;
            FreeArea = new FieldLocation(data, cursor);
        }

        public override void WriteFields(PropertyWriter writer)
        {
            base.WriteFields(writer);
        }
    }
}
