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
	public class FontFormat : FormatHandler
	{
		private string[] otfNames = new string[] { "CopyrightNotice", "FamilyName", "SubfamilyName", "UniqueFontIdentifier", "FullFontName", "VersionString", "PostScriptName", "Trademark", "Manufacturer", "Designer", "Description", "URLVendor", "URLDesigner", "LicenseDescription", "LicenseInfoURL", "VendorID", "PreferredFamily", "PreferredSubfamily", "WINDOWSCompatibleFullName", "Sample", "PostScriptCID", "WWSFamilyName", "WWSSubfamilyName" };
			
		/// <summary>
		/// Initializes a new instance of the <see cref="FormatReaders.FontFormat"/> class.
		/// </summary>
		public FontFormat()
		{
			// Identify picks descriptors by index, so this order must stay: 0 for the plain sfnt
			// header, 1 for a 'ttcf' collection, 2 for an 'OTTO' font.
			this.Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, "TrueType/OpenType Font", "*.otf, *.ttf"));
			this.Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, "TrueType/OpenType Font", "*.ttc"));
			this.Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, "TrueType/OpenType Font", "*.otf"));
		}

		/// <summary>
		/// Determine whether or not a scanned file is this type.
		/// </summary>
		/// <returns>
		/// The FormatDescriptor if it is this type, or null if it's not.
		/// </returns>
		/// <param name='bytes'>
		/// The first bytes of the scanned file.
		/// </param>
		/// <param name='diskReader'>
		/// Reader on the disk.
		/// </param>
		/// <param name='curOffset'>
		/// Current offset.
		/// </param>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader diskReader, long curOffset)
		{
			FormatDescriptor df = null;
			
			//check if it's a TrueType font
			if (bytes[0] == 0 &&
				bytes[1] == 1 && 
				bytes[2] == 0 && 
				bytes[3] == 0 && 
				bytes[4] == 0 )
			{
				// Byte 4 must be zero, so this high byte of numTables is zero and only fonts with
				// fewer than 256 tables match.
				ushort numTables = EndianConverter.Swap(BitConverter.ToUInt16(bytes, 4));
				ushort searchRange = EndianConverter.Swap(BitConverter.ToUInt16(bytes, 6));
				ushort entrySelector = EndianConverter.Swap(BitConverter.ToUInt16(bytes, 8));

				// The directory must agree with itself: entrySelector is floor(log2(numTables))
				// and searchRange is 16 * 2^entrySelector. For example, 11 tables give
				// entrySelector 3 and searchRange 128.
				if ((ushort)(Math.Log(numTables, 2)) == entrySelector && (16 * Math.Pow(2, entrySelector)) == searchRange)
				{
					df = this.Descriptors()[0];
				}				
			}
			else if (bytes[0] == 't' &&
				bytes[1] == 't' &&
				bytes[2] == 'c' &&
				bytes[3] == 'f' )
			{
				//check to see if it's a font collection
				uint versionNum = EndianConverter.Swap(BitConverter.ToUInt32(bytes, 4));
				// Only collection header versions 1.0 and 2.0 are accepted.
				if (versionNum == 0x00010000 || versionNum == 0x00020000)
				{
					df = this.Descriptors()[1];
				}
			}
			else if (bytes[0] == 'O' &&
			         bytes[1] == 'T' &&
			         bytes[2] == 'T' &&
			         bytes[3] == 'O' &&
			         bytes[4] == 0 &&
			         bytes.Length > 384)
			{
				//check to see if it has the CFF table
				if (EndianConverter.IndexOf(bytes, "CFF\0", 0, 384) > 0)
				{
					df = this.Descriptors()[2];
				}
			}
			
			
			return df;
		}

		/// <summary>
		/// Extract the thumbnail from a file scanned by this scanner.
		/// </summary>
		/// <param name='stream'>
		/// Stream for the file to extract the thumbnail from.
		/// </param>
		/// <param name='image'>
		/// The output image.
		/// </param> 
		/// <param name='fileName'>
		/// The output suggested filename for this file.
		/// </param>
		/// <param name='errorState'>
		/// The load status.
		/// </param>
		/// <param name='propertyList'>
		/// List of extended properties for this file.
		/// </param>
		/// <param name='fullRead'>
		/// if set to <c>true</c> read the entire file contents from the reader. If <c>false</c> attempt a partial read if possible.
		/// </param>
		public override void Decode(Stream stream, ref Image image, ref string fileName, ref LoadStatus errorState, PropertyWriter propertyList, bool fullRead)
		{
			image = null;
			errorState = LoadStatus.Image;
			
			long fileLength = 0;
			string postScriptName = "Unnamed OTF";			
			// This reads from the stream's current position, so the stream must be at the start of
			// the font.
			MeasureFontLength(stream, ref fileLength, propertyList, ref postScriptName);
			
			//seek to beginning of font for font library call
			stream.Seek(0, SeekOrigin.Begin);
			byte[] bytes = new byte[stream.Length];
			// The whole stream is loaded, so its length must fit in an int.
			stream.ReadExactly(bytes, 0, (int)stream.Length);
			float sizePoints = 36;
			ImageFactory.RenderText(bytes, sizePoints, ref image);
		}

		/// <summary>
		/// Determine the length and name of a scanned file.
		/// </summary>
		public override void Recover(DiskReader diskReader, FileItem item)
		{
			using (SourceStream stream = new SourceStream(diskReader, item.TotalBytes))
			{
				// Properties go to a throwaway writer. Only the length and the caption are kept.
				MeasureFontLength(stream, ref item.Size, new PropertyWriter(), ref item.Caption);
			}
		}
		
		/// <summary>
		/// baseOffset is where this font's offset table starts. Table offsets in the directory are
		/// taken as absolute stream positions.
		/// </summary>
		public void ReadFontNames(Stream stream, uint baseOffset, ref long fileLength, PropertyWriter propertyList, ref string postScriptName)
		{
			//first arg: offset where the TTF part starts in the stream (non-zero in case of TrueType collections)
			stream.Seek(baseOffset, SeekOrigin.Begin);
			// The length stays 0 if the table count is rejected below.
			fileLength = 0;
			
			// Structure of OTF:
			// http://developer.apple.com/fonts/TTRefMan/RM06/Chap6.html
			//
			//  Offset Table:
			// ===============
			//
			// Type			Name				Description
			//
			// Fixed		sfnt version		0x00010000 for version 1.0.
			// USHORT		numTables			Number of tables.
			// USHORT		searchRange			(Maximum power of 2 <= numTables) x 16.
			// USHORT		entrySelector		Log2(maximum power of 2 <= numTables).
			// USHORT		rangeShift			NumTables x 16-searchRange.
			//
			//
			//  Table Directory:
			// ==================
			//
			// Type			Name				Description
			//
			// ULONG		tag					4 -byte identifier.
			// ULONG		checkSum			CheckSum for this table.
			// ULONG		offset				Offset from beginning of TrueType font file.
			// ULONG		length				Length of this table.
			
			//read 12 bytes from the header
			stream.ReadExactly(FormatHandler.GetBuffer(), 0, 12);
						
			ushort numTables       = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), 4));
			
			// try to filter out invalid files early.  Anything with greater than 1000 tables should be an invalid file.
			if (numTables > 1000)
				return;
						
			uint name_offset = 0;
			uint name_length = 0;
			uint maxOffset = 0;
			
			// read through each table
			for (int i = 0; i < numTables; i++)
			{		
				stream.ReadExactly(FormatHandler.GetBuffer(), 0, 16);
				
				string curTag = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, 4);
				uint curOffset = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 8));
				uint curLength = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 12));
				
				if (maxOffset < curOffset)
				{
					// the table with the highest offset sets the length
					maxOffset = curOffset;
					// This takes the offset of the table that starts last plus that table's
					// length. For example, a last table at 0x2000 with length 0x300 gives 0x2300.
					fileLength = maxOffset + curLength;
				}
				
				//have we reached the 'name' table
				if (curTag == "name")
				{
					// If more than one 'name' entry appears, the last one read is used.
					name_offset = curOffset;
					name_length = curLength;
				}
			}
			
			// check for font tables, which contain offsets from the beginning of the 'ttcf'
			if (name_offset != 0 && name_length >= 6 && name_length < 100000)
			{
				byte[] nameTable = new byte[name_length];
				stream.Seek(name_offset, SeekOrigin.Begin);
				stream.ReadExactly(nameTable, 0, (int) name_length);
			
				int curLoc = 0;
				ushort fNFormat = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
				curLoc += 2;
				ushort count = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
				curLoc += 2;
				ushort stringOffset = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
				curLoc += 2;
				
				// try to filter out invalid files early
				if (fNFormat > 2)
					return;
				
				// try to filter out invalid files early.  there shouldn't be more than a few hundred tables
				if (count > 1000)
					return;
				
				ushort nameId;
				ushort languageId;
				ushort platformId;
				ushort encodingId;
				ushort length;
				ushort offset;
				string stringValue = "N/A";
				string familyName = "N/A";
				string subfamilyName = "N/A";
				for (int i = 0; i < count; i++)
				{
					// Each name record is 12 bytes. Stop at the first record that doesn't fit
					// inside the table.
					if (curLoc + 12 > name_length)
						break;

					platformId = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
					curLoc += 2;
					encodingId = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
					curLoc += 2;
					languageId = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
					curLoc += 2;
					nameId = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
					curLoc += 2;
					length = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
					curLoc += 2;
					offset = EndianConverter.Swap(BitConverter.ToUInt16(nameTable, curLoc));
					curLoc += 2;
					
					// skip entries with an implausible length
					if (length <= 1000)
					{
						// The string must lie inside the table. stringOffset is measured from the
						// table start. One bad record ends the whole scan.
						if (offset > name_length || stringOffset + offset + length > name_length)
							break;

						// Name IDs beyond the otfNames list (0 to 22) are ignored.
						if (nameId < this.otfNames.Length)
						{
							// Platform 3 with encoding 1 is Windows Unicode BMP, stored as
							// UTF-16BE. Platform 1 with encoding 0 is Macintosh Roman, read here
							// as ASCII.
							if (platformId == 3 && encodingId == 1)
							{
								// unicode
								stringValue = Encoding.BigEndianUnicode.GetString(nameTable, stringOffset + offset, length);
							}
							else if (platformId == 1 && encodingId == 0)
							{
								// ascii
								stringValue = EndianConverter.Ascii.GetString(nameTable, stringOffset + offset, length);
							}
							else if (platformId == 0)
							{
								// 'Unicode'. use big endian
								stringValue = Encoding.BigEndianUnicode.GetString(nameTable, stringOffset + offset, length);
							}
							else
							{
								// unknown... skip this
								continue;
							}
						
							string nameString = this.otfNames[nameId];
							// The first family and subfamily records win, so later records in
							// other languages don't replace them.
							if (nameId == 1 && familyName == "N/A")
							{
								familyName = stringValue;
							}
							else if (nameId == 2 && subfamilyName == "N/A")
							{
								subfamilyName = stringValue;
							}
								
							if (propertyList != null)
							{
								// Every accepted record is added, so the same label can appear
								// several times.
								propertyList.Add(nameString, stringValue);
							}
						}
					}
				}
				
				if (familyName != "N/A")
				{					
					// For example, family "Sample" and subfamily "Bold" give "Sample-Bold".
					// Without a family record the caller's default name is kept.
					postScriptName = familyName;
					if (subfamilyName != "N/A")
					{
						postScriptName += "-" + subfamilyName;
					}
				}				
			}
		}

		public void MeasureFontLength(Stream stream, ref long fileLength, PropertyWriter propertyList, ref string postScriptName)
		{
			fileLength = 0;
			byte[] header = FormatHandler.GetBuffer();
			stream.ReadExactly(header, 0, 12);

			if (header[0] == 't' &&
				header[1] == 't' &&
				header[2] == 'c' &&
				header[3] == 'f')
			{
				// font collection: offsets of each font, followed by an optional signature entry
				uint numFonts = EndianConverter.Swap(BitConverter.ToUInt32(header, 8));
				// Capping the count at 256 keeps the offset table at no more than (256 + 3) * 4 =
				// 1036 bytes.
				if (numFonts > 256)
					return;

				// The three words after the per-font offsets hold the tag, length and offset of
				// the signature entry that a version 2 header adds.
				byte[] offsetTable = new byte[((int)numFonts + 3) * 4];
				stream.ReadExactly(offsetTable, 0, ((int)numFonts + 3) * 4);

				long fontLength = 0;
				int curLoc = 0;
				for (int i = 0; i < numFonts; i++)
				{
					uint fontOffset = EndianConverter.Swap(BitConverter.ToUInt32(offsetTable, curLoc));
					curLoc += 4;
					// ReadFontNames seeks to each offset itself, so the offsets must come from
					// offsetTable. The header buffer is shared and is overwritten by this call.
					// The last font that has a family name sets postScriptName.
					ReadFontNames(stream, fontOffset, ref fontLength, propertyList, ref postScriptName);
					if (fontLength > fileLength)
					{
						fileLength = fontLength;
					}
				}

				string tag = Encoding.ASCII.GetString(offsetTable, curLoc, 4);
				curLoc += 4;
				if (tag == Messages.aAF())
				{
					uint tableLength = EndianConverter.Swap(BitConverter.ToUInt32(offsetTable, curLoc));
					curLoc += 4;
					uint tableOffset = EndianConverter.Swap(BitConverter.ToUInt32(offsetTable, curLoc));
					curLoc += 4;
					// The signature block can lie past every font, so it may extend the length.
					if (tableOffset + tableLength > fileLength)
					{
						fileLength = tableOffset + tableLength;
					}
				}
			}
			else if (header[0] == 'O' &&
			         header[1] == 'T' &&
			         header[2] == 'T' &&
			         header[3] == 'O')
			{
				// For 'OTTO' fonts only the length is measured. No names or properties are read,
				// so the caller's default name stays.
				int numTables = EndianConverter.Swap(BitConverter.ToUInt16(header, 4));
				if (numTables > 100)
					return;

				for (int i = 0; i < numTables; i++)
				{
					// Reading continues after the 12-byte offset table, one 16-byte directory
					// entry at a time.
					stream.ReadExactly(header, 0, 16);
					uint tableOffset = EndianConverter.Swap(BitConverter.ToUInt32(header, 8));
					uint tableLength = EndianConverter.Swap(BitConverter.ToUInt32(header, 12));
					// Here the length is the largest table end, whichever table it belongs to.
					if (fileLength < tableOffset + tableLength)
					{
						fileLength = tableOffset + tableLength;
					}
				}
			}
			else
			{
				// ReadFontNames seeks back to 0 and rereads the 12-byte header.
				ReadFontNames(stream, 0, ref fileLength, propertyList, ref postScriptName);
			}
		}
	}
}
