/*
 * Recognizes a container format whose files start with an eight-byte signature and a version code
 * from 220 to 255, then walks its length-prefixed header and entry list. Identify only checks the
 * fixed leading bytes. Decode and Recover both go through ReadHeader, which validates the
 * structure and returns null at the first inconsistency. Decode asks for per-entry metadata and
 * turns each entry into a property line through DescribeEntry. Recover skips the metadata and uses
 * the end of the last entry's data as the file size. Metadata values are kept as (type, bytes)
 * pairs and converted by GetText and GetTriple.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Text;
using App.Errors;
using Imaging;
using Framework;
using ViewModels;

namespace FormatReaders
{
	public class ContainerFormat : FormatHandler
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FormatReaders.ContainerFormat"/> class.
		/// </summary>
		public ContainerFormat()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Other, true, "Baldur's Gate Saved Game Collection", "*.bdv"));
		}
		
		public override FormatDescriptor Identify(byte[] bytes, DiskReader diskReader, long curOffset)
		{
			FormatDescriptor df = null;
			
			// Bytes 0 to 7 are the eight bytes that ReadHeader compares with 1447313952 as a
			// little-endian Int64. Bytes 8 to 11 form the version code: with bytes 9 to 11 zero
			// and byte 8 at least 220, it lies in 220..255, the range ReadHeader accepts.
			if (bytes[0] == 0x20 && 
			    bytes[1] == 0x42 && 
			    bytes[2] == 0x44 && 
			    bytes[3] == 0x56 &&
			    bytes[4] == 0 &&
			    bytes[5] == 0 &&
			    bytes[6] == 0 &&
			    bytes[7] == 0 &&
			    bytes[8] >= 220 &&
			    bytes[9] == 0 &&
			    bytes[10] == 0 &&
			    bytes[11] == 0)
		    {
				df = Descriptors()[0];
		    }
			return df;
		}
		
        public override void Decode(Stream stream, ref Image image, ref string fileName, ref LoadStatus errorState, PropertyWriter propertyList, bool fullRead)
		{
			image = null;
			// The status is set before parsing, so an early return on a rejected header still
			// leaves image null and this status.
			errorState = LoadStatus.Image;
			
			// ReadHeader reads from the current position and compares stored data offsets with the
			// stream position, so the stream must be rewound first.
			stream.Seek(0, SeekOrigin.Begin);
			Header header = ReadHeader(stream, true);
			if (header == null)
			{
				return;
			}

			// Version, build number and flags are combined into one property value.
			propertyList?.Add(Messages.Hs(), header.VersionCode.ToString() + Messages.aAh() + header.BuildNumber.ToString() + Messages.gx() + header.Flags.ToString() + Messages.R());
			if (!string.IsNullOrEmpty(header.Identifier))
			{
				propertyList?.Add(Messages.aAI(), header.Identifier);
			}
			propertyList?.Add(Messages.aAi(), header.Entries.Count.ToString());
			for (int i = 0; i < header.Entries.Count; i++)
			{
				// Entries are numbered from 1 in the property names.
				propertyList?.Add(Messages.aAJ() + (i + 1).ToString(), DescribeEntry(header.Entries[i]));
			}
		}
		
		/// <summary>
		/// Extracts basic information for a recovered file.
		/// </summary>
		/// <param name='diskReader'>
		/// Reader on the disk.
		/// </param>
		/// <param name='item'>
		/// The recovered file, whose length is set.
		/// </param>
		public override void Recover(DiskReader diskReader, FileItem item)
		{
			using (SourceStream stream = new SourceStream(diskReader, item.TotalBytes))
			{
				// The size does not depend on metadata, so details are skipped and only each
				// entry's offsets are checked.
				Header header = ReadHeader(stream, false);
				if (header != null)
				{
					// When the header is rejected, item.Size is left unchanged.
					item.Size = header.EndPosition;
				}
			}
		}

		/// <summary>
		/// Builds one property value: the directory up to its first U+001E, a separator, then the
		/// title and whichever optional parts are present.
		/// </summary>
		private static string DescribeEntry(Entry entry)
		{
			List<string> parts = new List<string>();

			// Subject from metadata takes precedence. Title is never empty, because ReadHeader
			// rejects entries without one.
			string title = entry.Subject ?? entry.Title;
			// The suffix test uses Title even when Subject was chosen for display.
			if (entry.Title.EndsWith(Messages.aAj()))
			{
				title += Messages.aAK();
			}
			parts.Add(title);

			if (!string.IsNullOrEmpty(entry.AltName) && entry.AltName != Messages.bs())
			{
				parts.Add(entry.AltName);
			}

			if (entry.FirstRange != null && entry.LastRange != null)
			{
				// Both ranges must be present. Each of the three spans is last minus first plus
				// one, computed as long so extreme int values cannot overflow. For example, first
				// {0, 0, 0} and last {9, 19, 0} give 10, 20 and 1.
				parts.Add(string.Join<long>(Messages.Sd(), Enumerable.Range(0, 3).Select(i => (long)entry.LastRange[i] - (long)entry.FirstRange[i] + 1L)));
			}

			// Index stays -1 unless a valid 8-byte index value was found, so a negative value
			// means absent.
			if (entry.Index >= 0)
			{
				parts.Add(entry.Index.ToString(Messages.aAk()) + Messages.aAL());
			}

			if (entry.Notes.Length > 0)
			{
				parts.Add(Messages.aAl() + TrimAtSeparator(entry.Notes));
			}

			return TrimAtSeparator(entry.Directory) + Messages.BQ() + string.Join(Messages.bE(), parts);
		}

		private static string TrimAtSeparator(string text)
		{
			int index = text.IndexOf('\u001E');
			if (index < 0)
			{
				return text;
			}
			return text.Substring(0, index);
		}

		/// <summary>
		/// Parses the fixed header, then each entry in turn, returning null as soon as a field is
		/// out of range. With readDetails true it also reads each entry's metadata. The position
		/// after the last entry is recorded as EndPosition.
		/// </summary>
		private static Header ReadHeader(Stream stream, bool readDetails)
		{
			// All reads go through this buffer, so positions are taken from buffered rather than
			// from the wrapped stream, which may already be up to 64 KiB ahead.
			BufferedStream buffered = new BufferedStream(stream, 65536);
			BinaryReader reader = new BinaryReader(buffered);
			Header header = new Header();

			if (reader.ReadInt64() != 1447313952L)
			{
				return null;
			}

			header.VersionCode = reader.ReadInt32();
			if (header.VersionCode < 220 || header.VersionCode > 255)
			{
				return null;
			}

			header.BuildNumber = reader.ReadInt32();
			header.Flags = reader.ReadInt32();
			if (reader.ReadByte() != 1)
			{
				return null;
			}

			// Versions 220 and 221 carry one extra byte here that later versions lack.
			if (header.VersionCode >= 220 && header.VersionCode < 222)
			{
				reader.ReadByte();
			}

			// identifier in text form, with dashes between the groups
			byte[] guid = reader.ReadBytes(36);
			// Dashes must sit at 8, 13, 18 and 23, the 8-4-4-4-12 layout. ReadBytes returns fewer
			// bytes at end of stream, which the length check catches.
			if (guid.Length != 36 || guid[8] != (byte)'-' || guid[13] != (byte)'-' || guid[18] != (byte)'-' || guid[23] != (byte)'-')
			{
				return null;
			}

			// Only the value under this one key is kept; all other header metadata is skipped.
			Dictionary<string, ValueTuple<string, byte[]>> metadata = ReadMetadata(reader, Messages.aAM());
			if (metadata == null)
			{
				return null;
			}
			header.Identifier = GetText(metadata, Messages.aAM());

			int entryCount = reader.ReadInt32();
			// Zero entries are accepted; EndPosition is then the position just after this count.
			if (entryCount < 0 || entryCount > 65536)
			{
				return null;
			}

			for (int i = 0; i < entryCount; i++)
			{
				string directory = ReadString(reader);
				string title = ReadString(reader);
				string notes = ReadString(reader);
				// Directory and notes may be empty, but the title must be non-empty and contain
				// only characters 33 to 126.
				if (directory == null || notes == null || string.IsNullOrEmpty(title) || title.Any(c => c <= ' ' || c >= 127))
				{
					return null;
				}

				Entry entry = new Entry();
				entry.Directory = directory;
				entry.Title = title;
				entry.Notes = notes;

				long dataStart = reader.ReadInt64();
				long dataMiddle = reader.ReadInt64();
				long dataEnd = reader.ReadInt64();
				// dataStart must equal the position just after the three offsets, so an entry's
				// data directly follows its offsets. dataEnd must lie between dataStart and the
				// stream length, and dataMiddle must be either 0 or inside [dataStart, dataEnd].
				if (dataStart != buffered.Position || dataEnd < dataStart || dataEnd > buffered.Length || dataMiddle != 0L && (dataMiddle < dataStart || dataMiddle > dataEnd))
				{
					return null;
				}

				if (readDetails)
				{
					// From version 222 on, a four-byte value precedes the entry metadata and is
					// skipped.
					if (header.VersionCode >= 222)
					{
						reader.ReadUInt32();
					}

					Dictionary<string, ValueTuple<string, byte[]>> entryMetadata = ReadMetadata(reader, Messages.aAm(), Messages.aAN(), Messages.aAn(), Messages.aAO(), Messages.aAo());
					// Unreadable entry metadata does not reject the header; the entry is kept
					// without details.
					if (entryMetadata != null)
					{
						entry.AltName = GetText(entryMetadata, Messages.aAm());
						entry.Subject = GetText(entryMetadata, Messages.aAN());
						ValueTuple<string, byte[]> indexValue;
						// The index needs the expected type name and exactly 8 bytes, read with
						// BitConverter in platform byte order.
						if (entryMetadata.TryGetValue(Messages.aAn(), out indexValue) && indexValue.Item1 == Messages.aAP() && indexValue.Item2.Length == 8)
						{
							entry.Index = BitConverter.ToInt64(indexValue.Item2, 0);
						}
						entry.FirstRange = GetTriple(entryMetadata, Messages.aAO());
						entry.LastRange = GetTriple(entryMetadata, Messages.aAo());
					}
				}

				header.Entries.Add(entry);
				// Seeking to dataEnd skips any unread part of the entry data, whether or not
				// metadata was parsed, so the next entry starts at dataEnd.
				buffered.Seek(dataEnd, SeekOrigin.Begin);
			}

			// For example, two entries ending at 5000 and 9000 give EndPosition 9000.
			header.EndPosition = buffered.Position;
			return header;
		}

		/// <summary>
		/// Reads a count, then that many key, type, length and value records, keeping only those
		/// whose key is in names. It returns null on a null key, an empty type, or a count or
		/// length out of range. A later record with the same key replaces an earlier one.
		/// </summary>
		private static Dictionary<string, ValueTuple<string, byte[]>> ReadMetadata(BinaryReader reader, params string[] names)
		{
			Dictionary<string, ValueTuple<string, byte[]>> metadata = new Dictionary<string, ValueTuple<string, byte[]>>();
			int count = reader.ReadInt32();
			if (count < 0 || count > 65536)
			{
				return null;
			}

			for (int i = 0; i < count; i++)
			{
				string key = ReadString(reader);
				string type = ReadString(reader);
				if (key == null || string.IsNullOrEmpty(type))
				{
					return null;
				}

				int length = reader.ReadInt32();
				if (length < 0 || length > 16777216)
				{
					return null;
				}

				if (Array.IndexOf(names, key) >= 0)
				{
					// ReadBytes may return fewer than length bytes at end of stream. GetTriple and
					// the index check in ReadHeader test exact sizes.
					metadata[key] = new ValueTuple<string, byte[]>(type, reader.ReadBytes(length));
				}
				else
				{
					// Values under keys that were not requested are skipped without being read.
					reader.BaseStream.Seek(length, SeekOrigin.Current);
				}
			}
			return metadata;
		}

		private static string GetText(Dictionary<string, ValueTuple<string, byte[]>> metadata, string key)
		{
			ValueTuple<string, byte[]> value;
			if (!metadata.TryGetValue(key, out value) || !(value.Item1 == Messages.qP()))
			{
				return null;
			}
			return Encoding.UTF8.GetString(value.Item2);
		}

		private static int[] GetTriple(Dictionary<string, ValueTuple<string, byte[]>> metadata, string key)
		{
			ValueTuple<string, byte[]> value;
			if (!metadata.TryGetValue(key, out value) || value.Item1 != Messages.aAp() || value.Item2.Length != 12)
			{
				return null;
			}
			// The 12 bytes give three ints at offsets 0, 4 and 8, in platform byte order.
			return new int[] { BitConverter.ToInt32(value.Item2, 0), BitConverter.ToInt32(value.Item2, 4), BitConverter.ToInt32(value.Item2, 8) };
		}

		private static string ReadString(BinaryReader reader)
		{
			// A length of 0 yields an empty string, and a length over 65536 or a short read gives
			// null. End of stream before the four-byte prefix makes BinaryReader throw instead.
			uint length = reader.ReadUInt32();
			if (length > 65536u)
			{
				return null;
			}
			byte[] data = reader.ReadBytes((int)length);
			if (data.Length != length)
			{
				return null;
			}
			return Encoding.UTF8.GetString(data);
		}

		/// <summary>
		/// Filled from an entry's fixed fields and, when details are read, from its metadata. Index
		/// -1 and null ranges mark values that were absent or of the wrong form.
		/// </summary>
		private class Entry
		{
			public string AltName;
			public string Subject;
			public int[] FirstRange;
			public int[] LastRange;
			public string Directory = Messages.aC();
			public string Title = Messages.aC();
			public string Notes = Messages.aC();
			public long Index = -1L;
		}

		private class Header
		{
			/// <summary>
			/// An absolute stream position just past the last entry's data.
			/// </summary>
			public long EndPosition;
			public int VersionCode;
			public int BuildNumber;
			public int Flags;
			public string Identifier;
			public List<Entry> Entries = new List<Entry>();
		}
	}
}
