/*
 * Decodes a 30-byte layout record of nine 16- and 32-bit fields and can report them through a
 * PropertyWriter. The constructor reads the fields in declaration order, passing each through
 * EndianConverter.Swap. Only the address, relocation count and alignment fields are public. Write
 * is independent of parsing order and simply emits what the constructor stored.
 */
using System;
using App.Errors;
using Framework;
using Imaging;

namespace ApfsFormat {
  public class SectionLayout {
    private  int    Tag;
    public   uint   VirtualAddress;
    private  uint   VirtualLength;
    public   uint   RawAddress;
    private  uint   RawLength;
    public   int    RelocationCount;
    private  int    LineCount;
    public   int    Alignment;
    private  long   Characteristics;

    public SectionLayout(byte[] data, int offset) {
      var position = offset;
      Tag = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      VirtualAddress = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      VirtualLength = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      RawAddress = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      RawLength = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      RelocationCount = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      LineCount = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      // The unsigned value is reinterpreted as int, so values of 0x80000000 and above come out
      // negative.
      Alignment = (int)EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      // Negative alignments from that wrap are clamped: 0x80000000 gives int.MinValue, which is
      // stored as 0.
      if (Alignment < 0) Alignment = 0;
      Characteristics = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
    }

    /// <summary>
    /// Adds nine label/value pairs, including the private fields, in the same order they were read,
    /// each with true as the third argument.
    /// </summary>
    public void Write(PropertyWriter writer) {
      writer.Add(Messages.LayoutTagLabel(),        Tag,              true);
      writer.Add(Messages.VirtualAddressLabel(),   VirtualAddress,   true);
      writer.Add(Messages.VirtualLengthLabel(),    VirtualLength,    true);
      writer.Add(Messages.RawAddressLabel(),       RawAddress,       true);
      writer.Add(Messages.RawLengthLabel(),        RawLength,        true);
      writer.Add(Messages.RelocationCountLabel(),  RelocationCount,  true);
      writer.Add(Messages.LineCountLabel(),        LineCount,        true);
      writer.Add(Messages.AlignmentLabel(),        Alignment,        true);
      writer.Add(Messages.CharacteristicsLabel(),  Characteristics,  true);
    }
  }
}
