/*
 * Recognises an image file by a six-byte signature and walks its chain of sections, both to list
 * their contents as properties and to measure the file. ReadSections checks a 13-byte file header,
 * then reads 76-byte section headers whose size field covers header plus data, adding each to a
 * running length. Decode and Recover share it; Recover copies the final length into the item's
 * Size.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using ViewModels;

namespace FileFormats
{
	public class EnCaseFormat : FormatHandler
	{
		public EnCaseFormat()
		{
			this.Descriptors().Add(new FormatDescriptor(this, FormatType.Other, true, Messages.kX(), Messages.Qu()));
		}

		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			FormatDescriptor result = null;
			if (bytes[0] == 69 && bytes[1] == 86 && bytes[2] == 70 && bytes[3] == 9 && bytes[4] == 13 && bytes[5] == 10)
			{
				result = this.Descriptors()[0];
			}
			return result;
		}

		public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
			long length = 0L;
			this.ReadSections(stream, ref length, properties);
		}

		public override void Recover(DiskReader reader, FileItem item)
		{
			long length = 0L;
			using (SourceStream stream = new SourceStream(reader, item.TotalBytes))
			{
				this.ReadSections(stream, ref length, new PropertyWriter());
			}
			item.Size = length;
		}

		private void ReadSections(Stream stream, ref long length, PropertyWriter propertyList)
		{
			length = 0L;
			try
			{
				stream.ReadExactly(GetBuffer(), 0, 13);
				// Byte 8 must be 1, the 16-bit value at 9 non-zero and the one at 11 zero;
				// otherwise the throw is caught below and the length stays 0.
				if (GetBuffer()[8] != 1 || EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 9)) == 0 || EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), 11)) != 0)
				{
					throw new ApplicationException(Messages.QV());
				}
				length += 13L;
				uint headerSize = 76U;
				while (stream.Position < stream.Length)
				{
					stream.ReadExactly(GetBuffer(), 0, (int)headerSize);
					length += (long)((ulong)headerSize);
					int pos = 0;
					string sectionType = Encoding.ASCII.GetString(GetBuffer(), pos, 16).Replace(Messages.BN(), Messages.aC());
					pos += 16;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), pos));
					pos += 8;
					// The size at offset 24 includes this 76-byte header, so a section of 1,076
					// bytes carries 1,000 bytes of data; a size below 76 ends the walk.
					ulong sectionSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(GetBuffer(), pos));
					pos += 8;
					pos += 40;
					EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), pos));
					pos += 4;
					if (sectionType.Equals(Messages.Qv()) || sectionSize == 0UL)
					{
						break;
					}
					long dataSize = (long)sectionSize - (long)((ulong)headerSize);
					if (dataSize < 0L)
					{
						break;
					}
					// The data size is counted before the data is read, so if a read below throws,
					// the logged failure leaves a length that includes this whole section.
					length += dataSize;
					string value = Messages.aC();
					if (sectionType.Equals(Messages.QW()) || sectionType.Equals(Messages.Qw()))
					{
						// For these two types only the first 24 bytes are read and the leading
						// 32-bit count is reported; the seek skips the rest of the data.
						stream.ReadExactly(GetBuffer(), 0, 24);
						uint count = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), 0));
						value = Messages.QX() + count.ToString();
						stream.Seek(dataSize - 24L, SeekOrigin.Current);
					}
					else if (dataSize < (long)GetBuffer().Length)
					{
						// Data is parsed only when it fits in the shared buffer; larger sections
						// are skipped by a seek.
						stream.ReadExactly(GetBuffer(), 0, (int)dataSize);
						if (sectionType.Equals(Messages.Qx()) || sectionType.Equals(Messages.QY()))
						{
							try
							{
								// The first two data bytes are skipped, so DeflateStream, which
								// reads raw deflate data, starts after them. Any decompression
								// failure is swallowed and the value keeps its default.
								MemoryStream compressedStream = new MemoryStream(GetBuffer(), 2, (int)dataSize - 2);
								MemoryStream outputStream = new MemoryStream();
								using (DeflateStream deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress, true))
								{
									deflateStream.CopyTo(outputStream);
								}
								outputStream.Seek(0L, SeekOrigin.Begin);
								byte[] text = new byte[outputStream.Length];
								outputStream.ReadExactly(text, 0, text.Length);
								// Messages.Qx() sections decode as ASCII, and Messages.QY() ones
								// as UTF-16 little-endian.
								value = (sectionType.Equals(Messages.Qx()) ? Encoding.ASCII.GetString(text) : Encoding.Unicode.GetString(text));
							}
							catch
							{
							}
						}
						else if (sectionType.Equals(Messages.Qy()))
						{
							// Chunk count, sectors per chunk and bytes per sector are 32-bit
							// little-endian values at 4, 8 and 12.
							int fieldPos = 4;
							uint chunkCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), fieldPos));
							fieldPos += 4;
							uint sectorsPerChunk = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), fieldPos));
							fieldPos += 4;
							uint bytesPerSector = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), fieldPos));
							fieldPos += 4;
							value = string.Concat(new string[]
							{
								Messages.QZ(),
								chunkCount.ToString(),
								Messages.Qz(),
								sectorsPerChunk.ToString(),
								Messages.qA(),
								bytesPerSector.ToString()
							});
						}
					}
					else if (sectionType.Equals(Messages.qa()))
					{
						stream.Seek(dataSize, SeekOrigin.Current);
					}
					else
					{
						stream.Seek(dataSize, SeekOrigin.Current);
					}
					// Every section that gets this far adds a property, with the default value
					// when nothing was parsed.
					propertyList?.Add(sectionType, value);
				}
			}
			catch (Exception ex)
			{
				EndianConverter.Log(Messages.qB() + this.Descriptors()[0].Name() + Messages.qb() + ex.Message);
			}
		}
	}
}
