using System;
using System.Text;
using App.Errors;
using Imaging;

namespace App.Headers
{
  /// <summary>
  /// Parses the 512-byte HFS+ volume header. Each field is big-endian, and each offset depends on
  /// all earlier fields, so the statement order must match the on-disk layout.
  /// </summary>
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
      // The signature is two ASCII bytes. The same replacement is applied to lastMountedVersion.
      this.signature = Encoding.ASCII.GetString(data, num, 2).Replace(Framework.Messages.BN(), Framework.Messages.aC());
      num += 2;
      this.version = EndianConverter.B(BitConverter.ToUInt16(data, num));
      num += 2;
      this.attributes = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.lastMountedVersion = Encoding.ASCII.GetString(data, num, 4).Replace(Framework.Messages.BN(), Framework.Messages.aC());
      num += 4;
      this.journalInfoBlock = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.createDate = EndianConverter.c(EndianConverter.B(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.modifyDate = EndianConverter.c(EndianConverter.B(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.backupDate = EndianConverter.c(EndianConverter.B(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.checkedDate = EndianConverter.c(EndianConverter.B(BitConverter.ToUInt32(data, num)));
      num += 4;
      this.fileCount = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.folderCount = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      // Block size and total blocks are widened to long so byte offsets computed from them do not
      // wrap at 32 bits.
      this.BlockSize = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.TotalBlocks = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.freeBlocks = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.nextAllocation = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.resourceClumpSize = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.dataClumpSize = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.nextCatalogId = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      this.writeCount = EndianConverter.B(BitConverter.ToUInt32(data, num));
      num += 4;
      // Eight bytes of encodings, then eight 4-byte finder info words (32 bytes), bring the offset
      // to 112.
      this.encodingsBitmap = EndianConverter.B(BitConverter.ToUInt64(data, num));
      num += 8;
      for (int i = 0; i < 8; i++)
      {
        this.finderInfo[i] = EndianConverter.B(BitConverter.ToUInt32(data, num));
        num += 4;
      }
      // Five 80-byte fork records follow, from 112 to 512, which exactly fills the buffer the
      // volume reads.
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
    /// The signature, the finder info and the five forks are not written.
    /// </summary>
    public void WriteFields(PropertyWriter writer)
    {
      writer.A(Framework.Messages.Hs(), version, true);
      writer.A(Framework.Messages.IH(), attributes, true);
      writer.A(Framework.Messages.Ih(), lastMountedVersion);
      writer.A(Framework.Messages.II(), journalInfoBlock, true);
      writer.A(Framework.Messages.at(), createDate.ToString());
      writer.A(Framework.Messages.aU(), modifyDate.ToString());
      writer.A(Framework.Messages.Ii(), backupDate.ToString());
      writer.A(Framework.Messages.IJ(), checkedDate.ToString());
      writer.A(Framework.Messages.Ij(), fileCount, true);
      writer.A(Framework.Messages.IK(), folderCount, true);
      writer.A(Framework.Messages.Hr(), BlockSize, true);
      writer.A(Framework.Messages.Gv(), TotalBlocks, true);
      writer.A(Framework.Messages.Ik(), freeBlocks, true);
      writer.A(Framework.Messages.IL(), nextAllocation, true);
      writer.A(Framework.Messages.Il(), resourceClumpSize, true);
      writer.A(Framework.Messages.IM(), dataClumpSize, true);
      writer.A(Framework.Messages.Im(), nextCatalogId, true);
      writer.A(Framework.Messages.IN(), writeCount, true);
      writer.A(Framework.Messages.In(), (long)encodingsBitmap, true);
    }
  }
}
