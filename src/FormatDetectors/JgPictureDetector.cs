/*
 * Recognizes a picture format by its first five bytes and reports width and height as
 * little-endian 16-bit values at offsets 13 and 15. It measures a found file by scanning for any
 * of three end markers. The scan moves a 2048-byte window 1024 bytes at a time for up to 1024
 * steps, so a file with no marker is counted as 1,048,576 bytes.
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
	public class JgPictureDetector : FileFormat
	{
		public JgPictureDetector()
		{
			GetDescriptors().Add(new FormatDescriptor(this, FormatType.Pictures, enabled: true, StringTable.PictureFormatsGroup(), StringTable.JgPictureDescription()));
		}

		public override FormatDescriptor Detect(byte[] bytes, BlockDevice reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 74 && bytes[1] == 71 && (bytes[2] == 4 || bytes[2] == 3) && bytes[3] == 14 && bytes[4] == 0)
			{
				result = GetDescriptors()[0];
			}
			return result;
		}

		/// <remarks> Stream should sit at 0x0 </remarks>
		public override void ExtractMetadata(Stream stream, ref Image thumbnail, ref string error, ref ContentKind readPaneContent, MetadataWriter propertyList, bool readPaneOnly)
		{
			thumbnail = null;
			readPaneContent = ContentKind.Icon;
			ReadProperties(stream, propertyList);
		}

		public void ReadProperties(Stream stream, MetadataWriter propertyList)
		{
			stream.ReadExactly(FileFormat.sharedBuffer, 0, 64);
			ushort width = Log.FromLittleEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, 13));
			ushort height = Log.FromLittleEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, 15));
			propertyList?.Add(Localizer.Translate(StringTable.WidthLabel()), width.ToString());
			propertyList?.Add(Localizer.Translate(StringTable.HeightLabel()), height.ToString());
		}

		public override void ScanFile(BlockDevice reader, FileRecord pair)
		{
			int bufferSize = 1024 * 2;
			pair.Length = 0L;
			reader.Seek(pair.Offset);
			// Zeroing first keeps leftover bytes from an earlier scan from matching a marker in
			// the first window.
			Array.Clear(FileFormat.sharedBuffer, 0, bufferSize);
			int half = bufferSize / 2;
			byte[] endMarker1 = new byte[3] { 207, 199, 203 };
			byte[] endMarker2 = new byte[2] { 207, 203 };
			byte[] endMarker3 = new byte[4] { 208, 203, 0, 0 };
			for (int i = 0; i < 1024; i++)
			{
				// Moving the upper half down before each read lets a marker that is split across
				// two reads still be found, because each search starts just below the midpoint.
				Array.Copy(FileFormat.sharedBuffer, half, FileFormat.sharedBuffer, 0, half);
				reader.Read(FileFormat.sharedBuffer, half, half);
				if (i == 0)
				{
					pair.Width = Log.FromLittleEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, half + 13));
					pair.Height = Log.FromLittleEndian(BitConverter.ToUInt16(FileFormat.sharedBuffer, half + 15));
				}
				// The first marker is searched for across the whole window before the second, so
				// it wins even if the second occurs earlier.
				int found = Log.IndexOf(FileFormat.sharedBuffer, endMarker1, half - (endMarker1.Length + 1), bufferSize);
				if (found >= 0)
				{
					// Earlier chunks count 1024 bytes each; a marker at 1030 in the third step
					// gives 2048 + 6 + 3 = 2057, while one straddling the midpoint at 1022 adds
					// only 1.
					pair.Length += found - half + endMarker1.Length;
					break;
				}
				found = Log.IndexOf(FileFormat.sharedBuffer, endMarker2, half - (endMarker2.Length + 1), bufferSize);
				if (found >= 0)
				{
					pair.Length += found - half + endMarker2.Length;
					break;
				}
				found = Log.IndexOf(FileFormat.sharedBuffer, endMarker3, half - (endMarker3.Length + 1), bufferSize);
				if (found >= 0)
				{
					pair.Length += found - half + endMarker3.Length;
					break;
				}
				pair.Length += half;
			}
		}
	}
}
