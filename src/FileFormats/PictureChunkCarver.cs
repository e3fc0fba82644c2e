/*
 * Recognizes a picture container by a four-byte signature and, on recovery, measures its size by
 * walking 16-byte chunk headers from the item start. Decode returns no image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App.Errors;
using ViewModels;
using DiskDigger.Formats;
using Imaging;
using Framework;

namespace FileFormats
{
	public class PictureChunkCarver : FormatHandler
	{
		public PictureChunkCarver()
		{
			Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.LF(), Messages.Sp()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			// Needs only the first 4 bytes.
			if (bytes[0] == 137 && bytes[1] == 76 && bytes[2] == 70 && bytes[3] == 80)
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
			using SourceStream stream = new SourceStream(reader, item.TotalBytes);
			MeasureChunkedLength(stream, ref item.Size, null);
		}

		public void MeasureChunkedLength(Stream stream, ref long length, PropertyWriter properties)
		{
			length = 0L;
			while (stream.Position < stream.Length)
			{
				// Every chunk begins with a 16-byte header: bytes 1–3 give the type, and bytes
				// 12–15 give the data length with its byte order reversed by Swap.
				stream.ReadExactly(GetBuffer(), 0, 16);
				string chunkType = Encoding.ASCII.GetString(GetBuffer(), 1, 3);
				uint dataLength = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 12));
				// Chunk body is 80 bytes plus data rounded up to a multiple of 16. For example,
				// dataLength 100 gives 80 + 100 + 12 = 192.
				uint chunkLength = 80u + dataLength;
				if (dataLength % 16 > 0)
				{
					chunkLength += 16 - dataLength % 16;
				}
				// A chunk of this type counts only its 16-byte header, and reading resumes right
				// after it.
				if (chunkType.Equals(Messages.Sp()))
				{
					length += 16L;
					continue;
				}
				if (chunkType.Equals(Messages.SQ()) || chunkType.Equals(Messages.Sq()))
				{
					length += 16L;
					length += chunkLength;
					// The header's 16 bytes are already consumed, so seeking chunkLength lands on
					// the next header.
					stream.Seek(chunkLength, SeekOrigin.Current);
					continue;
				}
				// Any other type ends the walk, so length covers only the recognized chunks before
				// it.
				break;
			}
		}
	}
}
