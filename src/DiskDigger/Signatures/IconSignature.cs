/*
 * Detects an icon-style container from its six-byte header and its directory, and decodes a match
 * into an image through ImageBuilder while recording the entry count as metadata. It also
 * estimates a carved file's length from the same directory. Detection and length estimation walk
 * the same 16-byte entries starting at offset 6, but they accept different entry counts: 1 to 32
 * for detection, and 1 to 10 for length.
 */
using System;
using System.IO;
using App.Cleanup;
using App.Text;
using Core;
using Support;

namespace DiskDigger.Signatures
{
	public class IconSignature : FileFormat
	{
		public IconSignature()
		{
			A().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, memoryScanSupport: true, StringTable.IZ(), StringTable.nX()));
		}

		public override FormatDescriptor A(byte[] bytes, BlockDevice device, long position)
		{
			FormatDescriptor descriptor = null;
			// Bytes 0 to 3 and byte 5 must hold fixed values; byte 4 is the entry count.
			if (bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0 && bytes[5] == 0)
			{
				int imageCount = bytes[4];
				if (imageCount == 0 || imageCount > 32)
				{
					return null;
				}
				int offset = 6;
				// Each entry is 16 bytes, so two entries span offsets 6 to 37 and the sample must
				// be at least 38 bytes long.
				for (int i = 0; i < imageCount; i++)
				{
					_ = bytes[offset++];
					_ = bytes[offset++];
					_ = bytes[offset++];
					offset++;
					Log.a(BitConverter.ToUInt16(bytes, offset));
					offset += 2;
					ushort bitCount = Log.a(BitConverter.ToUInt16(bytes, offset));
					offset += 2;
					uint imageSize = Log.a(BitConverter.ToUInt32(bytes, offset));
					offset += 4;
					uint imageOffset = Log.a(BitConverter.ToUInt32(bytes, offset));
					offset += 4;
					// Any entry that fails a check rejects the whole file. The checks reject a bit
					// count not in the listed set, a size outside 128 bytes to 1 MB, and an offset
					// outside 16 bytes to 2 MB.
					if (bitCount != 32 && bitCount != 24 && bitCount != 16 && bitCount != 8 && bitCount != 4 && bitCount != 2 && bitCount != 1 && bitCount != 0)
					{
						return null;
					}
					if (imageSize > 1048576)
					{
						return null;
					}
					if (imageSize < 128)
					{
						return null;
					}
					if (imageOffset > 2097152)
					{
						return null;
					}
					if (imageOffset < 16)
					{
						return null;
					}
					// When the image offset falls inside the sample with room for four bytes, the
					// value stored there must convert to 40.
					if (imageOffset < bytes.Length - 8 && Log.a(BitConverter.ToUInt32(bytes, (int)imageOffset)) != 40)
					{
						return null;
					}
				}
				descriptor = A()[0];
			}
			return descriptor;
		}

		public override void A(Stream stream, ref System.Drawing.Image image, ref string text, ref ContentKind kind, MetadataWriter metadata, bool useAlpha)
		{
			image = null;
			kind = ContentKind.Icon;
			byte[] header = new byte[32];
			// Only the six header bytes are read here, so the stream is left at the directory when
			// it is passed to ImageBuilder.A.
			stream.ReadExactly(header, 0, 6);
			ushort count = Log.a(BitConverter.ToUInt16(header, 4));
			metadata?.A(Localizer.A(StringTable.nx()), count.ToString());
			image = ImageBuilder.A(stream, count, header);
		}

		public override void A(BlockDevice device, FileRecord record)
		{
			// Length stays 0 when the count is 0 or above 10.
			record.apa = 0L;
			device.B(record.aoz);
			device.A(sharedBuffer, 0, device.E());
			int count = sharedBuffer[4];
			if (count > 10 || count == 0)
			{
				return;
			}
			int offset = 6;
			uint maxOffset = 0u;
			for (int i = 0; i < count; i++)
			{
				_ = sharedBuffer[offset++];
				_ = sharedBuffer[offset++];
				_ = sharedBuffer[offset++];
				offset++;
				Log.a(BitConverter.ToUInt16(sharedBuffer, offset));
				offset += 2;
				Log.a(BitConverter.ToUInt16(sharedBuffer, offset));
				offset += 2;
				uint imageSize = Log.a(BitConverter.ToUInt32(sharedBuffer, offset));
				offset += 4;
				uint imageOffset = Log.a(BitConverter.ToUInt32(sharedBuffer, offset));
				offset += 4;
				// Length comes from the entry with the highest offset: entries at 38 with size
				// 1000 and at 1038 with size 500 give 1538. On a tie, the earlier entry is kept.
				if (imageOffset > maxOffset)
				{
					maxOffset = imageOffset;
					record.apa = maxOffset + imageSize;
				}
			}
		}
	}
}
