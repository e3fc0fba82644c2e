using System;
using System.Collections.Generic;
using System.IO;
using App.Errors;
using Framework;
using Imaging;
using DiskDigger.Formats;
using ViewModels;

namespace FormatReaders
{
	/// <summary>
	/// Ogg files (Vorbis, Opus, FLAC, Speex, Theora): a run of pages, each a 27-byte header
	/// ("OggS", version 0, flags, granule position, stream serial number, page number, CRC and a
	/// segment count), a segment table of that many lengths, and the page data. Each logical
	/// stream opens with a page flagged "beginning of stream" and closes with one flagged "end of
	/// stream".
	/// </summary>
	public class OggFormat : FormatHandler
	{
		private const int HeaderLength = 27;

		private const byte BeginFlag = 0x02;

		private const byte EndFlag = 0x04;

		/// <summary>The page CRC: polynomial 04C11DB7, not reflected, starting from 0.</summary>
		private static readonly uint[] CrcTable = MakeCrcTable();

		public OggFormat()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Audio, true, Messages.LE(), new List<string> { "ogg", "oga", "ogv", "opus" }));
		}

		/// <summary>
		/// The first page of a file: "OggS", version 0, the beginning-of-stream flag without the
		/// continued flag, granule position 0 and page number 0.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes.Length < HeaderLength)
			{
				return null;
			}
			if (bytes[0] == 0x4F && bytes[1] == 0x67 && bytes[2] == 0x67 && bytes[3] == 0x53 && bytes[4] == 0x00 &&
				(bytes[5] & ~EndFlag) == BeginFlag &&
				BitConverter.ToUInt64(bytes, 6) == 0 && BitConverter.ToUInt32(bytes, 18) == 0)
			{
				result = Descriptors()[0];
			}
			return result;
		}

		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			using (SourceStream source = new SourceStream(reader, item.TotalBytes))
			{
				item.Size = MeasurePages(source);
			}
		}

		/// <summary>
		/// Walks the pages from the stream's position and gives where the file ends: after the page
		/// that closes the last open logical stream. Without such a page the file ends after the
		/// last whole page whose CRC matches; a page that is cut short, or is followed by anything
		/// but another page, ends the walk.
		/// </summary>
		public static long MeasurePages(Stream stream)
		{
			byte[] page = new byte[HeaderLength + 255 + 255 * 255];
			HashSet<uint> openStreams = new HashSet<uint>();
			long length = 0L;
			while (true)
			{
				if (stream.Read(page, 0, HeaderLength) < HeaderLength)
				{
					break;
				}
				if (page[0] != 0x4F || page[1] != 0x67 || page[2] != 0x67 || page[3] != 0x53 || page[4] != 0x00)
				{
					break;
				}
				int segments = page[26];
				if (stream.Read(page, HeaderLength, segments) < segments)
				{
					break;
				}
				int dataLength = 0;
				for (int i = 0; i < segments; i++)
				{
					dataLength += page[HeaderLength + i];
				}
				int pageLength = HeaderLength + segments + dataLength;
				if (stream.Read(page, HeaderLength + segments, dataLength) < dataLength)
				{
					break;
				}
				uint storedCrc = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(page, 22));
				page[22] = page[23] = page[24] = page[25] = 0;
				if (PageCrc(page, pageLength) != storedCrc)
				{
					break;
				}
				length += pageLength;

				byte flags = page[5];
				uint serial = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(page, 14));
				if ((flags & BeginFlag) != 0)
				{
					openStreams.Add(serial);
				}
				if ((flags & EndFlag) != 0)
				{
					openStreams.Remove(serial);
					if (openStreams.Count == 0)
					{
						break;
					}
				}
			}
			return length;
		}

		private static uint PageCrc(byte[] bytes, int count)
		{
			uint crc = 0;
			for (int i = 0; i < count; i++)
			{
				crc = (crc << 8) ^ CrcTable[((crc >> 24) ^ bytes[i]) & 0xFF];
			}
			return crc;
		}

		private static uint[] MakeCrcTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint r = n << 24;
				for (int k = 0; k < 8; k++)
				{
					r = ((r & 0x80000000) != 0) ? ((r << 1) ^ 0x04C11DB7) : (r << 1);
				}
				table[n] = r;
			}
			return table;
		}
	}
}
