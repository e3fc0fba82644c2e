/*
 * Builds the process-wide list of format handlers once and derives per-category descriptor lists
 * from it. All state is static readonly and filled by field initializers in declaration order, so
 * handlers exists before the category lists read it through Handlers(). The category lists are
 * computed once; RegisterHandler appends to the handler list afterwards without changing them.
 */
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
        /// This field must stay declared above the category fields. C# runs static field
        /// initializers in textual order, and CollectByCategory would otherwise find Handlers()
        /// returning null.
        /// </summary>
        private static readonly List<FormatHandler> handlers = CreateHandlers(); //获取所有文件格式解析器

        /// <summary>
        /// Returns the live list rather than a copy, so additions made by RegisterHandler are
        /// visible to every caller.
        /// </summary>
        public static List<FormatHandler> Handlers()
        {
            return handlers;
        }

        /// <summary>
        /// This list is a snapshot taken at type initialization. Descriptors from handlers added
        /// later by RegisterHandler never show up here or in the other four category lists.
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
        /// Walks the handlers in list order, and each handler's descriptors in their own order. A
        /// handler with several descriptors, such as GzipHandler with its six, can therefore place
        /// entries in more than one category list.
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
        /// Handlers() returns the handlers in the order written here.
        /// </summary>
        private static List<FormatHandler> CreateHandlers()
        {
            List<FormatHandler> list = new List<FormatHandler>
            {
                new FileFormats.JpegImageFormat(),
                new FormatReaders.PngFormat(),
                new FileFormats.GifHandler(),
                new FileFormats.BmpSignature(),
                new FormatReaders.Mp3Format(),
                new FileFormats.OleCompoundSignature(),
                new FormatReaders.ZipSignatureScanner(),
                new FormatReaders.RiffMediaReader(),
                new FileFormats.MidiCarver(),
                new FormatReaders.TiffImageCarver(),
                new FormatReaders.FujiRawFormat(),
                new FormatReaders.PhotoshopFormat(),
                new FormatReaders.PspFormat(),
                new FormatReaders.PdfFormat(),
                new FormatReaders.XmlSignatureScanner(),
                new FormatReaders.RtfDocumentReader(),
                new FormatReaders.WordPerfectFormat(),
                new FileFormats.AccessDatabaseCarver(),
                new FileFormats.FlvHandler(),
                new FileFormats.IconFormat(),
                new FileFormats.AsfFormat(),
                new FormatReaders.Mp4Format(),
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
                new FormatReaders.MpegPsFormat(),
                new FormatReaders.MpegTsFormat(),
                new FileFormats.CabinetSignature(),
                new FileFormats.ChmSignature(),
                new FormatReaders.SzddFormat(),
                new FileFormats.LegacyDocumentCarver(),
                new FileFormats.PalmDocumentCarver(),
                new FormatReaders.OggFormat(),
                new FileFormats.FlacFormat(),
                new FileFormats.SunAudioFormat(),
                new FileFormats.IffFormat(),
                new FormatReaders.LegacyDocumentFormat(),
                new FileFormats.ArtImageFormat(),
                new FormatReaders.MetafileFormat(),
                new FormatReaders.RedVideoReader(),
                new FileFormats.MonkeysAudioFormat(),
                new FormatReaders.OptimFrogFormat(),
                new FileFormats.AceFormat(),
                new FileFormats.JavaClassSignature(),
                new FormatReaders.FontFormat(),
                new FormatReaders.PnmFormat(),
                new FileFormats.DicomSignature(),
                new FormatReaders.PcxFormat(),
                new FileFormats.ChunkedBlockFormat(),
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

            // A signature database built from the fQ() value is appended last, and only when it
            // yields at least one descriptor.
            FileFormats.XmlSignatureDatabase database = new FileFormats.XmlSignatureDatabase(Framework.Messages.fQ());
            if (database.Descriptors().Count > 0)
            {
                list.Add(database);
            }

            return list;
        }

        /// <summary>
        /// The same rule applies at run time to a database given as raw bytes: it joins the handler
        /// list only if it has descriptors. Because the category snapshots are already built, its
        /// descriptors reach callers only through Handlers().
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
}
