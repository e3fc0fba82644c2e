/*
 * Recognises a raw picture format by a fixed header pattern, takes its thumbnail from an embedded
 * preview, and derives its size from header fields. Both LoadThumbnail and ReadSize read the first
 * 128 bytes into the shared buffer. Each compares the first 16 bytes, read as ASCII, with
 * StringTable.RafMagic() before using any offsets. Header integers are big-endian and are
 * converted with Log.fixBigEndian.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Core;
using Support;
using App.Text;
using App.Cleanup;
using DiskDigger.Formats;

namespace DiskDigger.Signatures
{
	public class FujiFormat : FileFormat
	{
		public FujiFormat()
		{
			FragmentSignatures().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.RawImageDescription(), StringTable.RafExtension()));
		}
		
		public override FormatDescriptor Identify(byte[] bytes, BlockDevice f, long fragmentPosition)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 70
				&& bytes[1] == 85
				&& bytes[2] == 74
				&& bytes[3] == 73
				&& bytes[12] == 82
				&& bytes[13] == 65
				&& bytes[14] == 87
				&& bytes[15] == 32
				&& bytes[16] == 48
				&& bytes[17] == 50
				&& bytes[18] == 48
				&& bytes[19] == 49)
				result = FragmentSignatures()[0];
			return result;
		}
		
		public override void LoadThumbnail(Stream stream, ref Image image, ref string imageType, ref ContentKind deletionStatus, MetadataWriter propertyBag, bool gimmeThumb)
		{
			image = null;
			deletionStatus = ContentKind.Icon;

			stream.ReadExactly(sharedBuffer, 0, 128);
            string magicCheck = Encoding.ASCII.GetString(sharedBuffer, 0, 16);
            // if this ain't the right file format, return
            if (!magicCheck.Equals(StringTable.RafMagic()))
				return;

			uint filePreviewOffset = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, 84));
			uint filePreviewLength = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, 88));
			// The preview offset and length come from bytes 84 and 88. A preview of 5,242,880
			// bytes or more is skipped, so image stays null.
			if (filePreviewLength < 5242880u)
			{
				stream.Seek(filePreviewOffset, System.IO.SeekOrigin.Begin);
				byte[] filePreview = new byte[filePreviewLength];
				stream.ReadExactly(filePreview, 0, (int)filePreviewLength);

				// The preview bytes are copied into a MemoryStream and rewound so that Bitmap
				// decodes them from the start.
				using (MemoryStream s = new MemoryStream())
				{
					s.Write(filePreview, 0, (int)filePreviewLength);
					s.Seek(0, System.IO.SeekOrigin.Begin);
					image = new Bitmap(s);
				}
			}
		}
		
		public override void ReadSize(BlockDevice inputFile, FileRecord oldFile)
		{
            // An OffsetStream beginning at the record's offset makes every header offset relative
            // to the start of the file.
            using (OffsetStream stream = new OffsetStream(inputFile, oldFile.offset))
            {
                stream.ReadExactly(sharedBuffer, 0, 128);
            }

            string magicCheck = Encoding.ASCII.GetString(sharedBuffer, 0, 16);
            // if this ain't the right file format, return
            if (!magicCheck.Equals(StringTable.RafMagic()))
			{
				oldFile.sizeOnDisk = 0;
				return;
			}

			uint dataOffset = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, 100));
			uint dataLength = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, 104));

			// The size is the end of the data region. For example, offset 2,000,000 plus length
			// 20,000,000 gives 22,000,000. Totals over 100,000,000 are reset to 0, the same result
			// as a failed header check.
			oldFile.sizeOnDisk = dataOffset + dataLength;
			
			// sanity check
			if (oldFile.sizeOnDisk > 100000000)
				oldFile.sizeOnDisk = 0;

		}
		
	}

}
