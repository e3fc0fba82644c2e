/*
 * Builds a node key from a label record: skips 8 bytes, reads ParentId, then a length-prefixed
 * KeyName.
 */
using System;
using Imaging;
using FormatReaders;

namespace App.Views {
  public class LabelRecord : TreeWalker.NodeKey {
    public LabelRecord(byte[] data, int offset) {
      var position = offset;
      position += 8;
      ParentId  =  EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position  += 4;
      KeyName   =  SymbolRecord.ReadString(data, position);
    }
  }
}
