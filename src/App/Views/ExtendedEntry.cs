/*
 * Parses a 96-byte extended entry, using the inherited Reserved field as a cursor, so Reserved
 * ends at offset + 96, the bound SymbolRecord checks before constructing one. It also chooses
 * between its two extent records. IsSelected depends on IsExpanded, which tests whether the
 * primary extent holds any blocks.
 */
using System;
using App.Errors;
using Imaging;
using ApfsFormat;
using App.Headers;

namespace App.Views {
  public class ExtendedEntry : SectionRecord {
    public NameHeader Name3;
    public int Ordinal;
    public ExtentRecord SecondaryRange;
    public uint Timestamp;
    public Reference Section;
    public ExtentRecord PrimaryRange;
    public uint Checksum;

    public ExtendedEntry(VolumeBase volume, byte[] data, int offset) : base(volume) {
      Reserved = offset;
      Offset = EndianConverter.Swap(BitConverter.ToUInt16(data, Reserved));
      Reserved += 2;
      Name3 = new NameHeader(data, Reserved);
      Reserved += 16;
      Id = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;
      // Result discarded; this read only steps past two bytes, as does the same call further down.
      EndianConverter.Swap(BitConverter.ToUInt16(data, Reserved));
      Reserved += 2;
      Size = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;
      Checksum = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;
      EndianConverter.Swap(BitConverter.ToUInt16(data, Reserved));
      Reserved += 2;
      var alternateSize = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;
      Timestamp = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;

      // The fallback applies only once both sizes are read: Size 0 with alternate 4096 becomes
      // 4096, while a nonzero Size is kept.
      if (Size == 0 && alternateSize > 0) Size = alternateSize;

      CreatedOn = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved)));
      Reserved += 4;
      ModifiedOn = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved)));
      Reserved += 4;
      ParentId = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;
      Section = new Reference(data, Reserved);
      Reserved += 16;
      Ordinal = EndianConverter.Swap(BitConverter.ToUInt16(data, Reserved));
      Reserved += 2;
      PrimaryRange = new ExtentRecord(data, Reserved);
      Reserved += 12;
      SecondaryRange = new ExtentRecord(data, Reserved);
      Reserved += 12;
    }

    /// <summary>
    /// True when the primary extent reports zero total blocks.
    /// </summary>
    public bool IsExpanded() {
      return PrimaryRange.GetTotalBlocks() == 0;
    }

    /// <summary>
    /// Returns PrimaryRange when it has blocks, otherwise SecondaryRange.
    /// </summary>
    public ExtentRecord IsSelected() {
      return !IsExpanded() ? PrimaryRange : SecondaryRange;
    }
  }
}
