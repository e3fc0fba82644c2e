/*
 * Presents an image file built from clusters and a two-level lookup table as a sector-addressable
 * reader. The constructor checks a four-byte magic value and reads the cluster size, virtual
 * length and top table from the header. Sector reads go through CopyBlock, which loads whole
 * clusters into clusterData with LoadCluster. LoadCluster finds the cluster's lower table through
 * the top table, keeps one lower table loaded with LoadTable, and then inflates, copies or
 * zero-fills the cluster. loadedTable and loadedCluster record what the two buffers hold, and
 * OnBufferReset forgets both.
 */
using System;
using System.IO;
using System.IO.Compression;
using App.Errors;
using FileFormats;
using Framework;
using Imaging;

namespace App.Views;

public class PackedArchive : BufferedFileReader
{
  private readonly byte[] header;

  /// <summary>
  /// 1 &lt;&lt; clusterBits, so from 512 bytes up to 2 MiB.
  /// </summary>
  private readonly long clusterSize;

  private readonly long sectorsPerCluster;

  private readonly long clusterCount;

  private readonly int clusterBits;

  /// <summary>
  /// Top-level entries, each giving a lower table's offset.
  /// </summary>
  private readonly ulong[] topTable;

  /// <summary>
  /// Entries per lower table, clusterSize / 8, e.g. 8192 for 64 KiB clusters.
  /// </summary>
  private readonly int tableEntries;

  private readonly ulong[] lowerTable;

  private readonly byte[] clusterData;

  public PackedArchive(string path, int index)
    : base(path, index)
  {
    this.loadedTable = -1L;
    this.loadedCluster = -1L;
    this.compressedData = [];
    this.header = new byte[65536];
    base.Reader.Read(this.header, 0, 512);
    if ((this.header[0] != 81 || this.header[1] != 70) || this.header[2] != 73 || this.header[3] != 251) throw new ApplicationException(Messages.QV());
    int offset = 4;
    EndianConverter.Swap(BitConverter.ToUInt32(this.header, offset));
    offset += 4;
    EndianConverter.Swap(BitConverter.ToUInt64(this.header, offset));
    offset += 8;
    EndianConverter.Swap(BitConverter.ToUInt32(this.header, offset));
    offset += 4;
    this.clusterBits = (int)EndianConverter.Swap(BitConverter.ToUInt32(this.header, offset));
    offset += 4;
    // Bounds on clusterBits keep the cluster between 512 bytes and 2 MiB.
    if (this.clusterBits < 9 || this.clusterBits > 21) throw new ApplicationException(Messages.QV());
    this.clusterSize = 1 << this.clusterBits;
    base.SetLength((long)EndianConverter.Swap(BitConverter.ToUInt64(this.header, offset)));
    offset += 8;
    EndianConverter.Swap(BitConverter.ToUInt32(this.header, offset));
    offset += 4;
    int tableSize = (int)EndianConverter.Swap(BitConverter.ToUInt32(this.header, offset));
    offset += 4;
    if (tableSize < 0) throw new ApplicationException(Messages.QV());
    long tableOffset = (long)EndianConverter.Swap(BitConverter.ToUInt64(this.header, offset));
    offset += 8;
    EndianConverter.Swap(BitConverter.ToUInt64(this.header, offset));
    offset += 8;
    EndianConverter.Swap(BitConverter.ToUInt32(this.header, offset));
    offset += 4;
    EndianConverter.Swap(BitConverter.ToUInt32(this.header, offset));
    offset += 4;
    EndianConverter.Swap(BitConverter.ToUInt64(this.header, offset));
    offset += 8;
    base.SetSectorCount(base.GetLength() / this.SectorSize());
    // Rounded up: a length of 100000 with 64 KiB clusters needs 2 clusters.
    this.clusterCount = (base.GetLength() + this.clusterSize - 1) / this.clusterSize;
    this.sectorsPerCluster = this.clusterSize / this.SectorSize();
    if (this.sectorsPerCluster <= 0) throw new ApplicationException(Messages.QV());
    this.clusterData = new byte[this.clusterSize];
    // The top table is capped to the 8-byte entries that fit between tableOffset and the end of
    // the file, and is empty when the offset is outside the file.
    long storedEntries = tableOffset >= 0 && tableOffset < DataStream.Length ? (DataStream.Length - tableOffset + 7L) / 8L : 0L;
    this.topTable = new ulong[(int)Math.Min(tableSize, storedEntries)];
    this.ReadTable(tableOffset, this.topTable, this.topTable.Length, Messages.alg());
    this.tableEntries = (int)(this.clusterSize / 8L);
    this.lowerTable = new ulong[this.tableEntries];
    ((DiskReader)this).SetFormatName(Messages.alH());
    this.SetDescription(Messages.alh());
  }

  /// <summary>
  /// -1 means no table is loaded. LoadTable resets it before reading, so a throw leaves nothing
  /// marked as loaded.
  /// </summary>
  private long loadedTable;

  private long loadedCluster;

  private byte[] compressedData;

  protected override void ReadBlock(int block) => FillBuffer(block, SectorSize(), CopyBlock);

  protected override void OnBufferReset()
  {
    this.loadedTable = -1L;
    this.loadedCluster = -1L;
  }

  private void CopyBlock(long sector, byte[] target, int targetOffset, int count)
  {
    var cluster = sector / this.sectorsPerCluster;
    if (cluster >= this.clusterCount) throw new ApplicationException(Messages.alI());
    if (this.loadedCluster != cluster)
    {
      // Reset before loading, so a failed load forces a reload on the next access.
      this.loadedCluster = -1L;
      this.LoadCluster(cluster);
      this.loadedCluster = cluster;
    }
    var start = (int)(sector % this.sectorsPerCluster) * SectorSize();
    Array.Copy(this.clusterData, start, target, targetOffset, count);
  }

  /// <summary>
  /// With 8192 entries per table, cluster 10000 uses top entry 1 and lower entry 1808. A missing or
  /// zero top entry yields a zeroed cluster. A set bit 0 or a zero offset also zero-fills the
  /// cluster.
  /// </summary>
  private void LoadCluster(long cluster)
  {
    var entry = cluster % this.tableEntries;
    var tableIndex = cluster / this.tableEntries;
    long tableOffset = tableIndex < this.topTable.Length ? (long)this.topTable[tableIndex] & 72057594037927424L : 0;
    if (tableOffset == 0)
    {
      Array.Clear(this.clusterData, 0, this.clusterData.Length);
      return;
    }
    LoadTable(tableOffset);
    var descriptor = this.lowerTable[entry];
    var dataOffset = (long)descriptor & 72057594037927424L;
    var isZero = (descriptor & 1) != 0;
    // Compressed case. The shift is 62 - (clusterBits - 8), e.g. 54 for 64 KiB clusters. The low
    // shift bits give the byte offset, and the bits from shift to 61 give a 512-byte sector count
    // minus one. The length is that count × 512, minus the offset within its first 512 bytes,
    // clipped to the end of the file.
    if ((descriptor & 4611686018427387904ul) != 0)
    {
      var shift = 62 - (clusterBits - 8);
      var compressedOffset = (long)descriptor & (1L << shift) - 1L;
      int length = (int)Math.Clamp(Math.Min(((((long)descriptor & 4611686018427387903L) >>> shift) + 1L) * 512L - (compressedOffset & 511L), DataStream.Length - compressedOffset), 0L, int.MaxValue);
      // The buffer only grows and is reused across clusters.
      if (this.compressedData.Length < length) this.compressedData = new byte[length];
      length = this.ReadAtPadded(compressedOffset, this.compressedData, 0, length, Messages.ali() + cluster.ToString());
      var produced = 0;
      try
      {
        using var input = new MemoryStream(this.compressedData, 0, length);
        using (DeflateStream deflate = new DeflateStream(input, CompressionMode.Decompress))
          produced = deflate.ReadAtLeast(this.clusterData, this.clusterData.Length, false);
      }
      catch (InvalidDataException)
      {
      }
      // A corrupt stream leaves produced at 0. Any shortfall is zero-filled and logged instead of
      // thrown.
      if (produced < this.clusterData.Length)
      {
        Array.Clear(this.clusterData, produced, this.clusterData.Length - produced);
        LogWarning(Messages.ali() + cluster.ToString() + Messages.fs() + compressedOffset.ToString() + Messages.alJ());
      }
    }
    else if (isZero || dataOffset == 0) Array.Clear(this.clusterData, 0, this.clusterData.Length);
    else this.ReadAtPadded(dataOffset, this.clusterData, 0, this.clusterData.Length, Messages.alj() + cluster.ToString());
  }

  private void LoadTable(long tableOffset)
  {
    // The read is skipped when this table is already loaded.
    if (tableOffset == this.loadedTable) return;
    this.loadedTable = -1L;
    this.ReadTable(tableOffset, this.lowerTable, this.tableEntries, Messages.alK());
    this.loadedTable = tableOffset;
  }

  /// <summary>
  /// Reads count 8-byte entries at tableOffset and converts each with EndianConverter.Swap.
  /// </summary>
  private void ReadTable(long tableOffset, ulong[] table, int count, string context)
  {
    var raw = new byte[count * 8];
    this.ReadAtPadded(tableOffset, raw, 0, raw.Length, context);
    for (var i = 0; i < count; i++)
      table[i] = EndianConverter.Swap(BitConverter.ToUInt64(raw, i * 8));
  }
}
