/*
 * Reads the disk's first sector to detect a fixed signature and to place volumes from header
 * fields. HasSignature compares seven bytes at offsets 384–390 with fixed values. ReadVolumes
 * takes a block size from offset 412 and a block count from offset 462, then adds two
 * little-endian volume sections.
 */
using System;
using System.Collections.Generic;
using DiskDigger;
using Framework;
using Imaging;
using ViewModels;

namespace App.Errors
{
	public class VolumeReader
	{
		public static bool HasSignature(DiskReader reader)
		{
			byte[] buffer = new byte[reader.SectorSize()];
			reader.Seek(0L);
			reader.Read(buffer, 0, reader.SectorSize());
			return buffer[384] == 120 && buffer[385] == 101 && buffer[386] == 110 && buffer[387] == 105 && buffer[388] == 120 && buffer[389] == 98 && buffer[390] == 100;
		}

		public static List<VolumeBase> ReadVolumes(DiskReader reader)
		{
			List<VolumeBase> volumes = new List<VolumeBase>();
			byte[] buffer = new byte[reader.SectorSize()];
			reader.Seek(0L);
			reader.Read(buffer, 0, buffer.Length);
			try
			{
				int blockSize = BitConverter.ToUInt16(buffer, 412);
				// Returns an empty list for block sizes that are not multiples of 512 or exceed
				// 32768.
				if (blockSize % 512 != 0 || blockSize > 32768)
				{
					return volumes;
				}
				// For example, a field value of 10 with 1024-byte blocks gives byte offset 10240;
				// the largest inputs still fit in an int.
				int offset = BitConverter.ToUInt16(buffer, 462) * blockSize;
				EndianConverter.Log(Messages.BW() + offset);
				volumes.Add(new VolumeSection(reader, offset, blockSize, PartitionType.Xenix, EndianConverter.Endianness.LittleEndian));
				// The second section always starts at block 13329, whatever the header says.
				offset = 13329 * blockSize;
				EndianConverter.Log(Messages.BW() + offset);
				volumes.Add(new VolumeSection(reader, offset, blockSize, PartitionType.Xenix, EndianConverter.Endianness.LittleEndian));
			}
			catch (Exception ex)
			{
				// Any volumes added before the exception stay in the returned list.
				EndianConverter.Log(Messages.Bn() + ex.Message);
			}
			return volumes;
		}
	}
}
