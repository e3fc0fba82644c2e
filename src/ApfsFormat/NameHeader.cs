/*
 * Decodes a 16-byte name block: two four-byte ASCII codes, then four 16-bit values, one of them
 * split into a signed start/length Location. Every field is private and set only here. No offset
 * checks are made, so the caller must guarantee at least 16 bytes remain from offset.
 */
using System;
using System.Text;
using FormatReaders;
using Framework;
using Imaging;

namespace ApfsFormat {
  public class NameHeader {
    private string FileType;
    private string Creator;
    private ushort FinderFlags;
    private ushort Folder;
    private TreeWalker.Range2 Location;

    public NameHeader(byte[] data, int offset) {
      var position = offset;
      // GetString over exactly four bytes yields four characters before any padding text is
      // replaced.
      FileType =  Encoding.ASCII.GetString(data, position, 4).Replace(Messages.PaddingText(), Messages.DefaultText());
      position += 4;
      Creator =  Encoding.ASCII.GetString(data, position, 4).Replace(Messages.PaddingText(), Messages.DefaultText());
      position += 4;
      FinderFlags = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Location.Start = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Location.Length = (short)EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
      Folder = EndianConverter.Swap(BitConverter.ToUInt16(data, position));
      position += 2;
    }
  }
}
