namespace DiskDigger.Formats
{
	using System;
	using System.IO;

	/// <summary>
	///   ACE format handler
	/// </summary>
	///
	class Ace : FormatBase {

		/// <summary>
		///   Initializes a new instance of the <see cref="DiskDigger.Formats.Ace"/>
		///   class.
		/// </summary>
		///
		public Ace()
		{
			this.Extensions.Add(new FormatExtension(this, FormatType.Other, true, @"zipfile", "ACE",
				Localizer.GetLocalizedUIString("filedesc_ace")));
		}

		/// <summary>
		///   Try to detect whether a byte array looks like an ACE file of
		///   some kind.
		/// </summary>
		///
		/// <param name="bytes">
		///   The byte array.
		/// </param>
		/// <param name="disk">
		///   Unused.
		/// </param>
		/// <param name="sector">
		///   Unused.
		/// </param>
		///
		/// <returns>
		///   Was this array an ACE file?
		/// </returns>
		///
		public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
		{
			FormatExtension retVal = null;

			// Needs at least 13 bytes; the literal "**ACE*" must sit at offsets 7 to 12, and a
			// match counts only while this extension is included in the search.
			if ((bytes[7] == (byte)'*') && (bytes[8] == (byte)'*') && (bytes[9] == (byte)'A') && (bytes[10] == (byte)'C') && (bytes[11] == (byte)'E') && (bytes[12] == (byte)'*') && (this.Extensions[0].include)) {
				retVal = this.Extensions[0];
			}
				
			return retVal;
		}

		/// <summary>
		///   Try to detect whether a byte array looks like an ACE file of
		///   some kind.
		/// </summary>
		///
		/// <param name="bytes">
		///   The byte array.
		/// </param>
		///
		/// <returns>
		///   Was this array an ACE file?
		/// </returns>
		///
		public override FormatExtension DetectFormat(byte[] bytes)
		{
			// The disk and sector arguments are not used by the detection check, so null and 0 are
			// enough here.
			return DetectFormat(bytes, null, 0);
		}

		/// <summary>
		///   Gets the preview and properties for this file type.
		/// </summary>
		///
		/// <param name="sector">
		///   The sector to start reading from.
		/// </param>
		/// <param name="disk">
		///   The disk object to read data from.
		/// </param>
		/// <param name="imagePreview">
		///   Ignored.
		/// </param>
		/// <param name="textPreview">
		///   Ignored.
		/// </param>
		/// <param name="previewType">
		///   Receives the preview type.
		/// </param>
		/// <param name="propertyList">
		///   The list of properties that this function might add to.
		/// </param>
		///
		public override void GetPreview(long sector, DiskReader disk, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType,
			ListViewDblBuf propertyList)
		{
			previewType = PreviewType.Image;
			try {
				long size = 0;
				// fileSize is passed by ref, but if GetAceInfo throws, the catch below also skips
				// the size property, so no partial size is shown.
				GetAceInfo(sector, disk, null, ref size, propertyList);

				Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), size.ToString());
			} catch { }
		}

		/// <summary>
		///   Gets the preview and properties for this file type given a stream
		///   as a data source.
		/// </summary>
		///
		/// <param name="stream">
		///   The stream to get properties for.
		/// </param>
		/// <param name="imagePreview">
		///   Set to null.
		/// </param>
		/// <param name="textPreview">
		///   Ignored.
		/// </param>
		/// <param name="previewType">
		///   Receives the preview type.
		/// </param>
		/// <param name="propertyList">
		///   The list of properties that this function might add to.
		/// </param>
		///
		public override void GetPreview(Stream stream, ref System.Drawing.Image imagePreview, ref string textPreview, ref PreviewType previewType,
			ListViewDblBuf propertyList)
		{
			imagePreview = null;
			previewType = PreviewType.Image;

			try {
				long size = 0;
				// The stream is read from its current Position, not from its start.
				GetAceInfo(0, null, stream, ref size, propertyList);

				Functions.AddPropertyListItem(propertyList, Localizer.GetLocalizedUIString("msg_FileSize"), size.ToString());
			} catch { }
		}

		/// <summary>
		///   Gets the highest level of detail possible on any info easily
		///   obtainable for this file type.
		/// </summary>
		///
		/// <param name="sector">
		///   The sector to start reading from.
		/// </param>
		/// <param name="disk">
		///   The disk object to read data from.
		/// </param>
		/// <param name="s">
		///   The result object for which to get information.
		/// </param>
		///
		public override void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
		{
			try {
				// s.fileSize is updated in place by ref, so an exception part way through leaves
				// the total counted up to the failing header.
				GetAceInfo(sector, disk, null, ref s.fileSize, null);
			} catch { }
		}

		/// <summary>
		///   Gets the info for any file within a given sector.
		/// </summary>
		///
		/// <param name="sector">
		///   The sector to get info from.
		/// </param>
		/// <param name="disk">
		///   The <see cref="DiskDigger.DiskReader"/> class to use.
		/// </param>
		/// <param name="stream">
		///   The <see cref="System.IO.Stream"/> class to use as a data source.
		/// </param>
		/// <param name="fileSize">
		///   Receives a count of the bytes of data this file
		///   consumes.
		/// </param>
		/// <param name="propertyList">
		///    Unused.
		/// </param>
		///
		public void GetAceInfo(long sector, DiskReader disk, Stream stream, ref long fileSize, ListViewDblBuf propertyList)
		{
			if (disk != null) {
				// Reads from either the disk or the stream: the disk wins when both are given, and
				// the stream is used only when disk is null.
				disk.SeekSector(sector);
			}

			fileSize = 0;
			while (true) {
				if (disk != null) {
					// The disk path has no end-of-data check, so the loop stops only on a header
					// that fails the checks below or on an exception.
					disk.ReadBytes(tempBytes, 0x00, 0x07);
				} else {
					if (stream.Position >= stream.Length) { break; }
					stream.Read(tempBytes, 0x00, 0x07);
				}

				int i = 0;
				i += 0x02;
				// Each header starts with 7 bytes: 2 skipped bytes, a 16-bit size at offset 2, a
				// type byte at offset 4 and 16-bit flags at offset 5.
				ushort hdrSize = BitConverter.ToUInt16(tempBytes, i);
				i += 2;
				int hdrType = (int)tempBytes[i++];
				ushort hdrFlags = BitConverter.ToUInt16(tempBytes, i);
				i += 2;

				// check for end-of-file sequence
				if (hdrSize < 3) { break; }

				// check for unreasonable header sizes
				if (hdrSize > 1024) { break; }

				// check for valid header types, abort if not in range
				if (hdrType != 0 && hdrType != 1 && hdrType != 2 && hdrType != 5) { break; }
				
				// hdrSize counts the bytes after the size field, so the 4 bytes in front of it are
				// added. For example, hdrSize 31 gives 35 bytes.
				fileSize += 0x04 + hdrSize;
                // The type and flags bytes (3) are already read and belong to hdrSize.
                long bytesLeftInHeader = hdrSize - 3;

				// read fields from header (okay to ignore these parts)
				if ((hdrFlags & 1) != 0) {
					// read size of added data
					if (hdrSize < 7) { break; }
					// The 4-byte added-data size must fit inside the header, which is why hdrSize
					// must be at least 7 (3 + 4).
					if (disk != null) {
						disk.ReadBytes(tempBytes, 0x00, 0x04);
					} else {
						if (stream.Position >= stream.Length) { break; }
						stream.Read(tempBytes, 0x00, 0x04);
					}
					bytesLeftInHeader -= 0x04;

					uint compSize = BitConverter.ToUInt32(tempBytes, 0x00);
					// The added data follows the header, so it is counted in the total and skipped
					// along with the rest of the header. For example, hdrSize 31 and compSize 1000
					// add 1035 bytes.
					fileSize += compSize;
					bytesLeftInHeader += compSize;
				}

                // move past the rest of the header data
                if (bytesLeftInHeader > 0)
                {
                    if (disk != null)
                    {
                        disk.SkipBytes(bytesLeftInHeader);
                    }
                    else
                    {
                        stream.Seek(bytesLeftInHeader, SeekOrigin.Current);
                    }
                }
			}
		}

		/// <summary>
		///   Determines the size of a file using supplied info and saves
		///   the file to the supplied stream.
		/// </summary>
		///
		/// <param name="sector">
		///   The sector within the disk image to get info from.
		/// </param>
		/// <param name="disk">
		///   The <see cref="DiskDigger.DiskReader"/> class to use.
		/// </param>
		/// <param name="outStream">
		///   Stream to save the file into.
		/// </param>
		/// <param name="maxBytes">
		///   Unused.
		/// </param>
		/// <param name="suggestedFileName">
		///   A suggested name for the file, passed on to the base implementation.
		/// </param>
		///
		public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
		{
			try {
				long fileSize = 0;
				this.GetAceInfo(sector, disk, null, ref fileSize, null);
				// The computed size goes to the base class as its byte limit; the maxBytes passed
				// in here is not used.
				base.Save(sector, disk, outStream, fileSize, ref suggestedFileName);
			} catch (Exception ex) {
				// Failures are only logged, so outStream may be left empty or partly written.
				Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}", this.Extensions[0].ext, sector.ToString(), ex.Message));
			}
		}
	}

}
