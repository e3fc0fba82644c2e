/*
 * Decodes a 16-byte block that skips 8 bytes, reads a 16-bit index, skips 2 more, then reads a
 * 32-bit offset.
 */
using System;
using Imaging;

namespace ApfsFormat {
  public class Reference {
    public ushort Index;
    public int    Offset;

    public Reference(byte[] data, int offset) {
      var position = offset;
      position += 8;
      Index = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      position += 2;
      Offset = (int)EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
    }
  }
}
