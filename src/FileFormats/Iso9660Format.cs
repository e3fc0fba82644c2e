/*
 * Recognizes a disc image by a six-byte descriptor signature, sizes recovered images, and lists
 * volume identity fields as properties. Both Decode and Recover go through ReadVolumeDescriptor.
 * It skips 32768 bytes from the current position, reads one 1024-byte descriptor into the shared
 * buffer, and walks it with a running offset. Decode produces no image, only properties.
 */
using App.Errors;
using DiskDigger.Formats;
using Framework;
using Imaging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ViewModels;

#nullable disable
namespace FileFormats;

public class Iso9660Format : FormatHandler
{
  public Iso9660Format()
  {
    List<FormatDescriptor> descriptors = this.Descriptors();
    string name = Messages.kX();
    int capacity = 1;
    List<string> extensions = new List<string>(capacity);
    CollectionsMarshal.SetCount<string>(extensions, capacity);
    CollectionsMarshal.AsSpan<string>(extensions)[0] = Messages.rn();
    // 32768 equals the distance that ReadVolumeDescriptor skips before reading the descriptor.
    descriptors.Add(new FormatDescriptor((FormatHandler) this, DiskDigger.Formats.FormatType.Other, true, name, extensions, 32768 /*0x8000*/));
  }

  public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
  {
    FormatDescriptor descriptor = (FormatDescriptor) null;
    // Only the first six bytes of the sample are compared, and the reader is not used here.
    if ((int) bytes[0] == 1 && (int) bytes[1] == 67 && (int) bytes[2] == 68 && (int) bytes[3] == 48 && (int) bytes[4] == 48 && (int) bytes[5] == 49)
      descriptor = this.Descriptors()[0];
    return descriptor;
  }

  public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
  {
    image = (Image) null;
    status = LoadStatus.Image;
    long size = 0;
    this.ReadVolumeDescriptor(stream, ref size, properties);
  }

  /// <summary>
  /// Recover reads from item.TotalBytes through a SourceStream and writes the computed size into
  /// item.Size.
  /// </summary>
  public override void Recover(DiskReader reader, FileItem item)
  {
    using (SourceStream source = new SourceStream(reader, item.TotalBytes))
      this.ReadVolumeDescriptor((Stream) source, ref item.Size, new PropertyWriter());
  }

  private void ReadVolumeDescriptor(Stream stream, ref long size, PropertyWriter propertyList)
  {
    size = 0L;
    stream.Seek(32768L /*0x8000*/, SeekOrigin.Current);
    stream.ReadExactly(FormatHandler.GetBuffer(), 0, 1024 /*0x0400*/);
    int offset = 1;
    string identifier = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 5);
    offset += 5;
    // A mismatching five-byte identifier at byte 1 ends parsing with size 0 and no properties.
    if (identifier != Messages.rO())
      return;
    offset += 1;
    offset += 1;
    // The system id is read from byte 8 and the volume id from byte 40, 32 bytes each, trimmed.
    string systemId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 32 /*0x20*/).Trim();
    offset += 32 /*0x20*/;
    string volumeId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 32 /*0x20*/).Trim();
    offset += 32 /*0x20*/;
    offset += 8;
    // The block count is stored twice, little-endian at byte 80 and big-endian at byte 84. The
    // block size is stored the same way at bytes 128 and 130.
    uint blockCountLittle = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(FormatHandler.GetBuffer(), offset));
    offset += 4;
    uint blockCountBig = EndianConverter.Swap(BitConverter.ToUInt32(FormatHandler.GetBuffer(), offset));
    offset += 4;
    offset += 32 /*0x20*/;
    offset += 4;
    offset += 4;
    uint blockSizeLittle = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(FormatHandler.GetBuffer(), offset));
    offset += 2;
    uint blockSizeBig = EndianConverter.Swap(BitConverter.ToUInt16(FormatHandler.GetBuffer(), offset));
    offset += 2;
    // Size is set only when both copies agree, so 100000 blocks of 2048 bytes give 204800000;
    // otherwise it stays 0.
    if ((int) blockCountLittle == (int) blockCountBig && blockSizeLittle == blockSizeBig)
      size = (long) blockCountLittle * (long) blockSizeLittle;
    offset += 8;
    offset += 4;
    offset += 4;
    offset += 4;
    offset += 4;
    offset += 34;
    // Four 128-byte identifiers start at byte 190, so the application id ends at byte 701.
    string volumeSetId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 128 /*0x80*/).Trim();
    offset += 128 /*0x80*/;
    string publisherId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 128 /*0x80*/).Trim();
    offset += 128 /*0x80*/;
    string preparerId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 128 /*0x80*/).Trim();
    offset += 128 /*0x80*/;
    string applicationId = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 128 /*0x80*/).Trim();
    offset += 128 /*0x80*/;
    // File-name fields are read as 36 bytes but step by 37, and dates are read as 16 bytes
    // stepping by 17, so one byte after each is skipped. The last date occupies bytes 864 to 879,
    // inside the 1024 bytes read.
    string copyrightFile = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 36).Trim();
    offset += 37;
    string abstractFile = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 36).Trim();
    offset += 37;
    string bibliographicFile = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 36).Trim();
    offset += 37;
    string creationDate = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 16 /*0x10*/).Trim();
    offset += 17;
    string modificationDate = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 16 /*0x10*/).Trim();
    offset += 17;
    string expirationDate = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 16 /*0x10*/).Trim();
    offset += 17;
    string effectiveDate = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), offset, 16 /*0x10*/).Trim();
    offset += 17;
    // Size is already set at this point, so a null list only suppresses the properties, as happens
    // in Decode when no writer is given.
    if (propertyList == null)
      return;
    // Each field that equals Messages.aC() after trimming is left out of the list.
    if (!(systemId == Messages.aC()))
    {
      propertyList.Add(Messages.ro(), systemId);
    }
    if (!(volumeId == Messages.aC()))
    {
      propertyList.Add(Messages.rP(), volumeId);
    }
    if (!(volumeSetId == Messages.aC()))
    {
      propertyList.Add(Messages.rp(), volumeSetId);
    }
    if (!(publisherId == Messages.aC()))
    {
      propertyList.Add(Messages.rQ(), publisherId);
    }
    if (!(preparerId == Messages.aC()))
    {
      propertyList.Add(Messages.rq(), preparerId);
    }
    if (!(applicationId == Messages.aC()))
    {
      propertyList.Add(Messages.rR(), applicationId);
    }
    if (!(copyrightFile == Messages.aC()))
    {
      propertyList.Add(Localizer.Translate(Messages.oa()), copyrightFile);
    }
    if (!(abstractFile == Messages.aC()))
    {
      propertyList.Add(Messages.rr(), abstractFile);
    }
    if (!(bibliographicFile == Messages.aC()))
    {
      propertyList.Add(Messages.rS(), bibliographicFile);
    }
    if (!(creationDate == Messages.aC()))
    {
      propertyList.Add(Localizer.Translate(Messages.OY()), creationDate);
    }
    if (!(modificationDate == Messages.aC()))
    {
      propertyList.Add(Messages.rs(), modificationDate);
    }
    if (!(expirationDate == Messages.aC()))
    {
      propertyList.Add(Messages.rT(), expirationDate);
    }
    if (!(effectiveDate == Messages.aC()))
    {
      propertyList.Add(Messages.rt(), effectiveDate);
    }
  }
}
