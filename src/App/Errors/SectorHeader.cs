using System;
using Imaging;

namespace App.Errors
{
    /// <summary>
    /// One entry of an Apple partition map: a 512-byte sector that starts with the signature
    /// "PM", with big-endian fields; the partition's first sector (pmPyPartStart) at byte 8 and its
    /// sector count (pmPartBlkCnt) at byte 12, both in 512-byte sectors.
    /// </summary>
    public class SectorHeader
    {
        public readonly uint StartSector;
        public readonly uint SectorCount;

        /// <summary>True for an entry with the map signature and a non-empty partition.</summary>
        public readonly bool IsValid;

        public SectorHeader(byte[] sector, int offset)
        {
            StartSector = EndianConverter.Swap(BitConverter.ToUInt32(sector, offset + 8));
            SectorCount = EndianConverter.Swap(BitConverter.ToUInt32(sector, offset + 12));
            IsValid = sector[offset] == 0x50 && sector[offset + 1] == 0x4D && StartSector > 0 && SectorCount > 0;
        }
    }
}
