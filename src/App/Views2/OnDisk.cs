/*
 * Decodes tree keys and key pointers from raw node bytes and orders keys. A key takes 17 bytes: an
 * 8-byte object id, a 1-byte item type at +8 and an 8-byte offset at +9. A key pointer follows its
 * key with an 8-byte child block at +17 and an 8-byte generation at +25.
 */
using System;

namespace App.Views2
{
    public struct TreeKey
    {
        public long ObjectId;

        public ItemType ItemType;

        public long Offset;

        public static TreeKey FromBytes(byte[] data, int start = 0)
        {
            TreeKey result = default(TreeKey);
            result.ObjectId = (long)Core.Log.FromLittleEndian(BitConverter.ToUInt64(data, start));
            result.ItemType = (ItemType)data[start + 8];
            result.Offset = (long)Core.Log.FromLittleEndian(BitConverter.ToUInt64(data, start + 9));
            return result;
        }

        /// <summary>
        /// Orders by object id, then item type as an unsigned byte, then offset, and returns a
        /// negative, zero or positive value from the first field that differs.
        /// </summary>
        public int CompareKeys(TreeKey other)
        {
            if (ObjectId != other.ObjectId)
            {
                return ObjectId.CompareTo(other.ObjectId);
            }
            if (ItemType != other.ItemType)
            {
                return ((byte)ItemType).CompareTo((byte)other.ItemType);
            }
            return Offset.CompareTo(other.Offset);
        }
    }

    public struct KeyPointer
    {
        public TreeKey Key;

        public long ChildBlock;

        public long Generation;

        public static KeyPointer FromBytes(byte[] data, int start)
        {
            KeyPointer result = default(KeyPointer);
            result.Key = TreeKey.FromBytes(data, start);
            result.ChildBlock = (long)Core.Log.FromLittleEndian(BitConverter.ToUInt64(data, start + 17));
            result.Generation = (long)Core.Log.FromLittleEndian(BitConverter.ToUInt64(data, start + 25));
            return result;
        }
    }
}
