/*
 * Recognizes icon files by a 6-byte header and a table of 16-byte entries, decodes them through
 * ImageFactory.ReadIcon, and sizes recovered files from that table. Identify and Recover walk the
 * same entry layout: width, height, color count, a reserved byte, two 16-bit fields, then a 32-bit
 * data size and a 32-bit data offset. Identify rejects a candidate on the first entry outside
 * fixed ranges. Recover applies no range checks and only looks for the entry stored furthest into
 * the file.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System;
using System.Drawing;
using System.IO;
using ViewModels;

#nullable disable
namespace FileFormats;

public class IconFormat : FormatHandler
{
  public IconFormat()
  {
    this.Descriptors().Add(new FormatDescriptor((FormatHandler) this, DiskDigger.Formats.FormatType.Pictures, true, Messages.Lf(), Messages.Ro()));
  }

  public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
  {
    FormatDescriptor descriptor = (FormatDescriptor) null;
    // Byte 4 is the entry count and byte 5 must be zero, and the check below lets only counts 1 to
    // 32 pass.
    if ((int) bytes[0] == 0 && (int) bytes[1] == 0 && (int) bytes[2] == 1 && (int) bytes[3] == 0 && (int) bytes[5] == 0)
    {
      int entryCount = (int) bytes[4];
      if (entryCount == 0 || entryCount > 32 /*0x20*/)
        return (FormatDescriptor) null;
      // Entries that would run past the end of bytes are not checked, so a short sample can pass
      // on its first entries alone.
      for (int index = 6, entry = 0; entry < entryCount && index + 16 /*0x10*/ <= bytes.Length; ++entry)
      {
        byte width = bytes[index++];
        byte height = bytes[index++];
        byte colorCount = bytes[index++];
        ++index;
        EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, index));
        index += 2;
        ushort bitCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(bytes, index));
        index += 2;
        uint dataSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, index));
        index += 4;
        uint dataOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, index));
        index += 4;
        if (bitCount != (ushort) 32 /*0x20*/ && bitCount != (ushort) 24 && bitCount != (ushort) 16 /*0x10*/ && bitCount != (ushort) 8 && bitCount != (ushort) 4 && bitCount != (ushort) 2 && (int) bitCount != 1 && (int) bitCount != 0)
          return (FormatDescriptor) null;
        if (dataSize > 1048576U /*0x100000*/)
          return (FormatDescriptor) null;
        if (dataSize < 128U /*0x80*/)
          return (FormatDescriptor) null;
        if (dataOffset > 2097152U /*0x200000*/)
          return (FormatDescriptor) null;
        if (dataOffset < 16U /*0x10*/)
          return (FormatDescriptor) null;
        // The data block is inspected only when its offset lies inside the sample, and its first
        // 32-bit value must then be 40.
        if ((long) dataOffset < (long) bytes.Length - 8L)
        {
          if ((int) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(bytes, (int) dataOffset)) != 40)
            return (FormatDescriptor) null;
        }
      }
      descriptor = this.Descriptors()[0];
    }
    return descriptor;
  }

  public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
  {
    image = (Image) null;
    status = LoadStatus.Image;
    byte[] header = new byte[32 /*0x20*/];
    // The stream is left just past the 6-byte header, where ReadIcon continues with the entry
    // table.
    stream.ReadExactly(header, 0, 6);
    ushort count = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(header, 4));
    properties?.Add(Localizer.Translate(Messages.RP()), count.ToString());
    image = ImageFactory.ReadIcon(stream, (int) count, header);
  }

  public override void Recover(DiskReader reader, FileItem item)
  {
    item.Size = 0L;
    reader.Seek(item.TotalBytes);
    // 518 bytes is the 6-byte header plus 32 entries of 16 bytes, the most that the count check
    // allows.
    reader.Read(GetBuffer(), 0, 518);
    int entryCount = (int) GetBuffer()[4];
    if (entryCount > 32 /*0x20*/ || entryCount == 0)
      return;
    int index = 6;
    uint maxOffset = 0;
    for (int entry = 0; entry < entryCount; ++entry)
    {
      byte width = GetBuffer()[index++];
      byte height = GetBuffer()[index++];
      byte colorCount = GetBuffer()[index++];
      ++index;
      EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index));
      index += 2;
      EndianConverter.FromLittleEndian(BitConverter.ToUInt16(GetBuffer(), index));
      index += 2;
      uint dataSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index));
      index += 4;
      uint dataOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(GetBuffer(), index));
      index += 4;
      // The size comes from the entry with the greatest offset. Entries at 38 with 1128 bytes and
      // at 1166 with 4264 bytes give 1166 + 4264 = 5430. A count of 0 or over 32 leaves the size
      // at 0, and an entry with an equal offset keeps the earlier one.
      if (dataOffset > maxOffset)
      {
        maxOffset = dataOffset;
        item.Size = (long) maxOffset + (long) dataSize;
      }
    }
  }
}
