/*
 * Recognises a text file by two markers near its start and sizes it by searching forward for an
 * end pattern. Identify looks only at the first 512 bytes, or fewer if the buffer is shorter.
 * Recover ignores the header and relies only on the search.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System;
using System.Drawing;
using System.IO;
using ViewModels;

namespace FileFormats
{
	public class DxfFormat : FormatHandler
	{
		public DxfFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.LC(), Messages.Qm()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			int crLfPos = EndianConverter.IndexOf(bytes, sectionMarkerCrLf, 0, Math.Min(bytes.Length, 512));
			int lfPos = EndianConverter.IndexOf(bytes, sectionMarkerLf, 0, Math.Min(bytes.Length, 512));
			// The two marker arrays hold the same sequence, with 13,10 pairs in one and lone 10
			// bytes in the other, so either line-ending style passes. The Messages.QN() text must
			// then also occur in the same window.
			if (crLfPos >= 0 || lfPos >= 0)
			{
				int headerPos = EndianConverter.IndexOf(bytes, Messages.QN(), 0, Math.Min(bytes.Length, 512));
				if (headerPos >= 0)
				{
					result = this.Descriptors()[0];
				}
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
			// Zeroing first means a search that throws leaves Size at 0.
			item.Size = 0L;
			reader.Seek(item.TotalBytes);
			byte[] pattern = new byte[]
			{
				10,
				69,
				79,
				70
			};
			// The search covers at most 50,000,000 bytes from the item's start, and 2 is added to
			// the position ByteSearch returns.
			item.Size = EndianConverter.ByteSearch(reader, pattern, 50000000L) + 2L;
		}

		private byte[] sectionMarkerCrLf = new byte[]
		{
			48,
			13,
			10,
			83,
			69,
			67,
			84,
			73,
			79,
			78,
			13,
			10
		};

		private byte[] sectionMarkerLf = new byte[]
		{
			48,
			10,
			83,
			69,
			67,
			84,
			73,
			79,
			78,
			10
		};
	}
}
