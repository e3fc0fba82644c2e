using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DiskDigger.Formats;
using App.Errors;


namespace Imaging
{
    /// <summary>
    /// Description of IndividualFileFormat.
    /// </summary>
    public class FormatDescriptor
    {
        /// <summary>
        /// 所支持的文件类型
        /// </summary>
        private readonly FormatType category;

        private string outputExtension;

        /// <summary>
        /// （主）文件扩展名
        /// </summary>
        private readonly string name;

        /// <summary>
        /// 文件扩展名集合
        /// </summary>
        private readonly List<string> extensions;

        /// <summary>
        /// 文件类型描述
        /// </summary>
        private readonly string description;

        private readonly bool isStreamable;

        private readonly int headerOffset;

        public readonly FormatHandler owner;

        public FormatType Category()
        {
            return this.category;
        }

        public string OutputExtension()
        {
            // With no explicit value set, this is built from the lower-cased Name(). Setting null
            // brings that fallback back.
            return this.outputExtension ?? Localizer.Translate(Framework.Messages.fq() + this.Name().ToLowerInvariant());
        }

        public void OutputExtension(string value)
        {
            this.outputExtension = value;
        }

        public string Name()
        {
            return this.name;
        }

        public List<string> Extensions()
        {
            return this.extensions;
        }

        public string Description()
        {
            return this.description;
        }

        public bool IsStreamable()
        {
            return this.isStreamable;
        }

        /// <summary>
        /// How far into the file its signature lies; the carving pass starts the item that far
        /// back.
        /// </summary>
        public int HeaderOffset()
        {
            return this.headerOffset;
        }

        /// <summary>
        /// Same as the full constructor with header offset 0.
        /// </summary>
        public FormatDescriptor(FormatHandler handler, FormatType type, bool isHeaderLengthFixed, string defaultExtension, List<string> ext) :
            this(handler, type, isHeaderLengthFixed, defaultExtension, ext, 0)
        {
        }

        /// <summary>
        /// Same as the list constructor with the one extension ext.
        /// </summary>
        public FormatDescriptor(FormatHandler handler, FormatType type, bool isHeaderLengthFixed, string defaultExtension, string ext) :
            this(handler, type, isHeaderLengthFixed, defaultExtension, new List<string> { ext }, 0)
        {
        }

        public bool IsEnabled = true;

        /// <summary>
        /// The third argument is stored as the streamable flag and the fourth as the description.
        /// ext must be non-null and hold at least one entry, or this throws.
        /// </summary>
        public FormatDescriptor(FormatHandler handler, FormatType type, bool isHeaderLengthFixed, string defaultExtension, List<string> ext, int headerOffset)
        {
            category = type;
            extensions = new List<string>();
            foreach (string xe in ext)
            {
                Extensions().Add((xe).ToLowerInvariant());
            }

            // Name keeps the caller's case, while Extensions() holds lower-cased copies.
            name = ext[0]; //the first item in the list is considered default
            description = defaultExtension;
            isStreamable = isHeaderLengthFixed;
            this.headerOffset = headerOffset;
            owner = handler;
        }
    }

    public abstract class FormatHandler
    {
        /// <summary>
        /// One 64 KiB buffer per thread, shared by every handler on that thread. Any call that uses
        /// it overwrites what an earlier call left there.
        /// </summary>
        [System.ThreadStaticAttribute]
        private static byte[] buffer;

        protected static byte[] GetBuffer()
        {
            // Created lazily because an initialiser on a ThreadStatic field would run only for the
            // first thread.
            return buffer ?? (buffer = new byte[65536]);
        }

        private readonly List<FormatDescriptor> descriptors = new List<FormatDescriptor>();

        public List<FormatDescriptor> Descriptors()
        {
            return this.descriptors;
        }

        public virtual bool SupportsPartial()
        {
            return false;
        }

        public abstract FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset);

        /// <summary>
        /// Returns null when nothing is decoded. Exceptions are logged and not rethrown.
        /// </summary>
        protected static Image LoadImageFromBytes(byte[] data, string extension)
        {
            try
            {
                int fileWidth, fileHeight;
                var pixels = MediaInterop.DecodeByExtension(data, extension, out fileWidth, out fileHeight);
                if (pixels != null)
                {
                    return ImageFactory.FromRawBits(pixels, fileWidth, fileHeight, PixelFormat.K);
                }
            }
            catch (Exception e)
            {
                EndianConverter.Log(Framework.Messages.fR() + extension + Framework.Messages.fr() + e.Message);
            }

            return null;
        }

        protected static void CopyRange(Stream stream, long offset, long length, Stream dest)
        {
            stream.Seek(offset, System.IO.SeekOrigin.Begin);
            // The copy buffer is at most 4 MiB and shrinks to the range size. For length 0 the
            // loop does not run.
            var copyBuffer = new byte[System.Math.Min(length, 4*1024*1024)];
            while (length > 0)
            {
                var bytesToRead = (int) System.Math.Min(copyBuffer.Length, length);
                // ReadExactly throws EndOfStreamException if the source ends before the range
                // does.
                stream.ReadExactly(copyBuffer, 0, bytesToRead);
                dest.Write(copyBuffer, 0, bytesToRead);
                length -= bytesToRead;
            }
        }

        public abstract void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview);

        public abstract void Recover(DiskReader reader, ViewModels.FileItem item);

        public virtual string GetOutputName(FileFormats.DiskViewModel item)
        {
            return BuildOutputName(item, item.Filter.OutputExtension() + Framework.Messages.fS());
        }

        /// <summary>
        /// A non-empty caption wins. Otherwise the name is the prefix plus the file's start offset.
        /// </summary>
        protected string BuildOutputName(FileFormats.DiskViewModel item, string prefix)
        {
            if (!String.IsNullOrEmpty(item.Caption))
            {
                return item.Caption;
            }

            return prefix + Framework.Messages.fs() + item.TotalBytes;
        }

        public static void WriteCarved(DiskReader reader, FileFormats.DiskViewModel item, Stream output, long length)
        {
            // The reader's lock is held for the whole copy so that no other thread using this
            // reader runs between these calls.
            lock (reader)
            {
                reader.Seek(item.TotalBytes);
                long remaining = length;
                while (remaining > 0)
                {
                    int count;
                    // Chunks never exceed 65536, the shared buffer's size. The 2 GiB test keeps
                    // the int cast from overflowing. For example, 100000 remaining is written as
                    // 65536 then 34464.
                    if (remaining >= 2 * 1024 * 1024 * 1024L)
                    {
                        count = 65536;
                    }
                    else
                    {
                        count = (int)remaining;
                    }

                    if (count > 65536)
                    {
                        count = 65536;
                    }

                    reader.Read(GetBuffer(), 0, count);
                    output.Write(GetBuffer(), 0, count);
                    remaining -= count;
                }
            }

            // Flushed after the lock is released.
            output.Flush();
        }
    }
}
