/*
 * Identifies two variants of a document format from a fixed header pattern across its first 28
 * bytes and registers a document descriptor for each, and its Decode returns no image.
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
	public class LegacyDocumentCarver : FormatHandler
	{
		/// <summary>
		/// Identify picks these descriptors by index, so the first Add must be the variant with
		/// byte 22 equal to 1 and the second the one with byte 22 equal to 2.
		/// </summary>
		public LegacyDocumentCarver()
		{
			Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, Messages.LB(), Messages.SS()));
			Descriptors().Add(new FormatDescriptor(this, FormatType.Documents, false, Messages.LB(), Messages.Ss()));
		}

		/// <summary>
		/// Needs at least 28 bytes. After the shared first four bytes, bytes 8–27 must match one
		/// fixed pattern in which only byte 22 differs. A value of 1 selects descriptor 0, 2
		/// selects descriptor 1, and anything else yields null.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor descriptor = null;
			if (bytes[0] == 1 && bytes[1] == 15 && bytes[2] == 0 && bytes[3] == 0)
			{
				if (bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0 && bytes[11] == 0 && bytes[12] == 0 && bytes[13] == 0 && bytes[14] == 0 && bytes[15] == 0 && bytes[16] == 0 && bytes[17] == 0 && bytes[18] == 0 && bytes[19] == 0 && bytes[20] == 0 && bytes[21] == 0 && bytes[22] == 1 && bytes[23] == 0 && bytes[24] == 99 && bytes[25] == 0 && bytes[26] == 0 && bytes[27] == 0)
				{
					descriptor = Descriptors()[0];
				}
				else if (bytes[8] == 0 && bytes[9] == 0 && bytes[10] == 0 && bytes[11] == 0 && bytes[12] == 0 && bytes[13] == 0 && bytes[14] == 0 && bytes[15] == 0 && bytes[16] == 0 && bytes[17] == 0 && bytes[18] == 0 && bytes[19] == 0 && bytes[20] == 0 && bytes[21] == 0 && bytes[22] == 2 && bytes[23] == 0 && bytes[24] == 99 && bytes[25] == 0 && bytes[26] == 0 && bytes[27] == 0)
				{
					descriptor = Descriptors()[1];
				}
			}
			return descriptor;
		}

		/// <summary>
		/// Reports LoadStatus.Image while leaving image null, and reads nothing from the stream.
		/// </summary>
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
