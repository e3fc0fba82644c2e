/*
 * Decodes one block group descriptor from a byte buffer. The first 32 bytes hold the low halves of
 * the fields in order, each read little-endian. When the caller passes a length of 64 or more, the
 * bytes that follow hold high halves, which are shifted and OR-ed onto the low halves.
 * Ext4FileSystem2.getContainerBlockPointers builds one descriptor per group and passes the
 * superblock's DescriptorSize as the length. Of all the fields, GetInodeDiskOffset reads only
 * InodeTableBlock.
 */
using System;
using Imaging;

namespace ApfsFormat {
	public class BlockGroupDescriptor {
		private long blockBitmapBlock;
		private long inodeBitmapBlock;

		public long InodeTableBlock;

		private long freeBlocksCount;
		private long freeInodesCount;
		private long usedDirsCount;

		private ushort flags;

		private long excludeBitmapBlock;
		private uint blockBitmapChecksum;
		private uint inodeBitmapChecksum;
		private long unusedInodes;
		private ushort checksum;

		public BlockGroupDescriptor(byte[] buffer, int offset, int length) {
			int i = offset;
			blockBitmapBlock = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i));
			i += 4;
			inodeBitmapBlock = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i));
			i += 4;
			InodeTableBlock = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i));
			i += 4;
			freeBlocksCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;
			freeInodesCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;
			usedDirsCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;
			flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;
			excludeBitmapBlock = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i));
			i += 4;
			blockBitmapChecksum = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;
			inodeBitmapChecksum = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;
			unusedInodes = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;
			checksum = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i));
			i += 2;

			// Descriptors shorter than 64 bytes keep only their low halves, and the reader forces
			// 32 bytes when the volume is not 64-bit. Example: a low word of 5 and a high word of
			// 1 give an InodeTableBlock of 4294967301.
			if (length >= 64) {
				blockBitmapBlock |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i)) << 32;
				i += 4;
				inodeBitmapBlock |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i)) << 32;
				i += 4;
				InodeTableBlock |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i)) << 32;
				i += 4;
				// Counts have 16-bit halves, so their high part shifts by 16 rather than 32; flags
				// and checksum have no high part at all.
				freeBlocksCount |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i)) << 16;
				i += 2;
				freeInodesCount |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i)) << 16;
				i += 2;
				usedDirsCount |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i)) << 16;
				i += 2;
				unusedInodes |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i)) << 16;
				i += 2;
				excludeBitmapBlock |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i)) << 32;
				i += 4;
				blockBitmapChecksum |= (uint) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i)) << 16;
				i += 2;
				inodeBitmapChecksum |= (uint) EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, i)) << 16;
				i += 2;
			}
		}
	}
}
