/*
 * Recognises a disc header by fixed signature bytes, lists six big-endian fields from its 992-byte
 * header as properties, and can derive a second, video-typed item from two sector fields of that
 * header. Identify returns the first descriptor and CreateOverlayItem uses the second, so the
 * order in which the constructor adds them matters. Decode and Recover both go through
 * ReadDvdHeader; Decode discards the length it gets, while Recover writes it into the item's Size.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System;
using System.Drawing;
using System.IO;
using System.Text;
using ViewModels;

namespace FileFormats
{
	public class DvdIfoFormat : FormatHandler
	{
		public DvdIfoFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kx(), Messages.Qh()));
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Video, true, Messages.LG(), Messages.QI()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			// Bytes 0–2 and 8–11 must match fixed values; bytes 3–7 are not checked.
			if (bytes[0] == 68 && bytes[1] == 86 && bytes[2] == 68 && bytes[8] == 45 && bytes[9] == 86 && bytes[10] == 84 && bytes[11] == 83)
			{
				result = this.Descriptors()[0];
			}
			return result;
		}

		public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
			long length = stream.Length;
			int sortOrder = 0;
			int iconIndex = 0;
			string caption = Messages.aC();
			this.ReadDvdHeader(stream, ref length, properties, ref sortOrder, ref iconIndex, ref caption);
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			using (SourceStream stream = new SourceStream(reader, item.TotalBytes))
			{
				// Size, SortOrder2, IconIndex and Caption are passed by ref, so the header reader
				// sets Size to 992 directly on the item.
				this.ReadDvdHeader(stream, ref item.Size, new PropertyWriter(), ref item.SortOrder2, ref item.IconIndex, ref item.Caption);
			}
		}

		public void ReadDvdHeader(Stream stream, ref long length, PropertyWriter propertyList, ref int sortOrder, ref int iconIndex, ref string caption)
		{
			// The length is 992 whether or not the text check below passes, and it is already set
			// if ReadExactly throws because fewer bytes are available.
			length = 992L;
			stream.ReadExactly(GetBuffer(), 0, 992);
			if (Encoding.ASCII.GetString(GetBuffer(), 0, 12) != Messages.Qi())
			{
				return;
			}
			// Every field is stored big-endian, hence the Swap around each BitConverter read.
			uint lastSector = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 12));
			uint lastIfoSector = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 28));
			uint version = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 32));
			uint category = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 34));
			uint menuStartSector = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 192));
			uint titleStartSector = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 196));
			length = 992L;
			propertyList?.Add(Messages.QJ(), lastSector.ToString());
			propertyList?.Add(Messages.Qj(), lastIfoSector.ToString());
			propertyList?.Add(Messages.QK(), version.ToString());
			propertyList?.Add(Messages.Qk(), category.ToString());
			propertyList?.Add(Messages.QL(), menuStartSector.ToString());
			propertyList?.Add(Messages.Ql(), titleStartSector.ToString());
		}

		public FileItem CreateOverlayItem(DiskReader reader, FileItem item, byte[] header)
		{
			uint titleStartSector = EndianConverter.Swap(BitConverter.ToUInt32(header, 196));
			uint lastSector = EndianConverter.Swap(BitConverter.ToUInt32(header, 12));
			// The new item starts titleStartSector sectors past this item's start and runs to
			// lastSector. For example, with start sector 10, last sector 1000 and 2048-byte
			// sectors, it begins 20,480 bytes in and is 990 × 2048 = 2,027,520 bytes long. A last
			// sector at or below the start gives null.
			FileItem result = new FileItem(this.Descriptors()[1], item.TotalBytes + titleStartSector * reader.SectorSize());
			result.Size = ((long)lastSector - titleStartSector) * reader.SectorSize();
			if (result.Size > 0L)
			{
				return result;
			}
			return null;
		}
	}
}
