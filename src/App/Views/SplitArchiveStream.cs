/*
 * Presents a disk image stored as a chunked archive, possibly spread over several part files or
 * over a run of segment files, as one seekable byte range for the BufferedFileReader base.
 * Construction scans each part for chunks with a header and footer. Chunks whose name PageNumber
 * maps to an index go into a block table, and the rest go into a name table. Block size, sector
 * size and total length come from named entries, with fallbacks that probe the data. Reads go from
 * ReadBlock through ReadData, either to whole blocks held in an LRU cache or, in segmented mode,
 * to byte ranges of the segment files, with gaps zero-filled. All file access goes through
 * ReadPart, which keeps one lazily opened stream per part until CloseStream.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using App.Errors;
using Compression;
using FileFormats;
using Imaging;

namespace App.Views;

public partial class SplitArchiveStream : BufferedFileReader
{
   #region Signatures

   /// <summary>
   /// Compared with the first bytes of every part file, both by Initialize on the main stream and
   /// by ScanPart on each part.
   /// </summary>
   private static readonly byte[] FileMagic = Encoding.ASCII.GetBytes(Framework.Messages.aKN());
   /// <summary>
   /// Compared with the first 4 bytes of each chunk header. FindNextChunk also searches for it when
   /// resynchronising after a damaged chunk.
   /// </summary>
   private static readonly byte[] ChunkMagic = Encoding.ASCII.GetBytes(Framework.Messages.aKn());
   /// <summary>
   /// Its first 4 bytes must open the 8-byte footer that ends every chunk.
   /// </summary>
   private static readonly byte[] FooterMagic = Encoding.ASCII.GetBytes(Framework.Messages.aKO());

   #endregion

   #region Nested types

   /// <summary>
   /// One file that holds chunks or segment data. Size is taken once, when the file is added, and
   /// bounds all chunk scanning.
   /// </summary>
   private sealed class ArchivePart
   {
      public readonly string Path;
      public readonly long Size;

      /// <summary>
      /// Opened on first use by ReadPart and released by CloseStream, after which the next read
      /// opens it again.
      /// </summary>
      public Stream OpenStream;
      /// <summary>
      /// File position after the last successful read, so sequential reads skip the seek. A value
      /// of -1 forces the next read to seek.
      /// </summary>
      public long LastReadOffset;

      public ArchivePart(string path, long size)
      {
         Path = path; Size = size; LastReadOffset = -1;
      }
   }

   /// <summary>
   /// Location of one chunk's payload: the part it lives in, where its data starts after the name,
   /// its data length, and the header's flags word.
   /// </summary>
   private readonly struct BlockEntry(int partIndex, long dataOffset, uint size, uint flags)
   {
      public readonly int PartIndex = partIndex;
      public readonly long DataOffset = dataOffset;
      public readonly uint Size = size, Flags = flags;
   }

   /// <summary>
   /// LRU cache record. GetOffset holds the block index used as the cacheIndex key, and GetData
   /// holds that block's bytes.
   /// </summary>
   private sealed record CacheEntry(long GetOffset, byte[] GetData);

   #endregion

   /// <summary>
   /// Index 0 is always the path passed to the constructor, so its chunks win over duplicates found
   /// in later parts.
   /// </summary>
   private readonly List<ArchivePart> parts = new();
   private readonly Dictionary<string, BlockEntry> namedEntries = new();
   /// <summary>
   /// Indexed by block number. A null slot means no chunk for that block was found, and it counts
   /// toward missingBlockCount.
   /// </summary>
   private readonly List<BlockEntry?> blocks = new();
   /// <summary>
   /// Each tuple is (part index, start position in the image, length). LoadSegments appends them in
   /// increasing start order, which ReadSegmented's search relies on.
   /// </summary>
   private readonly List<(int, long, long)> segments = new();
   private readonly Dictionary<long, LinkedListNode<CacheEntry>> cacheIndex = new();
   private readonly LinkedList<CacheEntry> cacheOrder = new();
   /// <summary>
   /// 16 header bytes plus a name of at most 64 bytes, the limit ReadChunkHeader enforces.
   /// </summary>
   private readonly byte[] headerBuffer = new byte[80];
   private readonly LzmaDecoder lzmaDecoder = new();
   private readonly Bzip2Decoder bzip2Decoder = new();

   private bool hasRejectedEntry;

   private bool isSegmented;

   private int blockSize;

   private long missingBlockCount;
   private int maxCachedBlocks;

   private byte[] scratchBuffer = [];
   private int ioErrorCount;

   /// <summary>
   /// If Initialize throws, every stream opened so far is closed before the exception is rethrown.
   /// </summary>
   public SplitArchiveStream(string path, int sectorSize) : base(path, sectorSize)
   {
      try
      {
         Initialize(path, sectorSize);
      } catch
      {
         CloseStream();
         throw;
      }
   }

   private void Initialize(string path, int sectorSize)
   {
      // Checks the magic on the main stream before any part is scanned, so a file of the wrong
      // format fails at once.
      var magic = new byte[FileMagic.Length];
      DataStream.Seek(0, SeekOrigin.Begin);
      if (DataStream.ReadAtLeast(magic, magic.Length, false) < magic.Length ||
         !magic.AsSpan().SequenceEqual(FileMagic))
         throw new ApplicationException(Framework.Messages.QV());
      foreach (var file in GetPartFiles(path))
      {
         long size;
         try
         {
            // Parts that cannot be measured are skipped silently rather than failing the whole
            // open.
            size = new FileInfo(file).Length;
         } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
            continue;
         }

         parts.Add(new ArchivePart(file, size));
         ScanPart(parts.Count - 1);
      }

      // Set by ReadChunkHeader when any chunk name carries the rejected suffix. This check waits
      // until every part has been scanned.
      if (hasRejectedEntry)
         throw new CacheException(Framework.Messages.ajC());

      // The block length is stored in a named entry's flags word, not in its data.
      var blockLength = GetEntryFlags(Framework.Messages.ajc(), -1);
      if (blockLength <= 0)
         blockLength = GetEntryFlags(Framework.Messages.ajD(), -1);

      isSegmented = namedEntries.ContainsKey(Framework.Messages.ajd()) || ReadEntryString(Framework.Messages.ajE()) == Framework.Messages.aje();
      if (blockLength <= 0 && !isSegmented)
      {
         if (blocks.Count == 0 || !blocks[0].HasValue)
            throw new ApplicationException(Framework.Messages.QV());
         // No stated block length, so block 0 is read into a 16 MiB buffer, and the byte count
         // ReadPage returns is taken as the block length.
         var probe = new byte[16777216];
         blockLength = ReadPage(0L, probe);
         EndianConverter.Log(Framework.Messages.ajF() + path + Framework.Messages.ajf() + blockLength + Framework.Messages.ajG());
      }

      if (isSegmented && blockLength <= 0)
         blockLength = 16777216;
      // Accepted block lengths run from 1 byte to 64 MiB.
      if (blockLength <= 0 || blockLength > 67108864)
         throw new ApplicationException(Framework.Messages.QV());
      blockSize = (int)blockLength;

      var sector = GetEntryFlags(Framework.Messages.ajg(), 0);
      // Example: a flags value of 4096 is used as is. A value of 3000 is not a power of two, so
      // the constructor's sectorSize is used, or 512 if that is not positive.
      SetSectorSize(sector is >= 512 and <= 65536 &&
               BitOperations.IsPow2(sector)
         ? (int)sector
         : sectorSize > 0
            ? sectorSize
            : 512);

      if (isSegmented)
         LoadSegments(path);

      SetLength(ReadEntryInt64(Framework.Messages.ajH(), -1));
      if (GetLength() <= 0)
      {
         var sectorCount = ReadEntryInt64(Framework.Messages.ajh(), -1);
         // Guards the multiplication against overflow before the sector count is turned into
         // bytes.
         if (sectorCount > 0 && sectorCount <= long.MaxValue / SectorSize())
            SetLength(sectorCount * SectorSize());
      }

      if (GetLength() <= 0)
      {
         if (isSegmented)
         {
            var end = segments.Count > 0
               ? segments[^1].Item2 + segments[^1].Item3
               : 0;
            SetLength(end);
         } else
         {
            // Example: last present block 9, blockSize 1 MiB, ReadPage returns 300000, giving a
            // length of 9437184 + 300000 = 9737184.
            var lastBlock = blocks.FindLastIndex(static entry => entry.HasValue);
            if (lastBlock >= 0)
            {
               var buffer = new byte[blockSize];
               SetLength(((long)lastBlock * blockSize) + ReadPage((long)lastBlock, buffer));
            }
         }

         EndianConverter.Log(Framework.Messages.ajI() + path + Framework.Messages.ajf() + GetLength() + Framework.Messages.aji());
      }

      // The upper bound keeps GetLength() + blockSize - 1 below from overflowing.
      if (GetLength() <= 0 || GetLength() > long.MaxValue - blockSize)
         throw new ApplicationException(Framework.Messages.QV());

      SetSectorCount(GetLength() / SectorSize());
      if (!isSegmented)
      {
         // Rounds up, so a partial last block counts. Example: a length of 10 MiB + 1 with 1 MiB
         // blocks gives 11 blocks to check.
         var blockCount = (GetLength() + blockSize - 1) / blockSize;
         for (long index = 0; index < blockCount; index++)
            if (index >= blocks.Count || !blocks[(int)index].HasValue)
               missingBlockCount++;
      }

      // Caps the cache near 64 MB, but never below 4 blocks. Example: 1 MiB blocks give 61, and 16
      // MiB blocks give 3, raised to 4.
      maxCachedBlocks = Math.Max(64000000 / blockSize, 4);
      var label = (ReadEntryString(Framework.Messages.ajJ()) + Framework.Messages.bA() + ReadEntryString(Framework.Messages.ajj())).Trim();
      SetFormatName((isSegmented ? Framework.Messages.aje() : Framework.Messages.ajK()) + Framework.Messages.ajk() + (label.Length > 0 ? Framework.Messages.q() + label + Framework.Messages.R() : Framework.Messages.aC()));
      SetDescription(BuildDescription());
   }

   /// <summary>
   /// Only when the containing directory has the expected suffix are sibling files gathered, sorted
   /// case-insensitively and capped at 10000. The given path is moved to the front.
   /// </summary>
   private static List<string> GetPartFiles(string path)
   {
      var directory = Path.GetDirectoryName(path) ?? Framework.Messages.aC();
      if (!directory.EndsWith(Framework.Messages.ajL(), StringComparison.OrdinalIgnoreCase))
         return [path];
      try
      {
         var files = Directory.EnumerateFiles(directory, Framework.Messages.aGn()).Where(static file => file.EndsWith(Framework.Messages.aNQ(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(static file => file, StringComparer.OrdinalIgnoreCase).Take(10000).ToList();
         files.RemoveAll(file => Path.GetFullPath(file) == Path.GetFullPath(path));
         files.Insert(0, path);
         return files;
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
         EndianConverter.Log(Framework.Messages.ajl() + directory + Framework.Messages.BQ() + ex.Message);
         return [path];
      }
   }

   private void ScanPart(int partIndex)
   {
      var part = parts[partIndex];
      if (ReadPart(part, 0, headerBuffer, 0, FileMagic.Length) != FileMagic.Length ||
         !headerBuffer.AsSpan(0, FileMagic.Length).SequenceEqual(FileMagic))
      {
         EndianConverter.Log(Framework.Messages.ajM() + part.Path + Framework.Messages.ajm());
         return;
      }

      // Every chunk needs at least a 16-byte header and an 8-byte footer, so fewer remaining bytes
      // end the scan.
      for (var offset = (long)FileMagic.Length; offset + 16 + 8 <= part.Size;)
      {
         var next = ReadChunkHeader(partIndex, offset);
         if (next < 0)
         {
            EndianConverter.Log(Framework.Messages.ajN() + offset + Framework.Messages.GE() + part.Path + Framework.Messages.ajn());
            // After a bad chunk, the search restarts one byte later so that a valid chunk further
            // on can still be found.
            next = FindNextChunk(partIndex, offset + 1);
            if (next < 0)
               break;
         }

         offset = next;
      }
   }

   /// <summary>
   /// Returns the offset just past a valid chunk, or -1. Layout: magic, then name length, data
   /// length and flags as big-endian uint32, then the name, the data, and a footer of magic plus
   /// the total chunk length. Example: a 5-byte name and 100 data bytes give 16 + 5 + 100 + 8 =
   /// 129.
   /// </summary>
   private long ReadChunkHeader(int partIndex, long offset)
   {
      var part = parts[partIndex];
      if (ReadPart(part, offset, headerBuffer, 0, 16) != 16 || !headerBuffer.AsSpan(0, 4).SequenceEqual(ChunkMagic))
         return -1;
      var nameLength = BinaryPrimitives.ReadUInt32BigEndian(headerBuffer.AsSpan(4));
      var dataLength = BinaryPrimitives.ReadUInt32BigEndian(headerBuffer.AsSpan(8));
      var flags = BinaryPrimitives.ReadUInt32BigEndian(headerBuffer.AsSpan(12));
      var chunkLength = 16L + nameLength + dataLength + 8;
      // The 64-byte name limit keeps the name inside headerBuffer. The size check keeps the footer
      // read inside the file.
      if (nameLength > 64 || offset + chunkLength > part.Size)
         return -1;
      if (ReadPart(part, offset + 16, headerBuffer, 16, (int)nameLength) != nameLength)
         return -1;
      var name = Encoding.ASCII.GetString(headerBuffer, 16, (int)nameLength).TrimEnd('\0');
      var footer = new byte[8];
      // The footer must repeat the exact chunk length, which rejects false magic matches inside
      // payload data.
      if (ReadPart(part, offset + chunkLength - 8, footer, 0, 8) != 8 ||
         !footer.AsSpan(0, 4).SequenceEqual(FooterMagic) ||
         BinaryPrimitives.ReadUInt32BigEndian(footer.AsSpan(4)) != chunkLength)
         return -1;
      if (name.Length > 0)
      {
         if (name.EndsWith(Framework.Messages.ajO(), StringComparison.Ordinal))
            hasRejectedEntry = true;
         var entry = new BlockEntry(partIndex, offset + 16 + nameLength, dataLength, flags);
         var blockIndex = PageNumber(name);
         if (blockIndex >= 0)
         {
            if (blockIndex < int.MaxValue)
            {
               while (blocks.Count <= blockIndex)
                  blocks.Add(null);
               // The first chunk seen for a block index or name is kept, and later duplicates are
               // ignored.
               blocks[(int)blockIndex] ??= entry;
            }
         } else
            namedEntries.TryAdd(name, entry);
      }

      return offset + chunkLength;
   }

   /// <summary>
   /// Scans in 4 MiB windows for the chunk magic and returns the first offset where a full chunk
   /// validates, or -1.
   /// </summary>
   private long FindNextChunk(int partIndex, long offset)
   {
      var part = parts[partIndex];
      var buffer = new byte[4194304];
      while (offset + 16 + 8 <= part.Size)
      {
         var read = ReadPart(part, offset, buffer, 0, buffer.Length);
         if (read < ChunkMagic.Length)
            break;
         for (var position = 0; position < read;)
         {
            var found = buffer.AsSpan(position, read - position).IndexOf(ChunkMagic);
            if (found < 0)
               break;
            var candidate = offset + position + found;
            if (ReadChunkHeader(partIndex, candidate) >= 0)
               return candidate;
            position = position + found + 1;
         }

         if (read < buffer.Length)
            break;
         // Steps back by the magic length minus one, so a magic sequence split across two windows
         // is still found.
         offset += read - (ChunkMagic.Length - 1);
      }

      return -1;
   }

   private long GetEntryFlags(string name, long fallback)
   {
      return namedEntries.TryGetValue(name, out var entry) ? entry.Flags : fallback;
   }

   /// <summary>
   /// Returns null if the entry is absent, larger than maxSize, or cannot be read in full.
   /// </summary>
   private byte[] ReadEntry(string name, int maxSize = 1048576)
   {
      if (!namedEntries.TryGetValue(name, out var entry) || entry.Size > maxSize)
         return null;
      var data = new byte[entry.Size];
      return ReadPart(parts[entry.PartIndex], entry.DataOffset, data, 0, data.Length) != data.Length ? null : data;
   }

   private long ReadEntryInt64(string name, long fallback)
   {
      var data = ReadEntry(name, 8);
      if (data == null || data.Length != 8)
         return fallback;
      // The first 4 bytes form the low 32 bits and the next 4 the high 32 bits, each big-endian.
      // Values above long.MaxValue yield the fallback.
      var value = BinaryPrimitives.ReadUInt32BigEndian(data) | ((ulong)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)) << 32);
      return value > long.MaxValue ? fallback : (long)value;
   }

   private string ReadEntryString(string name)
   {
      var data = ReadEntry(name, 65536);
      if (data == null)
         return Framework.Messages.aC();
      var end = Array.IndexOf(data, (byte)0);
      // Cuts at the first NUL, decodes as UTF-8 and trims.
      return Encoding.UTF8.GetString(data, 0, end >= 0 ? end : data.Length).Trim();
   }

   private string ReadEntryHex(string name, int length)
   {
      var data = ReadEntry(name, length);
      // The entry must be exactly the requested length. Otherwise the empty-string message is
      // returned.
      return data == null || data.Length != length
         ? Framework.Messages.aC()
         : Convert.ToHexStringLower(data);
   }

   private void LoadSegments(string path)
   {
      var extension = ReadEntryString(Framework.Messages.ajd());
      if (extension.Length != 3)
         extension = Framework.Messages.ajp();
      var blocksPerSegment = ReadEntryInt64(Framework.Messages.ajQ(), 0);
      // Zero means the segment size is unknown, so each segment then takes its file's real size
      // and scanning stops after the first file.
      var segmentSize = blocksPerSegment > 0 && blocksPerSegment <= long.MaxValue / blockSize
         ? blocksPerSegment * blockSize
         : 0;
      var basePath = Path.Combine(Path.GetDirectoryName(path) ?? Framework.Messages.aC(), Path.GetFileNameWithoutExtension(path));
      var totalLength = ReadEntryInt64(Framework.Messages.ajH(), -1);
      var position = 0L;
      for (var index = 0; index < 46656 && extension != null; extension = NextExtension(extension), index++)
      {
         var file = basePath + Framework.Messages.gx() + extension;
         var size = -1L;
         try
         {
            if (File.Exists(file))
               size = new FileInfo(file).Length;
         } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
         {
         }

         if (size < 0)
         {
            // A missing file ends the list unless the segment size and total length are known and
            // more data should follow. In that case its range is skipped, leaving a gap that
            // ReadSegmented zero-fills.
            if (segmentSize == 0 || totalLength < 0 || position + segmentSize >= totalLength)
               break;
            EndianConverter.Log(Framework.Messages.ajq() + file + Framework.Messages.ajR());
            position += segmentSize;
         } else
         {
            parts.Add(new ArchivePart(file, size));
            segments.Add((parts.Count - 1, position, segmentSize > 0 ? segmentSize : size));
            position += segmentSize > 0 ? segmentSize : size;
            if (segmentSize == 0)
               break;
         }

         if (totalLength >= 0 && position >= totalLength)
            break;
      }
   }

   private string BuildDescription()
   {
      var text = new StringBuilder();
      text.Append(Framework.Messages.ajs());
      if (isSegmented)
         text.Append(Framework.Messages.ajT()).Append(segments.Count).Append(Framework.Messages.ajt());
      else if (parts.Count > 1)
         text.Append(Framework.Messages.ajU()).Append(parts.Count).Append(Framework.Messages.aju());
      else
         text.Append(Framework.Messages.ajV());
      var tool = ReadEntryString(Framework.Messages.aAM());
      if (tool.Length > 0)
      {
         text.Append(Framework.Messages.ajv()).Append(tool);
         var version = ReadEntryString(Framework.Messages.ajW()).Trim('"');
         if (version.Length > 0)
            text.Append(Framework.Messages.ajw()).Append(version).Append(')');
      }

      // True when any block has bit 0 set and bits 4 to 7 equal to 2. Example: 0x21 matches, 0x31
      // does not.
      var hasFlaggedBlocks = blocks.Any(static entry => entry.HasValue && (entry.Value.Flags & 1) != 0 && (entry.Value.Flags & 0xF0) == 0x20);
      text.Append(hasFlaggedBlocks ? Framework.Messages.ajX() : Framework.Messages.gx());
      var lines = new List<string>();
      AddLine(Framework.Messages.ajx(), ReadEntryString(Framework.Messages.ajY()));
      AddLine(Framework.Messages.ajy(), ReadEntryString(Framework.Messages.ajZ()));
      AddLine(Framework.Messages.vw(), ReadEntryString(Framework.Messages.ajz()));
      AddLine(Framework.Messages.aKA(), ReadEntryString(Framework.Messages.aKa()));
      AddLine(Framework.Messages.aKB(), ReadEntryString(Framework.Messages.aKb()));
      AddLine(Framework.Messages.aKC(), ReadEntryString(Framework.Messages.aKc()));
      var shortHash = ReadEntryHex(Framework.Messages.aKD(), 16);
      AddLine(Framework.Messages.aKd(), shortHash);
      if (shortHash.Length == 0)
         AddLine(Framework.Messages.aKE(), ReadEntryHex(Framework.Messages.aKe(), 20));
      if (lines.Count > 0)
         text.Append(' ').Append(string.Join(Framework.Messages.aKF(), lines)).Append('.');
      // Segmented mode counts segment bytes missing from short files. Otherwise missing blocks
      // times blockSize, which can exceed the length when the last block is partial.
      var missing = isSegmented
         ? GetLength() - segments.Sum(segment => Math.Min(segment.Item3, parts[segment.Item1].Size))
         : missingBlockCount * blockSize;
      if (missing > 0)
      {
         // Truncated, so a share below 1% gives 0 and gets its own wording.
         var percent = (long)(missing * 100d / GetLength());
         var share = missing >= GetLength() ? Framework.Messages.aKG() : percent == 0 ? Framework.Messages.aKf() : percent + Framework.Messages.agy();
         text.Append(Framework.Messages.aKg()).Append(share).Append(Framework.Messages.aKH()).Append(isSegmented ? Framework.Messages.aKi() : parts.Count > 1 ? Framework.Messages.aKI() : Framework.Messages.aKh())
            .Append(Framework.Messages.aKJ());
      }

      var count = ReadEntryInt64(Framework.Messages.aKj(), 0);
      if (count > 0)
         text.Append(Framework.Messages.aKK()).Append(count).Append(Framework.Messages.aKk());
      return text.ToString();

      void AddLine(string label, string value)
      {
         if (value.Length > 0)
            lines.Add(label + Framework.Messages.BQ() + value);
      }
   }

   protected override void ReadBlock(int count)
   {
      // Nothing is read when the requested range already lies inside the current one.
      if (Cd >= Ce && Cd + count <= Ce + CF)
         return;
      Ce = BufferStartFor(CF);
      // Rounds down to a sector multiple, then clamps so the range neither passes the image length
      // nor starts below zero.
      Ce /= SectorSize();
      Ce *= SectorSize();
      Ce = Ce < 0 ? 0 : Ce + CF > GetLength() ? GetLength() - CF : Ce;
      Ce = Ce < 0 ? 0 : Ce;
      ReadData(Ce, CH, 0, CF);
   }

   private void ReadData(long position, byte[] buffer, int index, int count)
   {
      while (count > 0)
      {
         // Bytes past the image length are zero-filled rather than read.
         if (position >= GetLength())
         {
            Array.Clear(buffer, index, count);
            return;
         }

         int read;
         if (isSegmented)
            read = ReadSegmented(position, buffer, index, (int)Math.Min(count, GetLength() - position));
         else
         {
            var blockIndex = position / blockSize;
            var offsetInBlock = (int)(position % blockSize);
            // Never crosses a block boundary. Example: with 1 MiB blocks, position 1048570 and
            // count 20 copy 6 bytes from block 0, then the loop takes 14 from block 1.
            read = (int)Math.Min(Math.Min(count, blockSize - offsetInBlock), GetLength() - position);
            Array.Copy(GetBlock(blockIndex), offsetInBlock, buffer, index, read);
         }

         position += read;
         index += read;
         count -= read;
      }
   }

   private int ReadSegmented(long position, byte[] buffer, int index, int count)
   {
      // Picks the last segment starting at or before position. Reads are cut at the next segment's
      // start so one call never spans two segments.
      var segment = segments.FindLastIndex(item => item.Item2 <= position);
      var nextStart = segment + 1 < segments.Count
         ? segments[segment + 1].Item2
         : long.MaxValue;
      var length = (int)Math.Min(count, nextStart - position);
      var read = 0;
      if (segment >= 0 && position < segments[segment].Item2 + segments[segment].Item3)
      {
         length = (int)Math.Min(length, segments[segment].Item2 + segments[segment].Item3 - position);
         read = Math.Max(0, ReadPart(parts[segments[segment].Item1], position - segments[segment].Item2, buffer, index, length));
      }

      // Gaps, short files and failed reads are zero-filled. The full length is still returned so
      // that ReadData always advances.
      if (read < length)
         Array.Clear(buffer, index + read, length - read);
      return length;
   }

   /// <summary>
   /// Hits move to the front of cacheOrder. When full, the least recently used entry at the back is
   /// evicted and its buffer is refilled, saving an allocation.
   /// </summary>
   private byte[] GetBlock(long blockIndex)
   {
      if (cacheIndex.TryGetValue(blockIndex, out var node))
      {
         cacheOrder.Remove(node);
         cacheOrder.AddFirst(node);
         return node.Value.GetData;
      }

      byte[] data;
      if (cacheIndex.Count >= maxCachedBlocks)
      {
         var oldest = cacheOrder.Last;
         cacheOrder.RemoveLast();
         cacheIndex.Remove(oldest!.Value.GetOffset);
         data = oldest.Value.GetData;
      } else
         data = new byte[blockSize];

      var read = ReadPage(blockIndex, data);
      // Clears the tail, so a short ReadPage leaves no stale bytes from an evicted block.
      if (read < data.Length)
         Array.Clear(data, read, data.Length - read);
      cacheIndex[blockIndex] = cacheOrder.AddFirst(new CacheEntry(blockIndex, data));
      return data;
   }

   private void LogIoError(string message)
   {
      // Logs only the first 100 I/O errors, but keeps counting past that.
      if (ioErrorCount++ < 100)
         EndianConverter.Log(message);
   }

   private static int Inflate(byte[] source, int length, byte[] destination, out bool corrupt)
   {
      corrupt = false;
      // RFC 1950 header test: compression method 8 in the low nibble of the first byte, and the
      // two bytes read as a big-endian number divisible by 31. Example: 0x78 0x9C is 30876 = 31 ×
      // 996. Without such a header the data is inflated as raw deflate.
      var hasZlibHeader = length >= 2 && (source[0] & 0xf) == 8 && (((source[0] << 8) | source[1]) % 31) == 0;
      var total = 0;
      try
      {
         using var input = new MemoryStream(source, 0, length, false);
         using Stream decompressor = !hasZlibHeader ? new DeflateStream(input, CompressionMode.Decompress) : new ZLibStream(input, CompressionMode.Decompress);
         while (total < destination.Length)
         {
            var read = decompressor.Read(destination, total, destination.Length - total);
            if (read <= 0)
               break;
            total += read;
         }

         // When the destination fills, one more byte is tried. Output beyond the destination size
         // marks the data as corrupt.
         if (total == destination.Length)
         {
            Span<byte> extra = stackalloc byte[1];
            corrupt = decompressor.Read(extra) > 0;
         }
      } catch (InvalidDataException)
      {
         corrupt = true;
      }

      return total;
   }

   private int ReadPart(ArchivePart part, long offset, byte[] buffer, int index, int count)
   {
      try
      {
         if (part.OpenStream == null)
         {
            part.OpenStream = new FileStream(part.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            part.LastReadOffset = -1;
         }

         if (offset != part.LastReadOffset)
            part.OpenStream.Seek(offset, SeekOrigin.Begin);
         // Returns fewer bytes than asked only at end of file.
         var read = part.OpenStream.ReadAtLeast(buffer.AsSpan(index, count), count, false);
         part.LastReadOffset = offset + read;
         return read;
      } catch (IOException ex)
      {
         LogIoError(Framework.Messages.aKm() + part.Path + Framework.Messages.BQ() + ex.Message);
         // Resets the offset so the next read seeks again after an I/O error. The error is
         // reported to callers as 0 bytes read.
         part.LastReadOffset = -1;
         return 0;
      }
   }

   public override void CloseStream()
   {
      base.CloseStream();
      foreach (var part in parts)
      {
         // Nulls each stream so ReadPart would open it again if another read came.
         EndianConverter.DisposeQuietly(part.OpenStream);
         part.OpenStream = null;
      }
   }
}
