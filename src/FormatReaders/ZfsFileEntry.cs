using System;
using App.Errors;
using FormatReaders;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace DiskDigger.FileSystem.Zfs
{
    /// <summary>
    /// A file or folder of a ZFS dataset: its dnode, the object set that holds it, and the metadata
    /// read from the dnode's bonus buffer in either the ZNODE or the SA layout. Any other bonus type
    /// is logged and the fields keep their defaults.
    /// </summary>
    public class ZfsFileEntry : FolderItem
    {
        public long Mode;
        public DnodeRecord Dnode;
        public MetaObjectSet ObjectSet;
        public string DatasetName;
        public byte[] ResidentData;
        public string LinkTarget;
        private readonly long objectNumber;

        public ZfsFileEntry(ZfsVolume volume, DnodeRecord dnode, long objectNumber, MetaObjectSet objectSet) : base(volume)
        {
            Dnode = dnode;
            ObjectSet = objectSet;
            this.objectNumber = objectNumber;
            byte[] bonus = dnode.BonusData;
            EndianConverter.Endianness order = dnode.ByteOrder;
            int pos = 0;
            if (dnode.BonusKind == ObjectType.DMU_OT_ZNODE && bonus.Length >= 144)
            {
                // Four times, each a 64-bit seconds value and a 64-bit nanoseconds value, then ten
                // 8-byte fields, end at offset 144.
                AccessedOn = ReadTime(bonus, ref pos, order);
                ModifiedOn = ReadTime(bonus, ref pos, order);
                ReadTime(bonus, ref pos, order);
                CreatedOn = ReadTime(bonus, ref pos, order);
                pos += 8;
                Mode = (long)EndianConverter.ReadUInt64(bonus, pos, order);
                pos += 8;
                Size = (long)EndianConverter.ReadUInt64(bonus, pos, order);
                // A symbolic link's target is held inline from offset 264 to the end of the buffer.
                if ((Mode >> 12 & 10L) == 10L && bonus.Length > 264)
                {
                    ResidentData = new byte[bonus.Length - 264];
                    Array.Copy(bonus, 264, ResidentData, 0, bonus.Length - 264);
                }
            }
            else if (dnode.BonusKind == ObjectType.DMU_OT_SA && bonus.Length >= 176)
            {
                // Skips an 8-byte header. The value at pos + 56 is where atime seconds fall after
                // the seven fields below. If it is outside the range but the next word is inside
                // it, every later read shifts by 8.
                pos += 8;
                ulong seconds = EndianConverter.ReadUInt64(bonus, pos + 56, order);
                ulong nextSeconds = EndianConverter.ReadUInt64(bonus, pos + 64, order);
                if ((seconds <= 0x10000000 || seconds >= 0x80000000) && nextSeconds > 0x10000000 && nextSeconds < 0x80000000)
                {
                    pos += 8;
                }
                Mode = (long)EndianConverter.ReadUInt64(bonus, pos, order);
                pos += 8;
                Size = (long)EndianConverter.ReadUInt64(bonus, pos, order);
                // Generation, owner, group, parent and flags follow.
                pos += 48;
                AccessedOn = ReadTime(bonus, ref pos, order);
                ModifiedOn = ReadTime(bonus, ref pos, order);
                ReadTime(bonus, ref pos, order);
                CreatedOn = ReadTime(bonus, ref pos, order);
                // Skips 40 bytes after crtime. Inline data then starts at offset 168, or at 176
                // when the shift above applied.
                pos += 40;
                if ((Mode >> 12 & 10L) == 10L && bonus.Length > pos)
                {
                    ResidentData = new byte[bonus.Length - pos];
                    Array.Copy(bonus, pos, ResidentData, 0, bonus.Length - pos);
                }
            }
            else
            {
                EndianConverter.Log(Messages.UnknownBonusType());
            }
        }

        public long GetObjectNumber()
        {
            return objectNumber;
        }

        /// <summary>Seconds, then nanoseconds truncated to whole milliseconds.</summary>
        private static DateTime ReadTime(byte[] bonus, ref int pos, EndianConverter.Endianness order)
        {
            DateTime time = ZfsVolume.FromUnixTime(EndianConverter.ReadUInt64(bonus, pos, order));
            ulong nanoseconds = EndianConverter.ReadUInt64(bonus, pos + 8, order);
            pos += 16;
            return time.AddMilliseconds(nanoseconds / 1000000);
        }
    }

    /// <summary>A block's compression, as its block pointer and dnode record it.</summary>
    public enum CompressionType
    {
        Inherit,
        On,
        Off,
        Lzjb,
        Empty,
        Gzip1,
        Gzip2,
        Gzip3,
        Gzip4,
        Gzip5,
        Gzip6,
        Gzip7,
        Gzip8,
        Gzip9,
        Zle,
        Lz4,
        Zstd
    }

    /// <summary>The DMU object types that the reader checks.</summary>
    public enum ObjectType
    {
        DMU_OT_NONE = 0,
        DMU_OT_OBJECT_DIRECTORY = 1,
        DMU_OT_DNODE = 10,
        DMU_OT_DSL_DIR = 12,
        DMU_OT_DSL_DATASET = 16,
        DMU_OT_ZNODE = 17,
        DMU_OT_DIRECTORY_CONTENTS = 20,
        DMU_OT_MASTER_NODE = 21,
        DMU_OT_SA = 44
    }

    /// <summary>One of a block pointer's three data virtual addresses.</summary>
    public struct DataVirtualAddress
    {
        public long Vdev;
        public int Grid;
        public int AllocatedSize;
        public bool IsGang;
        public long Offset;
    }
}
