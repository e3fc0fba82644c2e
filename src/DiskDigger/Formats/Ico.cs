/*
 * Recognizes ICO files by their header and directory, draws a preview strip of the distinct icon
 * sizes, and saves icons found on disk. Detection checks every directory entry for square standard
 * sizes and plausible data sizes and offsets. Save takes the file length from the entry with the
 * highest data offset. The disk preview first saves into a memory stream and then reuses the
 * stream preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace DiskDigger.Formats
{
	class Ico : FormatBase
	{
		public Ico()
		{
			this.Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "imagefile", "ICO", Localizer.GetLocalizedUIString("filedesc_ico")));

		}

		public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
		{
			FormatExtension ret = null;
			
			// The header must begin 0, 0, 1, 0 and byte 5 must be zero, so the image count is the
			// single byte at offset 4, limited to 1 through 32.
			if (bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0 && bytes[5] == 0)
			{
				int numImgs = bytes[4];
				if (numImgs == 0 || numImgs > 0x20)
					return null;

				int offset = 6;
				// Directory entries are 16 bytes each starting at offset 6, so entry i begins at 6
				// + 16*i, which puts entry 1 at 22.
				for (int i = 0; i < numImgs; i++)
				{
					byte imgWidth = bytes[offset++];
					byte imgHeight = bytes[offset++];
					byte imgColors = bytes[offset++];
					offset++;
					UInt16 imgPlanes = BitConverter.ToUInt16(bytes, offset);
					offset += 2;
					UInt16 imgBPP = BitConverter.ToUInt16(bytes, offset);
					offset += 2;
					UInt32 imgDataSize = BitConverter.ToUInt32(bytes, offset);
					offset += 4;
					UInt32 imgDataOffset = BitConverter.ToUInt32(bytes, offset);
					offset += 4;

					// Each entry must be square with a side of 16, 24, 32, 48 or 64 and have a
					// listed bit depth. Its data size must lie between 0x80 and 0x100000 and its
					// offset between 0x10 and 0x200000. A single failing entry rejects the whole
					// buffer.
					if (imgWidth != imgHeight)
						return null;
					if (!(imgWidth == 16 || imgWidth == 24 || imgWidth == 32 || imgWidth == 48 || imgWidth == 64))
						return null;
					if (!(imgHeight == 16 || imgHeight == 24 || imgHeight == 32 || imgHeight == 48 || imgHeight == 64))
						return null;
					if (!(imgBPP == 32 || imgBPP == 24 || imgBPP == 16 || imgBPP == 8 || imgBPP == 4 || imgBPP == 2 || imgBPP == 1 || imgBPP == 0))
						return null;
					if (imgDataSize > 0x100000)
						return null;
					if (imgDataSize < 0x80)
						return null;
					if (imgDataOffset > 0x200000)
						return null;
					if (imgDataOffset < 0x10)
						return null;
					// The bitmap header is checked only when the data offset falls inside the
					// buffer; otherwise the entry passes on the directory checks alone.
					if (imgDataOffset < bytes.Length - 8)
					{
						UInt32 BITMAPINFOHEADER = BitConverter.ToUInt32(bytes, (int)imgDataOffset);
						if (BITMAPINFOHEADER != 0x28) // that means it's not a BITMAPINFOHEADER
							return null;
					}
				}

				ret = Extensions[0];
			}
			return ret;
		}

		public override FormatExtension DetectFormat(byte[] bytes)
		{
			return DetectFormat(bytes, null, 0);
		}

		public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
		{
			previewType = PreviewType.Image;
			try
			{
				using (MemoryStream memStream = new MemoryStream())
				{
					string sugFileName = "";
					// A maxBytes of 0 works here because Save computes its own length from the
					// directory.
					Save(sector, disk, memStream, 0, ref sugFileName);
					memStream.Seek(0, SeekOrigin.Begin);
					GetPreview(memStream, ref imagePreview, ref textPreview, ref previewType, propertyList);
				}
			}
			catch { }
		}

		public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
		{
			imagePreview = null;

			try
			{
				byte[] tempBytes = new byte[32];

				stream.Read(tempBytes, 0, 6);
				// Here the count is read as 16 bits, bytes 4 and 5 together.
				UInt16 numImgs = BitConverter.ToUInt16(tempBytes, 4);
				Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_NumIcons"), numImgs.ToString());

				// we MIGHT have a duplicate
				List<Size> sizes = new List<Size>();

				int maxWidth = 0, maxHeight = 0;
				for (int i = 0; i < numImgs; i++)
				{
					stream.Read(tempBytes, 0, 16);
					byte width = tempBytes[0];
					byte height = tempBytes[1];
					// Entries with a width or height of 0 are left out of the strip.
					if (width != 0 && height != 0)
					{
						Size size = new Size(width, height);
						// look if the icon's width and height is equal to any existing icons' width and height
						Size dupe = sizes.Find((Size z) => { return z.Width == width && z.Height == height; });
						// Find returns a default Size when nothing matches, which IsEmpty detects,
						// so each width and height pair is added only once.
						if (dupe.IsEmpty)
						{
							sizes.Add(size);
						}
						if (width > maxWidth)
							maxWidth = width;
						if (height > maxHeight)
							maxHeight = height;
					}
				}

				int totalWidth = 0;
				foreach (Size s in sizes)
				{
					totalWidth += s.Width;
				}
				// Lays the sizes side by side with a 1-pixel gap: sizes 16 and 32 give a 49x32
				// bitmap, drawn at x 0 and 17.
				imagePreview = new Bitmap(totalWidth + (sizes.Count - 1), maxHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

				int xOffset = 0;
				foreach (Size s in sizes)
				{
					try
					{
						// Each Icon is rebuilt from the start of the stream, falling back to the
						// default size. Any failure leaves that slot blank, while xOffset still
						// advances.
						stream.Seek(0, SeekOrigin.Begin);
						Icon icon = null;
						try
						{
							icon = new Icon(stream, s);
						}
						catch { } // if this fails, we'll settle for the default size, as specified by icon header
						if (icon == null)
							icon = new Icon(stream);
						Graphics g = Graphics.FromImage(imagePreview);
						g.DrawImage(icon.ToBitmap(), xOffset, 0);
					}
					catch { }
					xOffset += s.Width + 1;
				}
			}
			catch { }
		}

		public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
		{
			try
			{
				disk.SeekSector(sector);
				// Parses the directory from a single sector read into tempBytes.
				disk.ReadBytes(tempBytes, 0, disk.bytesPerSector);

				int numImgs = tempBytes[4];
				if (numImgs == 0 && numImgs > 10)
					return;
				int offset = 6;
				UInt32 imgTopDataSize = 0;
				UInt32 imgTopDataOffset = 0;
				for (int i = 0; i < numImgs; i++)
				{
					byte imgWidth = tempBytes[offset++];
					byte imgHeight = tempBytes[offset++];
					byte imgColors = tempBytes[offset++];
					offset++;
					UInt16 imgPlanes = BitConverter.ToUInt16(tempBytes, offset);
					offset += 2;
					UInt16 imgBPP = BitConverter.ToUInt16(tempBytes, offset);
					offset += 2;
					UInt32 imgDataSize = BitConverter.ToUInt32(tempBytes, offset);
					offset += 4;
					UInt32 imgDataOffset = BitConverter.ToUInt32(tempBytes, offset);
					offset += 4;

					// for the filesize, we want to store the size set at the highest offset
					if (imgDataOffset > imgTopDataOffset)
					{
						imgTopDataOffset = imgDataOffset;
						imgTopDataSize = imgDataSize;
					}
				}

				// When every entry has a zero offset, the total is 0 and nothing is saved.
				if (imgTopDataOffset + imgTopDataSize == 0)
					return;

				// Uses the highest data offset plus that entry's size; for example, entries at
				// offsets 38 and 1166 with sizes 1128 and 2216 give 1166 + 2216 = 3382 bytes.
				UInt32 fileSize = imgTopDataOffset + imgTopDataSize;

				base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
			}
			catch (Exception ex)
			{
				// Errors are logged to the debug output with the extension and sector instead of
				// propagating.
				Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
			}
		}
	}
}
