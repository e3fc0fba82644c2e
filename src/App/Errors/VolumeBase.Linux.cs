using System;
using System.Collections.Generic;
using ApfsRecovery;
using FormatReaders;
using ViewModels;

namespace App.Errors
{
    public abstract partial class VolumeBase
    {
        private bool readOnly;

        /// <summary>
        /// Records whether the volume is opened for reading only (F2FS passes false, btrfs and
        /// the APFS carving volume true). The code shows no reader of the flag.
        /// </summary>
        protected void SetReadOnly(bool value)
        {
            readOnly = value;
        }

        /// <summary>
        /// Adds the volume of an ext2/3/4, F2FS, Minix, swap or ISO 9660 file system that starts
        /// at the offset. The first three keep their superblocks at byte 1024, swap its signature
        /// at the end of its first 4096-byte page, ISO 9660 its primary descriptor at byte 32768.
        /// A volume whose constructor throws is logged and left out.
        /// </summary>
        private static void DetectLinux(DiskReader disk, long offset, List<VolumeBase> volumes)
        {
            byte[] head = new byte[4096];
            byte[] isoDescriptor = new byte[8];
            lock (disk)
            {
                disk.Seek(offset);
                disk.Read(head, 0, head.Length);
                disk.Seek(offset + 32768);
                disk.Read(isoDescriptor, 0, isoDescriptor.Length);
            }

            try
            {
                if (Ext4FileSystem2.LooksLikeExt4(head))
                {
                    volumes.Add(new Ext4FileSystem2(disk, offset));
                }
                else if (F2fsVolume.IsF2fsSuperBlock(head))
                {
                    volumes.Add(new F2fsVolume(disk, offset));
                }
                else if (LooksLikeMinix(head))
                {
                    volumes.Add(new MinixVolume(disk, offset));
                }
                else if (LooksLikeSwap(head))
                {
                    // The header's last page number gives the size: pages 0 to lastPage.
                    long lastPage = BitConverter.ToUInt32(head, 1028);
                    volumes.Add(new SwapVolume(disk, offset, (lastPage + 1) * 4096 / Math.Max(512, disk.SectorSize())));
                }
                else if (isoDescriptor[1] == 'C' && isoDescriptor[2] == 'D' && isoDescriptor[3] == '0' && isoDescriptor[4] == '0' && isoDescriptor[5] == '1')
                {
                    volumes.Add(new IsoVolume(disk, offset));
                }
            }
            catch (Exception e)
            {
                Imaging.EndianConverter.LogException(e);
            }
        }

        /// <summary>
        /// The Minix magic numbers, in either byte order: V1 and V2 at superblock offset 16, V3
        /// at offset 24.
        /// </summary>
        private static bool LooksLikeMinix(byte[] head)
        {
            ushort magic = BitConverter.ToUInt16(head, 1024 + 16);
            ushort magic3 = BitConverter.ToUInt16(head, 1024 + 24);
            switch (magic)
            {
                case 0x137F: case 0x7F13: case 0x138F: case 0x8F13:
                case 0x2468: case 0x6824: case 0x2478: case 0x7824:
                    return true;
            }
            return magic3 == 0x4D5A || magic3 == 0x5A4D;
        }

        /// <summary>The Linux swap signature in the last 10 bytes of the first 4096-byte page.</summary>
        private static bool LooksLikeSwap(byte[] head)
        {
            string signature = System.Text.Encoding.ASCII.GetString(head, 4086, 10);
            return signature == "SWAPSPACE2" || signature == "SWAP-SPACE";
        }
    }
}
