/*
 * Parses a 68-byte compact entry from offset. It uses the inherited Reserved field as its read
 * cursor, so Reserved ends at offset + 68. The 68 matches the bound SymbolRecord checks before
 * constructing one.
 */
using System;
using App.Errors;
using Imaging;
using ApfsFormat;

namespace App.Views {
  public class CompactEntry : SectionRecord {
    public CompactEntry(VolumeBase volume, byte[] data, int offset) : base(volume) {
      Reserved = offset;
      Offset = EndianConverter.Swap(BitConverter.ToUInt16(data, Reserved));
      Reserved += 2;
      Size3 = EndianConverter.Swap(BitConverter.ToUInt16(data, Reserved));
      Reserved += 2;
      Id = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;
      // The swapped 32-bit value is converted to a date by EndianConverter.FromHfsTime; ModifiedOn
      // below uses the same conversion.
      CreatedOn = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved)));
      Reserved += 4;
      ModifiedOn = EndianConverter.FromHfsTime(EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved)));
      Reserved += 4;
      ParentId = EndianConverter.Swap(BitConverter.ToUInt32(data, Reserved));
      Reserved += 4;
      Bounds = new Placement(data, Reserved);
      Reserved += 16;
      Dimensions = new Dimensions(data, Reserved);
      Reserved += 16;
      // The final 16 bytes are skipped unread.
      Reserved += 16;
    }
  }
}
