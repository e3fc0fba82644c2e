/*
 * Detects an audio format by its header chunk and, on recovery, measures the file's size by
 * walking its track chunks. Identify only tags a candidate. Recover seeks to the item's start and
 * adds the header and each valid chunk into item.Size.
 */
using System;
using System.Drawing;
using System.IO;
using App.Errors;
using ViewModels;
using DiskDigger.Formats;
using Imaging;
using Framework;

namespace FileFormats
{
	public class MidiCarver : FormatHandler
	{
		public MidiCarver()
		{
			Descriptors().Add(new FormatDescriptor(this, FormatType.Audio, true, Messages.LE(), Messages.ST()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			// Needs 8 bytes: the four-byte tag at the start plus byte 7 equal to 6.
			if (bytes[0] == 77 && bytes[1] == 84 && bytes[2] == 104 && bytes[3] == 100 && bytes[7] == 6)
			{
				descriptor = Descriptors()[0];
			}
			return descriptor;
		}

		public override void Decode(Stream stream, ref Image image, ref string info, ref LoadStatus status, PropertyWriter properties, bool thumbnail)
		{
			image = null;
			status = LoadStatus.Image;
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			item.Size = 0L;
			byte[] header = new byte[14];
			reader.Seek(item.TotalBytes);
			reader.Read(header, 0, 14);
			item.Size += header.Length;
			// Swap reverses the byte order of the 16-bit value read at header offset 10, giving
			// the number of track chunks to walk.
			ushort trackCount = EndianConverter.Swap(BitConverter.ToUInt16(header, 10));
			for (int i = 0; i < trackCount; i++)
			{
				// Each chunk header is 8 bytes: a four-byte tag and a length at offset 4. A wrong
				// tag stops the walk and keeps the size counted so far.
				reader.Read(header, 0, 8);
				if (header[0] != 77 || header[1] != 84 || header[2] != 114 || header[3] != 107)
				{
					break;
				}
				uint chunkLength = EndianConverter.Swap(BitConverter.ToUInt32(header, 4));
				// Lengths above 16777216 end the walk without adding that chunk. For example, a
				// header plus one track of length 100 gives Size 14 + 8 + 100 = 122.
				if (chunkLength > 16777216)
				{
					break;
				}
				item.Size += 8L;
				item.Size += chunkLength;
				reader.Skip(chunkLength);
			}
		}
	}
}
