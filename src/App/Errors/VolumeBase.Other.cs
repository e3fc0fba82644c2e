using System;
using System.Collections.Generic;
using FormatReaders;
using ViewModels;

namespace App.Errors
{
    public abstract partial class VolumeBase
    {
        /// <summary>Sizes of a Commodore 1541 disk image: 683 sectors, without and with the error bytes.</summary>
        private static readonly long[] CommodoreImageSizes = { 174848, 175531 };

        /// <summary>Where a Commodore 1541 disk keeps its header: track 18, sector 0.</summary>
        private const long CommodoreHeaderOffset = 0x16500;

        /// <summary>
        /// The volumes of one partition of the partition table: those Detect finds at its start,
        /// given the partition's length where the volume takes it from the table (BitLocker), or a
        /// raw volume over the partition when no file system opens it.
        /// </summary>
        public static List<VolumeBase> DetectPartition(DiskReader disk, PartitionTable.Entry entry, long sectorSize, bool flag)
        {
            List<VolumeBase> volumes = Detect(disk, entry.RelativeSectors * sectorSize, flag);
            foreach (VolumeBase volume in volumes)
            {
                if (volume is BitLockerPartition bitLocker)
                {
                    bitLocker.SetLength(entry.SectorCount * sectorSize);
                }
            }
            if (volumes.Count == 0 && entry.SectorCount != 0 && entry.RelativeSectors * sectorSize < disk.GetLength())
            {
                volumes.Add(new RawPartition(disk, entry.RelativeSectors * sectorSize, entry.SectorCount));
            }
            return volumes;
        }

        /// <summary>
        /// The volumes whose boot sector Detect tries before FAT, exFAT and NTFS, since a BitLocker or
        /// HPFS boot sector keeps fields those checks could take for their own: BitLocker (its boot
        /// sector's OEM field "-FVE-FS-"), ReFS (its OEM field "ReFS"), RedSea (the partition type
        /// 0x88 at byte 3 and the boot signature), HPFS (the super block signature at 8192), a
        /// Commodore 1541 disk image (a whole image of its size whose header sector points at the
        /// directory), and a Pick R83 volume (the signature in its first sector).
        /// </summary>
        public static void DetectOther(DiskReader disk, long offset, byte[] bootSector, List<VolumeBase> volumes)
        {
            try
            {
                if (IsBitLockerBootSector(bootSector))
                {
                    volumes.Add(new BitLockerPartition(disk, offset));
                }
                else if (IsReFsBootSector(bootSector))
                {
                    volumes.Add(new ReFsVolume(disk, offset));
                }
                else if (bootSector[3] == 0x88 && bootSector[510] == 0x55 && bootSector[511] == 0xAA)
                {
                    volumes.Add(new RedSeaVolume(disk, offset));
                }
                else if (IsHpfs(disk, offset))
                {
                    volumes.Add(new HpfsVolume(disk, offset));
                }
                else if (offset == 0 && Array.IndexOf(CommodoreImageSizes, disk.GetLength()) >= 0 && IsCommodoreHeader(disk))
                {
                    volumes.Add(new CommodoreVolume(disk, offset));
                }
                else if (OpenPick(disk, offset) is FormatReaders.FatVolume pick)
                {
                    volumes.Add(pick);
                }
            }
            catch (Exception e)
            {
                Imaging.EndianConverter.LogException(e);
            }
        }

        /// <summary>
        /// A Pick R83 volume, or null: its constructor throws ApplicationException when the first
        /// sector lacks the signature or the disk is too small for the layout.
        /// </summary>
        private static FormatReaders.FatVolume OpenPick(DiskReader disk, long offset)
        {
            try
            {
                return new FormatReaders.FatVolume(disk, offset);
            }
            catch (ApplicationException)
            {
                return null;
            }
        }

        /// <summary>A ReFS boot sector's file system name: "ReFS" and four zero bytes at byte 3.</summary>
        private static bool IsReFsBootSector(byte[] bootSector)
        {
            byte[] name = { 0x52, 0x65, 0x46, 0x53, 0, 0, 0, 0 };
            for (int i = 0; i < name.Length; i++)
            {
                if (bootSector[3 + i] != name[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsBitLockerBootSector(byte[] bootSector)
        {
            byte[] oemName = { 0x2D, 0x46, 0x56, 0x45, 0x2D, 0x46, 0x53, 0x2D };
            for (int i = 0; i < oemName.Length; i++)
            {
                if (bootSector[3 + i] != oemName[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsHpfs(DiskReader disk, long offset)
        {
            byte[] start = new byte[8192 + 512];
            if (offset + start.Length > disk.GetLength())
            {
                return false;
            }
            lock (disk)
            {
                disk.Seek(offset);
                disk.Read(start, 0, start.Length);
            }
            return HpfsVolume.HasVolumeSignature(start);
        }

        /// <summary>The header sector links to the first directory sector, track 18 sector 1.</summary>
        private static bool IsCommodoreHeader(DiskReader disk)
        {
            byte[] header = new byte[256];
            lock (disk)
            {
                disk.Seek(CommodoreHeaderOffset);
                disk.Read(header, 0, header.Length);
            }
            return header[0] == 18 && header[1] == 1;
        }
    }
}
