/*
 * Presents a disk image split across several numbered segment files as one reader addressed by
 * sector. The constructor builds each segment's file name from the opened file's name and opens
 * every segment it finds through SectionReader. It numbers their chunks one after another, so each
 * segment covers a run of global chunk indices. Sector reads go through CopyBlock, which maps a
 * sector to its chunk and fetches it with GetBlock, a least-recently-used cache of whole decoded
 * chunks. GetBlock asks the owning segment to inflate or copy the chunk, caching zeroed data when
 * that read throws, and OnBufferReset drops chunks that failed with I/O errors so they are read
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using FileFormats;
using Framework;
using Imaging;

namespace App.Views;

public class BlockCache : BufferedFileReader
{
  /// <summary>
  /// Upper bound on cached chunks; once the index holds this many, GetBlock evicts the least
  /// recently used one and reuses its buffer.
  /// </summary>
  private readonly int capacity;
  /// <summary>
  /// Number of global chunk indices across all opened segments, one past the last segment's
  /// StartIndex.
  /// </summary>
  private readonly int chunkCount;
  /// <summary>
  /// Sectors in one chunk, taken from the media record; every cached buffer is this many sectors
  /// long.
  /// </summary>
  private readonly int sectorsPerChunk;
  /// <summary>
  /// Maps a chunk index to its node in recentEntries; the two must always be changed together.
  /// </summary>
  private readonly Dictionary<int, LinkedListNode<CacheEntry>> cacheIndex;
  /// <summary>
  /// Ordered from most to least recently used; its tail is the eviction candidate.
  /// </summary>
  private readonly LinkedList<CacheEntry> recentEntries;
  /// <summary>
  /// Chunks whose read threw an IOException; they stay cached as zeros until OnBufferReset removes
  /// them.
  /// </summary>
  private readonly HashSet<int> failedChunks;
  /// <summary>
  /// Opened segments in name order, each covering the chunk range that starts right after the
  /// previous one's.
  /// </summary>
  private readonly List<SectionReader> sections;

  /// <summary>
  /// Builds the label for a segment number with letter as its base. From 100 up it counts in base
  /// 26 with three letters: with 'E', 100 gives "EAA", 127 gives "EBB" and 776 gives "FAA". It
  /// returns null below 1 and when the lead letter would pass 'Z' (or 'z' for a lowercase base).
  /// </summary>
  internal static string ColumnLabel(int number, char letter = 'E')
  {
    if (number < 1) return null;
    if (number <= 99)
      return letter + number.ToString(Messages.DD());
    char first = char.IsLower(letter) ? 'a' : 'A';
    var rest = number - 100;
    var third = (char)(first + rest % 26);
    rest /= 26;
    var second = (char)(first + rest % 26);
    rest /= 26;
    var lead = (char)(letter + rest);
    return lead > first + 25 ? null : $"{lead}{second}{third}";
  }

  /// <summary>
  /// Recovers the base letter that ColumnLabel would have used, from a three-character extension
  /// and its segment number. For example, "FAA" with 776 gives 'E', because (776 - 100) / 676 = 1;
  /// numbers up to 100 subtract nothing. It falls back to 'E' when the result is not an ASCII
  /// letter or its case differs from the extension's.
  /// </summary>
  internal static char ResolveLetter(string name, int number)
  {
    if (name.Length == 3 && char.IsAsciiLetter(name[0]))
    {
      var letter = (char)(name[0] - Math.Max(number - 100, 0) / 676);
      if (char.IsAsciiLetter(letter) && char.IsLower(letter) == char.IsLower(name[0])) return letter;
    }
    return 'E';
  }

  /// <summary>
  /// Opens the segment set the file belongs to: the segments are found by name (the file's own
  /// name for its number, the others labelled from its extension's letter), and the first
  /// segment that describes the media gives the chunk and sector sizes.
  /// </summary>
  public BlockCache(string path, int sectorSize) : base(path, sectorSize)
  {
    cacheIndex = new();
    recentEntries = new();
    failedChunks = new();
    sections = new();
    // DetectFormat returns the segment number stored in the opened file's header, or 0 when the
    // header is not recognised.
    var segmentNumber = SectionReader.DetectFormat(DataStream);
    if (segmentNumber == 0) throw new ApplicationException(Messages.QV());
    // FormatName returns this path unchanged for the opened file's own number, so the file is
    // found even if its name does not follow the labelling rule.
    var record = new NameRecord { Value = path };
    var rule = new NameRule
    {
      Id = segmentNumber,
      Letter = ResolveLetter(Path.GetExtension(path).TrimStart('.'), segmentNumber),
      Prefix = Path.Combine(Path.GetDirectoryName(path) ?? Messages.Empty(), Path.GetFileNameWithoutExtension(path))
    };
    // Global index of the next segment's first chunk; after the loop it is also the total chunk
    // count.
    var firstChunk = 0;
    // Numbers are tried from 1 upward until FormatName runs out of labels or a segment after the
    // opened one is missing.
    for (var number = 1; ; number++)
    {
      var name = FormatName(number, ref record, ref rule);
      if (name == null) break;
      var section = OpenSection(name, number, firstChunk);
      // Segments before the opened one may be absent; the first gap after it ends the set.
      if (section == null)
      {
        if (number < segmentNumber) continue;
        break;
      }
      sections.Add(section);
      // StartIndex is the segment's last chunk, so the next segment starts one later; a segment
      // without offset-table entries leaves the value unchanged.
      firstChunk = section.StartIndex() + 1;
    }
    // The first segment that carries both sectors per chunk and sector size supplies the geometry
    // for the whole set.
    var media = sections.Find(section => section.ThirdCount() > 0 && section.FourthCount() > 0);
    if (media == null || firstChunk == 0) throw new ApplicationException(Messages.QV());
    SetSectorSize(media.FourthCount());
    sectorsPerChunk = media.ThirdCount();
    chunkCount = firstChunk;
    // When the media record's Offset is set, it is treated as a sector count; otherwise the length
    // comes from the chunks, e.g. 10 chunks × 64 sectors × 512 bytes = 327680 bytes.
    SetLength(media.Offset() > 0 ? media.Offset() * SectorSize() : (long)chunkCount * sectorsPerChunk * SectorSize());
    SetSectorCount(GetLength() / SectorSize());
    // Enough chunks to fill the read buffer twice over.
    capacity = Math.Max(2, 2 * CF / (sectorsPerChunk * SectorSize()) + 1);
  }

  /// <summary>
  /// The constructor treats a null result as a gap. Null comes back when the name is null, the file
  /// is missing, or parsing throws; a parsing failure is logged with the path and segment number.
  /// </summary>
  private static SectionReader OpenSection(string path, int segmentNumber, int firstChunk)
  {
    if (path is null || !File.Exists(path)) return null;
    try { return new(path, segmentNumber, firstChunk); }
    catch (Exception ex)
    {
      EndianConverter.Log(Messages.alE() + path + Messages.ale() + segmentNumber.ToString() + Messages.BQ() + ex.Message);
      return null;
    }
  }

  /// <summary>
  /// Gives the base class CopyBlock as the source of sector bytes for the requested block.
  /// </summary>
  protected override void ReadBlock(int block) => FillBuffer(block, SectorSize(), CopyBlock);

  /// <summary>
  /// Chunks that failed with an I/O error are removed so the next access reads them from disk
  /// instead of returning the cached zeros. Chunks that failed with InvalidDataException stay
  /// cached.
  /// </summary>
  protected override void OnBufferReset()
  {
    foreach (var chunk in failedChunks)
    {
      if (cacheIndex.Remove(chunk, out var node)) recentEntries.Remove(node);
    }
    failedChunks.Clear();
  }

  /// <summary>
  /// Copies count bytes of one sector from its cached chunk; with 64 sectors per chunk, sector 130
  /// maps to chunk 2, two sectors in. The range must stay inside the chunk, or Array.Copy throws.
  /// </summary>
  private void CopyBlock(long sector, byte[] target, int targetOffset, int count)
  {
    var chunk = (int)(sector / sectorsPerChunk);
    if (chunk >= chunkCount) throw new ApplicationException(Messages.alF());
    var data = GetBlock(chunk);
    var start = (int)(sector % sectorsPerChunk) * SectorSize();
    Array.Copy(data, start, target, targetOffset, count);
  }

  /// <summary>
  /// Returns one chunk's decoded bytes, from the cache or read from its segment. A hit moves the
  /// node to the front.
  /// </summary>
  private byte[] GetBlock(int chunk)
  {
    if (cacheIndex.TryGetValue(chunk, out var node))
    {
      recentEntries.Remove(node);
      recentEntries.AddFirst(node);
      return node.Value.GetData();
    }
    byte[] data;
    // A miss on a full cache reuses the evicted buffer, cleared so its old chunk's bytes cannot
    // show through; a chunk that no segment covers then stays all zeros.
    if (cacheIndex.Count >= capacity)
    {
      var oldest = recentEntries.Last;
      recentEntries.RemoveLast();
      cacheIndex.Remove(oldest.Value.GetKey());
      data = oldest.Value.GetData();
      Array.Clear(data);
    }
    else data = new byte[sectorsPerChunk * SectorSize()];
    // A segment's range is inclusive: TotalCount is its first chunk and StartIndex its last.
    foreach (var section in sections)
      if (chunk >= section.TotalCount() && chunk <= section.StartIndex())
      {
        try
        {
          section.ReadSection(data, chunk);
          break;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
          // Whatever the failure, the chunk is still cached as zeros below. Only an IOException is
          // counted as an error and queued for a retry through failedChunks.
          Array.Clear(data);
          LogWarning(Messages.alf() + chunk.ToString() + Messages.alG() + ex.Message);
          if (ex is IOException)
          {
            RecordError();
            failedChunks.Add(chunk);
          }
          break;
        }
      }
    // Stored at the front even after a failed read, so repeated reads of a bad chunk do not hit
    // the disk again until OnBufferReset.
    cacheIndex[chunk] = recentEntries.AddFirst(new CacheEntry(chunk, data));
    return data;
  }

  /// <summary>
  /// A null result ends the constructor's search loop. For any other number than the opened file's
  /// own, the name is the directory-and-stem prefix, Messages.gx() and the label.
  /// </summary>
  private static string FormatName(int number, ref NameRecord record, ref NameRule rule)
  {
    if (number == rule.Id) return record.Value;
    var label = ColumnLabel(number, rule.Letter);
    if (label == null) return null;
    return rule.Prefix + Messages.gx() + label;
  }

  /// <summary>
  /// A cached chunk; the key lets eviction remove the index entry of the buffer it is about to
  /// reuse.
  /// </summary>
  private class CacheEntry
  {
    private readonly int key;

    private readonly byte[] data;

    public CacheEntry(int key, byte[] data)
    {
      this.key = key;
      this.data = data;
    }

    public int GetKey() => key;

    public byte[] GetData() => data;
  }

  /// <summary>
  /// Parses one segment file by walking its chain of sections to collect media geometry and chunk
  /// offset tables. ReadSection then serves a chunk by its global index.
  /// </summary>
  private class SectionReader
  {
    /// <summary>
    /// Compared with header bytes 1 to 7 by DetectFormat.
    /// </summary>
    private static readonly byte[] Signature = { 86, 70, 9, 13, 10, 255, 0 };

    private readonly Stream stream;

    private readonly BinaryReader reader;

    private readonly byte[] buffer;

    /// <summary>
    /// Set once a media record of a type other than Messages.oy() has been read; after that,
    /// Messages.oy() records are ignored.
    /// </summary>
    private bool isRaw;

    /// <summary>
    /// Segment number from this file's header.
    /// </summary>
    private int firstCount;

    private int secondCount;

    /// <summary>
    /// Media size in sectors from ReadSize; BlockCache multiplies it by the sector size.
    /// </summary>
    private long offset;

    /// <summary>
    /// Sectors per chunk, as BlockCache uses it.
    /// </summary>
    private int thirdCount;

    /// <summary>
    /// Bytes per sector, as BlockCache uses it.
    /// </summary>
    private int fourthCount;

    /// <summary>
    /// Global index of this segment's first chunk, set before parsing because AddSegment numbers
    /// entries from it.
    /// </summary>
    private int totalCount;

    /// <summary>
    /// Global index of this segment's last chunk; it is firstChunk - 1 when no entries were read.
    /// </summary>
    private int startIndex;

    /// <summary>
    /// Chunk entries collected from all offset tables in this file.
    /// </summary>
    private int entryCount;

    public bool IsRaw() => isRaw;

    private void SetRaw(bool value) => isRaw = value;

    public int FirstCount() => firstCount;

    private void SetFirstCount(int value) => firstCount = value;

    public int SecondCount() => secondCount;

    private void SetSecondCount(int value) => secondCount = value;

    public long Offset() => offset;

    private void SetOffset(long value) => offset = value;

    public int ThirdCount() => thirdCount;

    private void SetThirdCount(int value) => thirdCount = value;

    public int FourthCount() => fourthCount;

    private void SetFourthCount(int value) => fourthCount = value;

    public int TotalCount() => totalCount;

    private void SetTotalCount(int value) => totalCount = value;

    public int StartIndex() => startIndex;

    private void SetStartIndex(int value) => startIndex = value;

    public int EntryCount() => entryCount;

    private void SetEntryCount(int value) => entryCount = value;

    /// <summary>
    /// Offset tables in file order, each numbered on from the entries before it.
    /// </summary>
    private readonly List<Segment> segments = new();

    /// <summary>
    /// The file is opened with read-write sharing and is closed again if parsing throws, before the
    /// exception is rethrown.
    /// </summary>
    public SectionReader(string path, int segmentNumber, int firstChunk)
    {
      SetTotalCount(firstChunk);
      stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      reader = new BinaryReader(stream, Encoding.UTF8, true);
      buffer = new byte[65536];
      try { ReadSections(segmentNumber); }
      catch
      {
        EndianConverter.DisposeQuietly(stream);
        throw;
      }
      SetStartIndex(firstChunk + EntryCount() - 1);
    }

    /// <summary>
    /// Closes the file stream when the reader is collected.
    /// </summary>
    ~SectionReader() => EndianConverter.DisposeQuietly(stream);

    /// <summary>
    /// Reads 13 bytes from the start and returns the 16-bit little-endian value at offset 9, or 0
    /// on a mismatch. A match needs all 13 bytes, byte 0 equal to one of two accepted values, bytes
    /// 1 to 7 equal to Signature, byte 8 equal to 1 and a zero 16-bit value at 11.
    /// </summary>
    public static int DetectFormat(Stream source)
    {
      var head = new byte[13];
      source.Seek(0, SeekOrigin.Begin);
      return source.ReadAtLeast(head, head.Length, false) < head.Length || (head[0] != 69
        && head[0] != 76 || !head.AsSpan(1, Signature.Length).SequenceEqual(Signature)
        || head[8] != 1 || EndianConverter.FromLittleEndian(BitConverter.ToUInt16(head, 11)) != 0) ? 0 : EndianConverter.FromLittleEndian(BitConverter.ToUInt16(head, 9));
    }

    /// <summary>
    /// Walks sections from offset 13. Each starts with a 76-byte descriptor: a 16-byte type name,
    /// an 8-byte next offset, an 8-byte size that includes the descriptor, 40 skipped bytes, and 4
    /// bytes read and dropped.
    /// </summary>
    private void ReadSections(int segmentNumber)
    {
      SetFirstCount(DetectFormat(stream));
      // The file's own number must match the number its name was built for.
      if (FirstCount() == 0 || FirstCount() != segmentNumber) throw new ApplicationException(Messages.QV());
      // Bounds of the latest table-type section; later Messages.QW() sections take their offsets
      // from it.
      var tableStart = -1L;
      var tableEnd = 0L;
      long next;
      for (var position = 13L; position + 76L <= stream.Length; position = next)
      {
        stream.Seek(position, SeekOrigin.Begin);
        stream.ReadExactly(buffer, 0, 76);
        var index = 0;
        var type = EndianConverter.CleanText(Encoding.ASCII.GetString(buffer, index, 16));
        index += 16;
        var nextOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, index));
        index += 8;
        var size = EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, index));
        index += 8;
        index += 40;
        EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, index));
        index += 4;
        // Either of two terminator types, or a zero size, ends the walk.
        if (type.Equals(Messages.Qv()) || type.Equals(Messages.aNz()) || size == 0) break;
        if (size < 76) throw new ApplicationException(Messages.QV());
        // The section end is clipped to the file: a section at 13 with size 100 ends at 113 and
        // has a 24-byte payload.
        var end = size <= (ulong)(stream.Length - position) ? position + (long)size : stream.Length;
        var dataLength = end - position - 76;
        // Table sections only record their bounds. Messages.QW() sections read their offset table
        // right after the descriptor, relative to the last table section, or to themselves when
        // none was seen.
        if (type.Equals(Messages.qa()))
        {
          tableStart = position;
          tableEnd = end;
        }
        else if (type.Equals(Messages.QW())) AddSegment(dataLength, tableStart >= 0 ? tableStart : position, tableStart >= 0 ? tableEnd : end);
        else if (dataLength <= buffer.Length)
        {
          // Other sections are parsed only when their payload fits the 64 KiB buffer.
          var read = stream.ReadAtLeast(buffer.AsSpan(0, (int)dataLength), (int)dataLength, false);
          if (type.Equals(Messages.Qx()) || type.Equals(Messages.QY()))
          {
            try
            {
              using var compressed = new MemoryStream(buffer, 2, read - 2);
              using var decompressed = new MemoryStream();
              using (DeflateStream deflate = new(compressed, CompressionMode.Decompress, true)) deflate.CopyTo(decompressed);
              decompressed.Seek(0, SeekOrigin.Begin);
              var text = new byte[decompressed.Length];
              decompressed.Read(text, 0, text.Length);
              _ = type.Equals(Messages.Qx()) ? Encoding.ASCII.GetString(text) : Encoding.Unicode.GetString(text);
            }
            catch { }
          }
          else if (type.Equals(Messages.Qy()) || type.Equals(Messages.bJ()) || type.Equals(Messages.oy()) && !IsRaw())
            if (read >= 20)
            {
              // Media records need 20 bytes: three 32-bit values at 4, 8 and 12, then a size at
              // 16. Because && binds tighter than ||, a Messages.oy() record applies only while no
              // other media type has been read.
              index = 4;
              SetSecondCount((int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, index)));
              index += 4;
              SetThirdCount((int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, index)));
              index += 4;
              SetFourthCount((int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, index)));
              index += 4;
              SetOffset(ReadSize(buffer, index, read));
              SetRaw(!type.Equals(Messages.oy()));
            }
        }
        // The next offset is followed only when it moves forward and stays in the file; otherwise
        // reading goes on at this section's end. The check below stops the walk if the position
        // does not advance.
        next = nextOffset > (ulong)position && nextOffset <= (ulong)stream.Length ? (long)nextOffset : end;
        if (next <= position) break;
      }
    }

    /// <summary>
    /// Reads one chunk offset table: a 24-byte header with a 32-bit count at 0 and a 64-bit base at
    /// 8, then 32-bit entries. The count is capped to what the payload holds; a 424-byte payload
    /// allows 100 entries.
    /// </summary>
    private void AddSegment(long length, long dataStart, long dataEnd)
    {
      if (length < 24) return;
      stream.ReadExactly(buffer, 0, 24);
      long count = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 0));
      var baseOffset = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, 8));
      count = Math.Min(count, (length - 24) / 4);
      if (count == 0) return;
      // Global chunk indices must fit in an int.
      if (TotalCount() + EntryCount() + count > int.MaxValue) throw new ApplicationException(Messages.QV());
      var offsets = new uint[count];
      var filled = 0;
      while (filled < offsets.Length)
      {
        // Entries are read in batches of at most 16384, the buffer's size in 32-bit words.
        var batch = Math.Min(offsets.Length - filled, buffer.Length / 4);
        stream.ReadExactly(buffer, 0, batch * 4);
        for (var i = 0; i < batch; i++) offsets[filled++] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, i * 4));
      }
      // If the base is outside the file, entries are taken relative to dataStart when the first
      // offset is below 512, and otherwise as absolute positions.
      if (baseOffset <= 0 || baseOffset >= stream.Length) baseOffset = (offsets[0] & 2147483647) < 512 ? dataStart : 0;
      // This table's first index follows the entries of earlier tables in the same file.
      segments.Add(new(TotalCount() + EntryCount(), offsets, baseOffset, dataEnd));
      SetEntryCount(EntryCount() + offsets.Length);
    }

    /// <summary>
    /// A payload of 1052 bytes or more yields a 64-bit value clamped to long.MaxValue. Shorter
    /// payloads yield a 32-bit value when four bytes remain, else 0.
    /// </summary>
    private static long ReadSize(byte[] data, int index, long length)
    {
      if (length >= 1052)
        return (long)Math.Min(EndianConverter.FromLittleEndian(BitConverter.ToUInt64(data, index)), 9223372036854775807U);
      return length >= index + 4 ? EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, index)) : 0;
    }

    /// <summary>
    /// Fills target with one chunk. If no table covers the chunk it returns without writing, so the
    /// caller's zeroed buffer stays as it is. An entry's high bit selects deflate data; its low 31
    /// bits are the offset from the table base.
    /// </summary>
    public void ReadSection(byte[] target, int chunk)
    {
      Segment found = null;
      foreach (var segment in segments)
        if (chunk >= segment.FirstIndex && chunk < segment.FirstIndex + segment.words.Length)
        {
          found = segment;
          break;
        }
      if (found is null) return;
      var entry = chunk - found.FirstIndex;
      var compressed = (found.words[entry] & 2147483648) != 0;
      var start = found.dataStart + (found.words[entry] & 2147483647);
      if (compressed)
      {
        // The first two bytes are skipped; the rest is read as raw deflate data.
        stream.Seek(start + 2, SeekOrigin.Begin);
        using var packed = new MemoryStream();
        using var unpacked = new MemoryStream();
        // Compressed bytes end at the next entry's start, or at the table section's end for the
        // last entry. They are capped at eight times the chunk length, which is also used when
        // that bound is not after the start.
        var limit = entry + 1 < found.words.Length ? found.dataStart + (found.words[entry + 1] & 2147483647) : found.dataEnd;
        var available = limit > start ? Math.Min(limit - start, (long)(target.Length * 8)) : target.Length * 8;
        var copied = 0;
        while (copied < available)
        {
          var wanted = (int)Math.Min(buffer.Length, available - copied);
          var read = stream.Read(buffer, 0, wanted);
          if (read <= 0) break;
          packed.Write(buffer, 0, read);
          copied += read;
        }
        packed.Seek(0, SeekOrigin.Begin);
        using (DeflateStream deflate = new(packed, CompressionMode.Decompress, true))
          deflate.CopyTo(unpacked);
        unpacked.Seek(0, SeekOrigin.Begin);
        // Inflated output beyond the chunk size is dropped; shorter output leaves the rest of
        // target unchanged.
        unpacked.Read(target, 0, (int)Math.Min(unpacked.Length, target.Length));
      }
      else
      {
        stream.Seek(start, SeekOrigin.Begin);
        // Reads until target is full or the file ends.
        stream.ReadAtLeast(target, target.Length, false);
      }
    }

    /// <summary>
    /// FirstIndex is the global chunk of words[0], dataStart is added to each entry's offset, and
    /// dataEnd bounds the last entry's compressed data.
    /// </summary>
    private class Segment
    {
      public readonly int FirstIndex;

      public readonly uint[] words;

      public readonly long dataStart;

      public readonly long dataEnd;

      public Segment(int firstIndex, uint[] words, long dataStart, long dataEnd)
      {
        FirstIndex = firstIndex;
        this.words = words;
        this.dataStart = dataStart;
        this.dataEnd = dataEnd;
      }
    }
  }

  /// <summary>
  /// Holds the opened file's path, which FormatName returns for its own number.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  private struct NameRecord
  {
    public string Value;
  }

  /// <summary>
  /// Id is the opened file's segment number, Letter the label base and Prefix the directory plus
  /// file stem.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  private struct NameRule
  {
    public int Id;

    public char Letter;

    public string Prefix;
  }
}
