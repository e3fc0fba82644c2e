/*
 * Recognizes documents by a four-byte signature and takes the size from a header field. For
 * display, it extracts text into fileName instead of producing an image.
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
	public class WordPerfectFormat : FormatHandler
	{
		public WordPerfectFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Documents, true, Messages.kx(), Messages.aAr()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader diskReader, long curOffset)
		{
			FormatDescriptor df = null;

			if (bytes[0] == 0xFF && bytes[1] == 0x57 && bytes[2] == 0x50 && bytes[3] == 0x43)
			{
				df = this.Descriptors()[0];
			}

			return df;
		}

		public override void Decode(Stream stream, ref Image image, ref string fileName, ref LoadStatus errorState, PropertyWriter propertyList, bool fullRead)
		{
			image = null;
			errorState = LoadStatus.Text;
			fileName = EndianConverter.ExtractText(stream, 65535);
		}

		public override void Recover(DiskReader diskReader, FileItem item)
		{
			diskReader.Seek(item.TotalBytes);
			diskReader.Read(FormatHandler.GetBuffer(), 0, 32);
			// Reads a little-endian 32-bit size at offset 20 of the first 32 bytes at the item's
			// position.
			item.Size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 20));
			// Larger sizes are capped; for example, a stored 60,000,000 becomes 50,000,000.
			if (item.Size > 50000000L)
			{
				item.Size = 50000000L;
			}
		}
	}
}
