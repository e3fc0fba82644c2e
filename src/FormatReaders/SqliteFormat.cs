/*
 * Recognizes SQLite databases by their header and gives them no preview. Recover reads the first
 * 256 bytes into the shared FormatHandler buffer and derives the size from big-endian header
 * fields.
 */
using System;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
	public class SqliteFormat : FormatHandler
	{
		public SqliteFormat() : base()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.SqliteDatabase(), Messages.SqliteExtension()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader dr, long blockNum)
		{
			FormatDescriptor ff = null;

			if (bytes[0] == 'S' && bytes[1] == 'Q' && bytes[2] == 'L' && bytes[3] == 'i' &&
				bytes[4] == 't' && bytes[5] == 'e' && ((int)bytes[14]) == 51)
			{
				ff = this.Descriptors()[0];
			}

			return ff;
		}

		public override void Decode(Stream stream, ref Image previewImage, ref string previewString, ref LoadStatus previewStatus, PropertyWriter properties, bool extractPreviewString)
		{
			previewStatus = LoadStatus.Image;
			previewImage = null;
		}

		public override void Recover(DiskReader reader, FileItem p)
		{
			p.Size = 0;

			reader.Seek(p.TotalBytes);
			reader.Read(FormatHandler.GetBuffer(), 0, 256);

			// The 16-bit field cannot hold 65536, so a stored 1 stands for it.
			int pageSize = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 16));
			if (pageSize == 1)
				pageSize = 0x10000;

			// In the SQLite format, the page count at 28 is valid only when the change counter at
			// 24 equals the version-valid-for number at 92, and the check below requires exactly
			// this.
			uint dbPageCount = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 28));
			uint dbPageCount_later = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 24));
			uint versionValidForNumber = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 92));

			// bail if just one of the conditions are true, since this doesn't seem like a valid SQLite file
			if (dbPageCount == 0
				|| dbPageCount_later != versionValidForNumber
				|| pageSize < 512
				|| (pageSize & (pageSize - 1)) != 0)
			{
				// The page size must be a power of two of at least 512.
				p.SetFailed(true);
				return;
			}

			// Example: a page size of 4096 and 10 pages give 40960 bytes.
			p.Size = (long)(pageSize * dbPageCount);
			return;
		}
	}
}
