/*
 * Recognizes cabinet archives by their header and recovers them from a disk or a stream. The
 * 32-bit value at offset 8 of the header serves as both the reported size and the number of bytes
 * to save. Preview, info and save all go through GetCabInfo, which reads the first 32 header bytes
 * into the inherited tempBytes buffer.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
	class Cab : FormatBase
	{
		public Cab()
		{
			this.Extensions.Add(new FormatExtension(this, FormatType.Other, true, "zipfile", "CAB", Localizer.GetLocalizedUIString("filedesc_cab")));
			
		}

		public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
		{
			FormatExtension ret = null;
			// "MSCF"
			if (bytes[0] == 0x4D && bytes[1] == 0x53 && bytes[2] == 0x43 && bytes[3] == 0x46)
			{
				// Besides the signature, bytes 24 and 25 must equal 3 and 1; otherwise the method
				// returns null.
				if (3 == bytes[24] && 1 == bytes[25])
				{
					ret = Extensions[0];
				}
			}
			return ret;
		}

		public override FormatExtension DetectFormat(byte[] bytes)
		{
			// Buffer-only detection; no disk or sector is used.
			return DetectFormat(bytes, null, 0);
		}

		public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
		{
			previewType = PreviewType.Image;
			try
			{
				long fileSize = 0;
				GetCabInfo(sector, disk, null, ref fileSize, propertyList);
				Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
			}
			catch { }
		}

		public override void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
		{
			imagePreview = null;
			previewType = PreviewType.Image;
			try
			{
				long fileSize = 0;
				GetCabInfo(0, null, stream, ref fileSize, propertyList);
				Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
			}
			catch { }
		}

		public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
		{
			try
			{
				// Writes the header size straight into the search result, and a failure leaves the
				// size unchanged.
				GetCabInfo(sector, disk, null, ref s.fileSize, null);
			}
			catch { }
		}

		/// <summary>
		/// Reads at the given sector when a disk is supplied, otherwise from the stream's current
		/// position. A stream already at its end returns early and leaves fileSize as it was passed
		/// in.
		/// </summary>
		public void GetCabInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
		{
			if (disk != null)
				disk.SeekSector(sector);
			if (disk != null)
				disk.ReadBytes(tempBytes, 0, 32);
			else
			{
				if (stream.Position >= stream.Length) return;
				stream.Read(tempBytes, 0, 32);
			}
			// The value is read little-endian by BitConverter on the usual platforms.
			fileSize = BitConverter.ToUInt32(tempBytes, 8);
		}

		public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
		{
			try
			{
				long fileSize = 0;
				GetCabInfo(sector, disk, null, ref fileSize, null);

				// Limits the copy to the size read from the header.
				base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
			}
			catch (Exception ex)
			{
				Functions.AddDebugString(String.Format("Error saving {0} file at sector {1}: {2}", Extensions[0].ext, sector.ToString(), ex.Message));
			}
		}
	}
}
