/*
 * Recognizes chunked container files by a four-byte tag and a form type at bytes 8 to 11,
 * reporting them as one of two audio descriptors or one picture descriptor. ReadChunks walks the
 * chunk list: it sets the padded total size, collects text, image dimensions and sample
 * properties, and stops at the first chunk id missing from knownChunks. Recover calls it in
 * header-only mode just for the size. Decode calls it fully for properties, rewinds, and hands the
 * stream to one of three image readers chosen by form type.
 */
using App.Errors;
using DiskDigger.Formats;
using DmitryBrant.ImageFormats;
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

public class IffFormat : FormatHandler
{
  /// <summary>
  /// Chunk ids that ReadChunks keeps walking through; any other id ends the walk before its size is
  /// read.
  /// </summary>
  private readonly List<string> knownChunks;

  public IffFormat()
  {
    int capacity = 36;
    List<string> chunks = new List<string>(capacity);
    // SetCount sizes the list so the span can fill all 36 slots directly; the span must not be
    // used after the list is resized.
    CollectionsMarshal.SetCount<string>(chunks, capacity);
    Span<string> chunkSpan = CollectionsMarshal.AsSpan<string>(chunks);
    chunkSpan[0] = Messages.Rp();
    chunkSpan[1] = Messages.RQ();
    chunkSpan[2] = Messages.Rq();
    chunkSpan[3] = Messages.RR();
    chunkSpan[4] = Messages.Rr();
    chunkSpan[5] = Messages.RS();
    chunkSpan[6] = Messages.Rs();
    chunkSpan[7] = Messages.RT();
    chunkSpan[8] = Messages.Rt();
    chunkSpan[9] = Messages.RU();
    chunkSpan[10] = Messages.Ru();
    chunkSpan[11] = Messages.RV();
    chunkSpan[12] = Messages.Rv();
    chunkSpan[13] = Messages.RW();
    chunkSpan[14] = Messages.Rw();
    chunkSpan[15] = Messages.RX();
    chunkSpan[16 /*0x10*/] = Messages.Rx();
    chunkSpan[17] = Messages.RY();
    chunkSpan[18] = Messages.Ry();
    chunkSpan[19] = Messages.RZ();
    chunkSpan[20] = Messages.Rz();
    chunkSpan[21] = Messages.rA();
    chunkSpan[22] = Messages.ra();
    chunkSpan[23] = Messages.rB();
    chunkSpan[24] = Messages.rb();
    chunkSpan[25] = Messages.rC();
    chunkSpan[26] = Messages.rc();
    chunkSpan[27] = Messages.rD();
    chunkSpan[28] = Messages.rd();
    chunkSpan[29] = Messages.rE();
    chunkSpan[30] = Messages.re();
    chunkSpan[31 /*0x1F*/] = Messages.rF();
    chunkSpan[32 /*0x20*/] = Messages.rf();
    chunkSpan[33] = Messages.rG();
    chunkSpan[34] = Messages.rg();
    chunkSpan[35] = Messages.rH();
    this.knownChunks = chunks;
    // Descriptor order is fixed because Identify returns descriptors by index: 0 and 1 are the
    // audio descriptors, and 2 is the picture descriptor with eight extensions.
    this.Descriptors().Add(new FormatDescriptor((FormatHandler) this, DiskDigger.Formats.FormatType.Audio, true, Messages.LE(), Messages.RQ()));
    this.Descriptors().Add(new FormatDescriptor((FormatHandler) this, DiskDigger.Formats.FormatType.Audio, true, Messages.LE(), Messages.RR()));
    List<FormatDescriptor> descriptors = this.Descriptors();
    string name = Messages.Lf();
    capacity = 8;
    List<string> imageTypes = new List<string>(capacity);
    CollectionsMarshal.SetCount<string>(imageTypes, capacity);
    Span<string> imageTypeSpan = CollectionsMarshal.AsSpan<string>(imageTypes);
    imageTypeSpan[0] = Messages.Rr();
    imageTypeSpan[1] = Messages.rh();
    imageTypeSpan[2] = Messages.rI();
    imageTypeSpan[3] = Messages.ri();
    imageTypeSpan[4] = Messages.rJ();
    imageTypeSpan[5] = Messages.rG();
    imageTypeSpan[6] = Messages.rj();
    imageTypeSpan[7] = Messages.rK();
    descriptors.Add(new FormatDescriptor((FormatHandler) this, DiskDigger.Formats.FormatType.Pictures, true, name, imageTypes));
  }

  public override FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
  {
    FormatDescriptor descriptor = (FormatDescriptor) null;
    if ((int) bytes[0] == 70 && (int) bytes[1] == 79 && (int) bytes[2] == 82 && (int) bytes[3] == 77)
    {
      string formType = Encoding.ASCII.GetString(bytes, 8, 4);
      // Form type Messages.Rq() shares descriptor 0 with Messages.RQ(), and an unlisted form type
      // leaves the result null.
      if (formType == Messages.RQ() || formType == Messages.Rq())
        descriptor = this.Descriptors()[0];
      else if (formType == Messages.RR())
        descriptor = this.Descriptors()[1];
      else if (formType == Messages.Rr() || formType == Messages.re() || formType == Messages.rk() || formType == Messages.rF() || formType == Messages.rf() || formType == Messages.rG() || formType == Messages.rg())
        descriptor = this.Descriptors()[2];
    }
    return descriptor;
  }

  public override void Decode(Stream stream, ref Image image, ref string message, ref LoadStatus status, PropertyWriter properties, bool fullLoad)
  {
    status = LoadStatus.Image;
    long size = 0;
    int width = 0;
    int height = 0;
    string formType = this.ReadChunks(stream, ref size, false, ref width, ref height, properties);
    // ReadChunks has consumed the chunks, so the stream is set back to position 0 before a reader
    // parses it again from the start.
    stream.Seek(0L, SeekOrigin.Begin);
    // The form types from Messages.rF() and Messages.rg() use the deep reader, those from
    // Messages.rf() and Messages.rG() use the RGBN reader, and every other form type uses the ILBM
    // reader.
    if (formType == Messages.rF() || formType == Messages.rg())
    {
      image = ImageFactory.FromImageData(IffDeepReader.Load(stream, false));
    }
    else
    {
      if (!(formType == Messages.rf()) && !(formType == Messages.rG()))
        image = ImageFactory.FromImageData(IffIlbmReader.Load(stream, false, -1));
      else
        image = ImageFactory.FromImageData(IffRgbnReader.Load(stream));
    }
  }

  public override void Recover(DiskReader reader, FileItem item)
  {
    using (SourceStream source = new SourceStream(reader, item.TotalBytes))
      this.ReadChunks((Stream) source, ref item.Size, true, ref item.SortOrder2, ref item.IconIndex, new PropertyWriter());
  }

  /// <summary>
  /// Converts a big-endian 80-bit extended float at offset to a double. The sign bit is kept, the
  /// 15-bit exponent is rebased from bias 16383 to 1023, and the 64-bit mantissa drops its explicit
  /// leading bit (shift left one) and is cut to 52 bits. For 44100 the exponent 0x400E (16398)
  /// becomes 15 and then 1038.
  /// </summary>
  private double ExtendedToDouble(byte[] data, int offset)
  {
    ulong bits = 0;
    if (((int) data[offset] & 128 /*0x80*/) != 0)
      bits = 9223372036854775808UL;
    ulong exponent = (ulong) (((int) data[offset] & (int) sbyte.MaxValue) << 8 | (int) data[offset + 1]);
    ulong unbiased = exponent - 16383UL;
    ulong rebiased = unbiased + 1023UL;
    ulong mantissa = EndianConverter.Swap(BitConverter.ToUInt64(data, offset + 2));
    ulong fraction = (mantissa << 1) >> 12;
    bits |= rebiased << 52;
    ulong result = bits | fraction;
    return BitConverter.ToDouble(BitConverter.GetBytes(result), 0);
  }

  private string ReadChunks(
    Stream stream,
    ref long size,
    bool headerOnly,
    ref int width,
    ref int height,
    PropertyWriter propertyList)
  {
    // An exhausted stream returns Messages.aC() without setting size.
    if (stream.Position >= stream.Length)
      return Messages.aC();
    stream.ReadExactly(GetBuffer(), 0, 12);
    int index = 4;
    // The total is the big-endian 32-bit length after the tag plus the 8 header bytes, rounded up
    // to even, so a length of 1001 gives 1010.
    size = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), index)) + 8U;
    index += 4;
    if (size % 2L == 1L)
      size += 1L;
    string formType = Encoding.ASCII.GetString(GetBuffer(), index, 4);
    if (headerOnly)
      return formType;
    string chunkId = Messages.aC();
    uint chunkSize = 0;
    do
    {
      if (stream.Position >= stream.Length)
        return formType;
      stream.ReadExactly(GetBuffer(), 0, 4);
      chunkId = Encoding.ASCII.GetString(GetBuffer(), 0, 4);
      if (!this.knownChunks.Contains(chunkId))
        break;
      stream.ReadExactly(GetBuffer(), 0, 4);
      chunkSize = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 0));
      // Chunk bodies are padded to an even length, so an odd size is bumped before the body is
      // read or skipped.
      if (chunkSize % 2U == 1U)
        ++chunkSize;
      // Bodies smaller than the shared buffer are read into it for parsing. Larger bodies are
      // skipped, and the buffer keeps its earlier contents.
      if ((long) chunkSize < (long) GetBuffer().Length)
      {
        if (stream.Position >= stream.Length)
          return formType;
        stream.ReadExactly(GetBuffer(), 0, (int) chunkSize);
      }
      else
      {
        if (stream.Position >= stream.Length)
          return formType;
        stream.Seek((long) chunkSize, SeekOrigin.Current);
      }
      if ((long) chunkSize < (long) GetBuffer().Length && (chunkId == Messages.Rs() || chunkId == Messages.RX() || chunkId == Messages.Rw() || chunkId == Messages.Rz()))
      {
        // Text chunks have embedded NUL characters replaced with spaces before being stored.
        string text = EndianConverter.Ascii.GetString(GetBuffer(), 0, (int) chunkSize).Replace(char.MinValue, ' ');
        propertyList?.Add(Messages.RB(), text);
      }
      else
      {
        if (chunkId == Messages.Rt())
        {
          // The Messages.Rt() chunk holds a big-endian 16-bit width and height at bytes 0 and 2.
          // Three single-byte values at bytes 8 to 10 are added as they are.
          width = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 0));
          height = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 2));
          propertyList?.Add(Localizer.Translate(Messages.Oo()), width.ToString());
          propertyList?.Add(Localizer.Translate(Messages.OP()), height.ToString());
          propertyList?.Add(Messages.rL(), GetBuffer()[8].ToString());
          propertyList?.Add(Messages.rl(), GetBuffer()[9].ToString());
          propertyList?.Add(Messages.rM(), GetBuffer()[10].ToString());
        }
        else
        {
          if (chunkId == Messages.Ru())
          {
            // The Messages.Ru() chunk holds the channel count, frame count and sample size at
            // bytes 0, 2 and 6, and the rate as an 80-bit float at byte 8. A failed conversion
            // leaves the rate at 0.
            ushort channels = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 0));
            uint sampleFrames = EndianConverter.Swap(BitConverter.ToUInt32(GetBuffer(), 2));
            ushort sampleSize = EndianConverter.Swap(BitConverter.ToUInt16(GetBuffer(), 6));
            double sampleRate = 0.0;
            try
            {
              sampleRate = this.ExtendedToDouble(GetBuffer(), 8);
            }
            catch
            {
            }
            propertyList?.Add(Localizer.Translate(Messages.OQ()), channels.ToString());
            propertyList?.Add(Localizer.Translate(Messages.oP()), sampleRate.ToString());
            try
            {
              // Duration is frames divided by rate, so 441000 frames at 44100 give 10.
              propertyList?.Add(Localizer.Translate(Messages.OZ()), ((double) sampleFrames / sampleRate).ToString(Messages.rm()));
            }
            catch
            {
            }
          }
        }
      }
    }
    while (this.knownChunks.Contains(chunkId));
    return formType;
  }
}
