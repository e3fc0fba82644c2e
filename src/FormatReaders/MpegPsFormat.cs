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
	/// MPEG program streams and MPEG video elementary streams. Nothing in the stream states its
	/// length: the file ends at a sequence end code (00 00 01 B7) or a program end code
	/// (00 00 01 B9).
	/// </summary>
	public class MpegPsFormat : FormatHandler
	{
		public MpegPsFormat()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, false, Messages.LG(), new List<string> { "mpg", "mpeg" }));
		}

		/// <summary>
		/// Every check starts from the 00 00 01 start-code prefix. Accepted: a pack header (BA) of
		/// MPEG-1 (marker bits 0010xxx1) or MPEG-2 (01xxx1xx) with its marker bits, a system header
		/// (BB) with its marker bits, a sequence header (B3) with a nonzero width and height and an
		/// aspect ratio code other than 0 or 15, or an extension (B5) whose id nibble is 8.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes.Length < 9)
			{
				return null;
			}
			if (bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0x01)
			{
				if (bytes[3] == 0xBA)
				{
					if (((bytes[4] & 0xF1) == 0x21 && bytes[5] == 0x00 && bytes[6] == 0x01 && bytes[7] == 0x00 && bytes[8] == 0x01) ||
						(bytes[4] == 0x44 && bytes[5] == 0x00 && bytes[6] == 0x04 && bytes[7] == 0x00 && (bytes[8] & 0xFC) == 0x04))
					{
						result = Descriptors()[0];
					}
				}
				if (result == null)
				{
					if ((bytes[3] == 0xBA && (bytes[4] & 0xF1) == 0x21 && (bytes[6] & 0x01) == 0x01 && (bytes[8] & 0x01) == 0x01) ||
						(bytes[3] == 0xBB && (bytes[6] & 0x80) == 0x80 && (bytes[8] & 0x01) == 0x01) ||
						(bytes[3] == 0xB3 && ((bytes[4] << 4) + (bytes[5] >> 4)) > 0 && (((bytes[5] & 0x0F) << 8) + bytes[6]) > 0 && (bytes[7] >> 4) != 0 && (bytes[7] >> 4) != 0x0F) ||
						(bytes[3] == 0xB5 && (bytes[4] & 0xF0) == 0x80))
					{
						result = Descriptors()[0];
					}
				}
			}
			return result;
		}

		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
		}

		/// <summary>
		/// The file runs through the first sequence end or program end code found within
		/// AppSettings.MaxSize bytes; a sequence end code directly followed by a program end code
		/// takes that in too. With neither code in reach the size is 0 (unknown).
		/// </summary>
		public override void Recover(DiskReader reader, FileItem item)
		{
			item.Size = 0L;
			long limit = Math.Min(AppSettings.MaxSize, reader.GetLength() - item.TotalBytes);
			using (SourceStream source = new SourceStream(reader, item.TotalBytes, Math.Max(0L, limit)))
			{
				item.Size = FindEnd(source);
			}
		}

		/// <summary>
		/// Where the stream's first end code ends, counted from the stream's position, or 0 when it
		/// has none. A code split between two reads is still found, because each read keeps the
		/// last three bytes of the one before.
		/// </summary>
		public static long FindEnd(Stream stream)
		{
			byte[] window = new byte[65536 + 8];
			int kept = 0;
			long scanned = 0L;
			while (true)
			{
				int count = stream.Read(window, kept, 65536);
				if (count <= 0)
				{
					return 0L;
				}
				int filled = kept + count;
				for (int i = 0; i + 3 < filled; i++)
				{
					if (window[i] == 0x00 && window[i + 1] == 0x00 && window[i + 2] == 0x01 && (window[i + 3] == 0xB7 || window[i + 3] == 0xB9))
					{
						long end = scanned - kept + i + 4;
						if (window[i + 3] == 0xB7)
						{
							byte[] next = new byte[4];
							stream.Position = end;
							if (stream.Read(next, 0, 4) == 4 && next[0] == 0x00 && next[1] == 0x00 && next[2] == 0x01 && next[3] == 0xB9)
							{
								end += 4;
							}
						}
						return end;
					}
				}
				scanned += count;
				int keep = Math.Min(3, filled);
				Array.Copy(window, filled - keep, window, 0, keep);
				kept = keep;
			}
		}
	}
}
