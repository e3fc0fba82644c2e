/*
 * Recognizes files by a six-byte signature whose first byte is 0x31 or 0x32, and sizes them from a
 * page count in the header; Decode yields no image.
 */
using System;
using System.IO;
using System.Drawing;
using App.Errors;
using Imaging;
using Framework;
using ViewModels;

namespace FormatReaders
{
	public class LegacyDocumentFormat : FormatHandler
	{
		public LegacyDocumentFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Documents, true, Messages.kx(), Messages.aAS()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader diskReader, long curOffset)
		{
			FormatDescriptor df = null;

			if (bytes[0] == 0x31 || bytes[0] == 0x32)
			{
				if (bytes[1] == 0xBE && bytes[2] == 0 && bytes[3] == 0 && bytes[4] == 0 && bytes[5] == 0xAB)
				{
					df = this.Descriptors()[0];
				}
			}

			return df;
		}

		public override void Decode(Stream stream, ref Image image, ref string fileName, ref LoadStatus errorState, PropertyWriter propertyList, bool fullRead)
		{
			image = null;
			errorState = LoadStatus.Image;
		}

		public override void Recover(DiskReader diskReader, FileItem item)
		{
			diskReader.Seek(item.TotalBytes);
			// 98 bytes are just enough to reach the two-byte count at offset 96.
			diskReader.Read(FormatHandler.GetBuffer(), 0, 98);
			// length is stored as a count of 128-byte pages
			int pageCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 96));
			// For example, 10 pages give 1280 bytes; the 16-bit count caps the size at 8,388,480
			// bytes.
			item.Size = pageCount * 128;
		}
	}
}
