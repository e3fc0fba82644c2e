/*
 * Recognizes an audio format by a five-byte signature and measures a found file by walking its
 * frames. ReadLength infers the header size and the wideband and multichannel variants from where
 * the byte value 10 sits in the first 16 bytes. It then adds one header byte plus a table-sized
 * payload for each frame, until a frame looks invalid or the length passes 50,000,000.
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
	public class AmrDetector : FileFormat
	{
		/// <summary>
		/// Payload sizes are indexed by the 4-bit frame type; an entry of -1 stops the walk.
		/// </summary>
		private readonly int[] frameSizes = new int[] { 12, 13, 15, 17, 19, 20, 26, 31, 5, 6, 5, 5, -1, -1, -1, 0 };

		private readonly int[] wideBandFrameSizes = new int[] { 17, 23, 32, 36, 40, 46, 50, 58, 60, 5, -1, -1, -1, -1, 0, 0 };

		public AmrDetector()
		{
			GetDescriptors().Add(new FormatDescriptor(this, FormatType.Audio, enabled: true, StringTable.AudioFormatsGroup(), StringTable.AmrDescription()));
		}

		public override FormatDescriptor Detect(byte[] bytes, BlockDevice reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 35 && bytes[1] == 33 && bytes[2] == 65 && bytes[3] == 77 && bytes[4] == 82)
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
			using (OffsetStream stream = new OffsetStream(reader, pair.Offset))
			{
				ReadLength(stream, ref pair.Length, null);
			}
		}

		private void ReadLength(Stream stream, ref long length, MetadataWriter propertyList)
		{
			length = 0L;
			int headerSize = 0;
			bool multiChannel = false;
			bool wideBand = false;
			stream.ReadExactly(FileFormat.sharedBuffer, 0, 16);
			// If no 10 is found, headerSize stays 0.
			if (FileFormat.sharedBuffer[5] == 10)
			{
				headerSize = 6;
			}
			else if (FileFormat.sharedBuffer[8] == 10)
			{
				headerSize = 9;
				wideBand = true;
			}
			else if (FileFormat.sharedBuffer[11] == 10)
			{
				multiChannel = true;
				headerSize = 12;
			}
			else if (FileFormat.sharedBuffer[14] == 10)
			{
				multiChannel = true;
				wideBand = true;
				headerSize = 15;
			}
			stream.Seek(headerSize, SeekOrigin.Begin);
			length += headerSize;
			if (multiChannel)
			{
				stream.ReadExactly(FileFormat.sharedBuffer, 0, 4);
				length += 4L;
				Log.FromBigEndian(BitConverter.ToUInt32(FileFormat.sharedBuffer, 0));
			}
			int firstFrameType = -1;
			do
			{
				stream.ReadExactly(FileFormat.sharedBuffer, 0, 1);
				// The bits covered by mask 131 must be clear in every frame header byte.
				if ((FileFormat.sharedBuffer[0] & 131) != 0)
				{
					break;
				}
				int frameType = FileFormat.sharedBuffer[0] >> 3 & 15;
				int frameSize = wideBand ? wideBandFrameSizes[frameType] : frameSizes[frameType];
				// The first type below 8 sets the type that every later frame below 8 must match.
				if (firstFrameType == -1 && frameType < 8)
				{
					firstFrameType = frameType;
				}
				if ((firstFrameType != -1 && frameType != firstFrameType && frameType < 8) || frameSize == -1)
				{
					break;
				}
				stream.Seek(frameSize, SeekOrigin.Current);
				// In a narrowband stream of type-7 frames, each frame adds 1 + 31 = 32 bytes, so a
				// 6-byte header and 10 frames give 326.
				length += 1 + frameSize;
			}
			while (length <= 50000000L);
		}
	}
}
