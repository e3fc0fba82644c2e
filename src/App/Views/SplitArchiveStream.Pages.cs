using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;

namespace App.Views;

/// <summary>
/// The page half of the reader: which named segments hold image pages, how a page is read and
/// decompressed, and how the raw segment files of a split image are numbered.
/// </summary>
public partial class SplitArchiveStream
{
   /// <summary>
   /// The page number a segment name carries ("page12", or "seg12" in the oldest images), or -1
   /// for any other segment.
   /// </summary>
   private static long PageNumber(string name)
   {
      foreach (var prefix in new[] { "page", "seg" })
         if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.Ordinal) &&
            long.TryParse(name.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return number;
      return -1;
   }

   /// <summary>
   /// Reads page pageIndex into buffer and returns the bytes it holds: stored pages as they are,
   /// compressed ones inflated, LZMA- or bzip2-decoded, zero pages as their count of zero bytes.
   /// A missing page gives 0.
   /// </summary>
   private int ReadPage(long pageIndex, byte[] buffer)
   {
      if (pageIndex < 0 || pageIndex >= blocks.Count || !blocks[(int)pageIndex].HasValue)
         return 0;
      var entry = blocks[(int)pageIndex].Value;
      var part = parts[entry.PartIndex];
      if ((entry.Flags & 1) == 0)
         return Math.Max(0, ReadPart(part, entry.DataOffset, buffer, 0, (int)Math.Min(entry.Size, buffer.Length)));

      var method = entry.Flags & 0xF0;
      if (method == 0x30)
      {
         // A page of zeroes stores only its length, big-endian.
         if (entry.Size < 4 || ReadPart(part, entry.DataOffset, headerBuffer, 0, 4) != 4)
            return 0;
         var zeroes = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(headerBuffer), (uint)buffer.Length);
         Array.Clear(buffer, 0, zeroes);
         return zeroes;
      }

      // Like the chunk readers, a compressed page may be at most 1.5 times the buffer plus 4096.
      if (entry.Size > buffer.Length + (buffer.Length >> 1) + 4096L)
      {
         LogIoError("Page " + pageIndex + " in " + part.Path + " is larger than a page can be");
         return 0;
      }

      if (scratchBuffer.Length < entry.Size)
         scratchBuffer = new byte[entry.Size];
      var stored = ReadPart(part, entry.DataOffset, scratchBuffer, 0, (int)entry.Size);
      bool corrupt;
      int read;
      switch (method)
      {
         case 0x00:
            read = Inflate(scratchBuffer, stored, buffer, out corrupt);
            break;
         case 0x10:
            var level = bzip2Decoder.Level;
            read = bzip2Decoder.Decompress(scratchBuffer, 0, stored, buffer, 0, buffer.Length);
            corrupt = bzip2Decoder.Level != level;
            break;
         case 0x20:
            read = lzmaDecoder.Decode(scratchBuffer, 0, stored, buffer, 0, buffer.Length, out corrupt);
            break;
         default:
            LogIoError("Page " + pageIndex + " in " + part.Path + " uses an unknown compression " + method);
            return 0;
      }

      if (corrupt)
         LogIoError("Page " + pageIndex + " in " + part.Path + " is damaged");
      return read;
   }

   /// <summary>
   /// The extension of the next raw segment file: three characters counted in base 36, digits
   /// before letters, in the letter case of the one given ("009" gives "00A", "00z" gives "010").
   /// Null after the last.
   /// </summary>
   private static string NextExtension(string extension)
   {
      var characters = extension.ToCharArray();
      var letter = extension.Any(char.IsAsciiLetterLower) ? 'a' : 'A';
      for (var index = characters.Length - 1; index >= 0; index--)
      {
         var c = characters[index];
         if (c == '9')
         {
            characters[index] = letter;
            return new string(characters);
         }

         if (char.ToUpperInvariant(c) != 'Z')
         {
            characters[index] = (char)(c + 1);
            return new string(characters);
         }

         characters[index] = '0';
      }

      return null;
   }
}
