/*
 * Recognises a video container by a four-byte signature and a marker string, and during recovery
 * sizes it from the variable-length size of a segment element found in the first 256 bytes. When
 * that size is the reserved unknown value, MeasureSegment walks element headers from the segment's
 * data instead, using two fixed ID sets to decide where the file ends. ReadVint decodes the
 * variable-length integers both paths rely on.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ViewModels;

namespace FileFormats
{
	public class MatroskaFormat : FormatHandler
	{
		public MatroskaFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Video, true, Messages.LG(), Messages.Qn()));
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Video, true, Messages.LG(), Messages.QO()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 26 && bytes[1] == 69 && bytes[2] == 223 && bytes[3] == 163)
			{
				if (EndianConverter.IndexOf(bytes, Messages.Qo(), 0, 0) > 0)
				{
					result = this.Descriptors()[0];
				}
				else if (EndianConverter.IndexOf(bytes, Messages.QP(), 0, 64) > 0)
				{
					result = this.Descriptors()[1];
				}
			}
			return result;
		}

		public override string GetOutputName(DiskViewModel item)
		{
			return this.BuildOutputName(item, Messages.Qp());
		}

		public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			reader.Seek(item.TotalBytes);
			item.Size = 0L;
			reader.Read(GetBuffer(), 0, 256);
			int segmentPos = EndianConverter.IndexOf(GetBuffer(), new byte[]
			{
				24,
				83,
				128,
				103
			}, 0, 256);
			// A zero size byte has no marker bit, so no size can be read.
			if (segmentPos == -1 || GetBuffer()[segmentPos + 4] == 0)
			{
				return;
			}
			MatroskaFormat.EbmlVint segmentSize = MatroskaFormat.ReadVint(GetBuffer(), segmentPos + 4);
			// Segment data starts after the 4-byte ID and the size bytes. For example, a segment
			// found at 40 with a 1-byte size starts its data at 45, and Size becomes 45 plus the
			// declared or measured length.
			long dataStart = (long)(segmentPos + 4) + segmentSize.ByteLength;
			item.Size = dataStart + (segmentSize.IsUnknownSize() ? MatroskaFormat.MeasureSegment(reader, item.TotalBytes + dataStart) : ((long)segmentSize.Value));
		}

		private static long MeasureSegment(DiskReader reader, long start)
		{
			long result;
			using (SourceStream stream = new SourceStream(reader, start))
			{
				// Twelve bytes hold the longest header this walk accepts, a 4-byte ID plus an
				// 8-byte size; fewer than 12 bytes left ends the walk.
				byte[] header = new byte[12];
				long pos = 0L;
				bool inCluster = false;
				while (pos < stream.Length)
				{
					stream.Position = pos;
					if (stream.Read(header, 0, header.Length) < header.Length)
					{
						break;
					}
					uint elementId;
					int headerLength;
					MatroskaFormat.EbmlVint elementSize;
					if (!MatroskaFormat.ReadElementHeader(header, out elementId, out headerLength, out elementSize))
					{
						break;
					}
					// Inside a cluster, child IDs are accepted. The first non-child ID ends
					// cluster mode and must then be a top-level ID, or the walk stops there.
					if (inCluster && !MatroskaFormat.ClusterChildIds.Contains(elementId))
					{
						inCluster = false;
					}
					if (!inCluster && !MatroskaFormat.TopLevelIds.Contains(elementId))
					{
						break;
					}
					if (!elementSize.IsUnknownSize())
					{
						pos += (long)headerLength + elementSize.Value;
					}
					else
					{
						// Only ID 524531317 may have an unknown size, and not while already in
						// cluster mode; the walk then steps over just its header to read its
						// children one by one.
						if (inCluster || elementId != 524531317U)
						{
							break;
						}
						inCluster = true;
						pos += (long)headerLength;
					}
				}
				// The cap keeps a last element whose declared size runs past the stream from
				// overstating the length.
				result = Math.Min(pos, stream.Length);
			}
			return result;
		}

		private static bool ReadElementHeader(byte[] data, out uint elementId, out int headerLength, out MatroskaFormat.EbmlVint elementSize)
		{
			elementId = 0U;
			headerLength = 0;
			elementSize = default(MatroskaFormat.EbmlVint);
			// The highest set bit of the first byte gives an ID length of 1 to 4. A first byte
			// below 16 gives no length and the method returns false, as it does when the size byte
			// is zero.
			int idLength = (data[0] >= 128) ? 1 : ((data[0] >= 64) ? 2 : ((data[0] >= 32) ? 3 : ((data[0] >= 16) ? 4 : 0)));
			if (idLength == 0 || data[idLength] == 0)
			{
				return false;
			}
			for (int i = 0; i < idLength; i++)
			{
				elementId = (elementId << 8 | (uint)data[i]);
			}
			elementSize = MatroskaFormat.ReadVint(data, idLength);
			headerLength = idLength + (int)elementSize.ByteLength;
			return true;
		}

		private static MatroskaFormat.EbmlVint ReadVint(byte[] data, int pos)
		{
			int[] masks = new int[]
			{
				0,
				1,
				3,
				7,
				15,
				31,
				63,
				127
			};
			MatroskaFormat.EbmlVint result;
			result = default(MatroskaFormat.EbmlVint);
			int extraBytes = 0;
			int bit = 7;
			result.ByteLength = 1;
			// Leading zero bits count the extra bytes, and masks[bit] strips the marker bit. For
			// example, bytes 64,5 have one leading zero, so ByteLength is 2 and the value is (64 &
			// 63) << 8 + 5 = 5; byte 130 gives ByteLength 1 and value 2.
			while (bit >= 0 && (data[pos] & 1 << bit) == 0)
			{
				extraBytes++;
				result.ByteLength += 1;
				bit--;
			}
			result.Value = (long)(data[pos] & masks[bit]);
			for (int i = 0; i < extraBytes; i++)
			{
				pos++;
				result.Value <<= 8;
				result.Value += (long)((ulong)data[pos]);
			}
			return result;
		}

		static MatroskaFormat()
		{
			HashSet<uint> topLevel = new HashSet<uint>();
			topLevel.Add(290298740U);
			topLevel.Add(357149030U);
			topLevel.Add(374648427U);
			topLevel.Add(524531317U);
			topLevel.Add(475249515U);
			topLevel.Add(423732329U);
			topLevel.Add(272869232U);
			topLevel.Add(307544935U);
			topLevel.Add(236U);
			topLevel.Add(191U);
			MatroskaFormat.TopLevelIds = topLevel;
			HashSet<uint> clusterChildren = new HashSet<uint>();
			clusterChildren.Add(231U);
			clusterChildren.Add(163U);
			clusterChildren.Add(160U);
			clusterChildren.Add(167U);
			clusterChildren.Add(171U);
			clusterChildren.Add(22612U);
			clusterChildren.Add(175U);
			clusterChildren.Add(236U);
			clusterChildren.Add(191U);
			MatroskaFormat.ClusterChildIds = clusterChildren;
		}

		private static readonly HashSet<uint> TopLevelIds;

		private static readonly HashSet<uint> ClusterChildIds;

		private struct EbmlVint
		{
			public readonly bool IsUnknownSize()
			{
				// The unknown-size value has every data bit set: 127 for one byte and 16,383 for
				// two.
				return this.Value == (1L << 7 * this.ByteLength) - 1L;
			}

			public int ByteLength;

			public long Value;
		}
	}
}
