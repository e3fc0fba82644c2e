using System;
using System.Collections.Generic;
using System.IO;
using App.Errors;
using Framework;
using Imaging;
using DiskDigger.Formats;
using ViewModels;

namespace FormatReaders
{
	/// <summary>
	/// MPEG transport streams. An MTS/M2TS file (AVCHD, Blu-ray) is a run of 192-byte packets: a
	/// 4-byte big-endian timestamp, then a 188-byte transport packet that starts with the sync
	/// byte 47. A plain TS file is a run of bare 188-byte packets.
	/// </summary>
	public class MpegTsFormat : FormatHandler
	{
		private const int TimestampedPacketSize = 192;

		private const int PacketSize = 188;

		private const byte SyncByte = 0x47;

		/// <summary>How much of the stream Identify checks packet by packet.</summary>
		private const int CheckLength = 8192;

		/// <summary>Neighbouring timestamps further apart than this are taken as unrelated data.</summary>
		private const uint MaxTimestampStep = 0x100000;

		public MpegTsFormat()
		{
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), new List<string> { "m2ts", "mts" }));
			Descriptors().Add(new FormatDescriptor(this, DiskDigger.Formats.FormatType.Video, true, Messages.LG(), new List<string> { "ts" }));
		}

		/// <summary>
		/// The 192-byte layout is tried first, at packet phases 0, 64 and 128 in the sector, then
		/// the 188-byte layout at phase 0. Either is rejected when the packets before the offset
		/// carry on the same stream, so that a stream is found once, at its start.
		/// </summary>
		public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
		{
			if (bytes.Length < 512)
			{
				return null;
			}
			int phase = TimestampedPhase(bytes);
			if (phase != -1)
			{
				return IdentifyTimestamped(bytes, reader, offset, phase);
			}
			if (bytes[0] == SyncByte && bytes[PacketSize] == SyncByte && bytes[2 * PacketSize] == SyncByte)
			{
				return IdentifyPlain(bytes, reader, offset);
			}
			return null;
		}

		/// <summary>
		/// Where the first whole 192-byte packet starts in the sector: the sync bytes sit at offset
		/// 4 of each packet. With phase 128 only two of them fit in 512 bytes. -1 for none.
		/// </summary>
		private static int TimestampedPhase(byte[] bytes)
		{
			if (bytes[4] == SyncByte && bytes[196] == SyncByte && bytes[388] == SyncByte)
			{
				return 0;
			}
			if (bytes[64 + 4] == SyncByte && bytes[256 + 4] == SyncByte && bytes[448 + 4] == SyncByte)
			{
				return 64;
			}
			if (bytes[128 + 4] == SyncByte && bytes[320 + 4] == SyncByte)
			{
				return 128;
			}
			return -1;
		}

		private FormatDescriptor IdentifyTimestamped(byte[] bytes, DiskReader reader, long offset, int phase)
		{
			// The timestamps in the buffer must rise, by small steps.
			if (!TimestampsRise(bytes, phase, bytes.Length, false))
			{
				return null;
			}

			// Timestamps that rise from the previous sector's last two packets into this one mean
			// the middle of a stream already found.
			int sectorSize = (reader != null) ? reader.SectorSize() : 0;
			if (reader != null && sectorSize >= 2 * TimestampedPacketSize && offset >= sectorSize)
			{
				byte[] previous = new byte[sectorSize];
				reader.Seek(offset - sectorSize);
				reader.Read(previous, 0, sectorSize);
				int last = sectorSize + phase - TimestampedPacketSize;
				int secondLast = last - TimestampedPacketSize;
				if (previous[last + 4] == SyncByte && previous[secondLast + 4] == SyncByte)
				{
					uint first = Timestamp(bytes, phase);
					uint previousLast = Timestamp(previous, last);
					uint previousSecondLast = Timestamp(previous, secondLast);
					if (first >= previousLast && previousLast >= previousSecondLast)
					{
						return null;
					}
				}
			}

			// The next 8 KB must all be packets, each with its sync byte and a rising timestamp.
			byte[] check = ReadCheckBytes(bytes, reader, offset);
			if (!TimestampsRise(check, phase, check.Length, true))
			{
				return null;
			}

			// At phase 0, the four bytes after the first packet's header may name an AVCHD ("HDMV")
			// or SD video ("SDVS") stream. Such a stream is reported only while the format is
			// enabled.
			if (phase == 0 && check.Length > 218 &&
				((check[215] == 0x48 && check[216] == 0x44 && check[217] == 0x4D && check[218] == 0x56) ||
				 (check[215] == 0x53 && check[216] == 0x44 && check[217] == 0x56 && check[218] == 0x53)))
			{
				return Descriptors()[0].IsEnabled ? Descriptors()[0] : null;
			}
			return Descriptors()[0];
		}

		private FormatDescriptor IdentifyPlain(byte[] bytes, DiskReader reader, long offset)
		{
			// Sync bytes 188 and 376 bytes back mean the middle of a stream already found.
			if (reader != null && offset >= 2 * PacketSize)
			{
				byte[] previous = new byte[2 * PacketSize];
				reader.Seek(offset - 2 * PacketSize);
				reader.Read(previous, 0, previous.Length);
				if (previous[0] == SyncByte && previous[PacketSize] == SyncByte)
				{
					return null;
				}
			}
			byte[] check = ReadCheckBytes(bytes, reader, offset);
			for (int i = 0; i < check.Length; i += PacketSize)
			{
				if (check[i] != SyncByte)
				{
					return null;
				}
			}
			return Descriptors()[1];
		}

		/// <summary>
		/// The first 8 KB at the offset, read from the disk; without a reader, the buffer itself.
		/// </summary>
		private static byte[] ReadCheckBytes(byte[] bytes, DiskReader reader, long offset)
		{
			if (reader == null)
			{
				return bytes;
			}
			byte[] check = new byte[CheckLength];
			reader.Seek(offset);
			reader.Read(check, 0, CheckLength);
			return check;
		}

		private static uint Timestamp(byte[] bytes, int index)
		{
			return EndianConverter.Swap(BitConverter.ToUInt32(bytes, index));
		}

		/// <summary>
		/// Whether the 192-byte packets from start to end have timestamps that never fall and never
		/// step by more than MaxTimestampStep; with withSync, each must also hold its sync byte.
		/// </summary>
		private static bool TimestampsRise(byte[] bytes, int start, int end, bool withSync)
		{
			uint timestamp = Timestamp(bytes, start);
			for (int i = start; i + (withSync ? 5 : 4) <= end; i += TimestampedPacketSize)
			{
				if (withSync && bytes[i + 4] != SyncByte)
				{
					return false;
				}
				uint newTimestamp = Timestamp(bytes, i);
				if (newTimestamp < timestamp || newTimestamp - timestamp > MaxTimestampStep)
				{
					return false;
				}
				timestamp = newTimestamp;
			}
			return true;
		}

		public override void Decode(Stream stream, ref System.Drawing.Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
		{
			image = null;
			status = LoadStatus.Image;
		}

		/// <summary>
		/// Counts whole packets from the first one. A 192-byte stream whose first packet is at phase
		/// 64 or 128 is moved to start there. The stream ends at a packet without its sync byte, or,
		/// for 192-byte packets, at a timestamp that falls (unless the one before was at or above
		/// FFF00000, where the counter wraps). A packet that runs past the disk's end is cut there.
		/// </summary>
		public override void Recover(DiskReader reader, FileItem item)
		{
			item.Size = 0L;
			bool timestamped = item.Filter != Descriptors()[1];
			int packetSize = timestamped ? TimestampedPacketSize : PacketSize;
			int syncAt = timestamped ? 4 : 0;
			byte[] buffer = GetBuffer();
			if (timestamped)
			{
				reader.Seek(item.TotalBytes);
				reader.Read(buffer, 0, 512);
				int phase = TimestampedPhase(buffer);
				if (phase == -1)
				{
					return;
				}
				item.TotalBytes += phase;
			}

			long diskLength = reader.GetLength();
			int packetsPerRead = buffer.Length / packetSize;
			long length = 0L;
			uint previousTimestamp = 0;
			bool ended = false;
			while (!ended && item.TotalBytes + length < diskLength)
			{
				reader.Seek(item.TotalBytes + length);
				reader.Read(buffer, 0, packetsPerRead * packetSize);
				for (int n = 0; n < packetsPerRead; n++)
				{
					int at = n * packetSize;
					if (buffer[at + syncAt] != SyncByte)
					{
						ended = true;
						break;
					}
					if (timestamped)
					{
						uint timestamp = Timestamp(buffer, at);
						if (previousTimestamp < 0xFFF00000 && timestamp < previousTimestamp)
						{
							ended = true;
							break;
						}
						previousTimestamp = timestamp;
					}
					length += packetSize;
					if (item.TotalBytes + length >= diskLength)
					{
						break;
					}
				}
			}
			item.Size = Math.Min(length, diskLength - item.TotalBytes);
		}
	}
}
