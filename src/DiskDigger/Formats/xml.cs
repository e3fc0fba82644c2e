/*
 * Recognizes XML that starts with "<?xml" and reports it as SVG when the first real element is
 * svg. GetLeadingTags splits the leading bytes into the text of each outer angle-bracket pair.
 * ReadXml uses those tags to find the root element's name. It then copies bytes from the sector
 * onward until that element's closing tag, into the preview stream or the save stream.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
	class Xml : FormatBase
	{
		/// <summary>
		/// ReadXml reads and clears this many bytes of the inherited tempBytes, so that buffer must
		/// hold at least 2048 bytes.
		/// </summary>
		int tempBufLength = 1024 * 2;
		char[] whitespaceChars = new char[] { ' ', '\t', '\r', '\n' };

		public Xml()
		{
			Extensions.Add(new FormatExtension(this, FormatType.Documents, true, "htmlfile", "XML", Localizer.GetLocalizedUIString("filedesc_xml")));
			Extensions.Add(new FormatExtension(this, FormatType.Pictures, true, "drawingfile", "SVG", Localizer.GetLocalizedUIString("filedesc_svg")));
		}
		public override FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector)
		{
			FormatExtension ext = null;

			//detect xml header type <?xml
			if (bytes[0] == '<'
				&& bytes[1] == '?'
				&& bytes[2] == 'x'
				&& bytes[3] == 'm'
				&& bytes[4] == 'l')
			{
				try   // see if it's any type of svg
				{
					List<String> firstMatches = GetLeadingTags(bytes, bytes.Length);
					if (firstMatches.Count > 0)
					{
						String retstr = "";
						// Index 0 is the "?xml" declaration itself. DOCTYPE, comments and other
						// processing instructions are also skipped. An empty "<>" makes the
						// indexing throw, and detection then falls back to plain XML.
						for (int ix = 1; ix < firstMatches.Count; ix++)
						{
							if (!firstMatches[ix].Contains("DOCTYPE") && !firstMatches[ix].Contains("!--") && firstMatches[ix][0] != '?')
							{
								retstr = firstMatches[ix].Trim();
								break;
							}
						}

						// The element name is the first word of the tag, so "svg xmlns=..." gives
						// "svg".
						String[] retstr2 = retstr.Split(whitespaceChars);
						if (retstr2.Length > 0) retstr = retstr2[0];
						if (ext == null && retstr.ToLower() == "svg" && Extensions[1].include)
							ext = Extensions[1];
					}
				}
				catch { }

				// If SVG was not chosen, or its extension is excluded, plain XML is reported only
				// when included. Otherwise the result is null.
				if (ext == null && Extensions[0].include)
					ext = Extensions[0];
			}

			return ext;
		}

		public override FormatExtension DetectFormat(byte[] bytes)
		{
			return DetectFormat(bytes, null, 0);
		}

		public override void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref  PreviewType previewType, ListViewDblBuf propertyList)
		{
			previewType = PreviewType.Text;
			try
			{
				using (MemoryStream stream = new MemoryStream())
				{
					ReadXml(stream, sector, disk);
					// ReadXml leaves the stream at its end, so it is rewound before being read
					// back as text.
					stream.Seek(0, System.IO.SeekOrigin.Begin);
					GetPreview(stream, ref imagePreview, ref textPreview, ref previewType, propertyList);
				}
			}
			catch { };
		}

		public override void GetPreview(System.IO.Stream stream, ref Image imagePreview, ref string textPreview, ref  PreviewType previewType, ListViewDblBuf propertyList)
		{
			previewType = PreviewType.Text;
			try
			{
				StreamReader sReader = new StreamReader(stream);
				textPreview = sReader.ReadToEnd();
			}
			catch { }
		}

		public override void Save(long sector, DiskReader disk, Stream outStream, long maxBytes, ref string suggestedFileName)
		{
			try
			{
				ReadXml(outStream, sector, disk);
				// maxBytes is not used here; the amount written depends only on where the closing
				// tag is found.
				outStream.Flush();
			}
			catch (Exception ex)
			{
				Functions.AddDebugString(string.Format("Error saving {0} file at sector {1}: {2}",
					this.Extensions[0].ext, sector, ex.Message));
				return;
			}
		}

		public List<String> GetLeadingTags(byte[] tempBytes, int tempBufLength)
		{
			List<String> retlist = new List<string>();

			try
			{
				int i = 0;
				int start = 0;
				int nestedCount = 0;
				for (; i < tempBufLength; i++)
				{
					char tchar = (char)tempBytes[i];
					if (tchar == '<')
					{
						if (nestedCount == 0)  // if not inside another pair of <>
							start = i;
						nestedCount++;
					}
					else if (tchar == '>')
					{
						nestedCount--;
						// A stray '>' at depth 0 also lands here and adds the text since the last
						// outer '<'.
						if (nestedCount <= 0)  // found pair of <>
						{
							nestedCount = 0;
							String ts = System.Text.Encoding.ASCII.GetString(tempBytes, start + 1, i - start - 1);
							retlist.Add(ts);
						}
					}
				}
				// Text from the last outer '<' to the buffer end is added as well. For example,
				// "<a>xyz" yields "a" and then "a>xyz".
				if (i > start + 1)
				{
					String ts = System.Text.Encoding.ASCII.GetString(tempBytes, start + 1, i - start - 1);
					retlist.Add(ts);
				}
			}
			catch { }

			return retlist;
		}

		public void ReadXml(System.IO.Stream stream, long sector, DiskReader disk)
		{
			Array.Clear(tempBytes, 0, this.tempBufLength);
			int searchPos;
			int halfBufLen = this.tempBufLength / 2;
			// If no element tag is found, the empty name makes this "</>". "</xml>" remains only
			// when an exception stops the tag scan.
			String closeTag = "</xml>";

			disk.SeekSector(sector);
			disk.ReadBytes(tempBytes, 0, tempBufLength);
			try   // see if it's any type of svg
			{
				List<String> firstMatches = GetLeadingTags(tempBytes, tempBufLength);

				String retstr = "";
				for (int ix = 1; ix < firstMatches.Count; ix++)
				{
					if (!firstMatches[ix].Contains("DOCTYPE") && !firstMatches[ix].Contains("!--") && firstMatches[ix][0] != '?')
					{
						retstr = firstMatches[ix].Trim();
						break;
					}
				}

				String[] retstr2 = retstr.Split(whitespaceChars);
				if (retstr2.Length > 0)
					closeTag = "</" + retstr2[0] + ">";
			}
			catch { }
			// Clearing again makes the first window's lower half zeros, so header bytes from the
			// scan above cannot match.
			Array.Clear(tempBytes, 0, this.tempBufLength);
			disk.SeekSector(sector);
			// Each round reads 1024 new bytes, so at most 10,240,000 bytes are written when no
			// closing tag appears.
			for (int i = 0; i < 10000; i++)
			{
				Array.Copy(tempBytes, halfBufLen, tempBytes, 0, halfBufLen);
				disk.ReadBytes(tempBytes, halfBufLen, halfBufLen);
				// The search starts closeTag.Length + 1 bytes before the midpoint, so a tag split
				// across two reads is still found.
				searchPos = Functions.SearchBytes(tempBytes, closeTag, halfBufLen - closeTag.Length - 1, tempBufLength);
				if (searchPos >= 0)
				{
					// Only bytes from the midpoint through the end of the tag are written, since
					// the earlier ones went out last round. For example, a 6-byte tag found at
					// 1020 writes just 2 bytes.
					stream.Write(tempBytes, halfBufLen, searchPos - halfBufLen + closeTag.Length);
					return;
				}

				stream.Write(tempBytes, halfBufLen, halfBufLen);
			}
		}
	}
}
