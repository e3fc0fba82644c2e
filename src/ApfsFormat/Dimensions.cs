/*
 * Decodes a 16-byte block at offset into a signed start/length pair, a stride and a 32-bit total,
 * passing each read value through EndianConverter.Swap.
 */
using System;
using FormatReaders;
using Imaging;

namespace ApfsFormat {
  public class Dimensions {
    public TreeWalker.Range2 Size;
    public ushort Stride;
    public int    Total;

    public Dimensions(byte[] data, int offset) {
      var position = offset;
      Size.Start = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Size.Length = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      // Four bytes here are skipped unread.
      position += 4;
      Stride = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      // Two more bytes are skipped, so Total sits at offset + 12.
      position += 2;
      Total = (int)EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
    }
  }
}
