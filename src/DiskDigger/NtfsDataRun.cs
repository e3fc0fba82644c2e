/*
 * Parses one NTFS attribute record out of a raw MFT record buffer. For a resident attribute it
 * keeps the contents, and for a non-resident one the decoded list of data runs. NtfsDataRun holds
 * one run's length and its absolute offset, built by adding each run's signed delta to the offset
 * before it. Valid turns false on the end marker or when a field would read past the buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DiskDigger
{
  class NtfsDataRun
  {
    public long length = 0;
    public long offset = 0;
  }

  class NtfsMftAttribute
  {
    public NtfsAttributeType AttrType;
    public uint Length;
    public byte[] Contents;
    public List<NtfsDataRun> DataRuns;
    public long DataSizeReal;
    public bool Valid = true;
    public String Name = "";

    /// <summary>
    /// offset is where the attribute starts within bytes; the positions of the name, the contents
    /// and the run list are all taken relative to it.
    /// </summary>
    public NtfsMftAttribute(byte[] bytes, int offset)
    {
      int pos = offset;

      AttrType = (NtfsAttributeType)BitConverter.ToUInt32(bytes, pos);
      pos += 4;

      if (AttrType == NtfsAttributeType.End)
      {
        Valid = false;
        return;
      }

      Length = BitConverter.ToUInt32(bytes, pos);
      pos += 4;

      byte Nonresident = bytes[pos];
      pos += 1;

      byte NameLen = bytes[pos];
      pos += 1;

      ushort NameOffset = BitConverter.ToUInt16(bytes, pos);
      pos += 2;

      ushort Flags = BitConverter.ToUInt16(bytes, pos);
      pos += 2;

      ushort AttrId = BitConverter.ToUInt16(bytes, pos);
      pos += 2;

      if (NameLen > 0)
      {
        if ((long)offset + NameOffset + 2L * NameLen > bytes.Length)
        {
          Valid = false;
          return;
        }
        // The name is UTF-16 at two bytes per character and is cut at the first NUL.
        Name = Encoding.Unicode.GetString(bytes, (int)offset + (int)NameOffset, 2 * NameLen);
        int nullIndex = Name.IndexOf('\0');
        if (nullIndex >= 0)
          Name = Name.Substring(0, nullIndex);
      }

      // For a resident attribute the contents sit inside the record at AttrOffset and are copied
      // only if they fit inside the buffer.
      if (Nonresident == 0)
      {
        uint attrLength = BitConverter.ToUInt32(bytes, pos);
        pos += 4;

        ushort AttrOffset = BitConverter.ToUInt16(bytes, pos);
        pos += 2;

        byte IndexFlag = bytes[pos++];

        if ((long)offset + AttrOffset + attrLength > bytes.Length)
        {
          Valid = false;
          return;
        }

        Contents = new byte[attrLength];
        System.Array.Copy(bytes, offset + AttrOffset, Contents, 0, attrLength);
        return;
      }

      UInt64 StartingVCN = BitConverter.ToUInt64(bytes, pos);
      pos += 8;

      UInt64 EndingVCN = BitConverter.ToUInt64(bytes, pos);
      pos += 8;

      UInt16 DataRunOffset = BitConverter.ToUInt16(bytes, pos);
      pos += 2;

      UInt16 CompressionSize = BitConverter.ToUInt16(bytes, pos);
      pos += 2;

      pos += 4;

      UInt64 AllocatedSize = BitConverter.ToUInt64(bytes, pos);
      pos += 8;

      DataSizeReal = BitConverter.ToInt64(bytes, pos);
      pos += 8;

      UInt64 InitializedSize = BitConverter.ToUInt64(bytes, pos);
      pos += 8;

      // The fields above are read only to advance pos; the run list itself starts DataRunOffset
      // bytes from the start of the attribute.
      pos = (int)offset + (int)DataRunOffset;

      DataRuns = new List<NtfsDataRun>();

      if (pos < 0 || pos >= bytes.Length)
      {
        Valid = false;
        return;
      }

      byte b = bytes[pos++];
      while (b != 0)
      {
        // The low nibble gives the byte count of the length field and the high nibble that of the
        // signed offset field; the bounds check also keeps the next header byte inside the buffer.
        int lenLen = b & 0x0f;
        int offsetLen = b >> 4;

        if (lenLen > 8 || offsetLen > 8 || (long)pos + lenLen + offsetLen >= bytes.Length)
        {
          Valid = false;
          return;
        }

        NtfsDataRun drun = new NtfsDataRun();
        DataRuns.Add(drun);

        for (int jj = 0; jj < lenLen; jj++)
        {
          drun.length = drun.length | (((long)bytes[pos++]) << (8 * jj));
        }

        long tmpOffset = 0;

        // With no offset field the run keeps offset 0 and leaves runningOffset unchanged.
        if (offsetLen > 0)
        {
          for (int jj = 0; jj < offsetLen; jj++)
          {
            tmpOffset = tmpOffset | (((long)bytes[pos++]) << (8 * jj));
          }

          // Sign-extends the delta. For example, header 0x21 followed by 10 00 04 gives a length
          // of 16 and a delta of 1024, so the offset is 1024; a following 0x11 with 08 FF gives a
          // length of 8 and a delta of -1, so the offset is 1023.
          if (offsetLen < 8 && (tmpOffset & (1L << ((offsetLen * 8) - 1))) != 0)
          {
            tmpOffset = tmpOffset | (~((1L << (offsetLen * 8)) - 1L));
          }

          drun.offset = runningOffset + tmpOffset;
          runningOffset = drun.offset;
        }

        b = bytes[pos++];
      }
    }
    /// <summary>
    /// Field initializers run before the constructor body, so this starts at 0 even though it is
    /// declared after the constructor.
    /// </summary>
    long runningOffset = 0;
  }

}
