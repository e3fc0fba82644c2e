/*
 * Parses fixed-size HFS Plus on-disk records: a fork descriptor with its eight inline extents, a
 * single extent, and a B-tree node header. Each constructor reads its fields in order from a
 * caller-supplied offset, byte-swapping every multi-byte value, and does not check the buffer
 * length.
 */
using System;
using System.Collections.Generic;
using Imaging;

namespace App.Headers
{
  public class ForkData
  {
    public ulong LogicalSize;

    private long clumpSize;

    public long TotalBlocks;

    public Extent2[] Extents = new Extent2[8];

    /// <summary>
    /// Consumes 80 bytes: 8 for the logical size, 4 each for the clump size and block total, then
    /// eight 8-byte extents. The volume header steps over each fork by exactly this size.
    /// </summary>
    public ForkData(byte[] data, int offset)
    {
      int num = offset;
      this.LogicalSize = EndianConverter.Swap(BitConverter.ToUInt64(data, num));
      num += 8;
      this.clumpSize = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.TotalBlocks = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      for (int i = 0; i < 8; i++)
      {
        this.Extents[i] = new Extent2(data, num);
        num += 8;
      }
    }

    /// <summary>
    /// Returns the leading non-empty extents and stops at the first zero block count, so counts 10,
    /// 5, 0, 7 yield only the first two.
    /// </summary>
    public List<Extent2> GetExtents()
    {
      List<Extent2> list = new List<Extent2>();
      Extent2[] array = this.Extents;
      for (int i = 0; i < array.Length; i++)
      {
        Extent2 item = array[i];
        if (item.BlockCount == 0)
        {
          break;
        }
        list.Add(item);
      }
      return list;
    }
  }
  public class Extent2
  {
    public long StartBlock;

    public long BlockCount;

    public Extent2(byte[] data, int offset)
    {
      this.StartBlock = EndianConverter.Swap(BitConverter.ToUInt32(data, offset));
      this.BlockCount = EndianConverter.Swap(BitConverter.ToUInt32(data, offset + 4));
    }
  }
  public class BTreeRecordHeader
  {
    public uint FLink;

    public uint BLink;

    public byte NodeKind;

    public byte NodeHeight;

    public ushort RecordCount;

    public uint NodeId;

    /// <summary>
    /// Reads 16 bytes back to back: two 4-byte links, the kind and height bytes, a 2-byte record
    /// count and a 4-byte id.
    /// </summary>
    public BTreeRecordHeader(byte[] data, int offset)
    {
      int num = offset;
      this.FLink = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.BLink = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.NodeKind = data[num++];
      this.NodeHeight = data[num++];
      this.RecordCount = EndianConverter.Swap(BitConverter.ToUInt16(data, num));
      num += 2;
      this.NodeId = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
    }
  }
}
