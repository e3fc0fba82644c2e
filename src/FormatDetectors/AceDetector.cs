/*
 * Recognizes one archive format by a six-byte signature at offsets 7 to 12. It measures a found
 * file by walking its chain of headers, adding each header and any extra data to the length until
 * a header's size or type is out of range.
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
	public class AceDetector : FileFormat
	{
		public AceDetector()
		{
			GetDescriptors().Add(new FormatDescriptor(this, FormatType.Other, enabled: true, StringTable.OtherFormatsGroup(), StringTable.AceDescription()));
		}

		public override FormatDescriptor Detect(byte[] bytes, BlockDevice reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[7] == 42 && bytes[8] == 42 && bytes[9] == 65 && bytes[10] == 67 && bytes[11] == 69 && bytes[12] == 42)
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
			reader.Seek(pair.Offset);
			pair.Length = 0L;
			while (true)
			{
				reader.Read(FileFormat.sharedBuffer, 0, 7);
				int pos = 0;
				Log.FromLittleEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, pos));
				pos += 2;
				ushort headerSize = Log.FromLittleEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, pos));
				pos += 2;
				int headerType = FileFormat.sharedBuffer[pos++];
				ushort headerFlags = Log.FromLittleEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, pos));
				pos += 2;
				// An out-of-range size or type ends the walk, and the length stays at what was
				// counted so far.
				if (headerSize < 3 || headerSize > 1024 || (headerType != 0 && headerType != 1 && headerType != 2 && headerType != 5))
				{
					break;
				}
				pair.Length += 4 + headerSize;
				// headerSize counts from the type byte onward, so 3 of its bytes are already read;
				// with headerSize 10, flag bit 0 set and an extra size of 100, the length grows by
				// 114 and 103 bytes are skipped.
				long remaining = headerSize - 3;
				if ((headerFlags & 1) != 0)
				{
					// The four-byte extra size must fit inside the header.
					if (headerSize < 7)
					{
						break;
					}
					reader.Read(FileFormat.sharedBuffer, 0, 4);
					remaining -= 4;
					uint addSize = Log.FromLittleEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 0));
					pair.Length += addSize;
					remaining += addSize;
				}
				if (remaining > 0)
				{
					reader.Skip(remaining);
				}
			}
		}
	}
}
