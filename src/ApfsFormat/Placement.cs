/*
 * Decodes a 16-byte layout block made of eight consecutive 16-bit values. The first four fill the
 * Bounds descriptor, then come an index, a start/length Extent and a flags word. Each value is
 * passed through EndianConverter.Swap. Signed targets receive the ushort reinterpreted as short.
 */
using System;
using FormatReaders;
using Imaging;

namespace ApfsFormat {
  public class Placement {
    public TreeWalker.NodeDescriptor   Bounds;
    public ushort  Index;
    public TreeWalker.Range2 Extent;
    public ushort  Flags;

    public Placement(byte[] data, int offset) {
      var position = offset;
      // The casts to short wrap large values: 0xFFFF stored in Kind reads back as -1.
      Bounds.Kind = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Bounds.Height = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Bounds.RecordCount = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Bounds.Reserved = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Index = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Extent.Start = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Extent.Length = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Flags = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
    }
  }
}
