/*
 * Parses one Minix inode starting at the device's current position, which readNode has already
 * seeked to. Two on-disk layouts are handled. The 64-byte form has separate access, modification
 * and change times and 4-byte block pointers. The shorter form has one time, a 1-byte group and
 * link count, and 2-byte pointers. NodeInfo.ReadBlockList then expands the pointer slots into the
 * Blocks list.
 */
using Core;
using FileSystems;
using Support;

namespace App.Export
{
    public class MinixInode : InodeBase
    {
        public MinixInode(int number, MinixFileSystem disk)
        {
            Number = number;
            byte[] dataBuf = new byte[disk.InodeSize];
            disk.GetDevice().Read(dataBuf, 0, dataBuf.Length);
            int index = 0;
            Mode = Log.ReadUInt16(dataBuf, index, disk.Endianness);
            index += 2;
            if (disk.InodeSize == 64)
            {
                LinkCount = Log.ReadUInt16(dataBuf, index, disk.Endianness);
                index += 2;
                UserId = Log.ReadUInt16(dataBuf, index, disk.Endianness);
                index += 2;
                GroupId = Log.ReadUInt16(dataBuf, index, disk.Endianness);
                index += 2;
                Size = Log.ReadUInt32(dataBuf, index, disk.Endianness);
                index += 4;
                AccessTime = CachingFileSystem.FromUnixTime(Log.ReadUInt32(dataBuf, index, disk.Endianness));
                index += 4;
                ModifiedTime = CachingFileSystem.FromUnixTime(Log.ReadUInt32(dataBuf, index, disk.Endianness));
                index += 4;
                ChangeTime = CachingFileSystem.FromUnixTime(Log.ReadUInt32(dataBuf, index, disk.Endianness));
                index += 4;
            }
            else
            {
                UserId = Log.ReadUInt16(dataBuf, index, disk.Endianness);
                index += 2;
                Size = Log.ReadUInt32(dataBuf, index, disk.Endianness);
                index += 4;
                ModifiedTime = CachingFileSystem.FromUnixTime(Log.ReadUInt32(dataBuf, index, disk.Endianness));
                index += 4;
                // The short layout stores a single time, so that value is reused as the access
                // time and the change time.
                AccessTime = ModifiedTime;
                ChangeTime = ModifiedTime;
                GroupId = dataBuf[index++];
                LinkCount = dataBuf[index++];
            }
            int size = (((disk.InodeSize == 64) ? 4 : 2));
            // Pointer slots begin at byte 24 in the 64-byte layout and at byte 14 in the short
            // one, with 4 or 2 bytes per slot.
            NodeInfo.ReadBlockList(disk, disk.Endianness, dataBuf, index, Blocks, size, size, (disk.InodeSize == 64) ? V2Levels : V1Levels);
            index += 9 * size;
            if (disk.InodeSize == 64)
            {
                index += size;
            }
        }

        /// <summary>
        /// One level per pointer slot: seven direct slots, then single and double indirect ones,
        /// with V2 adding a triple indirect slot.
        /// </summary>
        private static readonly int[] V1Levels = new int[] { 0, 0, 0, 0, 0, 0, 0, 1, 2 };

        private static readonly int[] V2Levels = new int[] { 0, 0, 0, 0, 0, 0, 0, 1, 2, 3 };
    }
}
