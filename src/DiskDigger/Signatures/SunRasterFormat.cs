/*
 * Recognises a raster picture format by a four-byte signature plus plausible dimensions, decodes
 * it for a thumbnail, and estimates its size from header fields. Header integers are consecutive
 * big-endian 32-bit values that follow the signature. ReadSize adds the values at offsets 16 and
 * 28 to a 32-byte header to get the size.
 */
using System;
using System.Drawing;
using System.IO;
using Core;
using Support;
using App.Text;
using App.Cleanup;
using DiskDigger.Formats;

namespace DiskDigger.Signatures
{
	public class SunRasterFormat : FileFormat
	{
		public SunRasterFormat()
		{
			FragmentSignatures().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.ImageDescription(), StringTable.RasExtension()));
		}
		
		public override FormatDescriptor Identify(byte[] bytes, BlockDevice f, long fragmentPosition)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 89
				&& bytes[1] == 166
				&& bytes[2] == 106
				&& bytes[3] == 149)
			{
				int ex = 4;
				uint width = Log.fixBigEndian(BitConverter.ToUInt32(bytes, ex));
				ex += 4;
				uint height = Log.fixBigEndian(BitConverter.ToUInt32(bytes, ex));
				ex += 4;
				uint depth = Log.fixBigEndian(BitConverter.ToUInt32(bytes, ex));
				ex += 4;
				
				// sanity check
				if (width > 0 && width < 20000 && height > 0 && height < 20000 && depth > 0 && depth <= 32)
					result = FragmentSignatures()[0];
			}
			return result;
		}
		
		public override void LoadThumbnail(Stream stream, ref Image image, ref string imageType, ref ContentKind deletionStatus, MetadataWriter propertyBag, bool gimmeThumb)
		{
			image = null;
			deletionStatus = ContentKind.Icon;
			
			// The stream is rewound so that ImageReader decodes it from the header.
			stream.Seek(0, System.IO.SeekOrigin.Begin);
			
			image = ImageReader.GetBitmap(stream);
			// Width and height are taken from the decoded image, not from the header.
			if (propertyBag != null)
			{
				propertyBag.addProperty(Localizer.xml_PropertyFilter(StringTable.WidthLabel()), image.Width.ToString());
				propertyBag.addProperty(Localizer.xml_PropertyFilter(StringTable.HeightLabel()), image.Height.ToString());
			}
		}
		
		public override void ReadSize(BlockDevice inputFile, FileRecord oldFile)
		{
			inputFile.setIndex(oldFile.offset);
			inputFile.readFully(sharedBuffer, 0, 32);
			oldFile.sizeOnDisk = 32;
			
			int ex = 4;
			// first fields (after the 4-byte signature) are the two dimensions
			oldFile.width = (int)Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, ex));
			ex += 4;
			oldFile.height = (int)Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, ex));
			ex += 4;
			 	
			uint depth = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, ex));
			ex += 4;
			uint bytesInBuffer = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, ex));
			ex += 4;
			uint limits = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, ex));
			ex += 4;
			uint locks = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, ex));
			ex += 4;
			uint bytesAllocated = Log.fixBigEndian(BitConverter.ToUInt32(sharedBuffer, ex));
			ex += 4;
			
			// The size is the 32-byte header plus the values at offsets 16 and 28. For example, 32
			// + 0 + 30,000 gives 30,032. Totals over 10,000,000 are clamped to 10,000,000 rather
			// than reset to 0.
			oldFile.sizeOnDisk += bytesAllocated;
			oldFile.sizeOnDisk += bytesInBuffer;
			
			// sanity check
			if (oldFile.sizeOnDisk > 10000000)
				oldFile.sizeOnDisk = 10000000;
            
		}
		
	}
}
