using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using App.Views;
using FileFormats;
using Framework;
using Imaging;

namespace App.Errors
{
    /// <summary>
    /// A disk or disk image that volumes and formats read through: a position, a sector-aligned
    /// read buffer, and the back end (ClientBase) that fills it. Image readers derive from it and
    /// fill the buffer themselves.
    /// </summary>
    public partial class DiskReader
    {
        /// <summary>Hidden disks are listed too (page 1 option).</summary>
        public static bool Co;

        /// <summary>The read position.</summary>
        protected long Cd;

        /// <summary>The disk offset of the buffer's first byte; past any offset while empty.</summary>
        protected long Ce = long.MaxValue;

        /// <summary>The buffer's size.</summary>
        protected int CF = 65536;

        /// <summary>The buffer.</summary>
        protected byte[] CH;

        private readonly ClientBase client;
        private readonly string path;
        private int sectorSize;
        private long length;
        private long sectorCount;
        private string formatName = Messages.Empty();
        private string description = Messages.Empty();
        private string mediaType = Messages.Empty();
        private bool seekPenalty;
        private bool trimEnabled;

        /// <summary>
        /// A device or a raw file read through the native reader. A drive opens its volume; with no
        /// sector size it is taken from the device.
        /// </summary>
        public DiskReader(DriveInfo drive, string path, int? sectorSize)
            : this(new NativeDiskClient(), drive != null && EndianConverter.IsWindows ? @"\\.\" + drive.Name.TrimEnd('\\') : (drive != null ? drive.Name : path), sectorSize ?? 512, 0)
        {
            DiskInfo info = client.GetDiskInfo(this.path, sectorSize ?? 512);
            this.sectorSize = sectorSize ?? info.SectorSize;
            length = info.TotalSize;
            sectorCount = this.sectorSize > 0 ? length / this.sectorSize : 0;
            formatName = info.Description;
            mediaType = info.MediaType;
            seekPenalty = info.SeekPenalty;
            trimEnabled = info.TrimEnabled;
        }

        /// <summary>A file read by a derived class, which sets the length and fills the buffer.</summary>
        public DiskReader(string path, int sectorSize)
            : this(null, path, sectorSize, 0)
        {
        }

        public DiskReader(ClientBase client, string path, int sectorSize, long length)
        {
            this.client = client;
            this.path = path;
            this.sectorSize = sectorSize;
            this.length = length;
            this.sectorCount = sectorSize > 0 ? length / sectorSize : 0;
            CH = new byte[CF];
        }

        /// <summary>
        /// Opens an image file. The sector size is the one typed, or inferred from the name. The
        /// name's extension chooses the reader, whose own header check then accepts the file or
        /// throws; any other file is a raw image, unless it is a zip container. A VHD that its
        /// reader rejects is a fixed one: raw sectors followed by a footer.
        /// </summary>
        public static DiskReader Create(string path, int sectorSize, bool fromUser, bool sectorSizeTyped)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Evidence segments are numbered: .E01, .E02, ... (.L01 for logical evidence).
            if (extension.Length == 4 && (extension[1] == 'e' || extension[1] == 'l') && char.IsAsciiDigit(extension[2]) && char.IsAsciiDigit(extension[3]))
            {
                return new BlockCache(path, sectorSize);
            }
            // Version 2 segments are .Ex01 to .Ex99, then lettered from .ExAA (.Lx01 for logical
            // evidence).
            if (extension.Length == 5 && (extension[1] == 'e' || extension[1] == 'l') && extension[2] >= 'x' && extension[2] <= 'z'
                && (extension[2] == 'x' && char.IsAsciiDigit(extension[3]) && char.IsAsciiDigit(extension[4]) || char.IsAsciiLetter(extension[3]) && char.IsAsciiLetter(extension[4])))
            {
                return new EvfImageStream(path, sectorSize);
            }
            switch (extension)
            {
                case ".vhd":
                    try
                    {
                        return new ClusterMappedStream(path, sectorSize);
                    }
                    catch (ApplicationException e)
                    {
                        EndianConverter.Log(path + Messages.ErrorSeparator() + e.Message);
                        return new VolumeSource(path, sectorSize);
                    }
                case ".vhdx":
                    return new GuidImageStream(path, sectorSize, sectorSizeTyped);
                case ".vmdk":
                    return new DeflateImageStream(path, sectorSize);
                case ".vdi":
                    return new PackedReader(path, sectorSize);
                case ".qcow2":
                case ".qcow":
                    return new PackedArchive(path, sectorSize);
                case ".tap":
                    return new ArchiveReader(path, sectorSize);
                case ".aff":
                case ".afm":
                    return new SplitArchiveStream(path, sectorSize);
                default:
                    // Image parts in a zip container are told by the zip header they start with.
                    return StartsWithZipHeader(path) ? new ZipVolume(path, sectorSize) : new VolumeSource(path, sectorSize);
            }
        }

        /// <summary>A file that begins with a zip local file header.</summary>
        private static bool StartsWithZipHeader(string path)
        {
            byte[] header = new byte[4];
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return file.ReadAtLeast(header, 4, false) == 4 && BinaryPrimitives.ReadUInt32LittleEndian(header) == 0x04034B50;
            }
        }

        /// <summary>Opens the disk for reading; throws with the system's reason when it can't.</summary>
        public void Open()
        {
            if (!OpenFile())
            {
                int error = client?.LastStatus ?? 0;
                throw new IOException(Messages.CannotOpenDevice() + path + Messages.ErrorSeparator() + SystemInterop.GetLocalizedText(error));
            }
            Flush();
        }

        protected virtual bool OpenFile()
        {
            return client == null || client.Open(path);
        }

        public virtual void CloseStream()
        {
        }

        /// <summary>Drops what is buffered, so the next read goes to the disk.</summary>
        public virtual void Flush()
        {
            Ce = long.MaxValue;
        }

        public virtual void Close()
        {
            client?.Close();
            CloseStream();
            Flush();
        }

        public void Seek(long position)
        {
            Cd = position;
        }

        public long GetPosition()
        {
            return Cd;
        }

        /// <summary>
        /// Reads count bytes at the position and moves past them. Bytes past the end of the disk
        /// read as zeroes.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            int step = Math.Max(1, CF - Math.Max(1, sectorSize));
            while (done < count)
            {
                int chunk = Math.Min(count - done, step);
                ReadBlock(chunk);
                long at = Cd - Ce;
                if (at < 0 || at >= CF)
                {
                    // An image reader's buffer stops at the end of its disk.
                    Array.Clear(buffer, offset + done, chunk);
                }
                else
                {
                    // A reader that aligns the buffer to its own, larger sectors may hold fewer.
                    chunk = (int)Math.Min(chunk, CF - at);
                    Array.Copy(CH, at, buffer, offset + done, chunk);
                }
                Cd += chunk;
                done += chunk;
            }
            return done;
        }

        /// <summary>
        /// Where a buffer of size bytes that is to hold the position starts, before it is aligned
        /// to a sector: at the position, so that the bytes read next are buffered too.
        /// </summary>
        protected long BufferStartFor(int size)
        {
            return Cd;
        }

        /// <summary>
        /// Makes sure the count bytes at the position are in the buffer, filling it from the
        /// sector that holds the position.
        /// </summary>
        protected virtual void ReadBlock(int count)
        {
            if (Cd >= Ce && Cd + count <= Ce + CF)
            {
                return;
            }
            long start = BufferStartFor(CF);
            start = sectorSize > 0 ? start / sectorSize * sectorSize : start;
            Ce = long.MaxValue;
            int error;
            while ((error = client == null ? 0 : client.Read(start, CH, CF)) != 0)
            {
                EndianConverter.Log(Messages.CannotOpenDevice() + path + Messages.ErrorSeparator() + SystemInterop.GetLocalizedText(error));
                // The user chooses: Yes reads again, No passes over the block, which then reads
                // as zeroes and is counted among the unreadable ranges.
                if (!Compression.MessageDialog2.ShowMessage((Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow, this, error))
                {
                    Array.Clear(CH, 0, CF);
                    errorRanges.Add(start, CF);
                    System.Threading.Interlocked.Add(ref errorByteCount, CF);
                    break;
                }
            }
            Ce = start;
        }

        public int SectorSize()
        {
            return sectorSize;
        }

        public void SetSectorSize(int size)
        {
            sectorSize = size;
        }

        public long GetLength()
        {
            return length;
        }

        public void SetLength(long size)
        {
            length = size;
        }

        public long SectorCount()
        {
            return sectorCount;
        }

        public void SetSectorCount(long count)
        {
            sectorCount = count;
        }

        /// <summary>The kind of image, or a device's maker and model.</summary>
        public string FormatName()
        {
            return formatName;
        }

        public void SetFormatName(string name)
        {
            formatName = name;
        }

        public string GetDescription()
        {
            return description;
        }

        public void SetDescription(string text)
        {
            description = text;
        }

        /// <summary>The kind of medium (fixed, removable, ...), a key for the localizer.</summary>
        public string MediaType()
        {
            return mediaType;
        }

        /// <summary>The system's name for the device, which matches it to its volumes.</summary>
        public string DeviceName()
        {
            return path;
        }

        public string DevicePath()
        {
            return path;
        }

        /// <summary>The device discards deleted blocks (TRIM).</summary>
        public bool IsTrimEnabled()
        {
            return trimEnabled;
        }

        /// <summary>The device has a seek penalty, so it is not a solid-state disk.</summary>
        public bool HasSeekPenalty()
        {
            return seekPenalty;
        }
    }
}
