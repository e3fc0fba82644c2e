/*
 * Parses a tree node and its records from a byte buffer. RecordGroup reads the Header, then
 * resolves each entry through an offset table stored at the node's end and builds a SymbolRecord
 * for each valid offset. SymbolRecord reads a length-prefixed key, then either a child node id or
 * a typed record, returning early and leaving fields unset whenever the buffer is too short.
 * ReadString decodes the length-prefixed names.
 */
using System;
using System.Text;
using App.Errors;
using ApfsFormat;
using FormatReaders;
using Framework;
using Imaging;

namespace App.Views {
  public class RecordGroup : TreeWalker.NodeBase {
    public int Offset;
    public Header Header;

    public RecordGroup(VolumeBase volume, int nodeOffset, byte[] data, int offset, int nodeSize) {
      Offset = nodeOffset;
      var position = offset;
      Header = new Header(data, position);
      position += 14;
      // Header and map nodes carry no records, so their Entries stay empty.
      if (Header.Category == TreeWalker.NodeKind.Header || Header.Category == TreeWalker.NodeKind.Map) {
        Entries = Array.Empty<TreeWalker.NodeEntry>();
        return;
      }

      // Rejects impossible counts: 200 entries × 6 = 1200 exceeds a 512-byte node, so Entries is
      // left empty.
      if (nodeSize > data.Length || Header.EntryCount * 6 > nodeSize) {
        Entries = Array.Empty<TreeWalker.NodeEntry>();
        return;
      }

      Entries = new SymbolRecord[Header.EntryCount];
      for (var index = 0; index < Header.EntryCount; index++) {
        // Offsets are read backwards from the node end: entry 0 at nodeSize-2, entry 1 at
        // nodeSize-4.
        var recordOffset = EndianConverter.Swap(BitConverter.ToUInt16(data, nodeSize - (index + 1) * 2));
        // Offsets inside the 14-byte header or past the node leave that slot null.
        if (recordOffset < 14 || recordOffset >= nodeSize) continue;
        Entries[index] = new SymbolRecord(volume, nodeOffset, data, recordOffset, Header.Category == TreeWalker.NodeKind.Index);
      }
    }

    public override TreeWalker.NodeKind GetNodeKind() {
      return Header.Category;
    }
  }

  public class SymbolRecord : TreeWalker.NodeEntry {
    public SymbolRecord(VolumeBase volume, int nodeOffset, byte[] data, int offset, bool isIndexNode) {
      var position              = offset;
      if (offset < 0 || offset + 2 > data.Length) return;
      var keyLength             = data[position++];
      position++;
      // A key under 6 bytes cannot hold the length byte plus the 4-byte Depth.
      if (keyLength < 6 || offset + 1 + keyLength > data.Length) return;

      Depth = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
      position += 4;
      Name = ReadString(data, position);

      // Position is offset + 6 here, so this lands at offset + 1 + keyLength, just past the key.
      position += keyLength - 5;
      if (isIndexNode) {
        if (position + 4 > data.Length) return;
        ChildNodeId = EndianConverter.Swap(BitConverter.ToUInt32(data, position));
        position += 4;
      }
      else {
        // Rounds to an even offset: 37 becomes 38.
        position += position % 2;
        if (position + 2 > data.Length) return;
        var recordType = data[position++];
        position++;
        // Type 2 needs 96 bytes, type 1 needs 68 and types 3 and 4 need 12; other types set
        // nothing.
        if (recordType == 2) {
          if (position + 96 > data.Length) return;
          PrimaryRecord            = new ExtendedEntry(volume, data, position);
          PrimaryRecord.Caption    = Name;
          // ChildCount and LinkCount are reused to hold the node offset and the record offset.
          PrimaryRecord.ChildCount = nodeOffset;
          PrimaryRecord.LinkCount  = offset;
        }
        else if (recordType == 1) {
          if (position + 68 > data.Length) return;
          SecondaryRecord            = new CompactEntry(volume, data, position);
          SecondaryRecord.Caption    = Name;
          SecondaryRecord.ChildCount = nodeOffset;
          SecondaryRecord.LinkCount  = offset;
        }
        else if (recordType == 3) {
          if (position + 12 > data.Length) return;
          Key = new LabelRecord(data, position);
        }
        else if (recordType == 4) {
          if (position + 12 > data.Length) return;
          Key = new LabelRecord(data, position);
        }
      }
    }

    /// <summary>
    /// Returns Messages.DefaultText() for an out-of-range offset. A length byte of 40 with 10 bytes
    /// left reads only 10.
    /// </summary>
    public static string ReadString(byte[] data, int offset) {
      var text     = Messages.DefaultText();
      var position = offset;
      if (position < 0 || position >= data.Length) return text;
      var length   = (int)data[position++];
      length       = Math.Min(length, data.Length - position);

      if (length > 0) text = Encoding.GetEncoding(Messages.NameEncoding()).GetString(data, position, length);

      return text.Replace(Messages.PaddingText(), Messages.DefaultText());
    }
  }
}
