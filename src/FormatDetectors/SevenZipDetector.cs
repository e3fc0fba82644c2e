/*
 * Recognizes an archive format by a six-byte signature and sizes a found file from its start
 * header alone, without reading any further data.
 */
using App.Cleanup;
using App.Text;
using Core;
using DiskDigger.Formats;
using Support;
using System;
using System.Drawing;
using System.IO;

namespace FormatDetectors
{
	public class SevenZipDetector : FileFormat
	{
		public SevenZipDetector()
		{
			GetDescriptors().Add(new FormatDescriptor(this, FormatType.Other, enabled: true, StringTable.OtherFormatsGroup(), StringTable.SevenZipDescription()));
		}

		public override FormatDescriptor Detect(byte[] bytes, BlockDevice reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 55 && bytes[1] == 122 && bytes[2] == 188 && bytes[3] == 175 && bytes[4] == 39 && bytes[5] == 28)
			{
				result = GetDescriptors()[0];
			}
			return result;
		}

		public override void ExtractMetadata(Stream stream, ref Image thumbnail, ref string error, ref ContentKind readPaneContent, MetadataWriter propertyList, bool readPaneOnly)
		{
			thumbnail = null;
			readPaneContent = ContentKind.Icon;
		}

		public override void ScanFile(BlockDevice reader, FileRecord pair)
		{
			long length = 0L;
			reader.Seek(pair.Offset);
			// The start header is parsed in order: two version bytes at offset 6, a 32-bit value,
			// then the 64-bit little-endian next-header offset and size, and a further 64-bit
			// field.
			reader.Read(FileFormat.sharedBuffer, 0, 36);
			int pos = 6;
			byte majorVersion = FileFormat.sharedBuffer[pos++];
			byte minorVersion = FileFormat.sharedBuffer[pos++];
			uint startHeaderCrc = Log.FromLittleEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, pos));
			pos += 4;
			ulong nextHeaderOffset = Log.FromLittleEndian(BitConverter.ToUInt64(FileFormat.sharedBuffer, pos));
			pos += 8;
			ulong nextHeaderSize = Log.FromLittleEndian(BitConverter.ToUInt64(FileFormat.sharedBuffer, pos));
			pos += 8;
			ulong nextHeaderCrc = Log.FromLittleEndian(BitConverter.ToUInt64(FileFormat.sharedBuffer, pos));
			pos += 8;
			// The file ends where the next header ends, so a next-header offset of 1000 and a size
			// of 50 give 1000 + 50 + 32 = 1082 bytes.
			length = (long)nextHeaderOffset + (long)nextHeaderSize + 12 + 20;
			pair.Length = length;
		}
	}
}
