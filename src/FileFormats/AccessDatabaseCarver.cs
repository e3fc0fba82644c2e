/*
 * Recognizes two variants of a database file by fixed header bytes and registers one document
 * descriptor for each variant, and its Decode produces no preview image.
 */
using System.Drawing;
using System.IO;
using App.Errors;
using ViewModels;
using DiskDigger.Formats;
using Imaging;
using Framework;

namespace FileFormats
{
	public class AccessDatabaseCarver : FormatHandler
	{
		public AccessDatabaseCarver()
		{
			Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, Messages.Ld(), Messages.SR()));
			Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, Messages.Ld(), Messages.Sr()));
		}

		/// <summary>
		/// Needs at least 19 bytes. Both variants share the bytes at 0–3 and 16–18, and then bytes
		/// 13–15 pick the variant. Index 0 or 1 must follow the order of the constructor's Add
		/// calls. Any other header returns null.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 0 && bytes[1] == 1 && bytes[2] == 0 && bytes[3] == 0 && bytes[16] == 32 && bytes[17] == 68 && bytes[18] == 66)
			{
				if (bytes[13] == 74 && bytes[14] == 101 && bytes[15] == 116)
				{
					descriptor = Descriptors()[0];
				}
				else if (bytes[13] == 65 && bytes[14] == 67 && bytes[15] == 69)
				{
					descriptor = Descriptors()[1];
				}
			}
			return descriptor;
		}

		public override void Decode(Stream stream, ref Image image, ref string info, ref LoadStatus status, PropertyWriter properties, bool thumbnail)
		{
			image = null;
			status = LoadStatus.Image;
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
		}
	}
}
