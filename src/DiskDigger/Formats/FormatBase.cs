/*
 * Common base for the per-format recognisers. Each subclass registers its FormatExtension entries,
 * detects its signature in a leading byte buffer, and may override preview, info and save. The
 * default Save copies a fixed byte count from a sector in 64 KiB chunks through a static buffer
 * that all formats share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace DiskDigger.Formats
{
    abstract public class FormatBase
    {

        virtual public List<FormatExtension> Extensions { get; protected set; }
        public int tempBytesLength = 65536;
        /// <summary>
        /// Per-instance 64 KiB scratch buffer that subclasses use for header reads.
        /// </summary>
        public byte[] tempBytes;
        /// <summary>
        /// Shared by every format. SaveFixed reads into it, so it must hold at least
        /// tempStaticBytesLength bytes before that method runs.
        /// </summary>
        public static byte[] tempStaticBytes;
        public static int tempStaticBytesLength = 65536;

        public FormatBase()
        {
            this.Extensions = new List<FormatExtension>();
            this.tempBytes = new byte[tempBytesLength];
        }

        public abstract FormatExtension DetectFormat(byte[] bytes);
        public abstract FormatExtension DetectFormat(byte[] bytes, DiskReader disk, long sector);

        public virtual void GetPreview(long sector, DiskReader disk, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {

        }

        public virtual void GetPreview(Stream stream, ref Image imagePreview, ref string textPreview, ref PreviewType previewType, ListViewDblBuf propertyList)
        {
        }

        /// <summary>
        /// gets file info
        /// </summary>
        public virtual void GetInfo(long sector, DiskReader disk, DigDeeperSearchResult s)
        {

        }

        public static void SaveFixed(long sector, DiskReader disk, Stream stream, long maxBytes)
        {
            //stream can be null

            lock (disk)
            {
                disk.SeekSector(sector);
                long i = maxBytes;
                int b;
                while (i > 0)
                {
                    // Clamping before the cast keeps a long above Int32.MaxValue from wrapping to
                    // a negative int. Each pass then reads at most 65,536 bytes, so 150,000 bytes
                    // go as 65,536, 65,536 and 18,928.
                    if (i >= Int32.MaxValue)
                    {
                        b = tempStaticBytesLength;
                    }
                    else
                    {
                        b = (int)i;
                    }
                    if (b > tempStaticBytesLength) b = tempStaticBytesLength;

                    disk.ReadBytes(tempStaticBytes, 0, b);
                    // With a null stream the bytes are still read from the disk, just discarded.
                    if (stream != null) stream.Write(tempStaticBytes, 0, b);
                    i -= b;
                }
            }
            // Runs even when maxBytes is zero or negative and nothing was copied.
            if (stream != null) stream.Flush();
        }

        public virtual void Save(long sector, DiskReader disk, Stream stream, long maxBytes, ref string suggestedFileName)
        {
            SaveFixed(sector, disk, stream, maxBytes);
        }
    }
}
