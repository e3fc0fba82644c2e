using System.Collections.Generic;
using System.IO;
using App.Errors;
using Imaging;
using ViewModels;

namespace Compression
{
    /// <summary>
    /// The scan state in a file: how far the carving pass got on a disk, and the files it found.
    /// Loading it sets where the next scan of that disk starts and which files it begins with.
    /// </summary>
    public static class ExportBinaryService
    {
        private const int Signature = 0x53545331;

        private const int Version = 1;

        /// <summary>Where the next carving pass starts, once; the scan clears it.</summary>
        public static long? StartOffsetOverride;

        /// <summary>Files of a loaded state, that the next scan adds to its results, then clears.</summary>
        public static List<ViewModels.FileItem> PendingItems = new List<ViewModels.FileItem>();

        /// <summary>
        /// Writes the disk's identity, the length scanned so far, and the found files by format.
        /// The lists are read under the dictionary's lock, as the scan adds to them.
        /// </summary>
        public static void SaveState(string path, DiskReader disk, long length, ref Dictionary<FormatDescriptor, IList<ViewModels.FileItem>> items)
        {
            using FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            using BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Signature);
            writer.Write(Version);
            writer.Write(disk.DevicePath() ?? string.Empty);
            writer.Write(disk.GetLength());
            writer.Write(disk.SectorSize());
            writer.Write(length);
            lock (items)
            {
                writer.Write(items.Count);
                foreach (KeyValuePair<FormatDescriptor, IList<ViewModels.FileItem>> pair in items)
                {
                    writer.Write(pair.Key.Name());
                    writer.Write(pair.Value.Count);
                    foreach (ViewModels.FileItem item in pair.Value)
                    {
                        writer.Write(item.TotalBytes);
                        writer.Write(item.Size);
                        writer.Write(item.Caption ?? string.Empty);
                        writer.Write(item.ModifiedTicks);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a state written by SaveState for this disk. A file that is not a state, or a state of a
        /// disk of another size or sector size, throws InvalidDataException and changes nothing.
        /// Files of a format no handler has any more are left out.
        /// </summary>
        public static void LoadState(string path, DiskReader disk)
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            using BinaryReader reader = new BinaryReader(stream);
            if (stream.Length < 8 || reader.ReadInt32() != Signature || reader.ReadInt32() != Version)
            {
                throw new InvalidDataException(path);
            }
            reader.ReadString();
            long diskLength = reader.ReadInt64();
            int sectorSize = reader.ReadInt32();
            if (diskLength != disk.GetLength() || sectorSize != disk.SectorSize())
            {
                throw new InvalidDataException(path);
            }
            long length = reader.ReadInt64();

            Dictionary<string, FormatDescriptor> formats = new Dictionary<string, FormatDescriptor>();
            foreach (FormatHandler handler in FormatRegistry.Handlers())
            {
                foreach (FormatDescriptor descriptor in handler.Descriptors())
                {
                    formats.TryAdd(descriptor.Name(), descriptor);
                }
            }

            List<ViewModels.FileItem> found = new List<ViewModels.FileItem>();
            int formatCount = reader.ReadInt32();
            for (int i = 0; i < formatCount; i++)
            {
                formats.TryGetValue(reader.ReadString(), out FormatDescriptor format);
                int count = reader.ReadInt32();
                for (int j = 0; j < count; j++)
                {
                    long offset = reader.ReadInt64();
                    long size = reader.ReadInt64();
                    string caption = reader.ReadString();
                    long ticks = reader.ReadInt64();
                    if (format == null)
                    {
                        continue;
                    }
                    ViewModels.FileItem item = new ViewModels.FileItem(format, offset);
                    item.Size = size;
                    item.Caption = caption;
                    item.ModifiedTicks = ticks;
                    found.Add(item);
                }
            }

            StartOffsetOverride = length;
            PendingItems.Clear();
            PendingItems.AddRange(found);
        }
    }
}
