/*
 * Recognises several media, text, document and archive formats by their leading bytes. Each
 * handler then either estimates how long a recovered file is or pulls display properties out of
 * it. Every reader registers its FormatDescriptor entries in its constructor, and Identify returns
 * them by index, so the order of the Add calls is part of the contract. Decode fills the image,
 * text, status and properties for a stream, while Recover writes the measured length into
 * FileItem.Size for data found at item.TotalBytes. Most readers parse through the shared scratch
 * array from FormatHandler.GetBuffer(), so each read overwrites what an earlier one left there.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Errors;
using Framework;
using Imaging;
using DiskDigger.Formats;
using ViewModels;

namespace FormatReaders
{
	/// <summary>
	/// Walks a sequence of byte-swapped chunks in which each 8-byte header holds a 4-byte size
	/// followed by a 4-character id. It stops at the first id outside chunkIds.
	/// </summary>
	public class RedVideoReader : FormatHandler
	{
		/// <summary>
		/// The ids ReadChunks accepts. The first entry, Messages.uk(), also marks the header chunk
		/// whose fields are parsed.
		/// </summary>
		private string[] chunkIds = new string[13]
		{
			Messages.uk(),
			Messages.uL(),
			Messages.ul(),
			Messages.uM(),
			Messages.um(),
			Messages.uN(),
			Messages.un(),
			Messages.uO(),
			Messages.uo(),
			Messages.uP(),
			Messages.up(),
			Messages.up(),
			Messages.up()
		};

		public RedVideoReader()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), Messages.uQ()));
		}

		/// <summary>
		/// Bytes 0 and 1 must be zero and bytes 4–6 must hold fixed values, with byte 7 allowed one
		/// of two values. These cover the top of the first chunk's size field and its id. Any
		/// mismatch returns null.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[4] == 82 && bytes[5] == 69 && bytes[6] == 68 && (bytes[7] == 49 || bytes[7] == 51) && bytes[0] == 0 && bytes[1] == 0)
			{
				descriptor = Descriptors()[0];
			}
			return descriptor;
		}

		/// <summary>
		/// Runs ReadChunks only for the property list. It passes limitChunks true, so at most five
		/// chunks are read. The width, height and caption values are thrown away afterwards.
		/// </summary>
		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
			long length = 0L;
			int width = 0;
			int height = 0;
			string caption = Messages.aC();
			ReadChunks(stream, ref length, ref width, ref height, properties, ref caption, true);
		}

		/// <summary>
		/// The SourceStream starts at the item's offset, so ReadChunks measures from that point.
		/// Recover passes limitChunks false, so the scan runs until an unknown id or the end of the
		/// stream.
		/// </summary>
		public override void Recover(DiskReader reader, FileItem item)
		{
			using (SourceStream source = new SourceStream(reader, item.TotalBytes))
			{
				ReadChunks(source, ref item.Size, ref item.SortOrder2, ref item.IconIndex, new PropertyWriter(), ref item.Caption, false);
			}
		}

		/// <summary>
		/// The length passed back is the sum of the size fields of all accepted chunks, which
		/// includes each 8-byte header. An unknown id ends the walk without being added to the
		/// length. Properties and caption are set only when a header chunk of size 9 to 4095 is
		/// met.
		/// </summary>
		public void ReadChunks(Stream stream, ref long length, ref int width, ref int height, PropertyWriter propertyList, ref string caption, bool limitChunks)
		{
			length = 0L;
			int chunkCount = 0;
			while (true)
			{
				if (stream.Position >= stream.Length)
				{
					break;
				}
				stream.ReadExactly(FormatHandler.GetBuffer(), 0, 8);
				int pos = 0;
				// The size is taken from the first four bytes and passed through
				// EndianConverter.Swap. The id is read from the next four bytes.
				uint chunkSize = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
				pos += 4;
				long remaining = chunkSize;
				string chunkId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, 4);
				pos += 4;
				bool known = false;
				for (int m = 0; m < chunkIds.Length; m++)
				{
					if (chunkId == chunkIds[m])
					{
						known = true;
						break;
					}
				}
				if (!known)
				{
					break;
				}
				// The size is counted before any parsing, so a chunk still counts when the read
				// below stops the loop.
				length += remaining;
				if (chunkId == Messages.uk() && chunkSize < 4096 && chunkSize > 8)
				{
					if (stream.Position >= stream.Length)
					{
						break;
					}
					// The chunk body is loaded at buffer offset 8, right after the header bytes
					// already there. This way, buffer offsets equal offsets within the chunk,
					// which is what the fixed offsets 14, 54, 58, 62, 64 and 67 below rely on.
					stream.ReadExactly(FormatHandler.GetBuffer(), 8, (int)chunkSize - 8);
					ushort sampleRate = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 14));
					ushort frameWidth = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 54));
					ushort frameHeight = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 58));
					ushort rateNumerator = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 62));
					ushort rateDenominator = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 64));
					// The frame rate is numerator divided by denominator in floating point. For
					// example, 30000 / 1001 gives about 29.97.
					double frameRate = (double)(int)rateNumerator / (double)(int)rateDenominator;
					// The 32 bytes from offset 67 become the caption after two substrings are
					// replaced with Messages.aC().
					string text = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 67, 32);
					text = text.Replace(Messages.BN(), Messages.aC());
					caption = text.Replace(Messages.uq(), Messages.aC());
					propertyList?.Add(Localizer.Translate(Messages.Oo()), ((int)frameWidth).ToString());
					propertyList?.Add(Localizer.Translate(Messages.OP()), ((int)frameHeight).ToString());
					propertyList?.Add(Localizer.Translate(Messages.UA()), frameRate.ToString(Messages.cY()));
					propertyList?.Add(Localizer.Translate(Messages.oP()), ((int)sampleRate).ToString());
					propertyList?.Add(Messages.uR(), text);
					// This removes the body that was just read. With the 8-byte subtraction below,
					// remaining becomes 0 for a parsed header chunk, so no seek follows.
					remaining -= chunkSize - 8;
				}
				// For any other chunk, remaining becomes size minus 8. A 100-byte chunk seeks
				// forward 92 bytes. Sizes of 8 or less cause no seek.
				remaining -= 8L;
				if (remaining > 0)
				{
					stream.Seek(remaining, SeekOrigin.Current);
				}
				chunkCount++;
				// chunkCount is checked after it is incremented, so with limitChunks set the loop
				// stops once five chunks have been handled.
				if (limitChunks && chunkCount > 4)
				{
					break;
				}
			}
		}
	}

	/// <summary>
	/// Handles containers that begin with a fixed 4-byte tag, a little-endian size and a
	/// 4-character form type. The form type picks both the descriptor and the Decode branch.
	/// </summary>
	public class RiffMediaReader : FormatHandler
	{
		/// <summary>
		/// The index of each descriptor here must match the index Identify returns for its form
		/// type.
		/// </summary>
		public RiffMediaReader()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), Messages.ur()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Audio, true, Messages.LE(), Messages.uS()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, true, Messages.Lf(), Messages.us()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Audio, true, Messages.LE(), Messages.uT()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), Messages.ut()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, true, Messages.Lf(), Messages.uU()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, true, Messages.Lf(), Messages.uu()));
		}

		/// <summary>
		/// The form type at bytes 8–11 is matched against the known strings. The last case also
		/// accepts any type whose first three characters equal Messages.uu(). If nothing matches,
		/// null is returned.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 82 && bytes[1] == 73 && bytes[2] == 70 && bytes[3] == 70)
			{
				string formType = Encoding.ASCII.GetString(bytes, 8, 4);
				if (formType == Messages.uV())
				{
					descriptor = Descriptors()[0];
				}
				else if (formType == Messages.uv() || formType == Messages.uW())
				{
					descriptor = Descriptors()[1];
				}
				else if (formType == Messages.uw())
				{
					descriptor = Descriptors()[2];
				}
				else if (formType == Messages.uT())
				{
					descriptor = Descriptors()[3];
				}
				else if (formType == Messages.ut())
				{
					descriptor = Descriptors()[4];
				}
				else if (formType == Messages.uU())
				{
					descriptor = Descriptors()[5];
				}
				else if (formType.Substring(0, 3) == Messages.uu() || formType == Messages.uX())
				{
					descriptor = Descriptors()[6];
				}
			}
			return descriptor;
		}

		/// <summary>
		/// The file length is the little-endian size at offset 4 plus the 8 header bytes it leaves
		/// out. For example, a stored 1000 gives 1008.
		/// </summary>
		public override void Recover(DiskReader reader, FileItem item)
		{
			reader.Seek(item.TotalBytes);
			reader.Read(FormatHandler.GetBuffer(), 0, 16);
			item.Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 4)) + 8;
		}

		/// <summary>
		/// Reads exactly 1024 bytes first, so shorter streams make ReadExactly throw. Each branch
		/// then finds a marker within those bytes and reads fields at fixed distances from it. Only
		/// a match past offset 0 is used.
		/// </summary>
		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			stream.ReadExactly(FormatHandler.GetBuffer(), 0, 1024);
			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 4));
			string formType = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 8, 4);
			if (formType == Messages.uV())
			{
				status = LoadStatus.Video;
				// Fields read relative to marker m: the microseconds per frame at m+8, the total
				// frames at m+24, and the width and height at m+40 and m+44. Values read but not
				// assigned only move pos.
				int pos = EndianConverter.IndexOf(FormatHandler.GetBuffer(), Messages.ux(), 0, 1024);
				if (pos > 0)
				{
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint microSecPerFrame = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint totalFrames = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint width = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint height = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					properties?.Add(Localizer.Translate(Messages.Oo()), width.ToString());
					properties?.Add(Localizer.Translate(Messages.OP()), height.ToString());
					// Converts microseconds per frame into frames per second. For example, 40000
					// becomes 0.04 seconds and then 25 fps. A zero value keeps the rate at 0,
					// which skips the division and the duration below.
					double frameRate = microSecPerFrame / 1000000.0;
					if (frameRate > 0.0)
					{
						frameRate = 1.0 / frameRate;
					}
					properties?.Add(Localizer.Translate(Messages.UA()), frameRate.ToString(Messages.cY()));
					int seconds = 0;
					if (frameRate > 0.0)
					{
						seconds = (int)((double)totalFrames / frameRate);
					}
					// Splits the total seconds into hours, minutes and seconds. For example, 3725
					// seconds gives 5 seconds, then 62 minutes, which becomes 2 minutes and 1
					// hour. The parts are formatted with Messages.DD() and joined with
					// Messages.Bh().
					string duration = (seconds % 60).ToString(Messages.DD());
					seconds /= 60;
					duration = (seconds % 60).ToString(Messages.DD()) + Messages.Bh() + duration;
					seconds /= 60;
					duration = seconds.ToString(Messages.DD()) + Messages.Bh() + duration;
					properties?.Add(Localizer.Translate(Messages.OZ()), duration);
				}
				// The thumbnail is taken from the whole stream, even when the marker was not
				// found.
				image = ExtractThumbnail(stream);
				return;
			}
			if (formType == Messages.uv() || formType == Messages.uW())
			{
				status = LoadStatus.Sound;
				// Fields read relative to marker m: channels at m+10, sample rate at m+12 and bits
				// per sample at m+22.
				int pos = EndianConverter.IndexOf(FormatHandler.GetBuffer(), Messages.uY(), 0, 1024);
				if (pos > 0)
				{
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), pos));
					pos += 2;
					ushort channels = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), pos));
					pos += 2;
					uint sampleRate = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), pos));
					pos += 2;
					ushort bitsPerSample = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), pos));
					pos += 2;
					properties?.Add(Localizer.Translate(Messages.OQ()), channels.ToString());
					properties?.Add(Localizer.Translate(Messages.oP()), sampleRate.ToString());
					properties?.Add(Localizer.Translate(Messages.uy()), bitsPerSample.ToString());
				}
			}
			else if (formType == Messages.uw())
			{
				status = LoadStatus.Video;
				// The two text markers each hold a length at m+4 and text from m+8. The text is
				// shown only when the length is 1–255 and fits within the buffer.
				int pos = EndianConverter.IndexOf(FormatHandler.GetBuffer(), Messages.uZ(), 0, 1024);
				if (pos > 0)
				{
					pos += 4;
					uint textLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					if (textLength > 0 && textLength < 256 && (long)(pos + textLength) < FormatHandler.GetBuffer().Length)
					{
						properties?.Add(Messages.hq(), Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, (int)textLength).Replace(Messages.BN(), Messages.aC()));
					}
				}
				pos = EndianConverter.IndexOf(FormatHandler.GetBuffer(), Messages.uz(), 0, 1024);
				if (pos > 0)
				{
					pos += 4;
					uint textLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					if (textLength > 0 && textLength < 256 && (long)(pos + textLength) < FormatHandler.GetBuffer().Length)
					{
						properties?.Add(Messages.TW(), Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, (int)textLength).Replace(Messages.BN(), Messages.aC()));
					}
				}
				// Fields read relative to marker m: frame count at m+8, width at m+16, height at
				// m+20, bit depth at m+24 and display rate at m+32.
				pos = EndianConverter.IndexOf(FormatHandler.GetBuffer(), Messages.VA(), 0, 1024);
				if (pos > 0)
				{
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint frameCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint width = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint height = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint bitDepth = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					uint displayRate = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
					pos += 4;
					properties?.Add(Localizer.Translate(Messages.Oo()), width.ToString());
					properties?.Add(Localizer.Translate(Messages.OP()), height.ToString());
					properties?.Add(Localizer.Translate(Messages.Op()), bitDepth.ToString());
					// The frame rate is 60 divided by the display rate, and the duration is frames
					// divided by that rate. For example, a rate of 4 gives 15 fps, and 300 frames
					// then give 20, followed by the Messages.Va() suffix.
					double frameRate = displayRate;
					if (frameRate > 0.0)
					{
						frameRate = 60.0 / frameRate;
					}
					properties?.Add(Localizer.Translate(Messages.UA()), frameRate.ToString(Messages.cY()));
					if (frameRate > 0.0)
					{
						frameRate = frameCount / frameRate;
					}
					properties?.Add(Localizer.Translate(Messages.OZ()), frameRate.ToString(Messages.cX()) + Messages.Va());
				}
			}
			else if (formType == Messages.uU())
			{
				image = null;
				status = LoadStatus.Image;
				// This form type is handed whole to System.Drawing.Bitmap from the start of the
				// stream. Width and height then come from the decoded image.
				stream.Seek(0L, SeekOrigin.Begin);
				image = new System.Drawing.Bitmap(stream);
				properties?.Add(Localizer.Translate(Messages.Oo()), (long)image.Width, true);
				properties?.Add(Localizer.Translate(Messages.OP()), (long)image.Height, true);
			}
		}

		/// <summary>
		/// Returns null when Media Foundation is not available or no payload could be built.
		/// Exceptions from extraction or image loading are logged and also end in null.
		/// </summary>
		private static System.Drawing.Image ExtractThumbnail(Stream stream)
		{
			if (!MediaInterop.IsMediaFoundationAvailable())
			{
				return null;
			}
			try
			{
				byte[] payload = ExtractPayload(stream);
				if (payload != null)
				{
					return FormatHandler.LoadImageFromBytes(payload, Messages.VB());
				}
			}
			catch (Exception ex)
			{
				EndianConverter.Log(Messages.Vb() + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Builds a smaller copy of the container. It copies the 12-byte header and every chunk in
		/// full until it reaches the first chunk whose id matches Messages.VC() and whose bytes
		/// 8–11 match Messages.Vc(). That chunk is copied in shortened form. It returns null if no
		/// such chunk exists before the declared end.
		/// </summary>
		internal static byte[] ExtractPayload(Stream stream)
		{
			byte[] header = new byte[12];
			stream.Seek(0L, SeekOrigin.Begin);
			stream.ReadExactly(header, 0, header.Length);
			// The end is the declared size plus 8, cut down to the real stream length, so chunks
			// past either limit are never read.
			long end = Math.Min(stream.Length, 8 + BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)));
			MemoryStream output = new MemoryStream();
			output.Write(header, 0, header.Length);
			long position = header.Length;
			while (position + 12 <= end)
			{
				stream.Seek(position, SeekOrigin.Begin);
				stream.ReadExactly(header, 0, 12);
				for (int i = 0; i < 4; i++)
				{
					// A chunk id byte outside the printable range 32–126 means the data is not a
					// valid chunk sequence, so the search gives up.
					if (header[i] < 32 || header[i] > 126)
					{
						return null;
					}
				}
				uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
				if (Encoding.ASCII.GetString(header, 0, 4) == Messages.VC() && Encoding.ASCII.GetString(header, 8, 4) == Messages.Vc())
				{
					// The chunk body is limited by the bytes left before the end, then by 4 MiB,
					// and then rounded down to an even count. For example, a size of 1001 with
					// room to spare gives 997, then 996.
					long dataLength = Math.Min(Math.Min(chunkSize, end - position - 8) - 4, 4194304L) & -2;
					// The copied chunk's size field is rewritten to match its shortened body,
					// which is the 4 form bytes already written plus dataLength.
					BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)(4 + dataLength));
					output.Write(header, 0, header.Length);
					FormatHandler.CopyRange(stream, position + header.Length, dataLength, output);
					byte[] result = output.ToArray();
					// The outer size field is rewritten after the copy, so the result declares
					// exactly its own length minus the 8 header bytes.
					BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4), (uint)(result.Length - 8));
					return result;
				}
				// Chunks with odd sizes carry one pad byte. For example, a size of 11 takes 8 + 11
				// + 1 = 20 bytes.
				long chunkLength = 8L + (long)chunkSize + (chunkSize & 1);
				// Stops with null when a chunk runs past the stream or the copy would exceed 64
				// MiB.
				if (position + chunkLength > stream.Length || output.Length + chunkLength > 67108864L)
				{
					return null;
				}
				FormatHandler.CopyRange(stream, position, chunkLength, output);
				position += chunkLength;
			}
			return null;
		}
	}

	/// <summary>
	/// Handles a byte-swapped format in which each chunk header gives the 4-character id before the
	/// size.
	/// </summary>
	public class RealMediaReader : FormatHandler
	{
		public RealMediaReader()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), Messages.VD()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), Messages.Vd()));
		}

		/// <summary>
		/// A file matching the 6-byte signature becomes descriptor 0. It becomes descriptor 1 when
		/// a version-0 Messages.VE() chunk, found more than 32 bytes from the end, has a max bit
		/// rate different from its average bit rate.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 46 && bytes[1] == 82 && bytes[2] == 77 && bytes[3] == 70 && bytes[4] == 0 && bytes[5] == 0)
			{
				descriptor = Descriptors()[0];
				int pos = EndianConverter.IndexOf(bytes, Messages.VE(), 0, 0);
				if (pos > 0 && pos < bytes.Length - 32)
				{
					pos += 4;
					pos += 4;
					ushort version = EndianConverter.Swap(BitConverter.ToUInt16(bytes, pos));
					pos += 2;
					if (version == 0)
					{
						uint maxBitRate = EndianConverter.Swap(BitConverter.ToUInt32(bytes, pos));
						pos += 4;
						uint averageBitRate = EndianConverter.Swap(BitConverter.ToUInt32(bytes, pos));
						pos += 4;
						if (averageBitRate != maxBitRate)
						{
							descriptor = Descriptors()[1];
						}
					}
				}
			}
			return descriptor;
		}

		/// <summary>
		/// Runs ReadMetadata only to fill the properties. The measured length is thrown away.
		/// </summary>
		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
			long length = 0L;
			ReadMetadata(stream, ref length, properties);
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			using (SourceStream source = new SourceStream(reader, item.TotalBytes))
			{
				ReadMetadata(source, ref item.Size, new PropertyWriter());
			}
		}

		/// <summary>
		/// Adds up the size field of each accepted chunk into length until the stream ends or an id
		/// outside chunkIds appears. Only Messages.VF() chunks of size 8 to 65535 are parsed for
		/// name and value properties.
		/// </summary>
		public void ReadMetadata(Stream stream, ref long length, PropertyWriter propertyList)
		{
			length = 0L;
			string[] chunkIds = new string[9]
			{
				Messages.Ve(),
				Messages.VE(),
				Messages.VF(),
				Messages.Vf(),
				Messages.VG(),
				Messages.Vg(),
				Messages.VH(),
				Messages.Vh(),
				Messages.VI()
			};
			while (true)
			{
				if (stream.Position >= stream.Length)
				{
					break;
				}
				stream.ReadExactly(FormatHandler.GetBuffer(), 0, 8);
				int pos = 0;
				string chunkId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, 4);
				pos += 4;
				bool known = false;
				for (int n = 0; n < chunkIds.Length; n++)
				{
					if (chunkId == chunkIds[n])
					{
						known = true;
						break;
					}
				}
				if (!known)
				{
					break;
				}
				uint chunkSize = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
				pos += 4;
				length += chunkSize;
				if (chunkId == Messages.VF() && chunkSize >= 8)
				{
					if (chunkSize < 65536)
					{
						// The body is read into its own array, so a parse failure below leaves the
						// stream already past this chunk. That is why each path ends in continue.
						byte[] chunk = new byte[(int)chunkSize - 8];
						stream.ReadExactly(chunk, 0, (int)chunkSize - 8);
						// Skips fields relative to the marker: 24 bytes and then a version that
						// must be zero, 6 bytes per rule and 2 bytes per map entry. After that
						// come the property records.
						pos = EndianConverter.IndexOf(chunk, Messages.Vi(), 0, 0);
						if (pos <= 0)
						{
							continue;
						}
						try
						{
							pos += 16;
							pos += 4;
							pos += 4;
							if (EndianConverter.Swap(BitConverter.ToUInt16(chunk, pos)) != 0)
							{
								continue;
							}
							pos += 2;
							ushort ruleCount = EndianConverter.Swap(BitConverter.ToUInt16(chunk, pos));
							pos += 2;
							for (int j = 0; j < ruleCount; j++)
							{
								pos += 6;
							}
							ushort mapCount = EndianConverter.Swap(BitConverter.ToUInt16(chunk, pos));
							pos += 2;
							for (int k = 0; k < mapCount; k++)
							{
								pos += 2;
							}
							ushort propertyCount = EndianConverter.Swap(BitConverter.ToUInt16(chunk, pos));
							pos += 2;
							string value = Messages.aC();
							// Each record whose 16-bit version is zero has a 1-byte name length
							// and the name, then a 4-byte type and a 2-byte value length. Type 0
							// is shown as an unsigned number and type 2 as ASCII text.
							for (int l = 0; l < propertyCount; l++)
							{
								pos += 4;
								if (EndianConverter.Swap(BitConverter.ToUInt16(chunk, pos)) == 0)
								{
									pos += 2;
									int fieldLength = chunk[pos++];
									string name = EndianConverter.Ascii.GetString(chunk, pos, fieldLength);
									pos += fieldLength;
									uint valueType = EndianConverter.Swap(BitConverter.ToUInt32(chunk, pos));
									pos += 4;
									fieldLength = EndianConverter.Swap(BitConverter.ToUInt16(chunk, pos));
									pos += 2;
									if (valueType == 0)
									{
										value = EndianConverter.Swap(BitConverter.ToUInt32(chunk, pos)).ToString();
									}
									else if (valueType == 2)
									{
										value = EndianConverter.Ascii.GetString(chunk, pos, fieldLength);
									}
									pos += fieldLength;
									propertyList?.Add(name, value);
								}
							}
						}
						catch
						{
						}
						continue;
					}
					// A Messages.VF() chunk of 65536 bytes or more is skipped without parsing.
					stream.Seek(chunkSize - 8, SeekOrigin.Current);
				}
				else if (chunkSize > 8)
				{
					stream.Seek(chunkSize - 8, SeekOrigin.Current);
				}
			}
		}
	}

	/// <summary>
	/// Recognises plain-text files by fixed leading bytes and measures them by their run of
	/// text-like bytes.
	/// </summary>
	public class TextHeaderReader : FormatHandler
	{
		public TextHeaderReader()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, Messages.kx(), Messages.VJ()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, Messages.kx(), new List<string> { Messages.Vj(), Messages.VK() }));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, Messages.kx(), Messages.Vk()));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, Messages.kx(), Messages.VL()));
		}

		/// <summary>
		/// Five equal leading bytes lead to a case-insensitive prefix test on the 64 characters
		/// that follow. A fixed 6-byte start followed by byte 10 or 13 requires both Messages.VN()
		/// and Messages.Vn() within the first 64 characters.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 45 && bytes[1] == 45 && bytes[2] == 45 && bytes[3] == 45 && bytes[4] == 45)
			{
				string text = Encoding.ASCII.GetString(bytes, 5, 64);
				if (text.StartsWith(Messages.Vl(), StringComparison.OrdinalIgnoreCase))
				{
					descriptor = Descriptors()[0];
				}
				else if (text.StartsWith(Messages.VM(), StringComparison.OrdinalIgnoreCase))
				{
					descriptor = Descriptors()[1];
				}
				else if (text.StartsWith(Messages.Vm(), StringComparison.OrdinalIgnoreCase))
				{
					descriptor = Descriptors()[2];
				}
			}
			else if (bytes[0] == 99 && bytes[1] == 108 && bytes[2] == 105 && bytes[3] == 101 && bytes[4] == 110 && bytes[5] == 116 && (bytes[6] == 10 || bytes[6] == 13))
			{
				string header = Encoding.ASCII.GetString(bytes, 0, 64);
				if (header.Contains(Messages.VN()) && header.Contains(Messages.Vn()))
				{
					descriptor = Descriptors()[3];
				}
			}
			return descriptor;
		}

		/// <summary>
		/// Streams under 16 bytes produce no text.
		/// </summary>
		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Text;
			if (stream.Length < 16)
			{
				return;
			}
			// At most 32768 bytes are read into the shared buffer. The bytes past a shorter stream
			// still hold older content.
			stream.ReadExactly(FormatHandler.GetBuffer(), 0, Math.Min(32768, (int)stream.Length));
			long length = 0L;
			MeasureText(FormatHandler.GetBuffer(), ref length);
			// The cap keeps leftover buffer content from counting as text. For example, a 100-byte
			// stream of printable bytes cannot measure as more than 100 even if the stale bytes
			// after it are printable.
			length = Math.Min(length, stream.Length);
			text = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, (int)length);
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			reader.Seek(item.TotalBytes);
			reader.Read(FormatHandler.GetBuffer(), 0, 32768);
			// The size is the count of leading text-like bytes, up to 32768.
			MeasureText(FormatHandler.GetBuffer(), ref item.Size);
		}

		/// <summary>
		/// Counts bytes from the start while each one is in 32–127 or is one of 9, 10, 12 or 13,
		/// stopping at the first other byte or at 32768. The buffer must hold at least 32768 bytes.
		/// </summary>
		private static void MeasureText(byte[] buffer, ref long length)
		{
			int i;
			for (i = 0; i < 32768 && ((buffer[i] >= 32 && buffer[i] < 128) || buffer[i] == 9 || buffer[i] == 10 || buffer[i] == 12 || buffer[i] == 13); i++)
			{
			}
			length = i;
		}
	}

	public class RtfDocumentReader : FormatHandler
	{
		public RtfDocumentReader()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Documents, true, Messages.kx(), Messages.VO()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 123 && bytes[1] == 92 && bytes[2] == 114 && bytes[3] == 116 && bytes[4] == 102)
			{
				descriptor = Descriptors()[0];
			}
			return descriptor;
		}

		/// <summary>
		/// The whole stream is read as text through StreamReader, with no size limit.
		/// </summary>
		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			status = LoadStatus.Rtf;
			StreamReader streamReader = new StreamReader(stream);
			text = streamReader.ReadToEnd();
		}

		/// <summary>
		/// Measures the document by brace depth. It reads 2048-byte blocks, up to 8192 of them (16
		/// MiB), and stops at the byte where the depth returns to zero. That byte is included in
		/// the size.
		/// </summary>
		public override void Recover(DiskReader reader, FileItem item)
		{
			item.Size = 0L;
			reader.Seek(item.TotalBytes);
			int depth = 0;
			// previous lives across blocks, so a backslash at the end of one block still escapes a
			// brace at the start of the next.
			byte previous = 0;
			int blockSize = 2048;
			for (int i = 0; i < 8192; i++)
			{
				reader.Read(FormatHandler.GetBuffer(), 0, blockSize);
				int j = 0;
				bool done = false;
				while (j < blockSize)
				{
					if (FormatHandler.GetBuffer()[j] == 123 && previous != 92)
					{
						depth++;
					}
					if (FormatHandler.GetBuffer()[j] == 125 && previous != 92)
					{
						depth--;
					}
					previous = FormatHandler.GetBuffer()[j];
					j++;
					// For example, "{\rtf1 {x}}" reaches depth 1, 2, 1 and then 0 on its last
					// byte, giving a size of 11.
					if (depth <= 0)
					{
						done = true;
						break;
					}
				}
				// j counts the bytes consumed in this block, which is the whole block when no
				// closing brace was found.
				item.Size += j;
				if (done)
				{
					break;
				}
			}
		}
	}

	public class LucamImageReader : FormatHandler
	{
		public LucamImageReader()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), Messages.Vo()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 76 && bytes[1] == 85 && bytes[2] == 67 && bytes[3] == 65 && bytes[4] == 77 && bytes[5] == 45)
			{
				descriptor = Descriptors()[0];
			}
			return descriptor;
		}

		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
			long length = stream.Length;
			int width = 0;
			int height = 0;
			string caption = Messages.aC();
			ReadHeader(stream, ref length, properties, ref width, ref height, ref caption);
		}

		/// <summary>
		/// item.SortOrder2 and item.IconIndex receive the header's width and height through the ref
		/// parameters.
		/// </summary>
		public override void Recover(DiskReader reader, FileItem item)
		{
			using (SourceStream source = new SourceStream(reader, item.TotalBytes))
			{
				ReadHeader(source, ref item.Size, new PropertyWriter(), ref item.SortOrder2, ref item.IconIndex, ref item.Caption);
			}
		}

		/// <summary>
		/// Parses a fixed 178-byte little-endian header and computes the file length from it. If
		/// the 14-byte signature does not equal Messages.VP(), length stays 0 and nothing is added.
		/// </summary>
		public void ReadHeader(Stream stream, ref long length, PropertyWriter propertyList, ref int width, ref int height, ref string caption)
		{
			length = 0L;
			stream.ReadExactly(FormatHandler.GetBuffer(), 0, 178);
			int pos = 0;
			string signature = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, 14);
			pos += 14;
			if (signature != Messages.VP())
			{
				return;
			}
			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			pos += 4;
			// Header offsets: version at 18, width at 26, height at 30, bits per pixel at 34,
			// frame count at 38, three 40-byte texts at 42, 82 and 122, and ticks at 162.
			uint version = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			pos += 4;
			EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			pos += 4;
			width = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			pos += 4;
			height = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			pos += 4;
			int bitsPerPixel = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			pos += 4;
			uint frameCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			pos += 4;
			string firstText = EndianConverter.CleanText(Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, 40));
			pos += 40;
			string secondText = EndianConverter.CleanText(Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, 40));
			pos += 40;
			string thirdText = EndianConverter.CleanText(Encoding.ASCII.GetString(FormatHandler.GetBuffer(), pos, 40));
			pos += 40;
			long ticks = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(FormatHandler.GetBuffer(), pos));
			pos += 8;
			EndianConverter.FromLittleEndian(BitConverter.ToUInt64(FormatHandler.GetBuffer(), pos));
			pos += 8;
			// Version 100 and above stores three bytes for each 8 bits per pixel. Earlier versions
			// store one.
			int bytesPerPixel = ((version >= 100) ? 3 : 1) * (bitsPerPixel / 8);
			// For example, version 100 with 8 bits, 10 frames and 640×480 gives 178 + 9,216,000 =
			// 9,216,178. Non-zero ticks add 8 bytes per frame, giving 9,216,258.
			length = 178 + frameCount * width * height * bytesPerPixel;
			if (ticks > 0)
			{
				length += frameCount * 8;
				try
				{
					// Ticks are treated as DateTime ticks. A value beyond DateTime's range throws,
					// and the catch leaves the date out.
					DateTime dateTime = new DateTime(ticks);
					propertyList?.Add(Messages.pK(), dateTime.ToString());
				}
				catch
				{
				}
			}
			propertyList?.Add(Messages.Vp(), firstText);
			propertyList?.Add(Messages.VQ(), secondText);
			propertyList?.Add(Messages.Vq(), thirdText);
			propertyList?.Add(Localizer.Translate(Messages.Oo()), width.ToString());
			propertyList?.Add(Localizer.Translate(Messages.OP()), height.ToString());
			propertyList?.Add(Messages.VR(), frameCount.ToString());
		}
	}

	public class StuffItReader : FormatHandler
	{
		public StuffItReader()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, Messages.kX(), Messages.Vr()));
		}

		/// <summary>
		/// Requires fixed values in bytes 0–4 and bytes 8–9. Bytes 5–7 are not checked.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 83 && bytes[1] == 116 && bytes[2] == 117 && bytes[3] == 102 && bytes[4] == 102 && bytes[8] == 40 && bytes[9] == 99)
			{
				descriptor = Descriptors()[0];
			}
			return descriptor;
		}

		/// <summary>
		/// No preview is produced, only the Image status with a null image.
		/// </summary>
		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			status = LoadStatus.Image;
			image = null;
		}

		/// <summary>
		/// The size is the byte-swapped 32-bit value six bytes after the first 13, 10 pair found by
		/// EndianConverter.IndexOf within the first 256 bytes read. If no pair is found, the size
		/// stays 0.
		/// </summary>
		public override void Recover(DiskReader reader, FileItem item)
		{
			item.Size = 0L;
			reader.Seek(item.TotalBytes);
			reader.Read(FormatHandler.GetBuffer(), 0, 256);
			int pos = EndianConverter.IndexOf(FormatHandler.GetBuffer(), new byte[2] { 13, 10 }, 0, 200);
			if (pos != -1)
			{
				pos += 6;
				item.Size = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), pos));
			}
		}
	}
}
