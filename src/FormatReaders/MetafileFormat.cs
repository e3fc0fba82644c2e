/*
 * Recognizes enhanced metafiles and two forms of Windows metafile by header bytes, mapping the
 * second and third forms to the same descriptor. It computes each file's length from size fields
 * in the first 88 bytes. Decode renders through Bitmap and, on a partial read, also extracts an
 * enhanced metafile's description. Recover uses the same header parsing only for the length.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using App.Errors;
using Imaging;
using Framework;
using ViewModels;

namespace FormatReaders
{
	/// <summary>
	/// Enhanced and Windows metafile scanner.
	/// </summary>
	public class MetafileFormat : FormatHandler
	{
		public MetafileFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, true, Messages.LC(), Messages.aAQ()));
			this.Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Pictures, true, Messages.LC(), Messages.aAq()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader diskReader, long curOffset)
		{
			FormatDescriptor df = null;

			if (bytes[0] == 1 && bytes[1] == 0 && bytes[40] == 0x20 && bytes[41] == 0x45 && bytes[42] == 0x4D && bytes[43] == 0x46)
			{
				// enhanced metafile
				df = this.Descriptors()[0];
			}
			else if (bytes[0] == 0xD7 && bytes[1] == 0xCD && bytes[2] == 0xC6 && bytes[3] == 0x9A && bytes[22] == 1 && bytes[23] == 0)
			{
				// placeable Windows metafile
				df = this.Descriptors()[1];
			}
			else if (bytes[0] == 1 && bytes[1] == 0 && bytes[2] == 9 && bytes[3] == 0 && bytes[5] < 9 && bytes[5] > 2 && bytes[16] == 0 && bytes[17] == 0)
			{
				// Windows metafile
				df = this.Descriptors()[1];
			}

			return df;
		}

		public override void Decode(Stream stream, ref Image image, ref string fileName, ref LoadStatus errorState, PropertyWriter propertyList, bool fullRead)
		{
			image = null;
			errorState = LoadStatus.Image;

			// Properties are collected only when fullRead is false, and the length found here is
			// discarded.
			if (!fullRead)
			{
				long fileLength = 0;
				ReadMetafileInfo(stream, ref fileLength, propertyList);
			}

			// ReadMetafileInfo moves the stream, so it is rewound before Bitmap reads the whole
			// file.
			stream.Seek(0, SeekOrigin.Begin);
			image = new Bitmap(stream);
		}

		public override void Recover(DiskReader diskReader, FileItem item)
		{
			using (SourceStream stream = new SourceStream(diskReader, item.TotalBytes))
			{
				ReadMetafileInfo(stream, ref item.Size, new PropertyWriter());
			}
		}

		public void ReadMetafileInfo(Stream stream, ref long fileLength, PropertyWriter propertyList)
		{
			// An empty or exhausted stream leaves fileLength unchanged.
			if (stream.Position >= stream.Length)
			{
				return;
			}

			byte[] header = FormatHandler.GetBuffer();
			stream.ReadExactly(header, 0, 88);

			if (header[0] == 1 && header[1] == 0 && header[40] == 0x20 && header[41] == 0x45 && header[42] == 0x4D && header[43] == 0x46)
			{
				int headerSize = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 4));
				if (headerSize > 65536)
				{
					return;
				}
				if (headerSize <= 8)
				{
					return;
				}

				// fileLength is set before the description checks below, so a later early return
				// still reports this length.
				fileLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 48));
				uint descriptionLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 60));
				// The subtraction is unsigned. An offset of 100 gives a 12-byte gap to skip and 88
				// gives none; anything below 88 wraps to a huge value that the next check rejects.
				uint descriptionGap = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 64)) - 88u;
				if (descriptionGap > 65536u)
				{
					return;
				}
				if (descriptionLength > 65536u)
				{
					return;
				}

				if (descriptionGap > 0u)
				{
					if (stream.Position >= stream.Length)
					{
						return;
					}
					stream.Seek(descriptionGap, SeekOrigin.Current);
				}

				if (stream.Position >= stream.Length)
				{
					return;
				}

				// descriptionLength is used as a byte count, and the bytes are decoded as UTF-16
				// little-endian.
				byte[] descriptionBytes = new byte[descriptionLength];
				stream.ReadExactly(descriptionBytes, 0, (int)descriptionLength);
				string description = Encoding.Unicode.GetString(descriptionBytes, 0, (int)descriptionLength);
				description = description.Replace(Messages.BN(), Messages.bA());
				if (propertyList != null)
				{
					propertyList.Add(Messages.aAR(), description);
				}
			}
			else if (header[0] == 0xD7 && header[1] == 0xCD && header[2] == 0xC6 && header[3] == 0x9A && header[22] == 1 && header[23] == 0)
			{
				// The placeable form holds the plain header 22 bytes later, so the field read at
				// offset 6 in the plain form is at 28 here, and 22 is added to the 18. For
				// example, a value of 1000 gives 40 + 2000 = 2040.
				fileLength = 40u + EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 28)) * 2u;
			}
			else if (header[0] == 1 && header[1] == 0 && header[2] == 9 && header[3] == 0 && header[5] > 2 && header[5] < 9 && header[16] == 0 && header[17] == 0)
			{
				// The size field counts two-byte units: a value of 1000 gives 18 + 2000 = 2018
				// bytes.
				fileLength = 18u + EndianConverter.FromLittleEndian(BitConverter.ToUInt32(header, 6)) * 2u;
			}
		}
	}
}
