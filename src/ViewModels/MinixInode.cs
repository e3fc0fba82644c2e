/*
 * Decodes one Minix inode from the volume reader's current position. The layout is 64-byte or
 * 32-byte, chosen by the volume's inode size. The zone pointers are then handed to the shared
 * block-pointer reader.
 */
using FormatReaders;
using Imaging;

namespace ViewModels
{
    public class MinixInode : FileWithBlocks
    {
        /// <summary>
        /// One value per zone-pointer slot: nine slots here and ten in V2ZoneLevels, the first
        /// seven set to 0 in both.
        /// </summary>
        private static readonly int[] V1ZoneLevels = [0, 0, 0, 0, 0, 0, 0, 1, 2];
        private static readonly int[] V2ZoneLevels = [0, 0, 0, 0, 0, 0, 0, 1, 2, 3];
        public MinixInode(int number, MinixVolume volume)
        {
            Id = number;
            byte[] buffer = new byte[volume.InodeSize];
            // Reads from wherever the reader stands, so the caller must seek to the inode first.
            volume.GetReader().Read(buffer, 0, buffer.Length);
            int pos = 0;
            Mode = EndianConverter.ReadUInt16(buffer, pos, volume.ByteOrder); pos += 2;
            if (volume.InodeSize == 64)
            {
                Flags = EndianConverter.ReadUInt16(buffer, pos, volume.ByteOrder); pos += 2;
                OwnerId = EndianConverter.ReadUInt16(buffer, pos, volume.ByteOrder); pos += 2;
                GroupId = EndianConverter.ReadUInt16(buffer, pos, volume.ByteOrder); pos += 2;
                Size = EndianConverter.ReadUInt32(buffer, pos, volume.ByteOrder); pos += 4;
                AccessTime = FileContentReader.FromUnixSeconds(EndianConverter.ReadUInt32(buffer, pos, volume.ByteOrder)); pos += 4;
                ChangeTime = FileContentReader.FromUnixSeconds(EndianConverter.ReadUInt32(buffer, pos, volume.ByteOrder)); pos += 4;
                ModifyTime = FileContentReader.FromUnixSeconds(EndianConverter.ReadUInt32(buffer, pos, volume.ByteOrder)); pos += 4;
            }
            else
            {
                // The 32-byte layout stores a single time, used for all three timestamps, and
                // one-byte group and flags fields.
                OwnerId = EndianConverter.ReadUInt16(buffer, pos, volume.ByteOrder); pos += 2;
                Size = EndianConverter.ReadUInt32(buffer, pos, volume.ByteOrder); pos += 4;
                ChangeTime = AccessTime = ModifyTime = FileContentReader.FromUnixSeconds(EndianConverter.ReadUInt32(buffer, pos, volume.ByteOrder)); pos += 4;
                GroupId = buffer[pos++];
                Flags = buffer[pos++];
            }
            // Zone pointers are 4 bytes wide in the 64-byte layout and 2 bytes in the 32-byte one.
            int size = ((volume.InodeSize == 64) ? 4 : 2);
            FileEntry2.ReadBlockPointers(volume, volume.ByteOrder, buffer, pos, this, size, size, (volume.InodeSize == 64) ? V2ZoneLevels : V1ZoneLevels);
            pos += 9 * size;
            if (volume.InodeSize == 64)
            {
                pos += size;
            }
        }
	}
}
