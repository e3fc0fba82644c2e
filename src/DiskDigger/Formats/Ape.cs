/*
 * Recognizes APE audio by the ASCII signature "MAC " followed by a 16-bit version number. It
 * derives the file length from a header field so that preview, search info and saving all use the
 * same size. GetApeInfo reads the first 256 bytes, from the disk at a sector or else from a
 * stream.
 */
using System;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
	class Ape : FormatBase
	{
		public Ape()
		{
			Extensions.Add(new FormatExtension(this, FormatType.AudioVideo, true, "musicfile", "APE", Localizer.GetLocalizedUIString("filedesc_ape")));
		}

		public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
		{
			FormatExtension ext = null;
			
			if (bytes[0] == (byte)'M'
				&& bytes[1] == (byte)'A'
				&& bytes[2] == (byte)'C'
				&& bytes[3] == (byte)' ')
			{
				UInt16 ver = BitConverter.ToUInt16(bytes, 4);
				// The bounds are exclusive: a version of 3990 is accepted, while 3000 or 8000
				// leaves the format undetected.
				if (ver > 3000 && ver < 8000)
					ext = Extensions[0];
			}

			return ext;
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
				long fileSize = 0;
				GetApeInfo(sector, disk, null, ref fileSize, propertyList);
				Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), fileSize.ToString());
			}
			catch{}
		}

		public override void GetPreview(System.IO.Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
		{
		}

		public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
		{
			try
			{
				// The size is written straight into the search result. GetApeInfo zeroes it first,
				// so a failed read leaves the result's size at 0.
				GetApeInfo(sector, disk, null, ref s.fileSize, null);
			}
			catch { }
		}

		public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
		{
			try
			{
				long fileSize = 0;
				GetApeInfo(sector, disk, null, ref fileSize, null);
				// The computed size replaces the caller's maxBytes as the number of bytes to copy.
				base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
			}
			catch (Exception ex)
			{
				Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}",
					this.Extensions[0].ext, sector, ex.Message));
				return;
			}
		}

		public void GetApeInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
		{
			fileSize = 0;

			if (disk != null)
			{
				disk.SeekSector(sector);
				disk.ReadBytes(tempBytes, 0, 256);
			}
			else
			{
				stream.Read(tempBytes, 0, 256);
			}

			fileSize = 124;
			// The unsigned 32-bit value at offset 24 is added to a fixed 124 bytes. For example, a
			// field value of 1000000 gives a size of 1000124.
			fileSize += BitConverter.ToUInt32(tempBytes, 24);
		}
	}
}
