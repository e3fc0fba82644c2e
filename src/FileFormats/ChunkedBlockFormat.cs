/*
 * Recognizes a picture format whose data starts with an 8-byte signature that appears again 4096
 * bytes further on, and measures recovered files by walking 32-byte block records. Identify only
 * compares signatures, Decode yields no image, and Recover runs ReadSize over the disk from the
 * item's start to set its size. All reads go through the shared buffer from
 * FormatHandler.GetBuffer.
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

public class ChunkedBlockFormat : FormatHandler
{
  public ChunkedBlockFormat()
  {
    this.Descriptors().Add(new FormatDescriptor((FormatHandler) this, DiskDigger.Formats.FormatType.Pictures, true, Messages.LC(), Messages.rN()));
  }

  public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
  {
    FormatDescriptor descriptor = (FormatDescriptor) null;
    // Without a reader the leading signature alone is accepted. With one, the same eight bytes
    // must also appear 4096 bytes past offset, and any read failure is logged and yields null.
    if ((int) bytes[0] == 6 && (int) bytes[1] == 6 && (int) bytes[2] == 237 && (int) bytes[3] == 245 && (int) bytes[4] == 216 && (int) bytes[5] == 29 && (int) bytes[6] == 70 && (int) bytes[7] == 229)
    {
      if (reader != null)
      {
        try
        {
          reader.Seek(offset);
          reader.Skip(4096L);
          reader.Read(FormatHandler.GetBuffer(), 0, 32 /*0x20*/);
          if ((int) FormatHandler.GetBuffer()[0] == 6 && (int) FormatHandler.GetBuffer()[1] == 6 && (int) FormatHandler.GetBuffer()[2] == 237 && (int) FormatHandler.GetBuffer()[3] == 245 && (int) FormatHandler.GetBuffer()[4] == 216 && (int) FormatHandler.GetBuffer()[5] == 29 && (int) FormatHandler.GetBuffer()[6] == 70 && (int) FormatHandler.GetBuffer()[7] == 229)
            descriptor = this.Descriptors()[0];
        }
        catch (Exception ex)
        {
          EndianConverter.Log(Messages.px() + this.Descriptors()[0].Name() + Messages.qb() + ex.Message);
        }
      }
      else
        descriptor = this.Descriptors()[0];
    }
    return descriptor;
  }

  public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
  {
    image = (Image) null;
    status = LoadStatus.Image;
  }

  public override void Recover(DiskReader reader, FileItem item)
  {
    using (SourceStream source = new SourceStream(reader, item.TotalBytes))
      this.ReadSize((Stream) source, ref item.Size, (PropertyWriter) null);
  }

  private void ReadSize(Stream stream, ref long size, PropertyWriter propertyList = null)
  {
    size = 0L;
    if (stream.Position >= stream.Length)
      return;
    stream.ReadExactly(FormatHandler.GetBuffer(), 0, 512 /*0x0200*/);
    // The 32-bit value at byte 280 of the 512-byte header, times 4096, is the length of the
    // leading region. A value of 3 starts the size at 12288, and the seek below subtracts the 512
    // bytes already read.
    size = size + (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 280) * 4096U);
    stream.Seek(size - 512L, SeekOrigin.Current);
    uint blockSize = 0;
    while (stream.Position < stream.Length)
    {
      stream.ReadExactly(FormatHandler.GetBuffer(), 0, 32 /*0x20*/);
      size = size + 32L;
      // Each 32-byte record whose first eight bytes match this second signature carries its
      // payload length at byte 24. The walk skips that payload and stops at the first mismatch or
      // zero length.
      if ((int) FormatHandler.GetBuffer()[0] == 222 && (int) FormatHandler.GetBuffer()[1] == 57 && (int) FormatHandler.GetBuffer()[2] == 57 && (int) FormatHandler.GetBuffer()[3] == 121 && (int) FormatHandler.GetBuffer()[4] == 81 && (int) FormatHandler.GetBuffer()[5] == 136 && (int) FormatHandler.GetBuffer()[6] == 75 && (int) FormatHandler.GetBuffer()[7] == 108)
      {
        blockSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), 24));
      }
      else
        blockSize = 0U;
      if (blockSize != 0U)
      {
        stream.Seek((long) blockSize, SeekOrigin.Current);
        size = size + (long) blockSize;
      }
      else
        break;
    }
    // Rounds up to the next 4096 boundary: 12288 + 32 + 100 = 12420 leaves a remainder of 132, so
    // 3964 is added to reach 16384.
    size = size + (4096L - size % 4096L);
  }
}
