/*
 * Recognises a document format by one of three fixed six-byte prefixes and registers one
 * descriptor for it. A match is read back as plain text. The length of a carved file is found by
 * scanning forward from its start for either of two end tags; the record overload passes the
 * record's start and its length field to SearchPattern.
 */
using System;
using System.IO;
using App.Cleanup;
using App.Text;
using Core;
using Support;

namespace DiskDigger.Signatures
{

	public class HtmlSignature : FileFormat
	{
		private char[] whitespace = new char[4] { ' ', '\t', '\r', '\n' };

		public HtmlSignature()
		{
			A().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Documents, memoryScanSupport: true, StringTable.Is(), StringTable.nv()));
		}

		public override FormatDescriptor A(byte[] bytes, BlockDevice device, long position)
		{
			FormatDescriptor descriptor = null;
			// This needs at least six bytes. A match on any of the three prefixes returns the
			// first registered descriptor, and anything else returns null.
			if ((bytes[0] == 60 && bytes[1] == 33 && bytes[2] == 68 && bytes[3] == 79 && bytes[4] == 67 && bytes[5] == 84) || (bytes[0] == 60 && bytes[1] == 104 && bytes[2] == 116 && bytes[3] == 109 && bytes[4] == 108 && bytes[5] == 62) || (bytes[0] == 60 && bytes[1] == 72 && bytes[2] == 84 && bytes[3] == 77 && bytes[4] == 76 && bytes[5] == 62))
			{
				descriptor = A()[0];
			}
			return descriptor;
		}

		public override void A(Stream stream, ref System.Drawing.Image image, ref string text, ref ContentKind kind, MetadataWriter metadata, bool useAlpha)
		{
			image = null;
			kind = ContentKind.Text2;
			// StreamReader detects a byte-order mark and otherwise decodes as UTF-8, so the whole
			// remaining stream becomes one string.
			StreamReader reader = new StreamReader(stream);
			text = reader.ReadToEnd();
		}

		public override void A(BlockDevice device, FileRecord record)
		{
			SearchPattern(record.aoz, device, ref record.apa);
		}

		/// <summary>
		/// Slides a 2048-byte window over the device in 1024-byte steps. If a tag is found, length
		/// ends just past it; if none is found in 10000 steps, length ends at 10000 × 1024 bytes.
		/// </summary>
		public void SearchPattern(long position, BlockDevice device, ref long length)
		{
			int bufferSize = 2048;
			int index;
			int half = bufferSize / 2;
			string endTag = StringTable.nW();
			string endTagAlt = StringTable.nw();
			length = 0L;
			// Zeroing first keeps stale bytes out of the lower half on the first pass.
			Array.Clear(sharedBuffer, 0, bufferSize);
			device.B(position);
			for (int i = 0; i < 10000; i++)
			{
				Array.Copy(sharedBuffer, half, sharedBuffer, 0, half);
				device.A(sharedBuffer, half, half);
				// The search starts just below the midpoint, so a tag split across the previous
				// half and the new half can still match.
				index = Log.A(sharedBuffer, endTag, half - endTag.Length - 1, bufferSize);
				if (index == -1)
				{
					index = Log.A(sharedBuffer, endTagAlt, half - endTagAlt.Length - 1, bufferSize);
				}
				if (index >= 0)
				{
					// Only the part of the new half up to the tag's end is added: a match at index
					// 1100 for a tag of length L adds 76 + L.
					length += index - half + endTag.Length;
					break;
				}
				length += half;
			}
		}
	}
}
