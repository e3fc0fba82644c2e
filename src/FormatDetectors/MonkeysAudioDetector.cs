/*
 * Recognizes an audio format by a four-byte signature plus a little-endian 16-bit version at
 * offset 4, which must lie strictly between 3000 and 8000. A found file's length is taken directly
 * from its header rather than found by walking the data.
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
	public class MonkeysAudioDetector : FileFormat
	{
		public MonkeysAudioDetector()
		{
			GetDescriptors().Add(new FormatDescriptor(this, FormatType.Audio, enabled: true, StringTable.AudioFormatsGroup(), StringTable.MonkeysAudioDescription()));
		}

		public override FormatDescriptor Detect(byte[] bytes, BlockDevice reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 77 && bytes[1] == 65 && bytes[2] == 67 && bytes[3] == 32)
			{
				ushort version = Log.FromLittleEndian(BitConverter.ToUInt16(bytes, 4));
				if (version > 3000 && version < 8000)
				{
					result = GetDescriptors()[0];
				}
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
			pair.Length = 0L;
			reader.Seek(pair.Offset);
			reader.Read(FileFormat.sharedBuffer, 0, 256);
			// The length is 124 plus the 32-bit little-endian value at offset 24, so a value of
			// 1,000,000 gives 1,000,124.
			pair.Length = 124L;
			pair.Length += Log.FromLittleEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 24));
		}
	}
}
