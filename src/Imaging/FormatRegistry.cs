using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DiskDigger.Formats;
using App.Errors;


namespace Imaging
{
    /// <summary>
    /// Description of FileFormats.
    /// </summary>
    public static class FormatRegistry
    {
        /// <summary>
        /// Must stay above the category lists. Static initialisers run in textual order, and
        /// CollectByCategory reads Handlers().
        /// </summary>
        private static readonly List<FormatHandler> handlers = CreateHandlers(); //获取所有文件格式解析器

        public static List<FormatHandler> Handlers()
        {
            return handlers;
        }

        /// <summary>
        /// The category lists are fixed when the class initialises. Handlers added later by
        /// RegisterHandler do not show up in them.
        /// </summary>
        private static readonly List<FormatDescriptor> pictureFormats = CollectByCategory(FormatType.Pictures);

        public static List<FormatDescriptor> PictureFormats()
        {
            return pictureFormats;
        }

        private static readonly List<FormatDescriptor> videoFormats = CollectByCategory(FormatType.Video);

        public static List<FormatDescriptor> VideoFormats()
        {
            return videoFormats;
        }

        private static readonly List<FormatDescriptor> audioFormats = CollectByCategory(FormatType.Audio);

        public static List<FormatDescriptor> AudioFormats()
        {
            return audioFormats;
        }

        private static readonly List<FormatDescriptor> documentFormats = CollectByCategory(FormatType.Documents);

        public static List<FormatDescriptor> DocumentFormats()
        {
            return documentFormats;
        }

        private static readonly List<FormatDescriptor> otherFormats = CollectByCategory(FormatType.Other);

        public static List<FormatDescriptor> OtherFormats()
        {
            return otherFormats;
        }

        /// <summary>
        /// Keeps handler order, and within each handler keeps descriptor order. A handler with
        /// several descriptors in one category adds each of them.
        /// </summary>
        private static List<FormatDescriptor> CollectByCategory(FormatType category)
        {
            List<FormatDescriptor> df = new List<FormatDescriptor>();
            foreach (FormatHandler fileFormat in Handlers())
            {
                foreach (FormatDescriptor fileExtension in fileFormat.Descriptors())
                {
                    if (fileExtension.Category() == category)
                    {
                        df.Add(fileExtension);
                    }
                }
            }

            return df;
        }

        /// <summary>
        /// This order is the order of Handlers() and of every category list built from it.
        /// </summary>
        private static List<FormatHandler> CreateHandlers()
        {
            List<FormatHandler> list = new List<FormatHandler>
            {
                new FileFormats.JpegImageFormat(),
                new FormatReaders.DF(),
                new FileFormats.GifHandler(),
                new FileFormats.BmpSignature(),
                new FormatReaders.Da(),
                new FileFormats.OleCompoundSignature(),
                new FormatReaders.ZipSignatureScanner(),
                new FormatReaders.RiffMediaReader(),
                new FileFormats.MidiCarver(),
                new FormatReaders.TiffImageCarver(),
                new FormatReaders.FujiRawFormat(),
                new FormatReaders.PhotoshopFormat(),
                new FormatReaders.PspFormat(),
                new FormatReaders.DE(),
                new FormatReaders.XmlSignatureScanner(),
                new FormatReaders.RtfDocumentReader(),
                new FormatReaders.WordPerfectFormat(),
                new FileFormats.AccessDatabaseCarver(),
                new FileFormats.FlvHandler(),
                new FileFormats.IconFormat(),
                new FileFormats.AsfFormat(),
                new FormatReaders.DA(),
                new FileFormats.Iso9660Format(),
                new FormatReaders.RarFormat(),
                new FormatReaders.OutlookFormat(),
                new FileFormats.SevenZipFormat(),
                new FileFormats.PeIconFormat(),
                new FormatReaders.StuffItReader(),
                new FormatReaders.SunRasterFormat(),
                new FormatReaders.ImageCollectionFormat(),
                new FileFormats.HtmlHandler(),
                new FileFormats.GzipHandler(),
                new FileFormats.DwgFormat(),
                new FileFormats.DxfFormat(),
                new FormatReaders.RealMediaReader(),
                new FileFormats.MatroskaFormat(),
                new FormatReaders.DB(),
                new FormatReaders.Db(),
                new FileFormats.CabinetSignature(),
                new FileFormats.ChmSignature(),
                new FormatReaders.SzddFormat(),
                new FileFormats.LegacyDocumentCarver(),
                new FileFormats.PalmDocumentCarver(),
                new FormatReaders.Dc(),
                new FileFormats.FlacFormat(),
                new FormatReaders.De(),
                new FileFormats.SunAudioFormat(),
                new FileFormats.IffFormat(),
                new FormatReaders.LegacyDocumentFormat(),
                new FileFormats.ArtImageFormat(),
                new FormatReaders.MetafileFormat(),
                new FormatReaders.RedVideoReader(),
                new FileFormats.MonkeysAudioFormat(),
                new FormatReaders.DC(),
                new FileFormats.AceFormat(),
                new FileFormats.JavaClassSignature(),
                new FormatReaders.FontFormat(),
                new FormatReaders.Df(),
                new FileFormats.DicomSignature(),
                new FormatReaders.Dd(),
                new FileFormats.ChunkedBlockFormat(),
                new FormatReaders.DD(),
                new FileFormats.ElfFormat(),
                new FileFormats.AmrFormat(),
                new FileFormats.BpgSignature(),
                new FormatReaders.VCardFormat(),
                new FileFormats.PictureChunkCarver(),
                new FormatReaders.SqliteFormat(),
                new FileFormats.CaffSignature(),
                new FileFormats.MarkerScanFormat(),
                new FileFormats.FlifHandler(),
                new FileFormats.EnCaseFormat(),
                new FormatReaders.TextHeaderReader(),
                new FormatReaders.LucamImageReader(),
                new FileFormats.FitsFormat(),
                new FileFormats.BlendFileSignature(),
                new FileFormats.DvdIfoFormat(),
                new FormatReaders.PostScriptFormat(),
                new FileFormats.BlockFileSignature(),
                new FileFormats.ThumbsCatalogFormat(),
                new FormatReaders.ContainerFormat(),
            };

            // The built-in signature database is added only when it yields at least one
            // descriptor.
            FileFormats.XmlSignatureDatabase database = new FileFormats.XmlSignatureDatabase(Framework.Messages.fQ());
            if (database.Descriptors().Count > 0)
            {
                list.Add(database);
            }

            return list;
        }

        /// <summary>
        /// Adds to the shared handler list only. The category lists are not rebuilt, and an empty
        /// database adds nothing.
        /// </summary>
        public static void RegisterHandler(byte[] data)
        {
            FileFormats.XmlSignatureDatabase database = new FileFormats.XmlSignatureDatabase(data);
            if (database.Descriptors().Count > 0)
            {
                Handlers().Add(database);
            }
        }

    }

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

        private readonly int priority;

        public readonly FormatHandler owner;

        public FormatType Category()
        {
            return this.category;
        }

        public string OutputExtension()
        {
            // With no explicit value set, this is built from the lower-cased Name(). Setting null
            // brings that fallback back.
            return this.outputExtension ?? Localizer.A(Framework.Messages.fq() + this.Name().ToLowerInvariant());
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

        public int Priority()
        {
            return this.priority;
        }

        /// <summary>
        /// Same as the full constructor with priority 0.
        /// </summary>
        public FormatDescriptor(FormatHandler handler, FormatType type, bool isHeaderLengthFixed, string defaultExtension, List<string> ext) :
            this(handler, type, isHeaderLengthFixed, defaultExtension, ext, 0)
        {
        }

        public bool IsEnabled = true;

        /// <summary>
        /// The third argument is stored as the streamable flag and the fourth as the description.
        /// ext must be non-null and hold at least one entry, or this throws.
        /// </summary>
        public FormatDescriptor(FormatHandler handler, FormatType type, bool isHeaderLengthFixed, string defaultExtension, List<string> ext, int priority)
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
            this.priority = priority;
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
                EndianConverter.D(Framework.Messages.fR() + extension + Framework.Messages.fr() + e.Message);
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
            return BuildOutputName(item, item.Filter.B() + Framework.Messages.fS());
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
                reader.B(item.TotalBytes);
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

                    reader.A(GetBuffer(), 0, count);
                    output.Write(GetBuffer(), 0, count);
                    remaining -= count;
                }
            }

            // Flushed after the lock is released.
            output.Flush();
        }
    }
}
