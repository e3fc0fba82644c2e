/*
 * Decodes the 512-byte HFS Plus volume header and exposes the block size, block total and the
 * extents, catalog and attributes fork descriptors that volume access is built on. The constructor
 * walks the buffer with one running offset and byte-swaps each multi-byte value. WriteFields later
 * reports the scalar fields and dates to a property writer.
 */
using System;
using System.Text;
using App.Errors;
using Imaging;

namespace App.Headers
{
  public class VolumeHeader
  {
    private string signature;

    private ushort version;

    private uint attributes;

    private string lastMountedVersion;

    private uint journalInfoBlock;

    private DateTime createDate;

    private DateTime modifyDate;

    private DateTime backupDate;

    private DateTime checkedDate;

    private uint fileCount;

    private uint folderCount;

    /// <summary>
    /// Bytes per allocation block. Every extent's StartBlock and BlockCount is multiplied by this
    /// value to get byte positions and lengths.
    /// </summary>
    public long BlockSize;

    public long TotalBlocks;

    private uint freeBlocks;

    private uint nextAllocation;

    private uint resourceClumpSize;

    private uint dataClumpSize;

    private uint nextCatalogId;

    private uint writeCount;

    private ulong encodingsBitmap;

    private ForkData allocationFile;

    public ForkData ExtentsFile;

    public ForkData CatalogFile;

    public ForkData AttributesFile;

    private ForkData startupFile;

    private uint[] finderInfo = new uint[8];

    public VolumeHeader(byte[] data, int offset)
    {
      int num = offset;
      // The two signature bytes, and later the four last-mounted-version bytes, are read as ASCII
      // and passed through the same string replacement.
      this.signature = Encoding.ASCII.GetString(data, num, 2).Replace(Framework.Messages.BN(), Framework.Messages.aC());
      num += 2;
      this.version = EndianConverter.Swap(BitConverter.ToUInt16(data, num));
      num += 2;
      this.attributes = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.lastMountedVersion = Encoding.ASCII.GetString(data, num, 4).Replace(Framework.Messages.BN(), Framework.Messages.aC());
      num += 4;
      this.journalInfoBlock = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      // Each date is stored as an unsigned 32-bit value that FromHfsTime converts after the byte
      // swap.
      this.createDate = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.modifyDate = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.backupDate = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.checkedDate = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.fileCount = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.folderCount = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.BlockSize = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.TotalBlocks = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.freeBlocks = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.nextAllocation = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.resourceClumpSize = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.dataClumpSize = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.nextCatalogId = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.writeCount = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
      num += 4;
      this.encodingsBitmap = EndianConverter.Swap(BitConverter.ToUInt64(data, num));
      num += 8;
      // The 80 bytes of scalar fields above bring the offset to 80, and these eight 4-byte words
      // take it to 112.
      for (int i = 0; i < 8; i++)
      {
        this.finderInfo[i] = EndianConverter.Swap(BitConverter.ToUInt32(data, num));
        num += 4;
      }
      // Five 80-byte fork records follow at relative offsets 112, 192, 272, 352 and 432 and end at
      // 512. This is why the caller reads exactly 512 bytes.
      this.allocationFile = new ForkData(data, num);
      num += 80;
      this.ExtentsFile = new ForkData(data, num);
      num += 80;
      this.CatalogFile = new ForkData(data, num);
      num += 80;
      this.AttributesFile = new ForkData(data, num);
      num += 80;
      this.startupFile = new ForkData(data, num);
      num += 80;
    }

    /// <summary>
    /// Reports the version, attributes, counts, block geometry and four dates, the dates as
    /// strings. The signature, finder words and fork records are not written. The unsigned
    /// encodings bitmap is cast to long before it is passed.
    /// </summary>
    public void WriteFields(PropertyWriter writer)
    {
      writer.Add(Framework.Messages.Hs(), version, true);
      writer.Add(Framework.Messages.IH(), attributes, true);
      writer.Add(Framework.Messages.Ih(), lastMountedVersion);
      writer.Add(Framework.Messages.II(), journalInfoBlock, true);
      writer.Add(Framework.Messages.at(), createDate.ToString());
      writer.Add(Framework.Messages.aU(), modifyDate.ToString());
      writer.Add(Framework.Messages.Ii(), backupDate.ToString());
      writer.Add(Framework.Messages.IJ(), checkedDate.ToString());
      writer.Add(Framework.Messages.Ij(), fileCount, true);
      writer.Add(Framework.Messages.IK(), folderCount, true);
      writer.Add(Framework.Messages.Hr(), BlockSize, true);
      writer.Add(Framework.Messages.Gv(), TotalBlocks, true);
      writer.Add(Framework.Messages.Ik(), freeBlocks, true);
      writer.Add(Framework.Messages.IL(), nextAllocation, true);
      writer.Add(Framework.Messages.Il(), resourceClumpSize, true);
      writer.Add(Framework.Messages.IM(), dataClumpSize, true);
      writer.Add(Framework.Messages.Im(), nextCatalogId, true);
      writer.Add(Framework.Messages.IN(), writeCount, true);
      writer.Add(Framework.Messages.In(), (long)encodingsBitmap, true);
    }
  }
}
