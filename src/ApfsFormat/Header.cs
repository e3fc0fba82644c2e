/*
 * Decodes a 12-byte node header: address, length, a signed category byte, a flags byte and an
 * entry count, with multi-byte fields passed through EndianConverter.Swap.
 */
using System;
using FormatReaders;
using Imaging;

namespace ApfsFormat {
  public class Header {
    public TreeWalker.NodeKind Category;
    public int EntryCount;
    public byte Flags;
    public uint Address;
    public uint Length;

    public Header(byte[] data, int offset) {
      var position = offset;
      Address = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      Length = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      // Going through sbyte sign-extends the byte, so 0xFF becomes kind -1, not 255.
      Category = (TreeWalker.NodeKind)(sbyte)data[position++];
      Flags = data[position++];
      EntryCount = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
    }
  }
}
