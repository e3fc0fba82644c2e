/*
 * Identifies two document variants by an eight-byte tag at offset 60. Preview and recovery both
 * parse the same 78-byte header and record list through ReadDocumentInfo. Decode only adds the
 * title to the property list, while Recover writes the title into item.Caption and the measured
 * length into item.Size. The length is the largest record offset, plus 4 when a fixed marker sits
 * there. All reads share the buffer from GetBuffer, so each read overwrites the last.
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
	public class PalmDocumentCarver : FormatHandler
	{
		private string[] typeNames = new string[28]
		{
			Messages.St(), Messages.SU(), Messages.Su(), Messages.SV(), Messages.Sv(), Messages.SW(), Messages.Sw(), Messages.SX(), Messages.Sx(), Messages.SY(),
			Messages.Sy(), Messages.SZ(), Messages.Sz(), Messages.sA(), Messages.sa(), Messages.sB(), Messages.sb(), Messages.sC(), Messages.sc(), Messages.sD(),
			Messages.sd(), Messages.sE(), Messages.se(), Messages.sF(), Messages.sf(), Messages.sG(), Messages.sg(), Messages.sH()
		};

		public PalmDocumentCarver()
		{
			Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, true, Messages.kx(), Messages.sh()));
			Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, true, Messages.kx(), Messages.sI()));
		}

		/// <summary>
		/// Needs at least 68 bytes. The two checks are separate ifs, but their tags differ in the
		/// first byte, so at most one can match.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[60] == 66 && bytes[61] == 79 && bytes[62] == 79 && bytes[63] == 75 && bytes[64] == 77 && bytes[65] == 79 && bytes[66] == 66 && bytes[67] == 73)
			{
				descriptor = Descriptors()[0];
			}
			if (bytes[60] == 80 && bytes[61] == 78 && bytes[62] == 82 && bytes[63] == 100 && bytes[64] == 80 && bytes[65] == 80 && bytes[66] == 114 && bytes[67] == 115)
			{
				descriptor = Descriptors()[1];
			}
			return descriptor;
		}

		public override void Decode(Stream stream, ref Image image, ref string info, ref LoadStatus status, PropertyWriter properties, bool thumbnail)
		{
			image = null;
			status = LoadStatus.Image;
			long length = 0L;
			string title = Messages.aC();
			ReadDocumentInfo(stream, ref length, ref title, properties);
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			using SourceStream stream = new SourceStream(reader, item.TotalBytes);
			// A fresh PropertyWriter absorbs the title entry, because recovery keeps only size and
			// caption.
			ReadDocumentInfo(stream, ref item.Size, ref item.Caption, new PropertyWriter());
		}

		public void ReadDocumentInfo(Stream stream, ref long length, ref string name, PropertyWriter properties)
		{
			// length is reset first, so an exhausted stream reports zero and leaves name
			// unchanged.
			length = 0L;
			if (stream.Position >= stream.Length)
			{
				return;
			}
			stream.ReadExactly(GetBuffer(), 0, 78);
			int offset = 0;
			// The first 32 bytes hold the name, cut at the first NUL. A name that fills all 32
			// bytes is kept whole.
			string title = EndianConverter.Ascii.GetString(GetBuffer(), offset, 32);
			offset += 32;
			int terminator = title.IndexOf('\0');
			if (terminator >= 0)
			{
				title = title.Substring(0, terminator);
			}
			// These reads only advance offset past fixed fields. Working through them, 32 + 2 + 2
			// + 6 × 4 = 60, which puts the two 4-byte strings at 60 and 64, matching Identify's
			// tag. Two more 4-byte fields bring offset to 76.
			EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), offset));
			offset += 2;
			EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), offset));
			offset += 2;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			Encoding.ASCII.GetString(GetBuffer(), offset, 4);
			offset += 4;
			Encoding.ASCII.GetString(GetBuffer(), offset, 4);
			offset += 4;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), offset));
			offset += 4;
			// The record count is the 16-bit value at offset 76, the last field of the 78-byte
			// header.
			ushort recordCount = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), offset));
			offset += 2;
			uint maxOffset = 0u;
			uint previousOffset = 0u;
			uint totalGap = 0u;
			// Each record entry is 8 bytes with its offset in the first four, and the loop stops
			// early if the stream runs out.
			for (int i = 0; i < recordCount; i++)
			{
				if (stream.Position >= stream.Length)
				{
					break;
				}
				stream.ReadExactly(GetBuffer(), 0, 8);
				uint recordOffset = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0));
				_ = GetBuffer()[4];
				// Only the largest offset decides the length, whatever the order of the entries.
				if (recordOffset > maxOffset)
				{
					maxOffset = recordOffset;
				}
				if (previousOffset > 0)
				{
					totalGap += recordOffset - previousOffset;
				}
				previousOffset = recordOffset;
			}
			properties.Add(Messages.si(), title);
			name = title;
			// The length is the start of the last record, not its end. For example, offsets 200,
			// 4000 and 9000 give 9000, or 9004 with the marker.
			length = maxOffset;
			// With no records maxOffset stays 0, so the marker check is skipped and the length is
			// 0.
			if (maxOffset <= 0)
			{
				return;
			}
			stream.Seek(maxOffset, SeekOrigin.Begin);
			if (stream.Position >= stream.Length)
			{
				return;
			}
			stream.ReadExactly(GetBuffer(), 0, 4);
			// If the four bytes at maxOffset match this fixed marker, they are counted into the
			// length.
			if (GetBuffer()[0] == 233 && GetBuffer()[1] == 142 && GetBuffer()[2] == 13 && GetBuffer()[3] == 10)
			{
				length += 4L;
			}
		}
	}
}
