/*
 * Recognises a file by a six-byte signature and does nothing else: decoding gives no image, and
 * recovery leaves the item's size as it was.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System.Drawing;
using System.IO;
using ViewModels;

namespace FileFormats
{
	public class DwgFormat : FormatHandler
	{
		public DwgFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, false, Messages.LC(), Messages.QM()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			// Bytes 0–3 are fixed, while bytes 4 and 5 may each be any value from 48 to 57, so one
			// check accepts a hundred signature variants.
			if (bytes[0] == 65 && bytes[1] == 67 && bytes[2] == 49 && bytes[3] == 48 && bytes[4] >= 48 && bytes[4] <= 57 && bytes[5] >= 48 && bytes[5] <= 57)
			{
				result = this.Descriptors()[0];
			}
			return result;
		}

		public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
		}
	}
}
