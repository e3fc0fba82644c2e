using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Imaging;

namespace Compression
{
    /// <summary>An entry of a zip archive, by its path inside the archive.</summary>
    public sealed class ZipEntry
    {
        public readonly string Name;

        public readonly long UncompressedSize;

        public ZipEntry(string name, long uncompressedSize)
        {
            Name = name;
            UncompressedSize = uncompressedSize;
        }
    }

    /// <summary>
    /// A zip archive whose entries are read whole or at an offset, through System.IO.Compression.
    /// Close lets the file go; the next read opens it again.
    /// </summary>
    public sealed class ZipArchiveReader : IDisposable
    {
        public readonly string ArchivePath;

        private readonly Dictionary<string, ZipEntry> entries = new Dictionary<string, ZipEntry>(StringComparer.Ordinal);
        private ZipArchive archive;
        private string rootPrefix = "";
        private bool disposed;

        /// <summary>The entry last read at an offset, kept open so that reads further on go on from it.</summary>
        private ZipEntry openEntry;
        private Stream openStream;
        private long openPosition;

        private ZipArchiveReader(string path)
        {
            ArchivePath = path;
        }

        /// <summary>The name that entry paths are relative to; empty when unknown.</summary>
        public string RootPrefix => rootPrefix;

        /// <summary>Opens the archive and lists its entries, or gives null when it is not a zip archive.</summary>
        public static ZipArchiveReader Open(string path)
        {
            var reader = new ZipArchiveReader(path);
            try
            {
                reader.EnsureOpen();
                foreach (ZipArchiveEntry entry in reader.archive.Entries)
                {
                    reader.entries.TryAdd(entry.FullName, new ZipEntry(entry.FullName, entry.Length));
                }
                return reader;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
            {
                EndianConverter.Log(path + ": " + e.Message);
                reader.Dispose();
                return null;
            }
        }

        public void SetRootPrefix(string prefix)
        {
            rootPrefix = prefix ?? "";
        }

        /// <summary>The entry at this path inside the archive.</summary>
        public ZipEntry FindEntry(string path)
        {
            return entries.GetValueOrDefault(path);
        }

        /// <summary>
        /// The entry for a name: the name itself as a path, or, for a name under the root prefix,
        /// the rest of it.
        /// </summary>
        public ZipEntry FindEntryByPath(string name)
        {
            ZipEntry entry = FindEntry(name);
            if (entry == null && rootPrefix.Length > 0 && name.Length > rootPrefix.Length && name.StartsWith(rootPrefix, StringComparison.Ordinal))
            {
                entry = FindEntry(name.Substring(rootPrefix.Length).TrimStart('/'));
            }
            return entry;
        }

        /// <summary>The whole entry, or null when it is larger than maxSize or can't be read.</summary>
        public byte[] ReadEntryBytes(ZipEntry entry, int maxSize)
        {
            if (entry == null || entry.UncompressedSize > maxSize)
            {
                return null;
            }
            var data = new byte[entry.UncompressedSize];
            return ReadEntryData(entry, 0, data, 0, data.Length) == data.Length ? data : null;
        }

        /// <summary>
        /// Reads count bytes of the entry from offset on and gives the bytes read, fewer at its
        /// end, or -1 when the archive can't be read.
        /// </summary>
        public int ReadEntryData(ZipEntry entry, long offset, byte[] buffer, int index, int count)
        {
            try
            {
                if (openEntry != entry || openStream == null || offset < openPosition)
                {
                    CloseEntry();
                    EnsureOpen();
                    ZipArchiveEntry found = archive.GetEntry(entry.Name);
                    if (found == null)
                    {
                        return -1;
                    }
                    openStream = found.Open();
                    openEntry = entry;
                    openPosition = 0;
                }
                // Entry streams don't seek: the bytes before the offset are read and dropped.
                if (offset > openPosition)
                {
                    byte[] skip = new byte[(int)Math.Min(offset - openPosition, 65536)];
                    while (openPosition < offset)
                    {
                        int skipped = openStream.Read(skip, 0, (int)Math.Min(skip.Length, offset - openPosition));
                        if (skipped <= 0)
                        {
                            return 0;
                        }
                        openPosition += skipped;
                    }
                }
                int read = openStream.ReadAtLeast(buffer.AsSpan(index, count), count, false);
                openPosition += read;
                return read;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                EndianConverter.Log(ArchivePath + ": " + e.Message);
                CloseEntry();
                return -1;
            }
        }

        private void EnsureOpen()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (archive != null)
            {
                return;
            }
            var file = new FileStream(ArchivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                archive = new ZipArchive(file, ZipArchiveMode.Read, false);
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        private void CloseEntry()
        {
            EndianConverter.DisposeQuietly(openStream);
            openStream = null;
            openEntry = null;
        }

        /// <summary>Lets the file go; it is opened again by the next read.</summary>
        public void Close()
        {
            CloseEntry();
            archive?.Dispose();
            archive = null;
        }

        public void Dispose()
        {
            Close();
            disposed = true;
        }
    }
}
