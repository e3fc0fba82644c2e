/*
 * Decodes one 40-byte little-endian checkpoint-map record. It holds a type and subtype of 2 bytes
 * each, then size, padding and file-system index of 4 bytes each, then three 8-byte ids and
 * addresses. CheckpointMap2 builds these at 40-byte strides and lists six of the fields.
 */
using System;
using ApfsFormat;
using DiskDigger.FileSystem.Apfs;
using Imaging;

namespace Compression
{
    public class CheckpointMapEntry
    {
        public BlockType Type;

        public ushort Subtype;

        public uint Size;

        public uint Padding;

        public uint FileSystemIndex;

        public ulong ObjectId;

        public ulong PhysicalAddress;

        public ulong FileSystemObjectId;

        public CheckpointMapEntry(byte[] data, int offset)
        {
            // The constructor reads offset through offset + 39 without checks. CheckpointMap2
            // confirms that all entries fit before creating any of them.
            int cursor = offset;
            Type = (BlockType)EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, cursor));
            cursor += 2;
            Subtype = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, cursor));
            cursor += 2;
            Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            Padding = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            FileSystemIndex = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            ObjectId = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, cursor));
            cursor += 8;
            PhysicalAddress = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, cursor));
            cursor += 8;
            FileSystemObjectId = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, cursor));
        }
    }
}
