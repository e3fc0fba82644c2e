/*
 * Recognizes gzip streams on disk by their header and, by inflating the first few kilobytes, tells
 * plain gzip files apart from three kinds of gzip-wrapped files, returning the matching registered
 * extension. DetectFormat makes a cheap check of fixed header bytes and only then calls
 * GetGzipFormat, which skips the optional header fields, inflates up to 4096 bytes and looks for
 * markers in the result. GetGzipFormat and the stream overload of GetPreview walk the header and
 * inflate in the same way. Saving is left to the base class, and this class only logs its
 * failures.
 */
using System;
using System.Drawing;
using System.IO;
using ComponentAce.Compression.Libs.zlib;

namespace DiskDigger.Formats
{
	class Gzip : FormatBase
	{
		/// <summary>
		/// The order of these registrations matters: GetGzipFormat picks results by position, with
		/// index 0 as the plain gzip fallback and 1, 2 and 3 for the three marker checks.
		/// </summary>
		public Gzip()
		{
			Extensions.Add(new FormatExtension(this, FormatType.Other, false, "zipfile", "GZ", Localizer.GetLocalizedUIString("filedesc_gz")));
			Extensions.Add(new FormatExtension(this, FormatType.Other, false, "spreadfile", "XAC", Localizer.GetLocalizedUIString("filedesc_xac")));
			Extensions.Add(new FormatExtension(this, FormatType.Other, false, "spreadfile", "KMY", Localizer.GetLocalizedUIString("filedesc_kmy")));
			Extensions.Add(new FormatExtension(this, FormatType.Pictures, false, "imagefile", "EMZ", Localizer.GetLocalizedUIString("filedesc_emz")));
		}

		/// <summary>
		/// Reads bytes 0 to 9 with no length check, so callers must pass at least the ten fixed
		/// header bytes; disk and sector play no part in the checks.
		/// </summary>
		public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
		{
			//check for gzip magic signature with deflate method: 1F 8B 08
			//extra flags: 00, 02 (max comp), 04 (fastest comp)
			FormatExtension format = null;
			if (bytes[0] == 0x1F && bytes[1] == 0x8B && bytes[2] == 0x08)
			{
				if (bytes[8] == 0x00 || bytes[8] == 0x02 || bytes[8] == 0x04)
				{
					// Byte 9 must be 13 or lower, or exactly 0xFF; any failed check along the way
					// leaves the result null.
					if (bytes[9] <= 13 || bytes[9] == 0xFF)
					{
						format = GetGzipFormat(bytes);
					}
				}
			}

			return format;
		}

		public override FormatExtension DetectFormat(byte[] bytes)
		{
			return this.DetectFormat(bytes, null, 0);
		}

		/// <summary>
		/// Returns the most specific enabled extension it finds, else Extensions[0] if that is
		/// enabled, else null. Any exception while parsing is swallowed and leads to the same
		/// fallback, for example an extra-field length that runs past the buffer.
		/// </summary>
		public FormatExtension GetGzipFormat(byte[] bytes)
		{
			FormatExtension format = null;

			try
			{
				int index = 10;
				byte flags = bytes[3];

				byte compressionLevel = bytes[8];

				// Flag 0x4 means an extra field follows, prefixed by its two-byte little-endian
				// length; a length of 6 moves index from 10 to 18.
				if ((flags & 0x4) != 0)
				{
					int extraDataLength = BitConverter.ToUInt16(bytes, index);
					index += 2 + extraDataLength; //skip extra data
				}

				// Flags 0x8 and 0x10 each mean a zero-terminated string follows; each loop stops
				// just past the terminator or at the end of the buffer.
				if ((flags & 0x8) != 0)
				{
					while (index < bytes.Length)
					{
						if (bytes[index++] == 0)
							break;
					}
				}

				if ((flags & 0x10) != 0)
				{
					while (index < bytes.Length)
					{
						if (bytes[index++] == 0)
							break;
					}
				}

				// Flag 0x2 means a two-byte header checksum follows, which is skipped unread.
				if ((flags & 0x2) != 0)
				{
					index += 2; //skip 2 bytes
				}

				if (index < bytes.Length)
				{
					// Everything after the header, up to the end of the buffer, goes to the
					// inflater, while the output is capped at 4096 bytes.
					int inputToInflateLength = bytes.Length - index;
					int uncompressedDataLength = 4 * 1024;

					byte[] inputToInflate = new byte[inputToInflateLength];
					byte[] uncompressedData = new byte[uncompressedDataLength];

					Array.Copy(bytes, index, inputToInflate, 0, inputToInflateLength);

					ZStream stream = new ZStream();
					stream.next_in = inputToInflate;
					stream.avail_in = 0;
					stream.next_out = uncompressedData;

					// A window size of -15 tells zlib the input is raw deflate data with no zlib
					// header, which is what follows a gzip header.
					int inflateResult = stream.inflateInit(-15);

					if (inflateResult != zlibConst.Z_OK)
					{
						// If the inflater cannot be set up, Extensions[0] is returned straight
						// away, before the fallback at the end of the method.
						return Extensions[0];
					}

					do
					{
						// Feeding one input byte and allowing one output byte per call lets the
						// loop stop as soon as 4096 bytes are produced or the input is used up;
						// any result other than OK or stream end ends the method with
						// Extensions[0].
						stream.avail_in = stream.avail_out = 1;
						inflateResult = stream.inflate(zlibConst.Z_NO_FLUSH);
						if (inflateResult == zlibConst.Z_STREAM_END)
						{
							break;
						}
						else if (inflateResult != zlibConst.Z_OK)
						{
							stream.inflateEnd();
							return Extensions[0];
						}
					}
					while (stream.total_out < uncompressedDataLength && stream.total_in < inputToInflateLength);

					inflateResult = stream.inflateEnd();

					// The whole 4096-byte buffer, including unused zero bytes, becomes ASCII text,
					// so the marker strings are found anywhere in the inflated data.
					string headerString = System.Text.ASCIIEncoding.ASCII.GetString(uncompressedData);

					// The checks run in order and the first match wins; a match whose extension is
					// disabled gives no result here and falls through to the plain gzip fallback.
					if (headerString.Contains("gnucash.org"))
					{
						if (Extensions[1].include)
							format = Extensions[1];
					}
					else if (headerString.Contains("KMYMONEY-FILE"))
					{
						if (Extensions[2].include)
							format = Extensions[2];
					}
					else if (uncompressedData[0] == 0x01 && uncompressedData[1] == 0x00
						&& uncompressedData[40] == 0x20
						&& uncompressedData[41] == 0x45
						&& uncompressedData[42] == 0x4D
						&& uncompressedData[43] == 0x46
						&& Extensions[3].include)
					{
						// Reached only when the inflated data starts with 01 00, holds fixed
						// values at offsets 40 to 43, and the EMZ extension is enabled.
						format = Extensions[3];
					}
				}
			}
			catch
			{
			}

			if (format == null && Extensions[0].include)
			{
				format = Extensions[0];
			}

			return format;
		}

		public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
		{
			// Reads 2048 bytes starting at the given sector into memory and rewinds, so the stream
			// overload parses from the gzip header.
			using (MemoryStream stream = new MemoryStream())
			{
				disk.SeekSector(sector);
				disk.ReadBytes(stream, 2048);
				stream.Seek(0, SeekOrigin.Begin);
				this.GetPreview(stream, ref imagePreview, ref textPreview, ref previewType, propertyList);
			}
		}

		/// <summary>
		/// Always reports a text preview with no image. It reads the first 2048 bytes into the
		/// shared tempBytes buffer, then walks the header and inflates exactly as GetGzipFormat
		/// does, returning quietly on any inflater error or exception.
		/// </summary>
		public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
		{
			imagePreview = null;
			previewType = PreviewType.Text;

			try
			{
				int bytesRead = 2048;
				if (stream.Length > bytesRead)
					bytesRead = (int)stream.Length;

				stream.Read(tempBytes, 0, 2048);

				int index = 10;
				byte flags = tempBytes[3];

				byte compressionLevel = tempBytes[8];

				if ((flags & 0x4) != 0)
				{
					int extraDataLength = BitConverter.ToUInt16(tempBytes, index);
					index += 2 + extraDataLength; //skip extra data
				}

				if ((flags & 0x8) != 0)
				{
					while (index < bytesRead)
					{
						if (tempBytes[index++] == 0)
							break;
					}
				}

				if ((flags & 0x10) != 0)
				{
					while (index < bytesRead)
					{
						if (tempBytes[index++] == 0)
							break;
					}
				}

				if ((flags & 0x2) != 0)
				{
					index += 2; //skip 2 bytes
				}

				if (index < bytesRead)
				{
					int inputToInflateLength = bytesRead - index;
					int uncompressedDataLength = 4 * 1024;

					byte[] inputToInflate = new byte[inputToInflateLength];
					byte[] uncompressedData = new byte[uncompressedDataLength];

					Array.Copy(tempBytes, index, inputToInflate, 0, inputToInflateLength);

					ZStream zipStream = new ZStream();
					zipStream.next_in = inputToInflate;
					zipStream.avail_in = 0;
					zipStream.next_out = uncompressedData;

					int inflateResult = zipStream.inflateInit(-15);

					if (inflateResult != zlibConst.Z_OK)
					{
						return;
					}

					do
					{
						zipStream.avail_in = zipStream.avail_out = 1;
						inflateResult = zipStream.inflate(zlibConst.Z_NO_FLUSH);
						if (inflateResult == zlibConst.Z_STREAM_END)
						{
							break;
						}
						else if (inflateResult != zlibConst.Z_OK)
						{
							zipStream.inflateEnd();
							return;
						}
					}
					while (zipStream.total_out < uncompressedDataLength && zipStream.total_in < inputToInflateLength);

					inflateResult = zipStream.inflateEnd();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// An exception from the base save is logged with the GZ extension name and the sector and
		/// is not rethrown, so the caller sees no failure.
		/// </summary>
		public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
		{
			try
			{
				base.Save(sector, disk, outStream, maxBytes, ref suggestedFileName);
			}
			catch (Exception ex)
			{
				Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
			}
		}
	}

}
