/*
 * Recognises a binary by a four-byte signature, classifies it by its object-type field, and during
 * recovery estimates its length from the header tables. Byte 4 selects 32- or 64-bit field widths
 * and byte 5 selects byte order: every multi-byte field goes through Swap when byte 5 is 2 and
 * through FromLittleEndian otherwise. Recover calls ReadElfHeader, which takes the furthest end
 * among the program-header table, the section-header table and, when there is no section table,
 * the segments.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System;
using System.Drawing;
using System.IO;
using ViewModels;

namespace FileFormats
{
	public class ElfFormat : FormatHandler
	{
		public ElfFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kw(), Messages.QQ()));
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kw(), Messages.Qq()));
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kw(), Messages.QR()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 127 && bytes[1] == 69 && bytes[2] == 76 && bytes[3] == 70)
			{
				result = this.Descriptors()[0];
				byte elfClass = bytes[4];
				bool bigEndian = bytes[5] == 2;
				int pos = 16;
				// Object type sits at offset 16 in both widths; pos then steps over the machine
				// and version fields to stay in line.
				ushort objectType = bigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(bytes, pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, pos));
				pos += 2;
				if (bigEndian)
				{
					ushort machine = EndianConverter.Swap(BitConverter.ToUInt16(bytes, pos));
				}
				else
				{
					ushort machine = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, pos));
				}
				pos += 2;
				if (bigEndian)
				{
					uint version = EndianConverter.Swap(BitConverter.ToUInt32(bytes, pos));
				}
				else
				{
					uint version = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, pos));
				}
				pos += 4;
				// Type 3 selects the second descriptor, type 4 the third, and any other value
				// keeps the first.
				if (objectType == 3)
				{
					result = this.Descriptors()[1];
				}
				else if (objectType == 4)
				{
					result = this.Descriptors()[2];
				}
			}
			return result;
		}

		public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			// The stream argument is null because ReadElfHeader reads only through the reader; the
			// size lands directly in item.Size.
			this.ReadElfHeader(item.TotalBytes, reader, null, ref item.Size, new PropertyWriter());
		}

		private void ReadElfHeader(long start, DiskReader reader, Stream stream, ref long length, PropertyWriter properties)
		{
			reader.Seek(start);
			reader.Read(GetBuffer(), 0, 256);
			// Stepping back 256 bytes returns the reader to the file's start, so the later Skip by
			// the program-header offset lands at start + offset.
			reader.Skip(-256);
			length = 0L;
			bool is64 = GetBuffer()[4] == 2;
			bool bigEndian = GetBuffer()[5] == 2;
			int pos = 16;
			// Values 1 and 2 in byte 4 or 5 map to their own labels, and any other value falls
			// back to the QS message.
			properties.Add(Messages.Qr(), (GetBuffer()[4] == 1) ? Messages.QT() : ((GetBuffer()[4] == 2) ? Messages.Qs() : Messages.QS()));
			properties.Add(Messages.op(), (GetBuffer()[5] == 1) ? Messages.QU() : ((GetBuffer()[5] == 2) ? Messages.Qt() : Messages.QS()));
			ulong programHeaderOffset = 0UL;
			ulong sectionHeaderOffset = 0UL;
			if (bigEndian)
			{
				ushort objectType = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			else
			{
				ushort objectType = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			pos += 2;
			if (bigEndian)
			{
				ushort machine = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			else
			{
				ushort machine = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			pos += 2;
			if (bigEndian)
			{
				uint version = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), pos));
			}
			else
			{
				uint version = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), pos));
			}
			pos += 4;
			// In the 64-bit layout, entry, program-header offset and section-header offset are 8
			// bytes each at 24, 32 and 40, leaving pos at 48. The 32-bit layout uses 4 bytes each
			// at 24, 28 and 32, leaving pos at 36.
			if (is64)
			{
				if (bigEndian)
				{
					ulong entryPoint = EndianConverter.Swap(BitConverter.ToUInt64(GetBuffer(), pos));
				}
				else
				{
					ulong entryPoint = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), pos));
				}
				pos += 8;
				programHeaderOffset = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt64(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), pos)));
				pos += 8;
				sectionHeaderOffset = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt64(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), pos)));
				pos += 8;
			}
			else
			{
				if (bigEndian)
				{
					uint entryPoint = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), pos));
				}
				else
				{
					uint entryPoint = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), pos));
				}
				pos += 4;
				programHeaderOffset = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), pos)));
				pos += 4;
				sectionHeaderOffset = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), pos)));
				pos += 4;
			}
			if (bigEndian)
			{
				uint flags = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), pos));
			}
			else
			{
				uint flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), pos));
			}
			pos += 4;
			if (bigEndian)
			{
				ushort headerSize = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			else
			{
				ushort headerSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			pos += 2;
			// Entry sizes and counts come from offsets 54, 56, 58 and 60 in the 64-bit layout and
			// 42, 44, 46 and 48 in the 32-bit one.
			ushort programHeaderEntrySize = bigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			pos += 2;
			ushort programHeaderCount = bigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			pos += 2;
			ushort sectionHeaderEntrySize = bigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			pos += 2;
			ushort sectionHeaderCount = bigEndian ? EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			pos += 2;
			if (bigEndian)
			{
				ushort stringTableIndex = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			else
			{
				ushort stringTableIndex = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), pos));
			}
			pos += 2;
			// Length starts at 0, and each table can only push it further. For example, a program
			// table at 64 with 9 entries of 56 bytes gives 568, then a section table at 14,000
			// with 30 entries of 64 bytes gives 15,920. A table whose offset is not beyond the
			// current length leaves it unchanged.
			if ((long)programHeaderOffset > length)
			{
				length = (long)(programHeaderOffset + (ulong)(programHeaderEntrySize * programHeaderCount));
			}
			if ((long)sectionHeaderOffset > length)
			{
				length = (long)(sectionHeaderOffset + (ulong)(sectionHeaderEntrySize * sectionHeaderCount));
			}
			// Segments are walked only when there is a program table and no section table.
			if (sectionHeaderOffset != 0UL || programHeaderOffset == 0UL)
			{
				return;
			}
			// Entries are read back to back from start + programHeaderOffset, each
			// programHeaderEntrySize bytes, into the shared buffer, which overwrites the header
			// bytes read above.
			reader.Skip((long)programHeaderOffset);
			for (int j = 0; j < (int)programHeaderCount; j++)
			{
				reader.Read(GetBuffer(), 0, (int)programHeaderEntrySize);
				ulong segmentOffset;
				ulong segmentSize;
				if (!is64)
				{
					// A segment's offset and size sit at 4 and 16 in a 32-bit entry and at 8 and
					// 32 in a 64-bit entry.
					segmentOffset = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 4)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 4)));
					segmentSize = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 16)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 16)));
				}
				else
				{
					segmentOffset = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt64(GetBuffer(), 8)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), 8)));
					segmentSize = (bigEndian ? EndianConverter.Swap(BitConverter.ToUInt64(GetBuffer(), 32)) : EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), 32)));
				}
				// A segment raises the length only when it starts past the current length, and
				// then sets it to that segment's end.
				if ((long)segmentOffset > length)
				{
					length = (long)(segmentOffset + segmentSize);
				}
			}
		}
	}
}
