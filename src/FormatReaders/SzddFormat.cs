/*
 * Recognizes SZDD archives by a seven-byte signature and gives them no preview. Recover reads the
 * 14-byte header and walks the control-byte coded data. It counts every consumed byte in p.Size
 * until the stored uncompressed size is reached or the input ends.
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
	public class SzddFormat : FormatHandler
	{
		public SzddFormat() : base()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.SzddArchive(), Messages.SzddExtension()));
		}


		public override FormatDescriptor Identify(byte[] bytes, DiskReader dr, long blockNum)
		{
			FormatDescriptor ff = null;

			if (bytes[0] == 'S' && bytes[1] == 'Z' && bytes[2] == 'D' && bytes[3] == 'D' &&
				bytes[4] == 0x88 && bytes[5] == 0xF0 && bytes[6] == '\'')
			{
				ff = this.Descriptors()[0];
			}

			return ff;
		}

		public override void Decode(Stream stream, ref Image previewImage, ref string previewString, ref LoadStatus previewStatus, PropertyWriter properties, bool extractPreviewString)
		{
			previewImage = null;
			previewStatus = LoadStatus.Image;
		}

		public override void Recover(DiskReader reader, FileItem p)
		{
			using BufferedStream s = new BufferedStream(new SourceStream(reader, p.TotalBytes), 65536);
			s.ReadExactly(FormatHandler.GetBuffer(), 0, 14);

			// the header is 14 bytes long, and the uncompressed data size is stored at offset 10

			p.Size = 14;

			// An uncompressed size above 64 MiB throws instead of being walked.
			if (EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 10)) > 64 * 1024 * 1024)
				throw new System.IO.InvalidDataException(Messages.SizeTooLarge() + EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 10)));

			// walk the compressed data until the uncompressed size is reached

			long memPos = 0;
			long size = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 10));
			while (memPos < size)
			{
				int ctl = s.ReadByte();
				// When the input runs out, Size covers only the bytes read so far.
				if (ctl < 0)
					return;
				p.Size++;

				// Each control byte governs up to eight items, lowest bit first. A set bit marks a
				// one-byte literal. A clear bit marks a two-byte reference whose second byte's low
				// 4 bits plus 3 give its output length.
				for (int bit = 1; bit < 256 && memPos < size; bit <<= 1)
				{
					if ((ctl & bit) != 0)
					{
						int b = s.ReadByte();
						if (b < 0)
							return;
						p.Size++;
						memPos++;
					}
					else
					{
						int _ = s.ReadByte();
						int b = s.ReadByte();
						if (b < 0)
							return;
						p.Size += 2;
						// Example: with size 5 and control byte 0x01, Size goes 15, then 16 for
						// the literal, then 18 for a reference with second byte 0x01 that adds 4
						// output bytes, and the walk ends.
						memPos += (b & 0xF) + 3;
					}
				}
			}
		}
	}
}
