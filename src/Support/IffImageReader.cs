/*
 * Decodes a chunked image container into a 32-bit pixel buffer and builds an Image from it. The
 * header and the form type are checked first. Chunks are then read in order until the body chunk,
 * and the earlier chunks set the dimensions, the channel count, the compression mode and a
 * 16-entry delta table. The body is expanded in one of three modes: uncompressed, run-length or
 * 4-bit delta. Each mode writes the first three channels in reverse byte order, followed by alpha.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App.Text;
using Core;

namespace Support
{
	public static class IffImageReader
	{
		public static Image DecodeIff(Stream stream, bool useAlpha = false)
		{
			int width = -1;
			int height = -1;
			int channels = 0;
			int[] channelTypes = new int[16];
			int[] channelSizes = new int[16];
			int compression = 0;
			int[] deltas = new int[16];
			byte[] body = null;
			BinaryReader reader = new BinaryReader(stream);
			byte[] buffer = new byte[65536];
			stream.ReadExactly(buffer, 0, 4);
			if (Encoding.ASCII.GetString(buffer, 0, 4) != StringTable.es())
			{
				throw new ApplicationException(StringTable.eT());
			}
			// The outer size only advances the stream; it is overwritten for each chunk.
			uint chunkSize = Log.B(reader.ReadUInt32());
			stream.ReadExactly(buffer, 0, 4);
			string formType = Encoding.ASCII.GetString(buffer, 0, 4);
			if (formType != StringTable.et() && formType != StringTable.eU())
			{
				throw new ApplicationException(StringTable.eT());
			}
			while (stream.Position < stream.Length)
			{
				stream.ReadExactly(buffer, 0, 4);
				string chunkId = Encoding.ASCII.GetString(buffer, 0, 4);
				chunkSize = Log.B(reader.ReadUInt32());
				// The body chunk must fit in what remains of the stream. Reading it ends the chunk
				// loop, so any chunks after it are ignored.
				if (chunkId == StringTable.eu())
				{
					if (chunkSize > stream.Length - stream.Position)
					{
						throw new ApplicationException(StringTable.eT());
					}
					body = new byte[chunkSize];
					stream.ReadExactly(body, 0, (int)chunkSize);
					break;
				}
				// Chunks up to 64 KB are copied into the buffer for the parsing below; larger ones
				// are skipped without being parsed.
				if (chunkSize <= buffer.Length)
				{
					stream.ReadExactly(buffer, 0, (int)chunkSize);
				}
				else
				{
					stream.Seek(chunkSize, SeekOrigin.Current);
				}
				// Chunk data is padded to an even length, so an odd size skips one extra byte.
				if ((chunkSize & 1) != 0)
				{
					stream.Seek(1, SeekOrigin.Current);
				}
				if (chunkId == StringTable.eV())
				{
					// This chunk sets the dimensions only if none are known yet, while the chunk
					// handled next always overwrites them.
					if (width <= 0)
					{
						width = Log.B(BitConverter.ToUInt16(buffer, 0));
					}
					if (height <= 0)
					{
						height = Log.B(BitConverter.ToUInt16(buffer, 2));
					}
					compression = Log.B(BitConverter.ToUInt16(buffer, 4));
				}
				else if (chunkId == StringTable.ev())
				{
					width = Log.B(BitConverter.ToUInt16(buffer, 0));
					height = Log.B(BitConverter.ToUInt16(buffer, 2));
				}
				else if (chunkId == StringTable.eW())
				{
					channels = (int)Log.B(BitConverter.ToUInt32(buffer, 0));
					// Up to 16 channels fit the type and size arrays; each channel takes four
					// bytes after the count.
					if (channels < 0 || channels > channelTypes.Length)
					{
						throw new ApplicationException(StringTable.eT());
					}
					int offset = 4;
					for (int i = 0; i < channels; i++)
					{
						channelTypes[i] = Log.B(BitConverter.ToUInt16(buffer, offset));
						offset += 2;
						channelSizes[i] = Log.B(BitConverter.ToUInt16(buffer, offset));
						offset += 2;
					}
				}
				else if (chunkId == StringTable.ew() && chunkSize >= 32)
				{
					// This needs at least 32 bytes, read as 16 signed 16-bit deltas.
					for (int j = 0; j < 16; j++)
					{
						deltas[j] = (short)Log.B(BitConverter.ToUInt16(buffer, j * 2));
					}
				}
			}
			if (width == -1 || height == -1)
			{
				throw new ApplicationException(StringTable.eX());
			}
			byte[] pixels = new byte[(width + 1) * 4 * height];
			try
			{
				if (compression == 0 && body != null)
				{
					int src = 0;
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							// Only 3 or 4 channels produce pixels; with any other count the buffer
							// stays zero. Alpha comes from the fourth byte only when useAlpha is
							// set, but that byte is consumed either way.
							switch (channels)
							{
							case 3:
								pixels[4 * (y * width + x) + 2] = body[src++];
								pixels[4 * (y * width + x) + 1] = body[src++];
								pixels[4 * (y * width + x)] = body[src++];
								pixels[4 * (y * width + x) + 3] = byte.MaxValue;
								break;
							case 4:
								pixels[4 * (y * width + x) + 2] = body[src++];
								pixels[4 * (y * width + x) + 1] = body[src++];
								pixels[4 * (y * width + x)] = body[src++];
								pixels[4 * (y * width + x) + 3] = (useAlpha ? body[src] : byte.MaxValue);
								src++;
								break;
							}
						}
					}
				}
				else if (compression == 1 && body != null)
				{
					byte[] unpacked = new byte[width * height * channels];
					byte[] repeat = new byte[channels];
					int dst = 0;
					int src = 0;
					int count = 0;
					bool literal = false;
					// Unpacks whole pixels of channels bytes each. A control below 128 copies
					// control+1 pixels literally, and a control above 128 repeats the next pixel
					// 257-control times, so 253 gives 4 repeats.
					while (dst < unpacked.Length && src < body.Length)
					{
						int control;
						// A pending count is used up one pixel per pass before the next control
						// byte is read.
						if (count > 0)
						{
							count--;
							if (literal)
							{
								for (int i = 0; i < channels; i++)
								{
									unpacked[dst++] = body[src++];
								}
							}
							else
							{
								for (int i = 0; i < channels; i++)
								{
									unpacked[dst++] = repeat[i];
								}
							}
							continue;
						}
						do
						{
							control = body[src++];
						}
						while (control == 128 && stream.Position < stream.Length);
						if (control < 128)
						{
							literal = true;
							count = control + 1;
							continue;
						}
						literal = false;
						count = 257 - control;
						for (int i = 0; i < channels; i++)
						{
							repeat[i] = body[src++];
						}
					}
					dst = 0;
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							switch (channels)
							{
							case 3:
								pixels[4 * (y * width + x) + 2] = unpacked[dst++];
								pixels[4 * (y * width + x) + 1] = unpacked[dst++];
								pixels[4 * (y * width + x)] = unpacked[dst++];
								pixels[4 * (y * width + x) + 3] = byte.MaxValue;
								break;
							case 4:
								pixels[4 * (y * width + x) + 2] = unpacked[dst++];
								pixels[4 * (y * width + x) + 1] = unpacked[dst++];
								pixels[4 * (y * width + x)] = unpacked[dst++];
								pixels[4 * (y * width + x) + 3] = (useAlpha ? unpacked[dst] : byte.MaxValue);
								dst++;
								break;
							}
						}
					}
				}
				else if (compression == 5 && body != null)
				{
					// Each row holds one line per channel in turn. Within a line, 4-bit codes are
					// read high nibble first and index the delta table, and the running sum,
					// truncated to a byte, is the sample.
					int rowLength = width;
					byte[] row = new byte[rowLength * 2];
					int nibble = 0;
					for (int y = 0; y < height; y++)
					{
						for (int channel = 0; channel < channels; channel++)
						{
							int code = 0;
							int value = 0;
							for (int x = 0; x < rowLength; x++)
							{
								code = body[nibble >> 1];
								if ((nibble++ & 1) != 0)
								{
									code &= 0xF;
								}
								else
								{
									code >>= 4;
								}
								// With deltas[3] = 5 and a running value of 10, code 3 gives 15.
								value += deltas[code];
								row[x] = (byte)value;
								// A zero delta is followed by a nibble that counts extra copies of
								// the current value, and each copy also advances x.
								if (deltas[code] == 0)
								{
									code = body[nibble >> 1];
									if ((nibble++ & 1) != 0)
									{
										code &= 0xF;
									}
									else
									{
										code >>= 4;
									}
									while (code-- != 0)
									{
										row[++x] = (byte)value;
									}
								}
							}
							// Each channel line starts on a whole byte.
							if (nibble % 2 != 0)
							{
								nibble++;
							}
							for (int x = 0; x < width; x++)
							{
								// Channels 0 to 2 go to byte offsets 2, 1 and 0; channel 3 becomes
								// alpha, or 255 when useAlpha is off.
								if (channel < 3)
								{
									pixels[4 * (y * width + x) + (2 - channel)] = row[x];
								}
								else
								{
									pixels[4 * (y * width + x) + channel] = (useAlpha ? row[x] : byte.MaxValue);
								}
							}
						}
					}
				}
				else
				{
					// An unknown compression mode or a missing body throws inside the try, so it
					// is only logged.
					throw new ApplicationException(StringTable.ex());
				}
			}
			catch (Exception ex)
			{
				// Any decoding error, such as a body that is too short, is logged, and the partly
				// filled buffer is still turned into an image.
				Log.D(StringTable.eY() + ex.Message);
			}
			return ImageBuilder.A(pixels, width, height, ImageOptions.i);
		}
	}
}
