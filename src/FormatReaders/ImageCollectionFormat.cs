/*
 * Recognizes image collection files whose header starts with "CMMM". It builds a preview from the
 * thumbnails stored in their sections and finds their length during recovery. Decode and Recover
 * both rely on ChunkedImageReader. Its constructor parses the file header and walks the chain of
 * sections, so ChunkCount, DataLength and ReadImage are ready as soon as it is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using ViewModels;

namespace FormatReaders
{
	public class ImageCollectionFormat : FormatHandler
	{
		public ImageCollectionFormat() : base()
		{
			// Identify returns Descriptors()[0], so this must stay the first registered
			// descriptor.
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, Messages.ImageCollection(), new List<string> { Messages.ImageCollectionExtension(), Messages.ImageCollectionAltExtension() }));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader dr, long blockNum)
		{
			FormatDescriptor ff = null;

			if (bytes[0] == 'C' && bytes[1] == 'M' && bytes[2] == 'M' && bytes[3] == 'M')
			{
				uint version = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, 4));
				// Example: a little-endian version field of 25 is accepted, while 19 or 35 leaves
				// ff null.
				if (version >= 20 && version <= 34)
				{
					ff = this.Descriptors()[0];
				}
			}

			return ff;
		}

		public override void Decode(Stream stream, ref Image previewImage, ref string previewString, ref LoadStatus previewStatus, PropertyWriter properties, bool extractPreviewString)
		{
			// If the reader throws or finds no sections, previewImage stays null.
			previewStatus = LoadStatus.Image;
			previewImage = null;

			try
			{
				// A collection with 1000 sections reports 1000 in properties, but only the first
				// 256 are scanned and at most 16 thumbnails are kept.
				int maxImages = 16;
				int maxChunks = 256;
				using (ChunkedImageReader reader = new ChunkedImageReader(stream))
				{
					properties?.Add(Messages.ImageCount(), (long)reader.ChunkCount, true);
					if (maxChunks > reader.ChunkCount)
						maxChunks = reader.ChunkCount;
					if (maxChunks <= 0)
						return;

					List<Image> images = new List<Image>();
					for (int i = 0; i < maxChunks; i++)
					{
						if (images.Count >= maxImages)
							break;
						// A section whose thumbnail is missing or fails to decode is skipped, so
						// one damaged section does not lose the rest of the preview.
						try
						{
							Image im = reader.ReadImage(i);
							if (im != null)
								images.Add(im);
						}
						catch
						{
						}
					}
					previewImage = ImageFactory.Montage(images);
				}
			}
			catch
			{
			}
		}

		public override void Recover(DiskReader reader, FileItem p)
		{
			p.Size = 0;

			using (ChunkedImageReader imageReader = new ChunkedImageReader(new SourceStream(reader, p.TotalBytes)))
			{
				// If the constructor throws, the exception leaves this method with Size still 0.
				p.Size = imageReader.DataLength;
			}

			if (p.Size <= 0)
			{
				p.Size = 0;
			}
		}
	}
}

namespace Imaging
{
	public class ChunkedImageReader : IDisposable
	{
		private Stream stream;
		private bool streamNeedsDisposal;

		/// <summary>
		/// This buffer holds the file header and then each section header. It is replaced by a
		/// larger array when a thumbnail exceeds 64 KiB, and every read overwrites it.
		/// </summary>
		private byte[] sectionHeaders = new byte[65536];

		private uint headerSize;
		private uint[] sectionOffsets;

		public int ChunkCount
		{
			get { return sectionOffsets.Length; }
		}

		public long DataLength { get; private set; }

		public ChunkedImageReader(Stream s)
		{
			stream = s;
			Init(s);
		}

		public void Dispose()
		{
			if (streamNeedsDisposal && stream != null)
			{
				try
				{
					stream.Close();
				}
				catch
				{
				}
				stream = null;
			}
		}

		private void Init(Stream s)
		{
			s.ReadExactly(sectionHeaders, 0, 32);
			if (!System.Text.Encoding.ASCII.GetString(sectionHeaders, 0, 4).Equals(Messages.ChunkSignature()))
				throw new ApplicationException(Messages.InvalidImageCollection());

			headerSize = BitConverter.ToUInt32(sectionHeaders, 4);

			uint sectionOffsetArrayOffset = 0;
			uint fileEndOffset = 0;

			// Headers shorter than 28 bytes keep the section table offset and end offset at 12 and
			// 16; larger headers keep them 4 bytes later.
			if (headerSize < 28)
			{
				sectionOffsetArrayOffset = BitConverter.ToUInt32(sectionHeaders, 12);
				fileEndOffset = BitConverter.ToUInt32(sectionHeaders, 16);
			}
			else
			{
				sectionOffsetArrayOffset = BitConverter.ToUInt32(sectionHeaders, 16);
				fileEndOffset = BitConverter.ToUInt32(sectionHeaders, 20);
			}

			DataLength = fileEndOffset;
			s.Seek(sectionOffsetArrayOffset, SeekOrigin.Begin);

			List<uint> offsets = new List<uint>();
			try
			{
				// Each section holds "CMMM" and a size that counts its own 8-byte header. The
				// position is recorded before the check, so the last offset may point at data that
				// failed it. Example: a section at 100 with size 40 moves to 140 and raises
				// DataLength to 140 if it was smaller.
				while (s.Position < s.Length)
				{
					offsets.Add((uint)s.Position);
					s.ReadExactly(sectionHeaders, 0, 8);
					if (sectionHeaders[0] != 'C' || sectionHeaders[1] != 'M' || sectionHeaders[2] != 'M' || sectionHeaders[3] != 'M')
					{
						break;
					}

					uint sectionSize = BitConverter.ToUInt32(sectionHeaders, 4);
					// A size below 8 would seek backwards, so the walk stops.
					if (sectionSize < 8)
						break;
					s.Seek(sectionSize - 8, SeekOrigin.Current);
					if (s.Position > DataLength)
						DataLength = s.Position;
				}
			}
			catch
			{
				//if anything goes wrong (likely binary garbage not parsing properly) don't worry about it.. we'll still end up with at least one thumbnail
			}
			sectionOffsets = offsets.ToArray();
		}

		/// <summary>
		/// Returns null for a bad index, signature or thumbnail size. Read and bitmap decode errors
		/// propagate to the caller.
		/// </summary>
		public Image ReadImage(int index)
		{
			Image im = null;
			if (sectionOffsets.Length == 0)
				return im;
			if (index < 0 || index >= sectionOffsets.Length)
				return im;

			stream.Seek(sectionOffsets[index], SeekOrigin.Begin);
			stream.ReadExactly(sectionHeaders, 0, 64);
			if (!System.Text.Encoding.ASCII.GetString(sectionHeaders, 0, 4).Equals(Messages.ChunkSignature()))
				return im;

			uint chunkSize = BitConverter.ToUInt32(sectionHeaders, 4);
			uint thumbSize = headerSize == 20 ? BitConverter.ToUInt32(sectionHeaders, 32) : BitConverter.ToUInt32(sectionHeaders, 24);
			if (thumbSize == 0 || thumbSize > chunkSize || thumbSize > int.MaxValue)
				return im;

			// The thumbnail fills the section's tail. Example: a section at 1000 with chunkSize
			// 5000 and thumbSize 3000 places it at 3000.
			long thumbOffset = (long)sectionOffsets[index] + chunkSize - thumbSize;
			if (thumbOffset < 0 || thumbSize > stream.Length - thumbOffset)
				return im;

			stream.Seek(thumbOffset, SeekOrigin.Begin);
			if (thumbSize > sectionHeaders.Length)
				sectionHeaders = new byte[thumbSize];

			stream.ReadExactly(sectionHeaders, 0, (int)thumbSize);
			im = new Bitmap(new MemoryStream(sectionHeaders));

			return im;
		}
	}
}
