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
	/// QuickTime MOV and ISO base media (MP4, M4V, M4A, 3GP) files: a run of top-level boxes, each
	/// a 32-bit big-endian size (1 = a 64-bit size follows the type, 0 = to the end of the file)
	/// and a four-letter type.
	/// </summary>
	public class Mp4Format : FormatHandler
	{
		/// <summary>
		/// The box types that may stand at the top level of a file. The walk stops at any other.
		/// </summary>
		private static readonly HashSet<uint> TopLevelTypes = new HashSet<uint>
		{
			0x66747970, // ftyp
			0x6D6F6F76, // moov
			0x6D646174, // mdat
			0x66726565, // free
			0x736B6970, // skip
			0x77696465, // wide
			0x706E6F74, // pnot
			0x75756964, // uuid
			0x6D657461, // meta
			0x6D6F6F66, // moof
			0x6D667261, // mfra
			0x73747970, // styp
			0x73696478, // sidx
			0x7064696E, // pdin
		};

		private const uint FtypType = 0x66747970;

		private const uint MoovType = 0x6D6F6F76;

		private const uint MvhdType = 0x6D766864;

		/// <summary>The "qt  " major brand, which marks a QuickTime file.</summary>
		private const uint QuickTimeBrand = 0x71742020;

		public Mp4Format()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), new List<string> { "mov", "qt" }));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), new List<string> { "mp4", "m4v", "m4a", "3gp", "3g2" }));
		}

		/// <summary>
		/// An ftyp box first (sized 8..4096, with a printable major brand) gives MP4, or MOV for the
		/// "qt  " brand. An older QuickTime file may start with moov, mdat, wide, free, skip or pnot
		/// instead; then the box after the first must be a top-level box too, and the file is MOV.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes.Length < 16)
			{
				return null;
			}
			uint size = EndianConverter.Swap(BitConverter.ToUInt32(bytes, 0));
			uint type = EndianConverter.Swap(BitConverter.ToUInt32(bytes, 4));
			if (type == FtypType)
			{
				uint brand = EndianConverter.Swap(BitConverter.ToUInt32(bytes, 8));
				if (size >= 12 && size <= 4096 && IsPrintable(brand))
				{
					result = (brand == QuickTimeBrand) ? Descriptors()[0] : Descriptors()[1];
				}
			}
			else if (type == MoovType || type == 0x6D646174 || type == 0x77696465 || type == 0x66726565 || type == 0x736B6970 || type == 0x706E6F74)
			{
				// mdat, wide, free, skip or pnot as the first box.
				if (size >= 8)
				{
					uint nextType = 0;
					if (size + 8 <= bytes.Length)
					{
						nextType = EndianConverter.Swap(BitConverter.ToUInt32(bytes, (int)size + 4));
					}
					else if (reader != null)
					{
						byte[] header = new byte[8];
						reader.Seek(offset + size);
						reader.Read(header, 0, 8);
						nextType = EndianConverter.Swap(BitConverter.ToUInt32(header, 4));
					}
					if (TopLevelTypes.Contains(nextType))
					{
						result = Descriptors()[0];
					}
				}
			}
			return result;
		}

		private static bool IsPrintable(uint fourCC)
		{
			for (int shift = 0; shift < 32; shift += 8)
			{
				uint c = (fourCC >> shift) & 0xFF;
				if (c < 0x20 || c > 0x7E)
				{
					return false;
				}
			}
			return true;
		}

		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
			long length = 0L;
			DateTime creationDate = DateTime.MinValue;
			ReadMetadata(stream, ref length, properties, ref creationDate);
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			DateTime creationDate = DateTime.MinValue;
			using (SourceStream source = new SourceStream(reader, item.TotalBytes))
			{
				ReadMetadata(source, ref item.Size, new PropertyWriter(), ref creationDate);
			}
			// A MinValue date means no movie header was read.
			if (creationDate.Ticks != DateTime.MinValue.Ticks)
			{
				item.ModifiedTicks = creationDate.Ticks;
			}
		}

		/// <summary>
		/// Walks the top-level boxes from the stream's start. The length is the end of the last
		/// top-level box; a box that runs past the stream's end is cut there. A box whose size is 0
		/// runs to an end the file does not state, so the length is 0 (unknown). The movie header
		/// (mvhd) in moov gives the creation date and duration.
		/// </summary>
		public void ReadMetadata(Stream stream, ref long length, PropertyWriter propertyList, ref DateTime creationDate)
		{
			length = 0L;
			byte[] header = new byte[16];
			long pos = 0L;
			while (pos + 8 <= stream.Length)
			{
				stream.Position = pos;
				stream.ReadExactly(header, 0, 8);
				long boxSize = EndianConverter.Swap(BitConverter.ToUInt32(header, 0));
				uint type = EndianConverter.Swap(BitConverter.ToUInt32(header, 4));
				if (!TopLevelTypes.Contains(type))
				{
					break;
				}
				int headerLength = 8;
				if (boxSize == 1)
				{
					// The 64-bit size follows the type.
					if (pos + 16 > stream.Length)
					{
						break;
					}
					stream.ReadExactly(header, 8, 8);
					boxSize = (long)EndianConverter.Swap(BitConverter.ToUInt64(header, 8));
					headerLength = 16;
				}
				else if (boxSize == 0)
				{
					length = 0L;
					return;
				}
				if (boxSize < headerLength)
				{
					break;
				}
				if (type == MoovType)
				{
					ReadMovieHeader(stream, pos + headerLength, Math.Min(pos + boxSize, stream.Length), propertyList, ref creationDate);
				}
				pos += boxSize;
				length = Math.Min(pos, stream.Length);
				if (pos >= stream.Length)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Looks through moov's child boxes, from start to end, for mvhd. Its times count seconds
		/// from 1904-01-01 UTC, and its duration counts units of its time scale.
		/// </summary>
		private void ReadMovieHeader(Stream stream, long start, long end, PropertyWriter propertyList, ref DateTime creationDate)
		{
			byte[] box = new byte[40];
			long pos = start;
			while (pos + 8 <= end)
			{
				stream.Position = pos;
				stream.ReadExactly(box, 0, 8);
				long childSize = EndianConverter.Swap(BitConverter.ToUInt32(box, 0));
				uint type = EndianConverter.Swap(BitConverter.ToUInt32(box, 4));
				if (childSize < 8)
				{
					return;
				}
				if (type == MvhdType)
				{
					if (pos + 8 + 32 > end)
					{
						return;
					}
					stream.ReadExactly(box, 8, 32);
					// Version 0 has 32-bit times and duration, version 1 64-bit ones.
					ulong creationTime;
					uint timeScale;
					ulong duration;
					if (box[8] == 1)
					{
						creationTime = EndianConverter.Swap(BitConverter.ToUInt64(box, 12));
						timeScale = EndianConverter.Swap(BitConverter.ToUInt32(box, 28));
						duration = EndianConverter.Swap(BitConverter.ToUInt64(box, 32));
					}
					else
					{
						creationTime = EndianConverter.Swap(BitConverter.ToUInt32(box, 12));
						timeScale = EndianConverter.Swap(BitConverter.ToUInt32(box, 20));
						duration = EndianConverter.Swap(BitConverter.ToUInt32(box, 24));
					}
					try
					{
						// A zero time means none was written. An out-of-range value throws and is
						// ignored.
						if (creationTime > 0)
						{
							creationDate = new DateTime(1904, 1, 1).AddSeconds(creationTime);
							propertyList?.Add(Localizer.Translate(Messages.CreationDateLabel()), creationDate.ToString());
						}
					}
					catch
					{ }
					if (timeScale > 0)
					{
						long seconds = (long)(duration / timeScale);
						string durationText = (seconds % 60).ToString(Messages.TwoDigitFormat());
						seconds /= 60;
						durationText = (seconds % 60).ToString(Messages.TwoDigitFormat()) + Messages.TimeSeparator() + durationText;
						seconds /= 60;
						durationText = seconds.ToString(Messages.TwoDigitFormat()) + Messages.TimeSeparator() + durationText;
						propertyList?.Add(Localizer.Translate(Messages.DurationLabel()), durationText);
					}
					return;
				}
				pos += childSize;
			}
		}
	}
}
