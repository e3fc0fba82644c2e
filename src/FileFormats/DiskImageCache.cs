using System;
using System.IO;
using App.Errors;

namespace FileFormats
{
    /// <summary>
    /// Disk source that serves all reads from one DiskReader and redirects a byte
    /// range to another DiskReader.
    /// </summary>
    public sealed class OverlayStream : DiskReader
    {
        /// <summary>
        /// Both wrapped readers are owned by the overlay: Flush and Close below pass through to
        /// each of them.
        /// </summary>
        private readonly DiskReader baseImage;
        private readonly DiskReader overrideImage;

        public OverlayStream(DiskReader baseImage, long overrideStart, DiskReader overrideImage)
            : base(new OverlayReader(baseImage, overrideStart, overrideImage), baseImage.DevicePath(), baseImage.SectorSize(), baseImage.GetLength())
        {
            this.baseImage = baseImage;
            this.overrideImage = overrideImage;
            this.SetFormatName(baseImage.FormatName());
        }

        public override void Flush()
        {
            base.Flush();
            this.baseImage.Flush();
            this.overrideImage.Flush();
        }

        public override void Close()
        {
            base.Close();
            this.baseImage.Close();
            this.overrideImage.Close();
        }

        private sealed class OverlayReader : ClientBase, IDisposable
        {
            private DiskReader overriddenImage;
            private long overrideStart;
            private DiskReader overridingImage;
            private readonly long overriddenEnd;

            public OverlayReader(DiskReader base_, long overrideStart, DiskReader overrideImage)
            {
                overriddenImage = base_;
                this.overrideStart = overrideStart;
                overridingImage = overrideImage;
                // The redirected window ends at the base source's GetLength() if the overriding source
                // would run past it. For example, start 100, overriding GetLength() 50 and base GetLength() 120
                // give an end of 120, not 150.
                overriddenEnd = Math.Min(this.overrideStart + overridingImage.GetLength(), overriddenImage.GetLength());
            }

            public int LastStatus => 0;

            public DiskInfo GetDiskInfo(string name, int index) => throw new NotSupportedException();
            public bool Open(string name) => true;
            public void Close() { }
            public void Dispose() { }

            public int Read(long offset, byte[] buffer, int length)
            {
                // Only bytes before the base source's GetLength() are filled, and the rest of the buffer
                // is zeroed. For example, base GetLength() 1000, offset 990 and length 32 give 10 filled
                // bytes and bytes 10..31 cleared. A negative difference clamps to 0, so the whole
                // buffer is cleared.
                int num = (int)Math.Clamp(overriddenImage.GetLength() - offset, 0L, length);
                Array.Clear(buffer, num, length - num);
                int i = 0;
                while (i < num)
                {
                    long num2 = offset + i;
                    bool flag = true;
                    if (num2 < overrideStart || num2 >= overriddenEnd)
                    {
                        flag = false;
                    }
                    // num3 is the next boundary (window end, window start or base GetLength()). Each pass
                    // therefore copies from a single source without crossing into the other.
                    long num3 = flag ? overriddenEnd : (num2 < overrideStart ? overrideStart : overriddenImage.GetLength());
                    int num4 = (int)Math.Min(num - i, num3 - num2);
                    DiskReader obj = flag ? this.overridingImage : this.overriddenImage;
                    // The Seek and Read calls form a pair. Locking the source object keeps other code
                    // locking the same reader from running between them.
                    lock (obj)
                    {
                        // Offsets inside the window are rebased so the overriding source is
                        // addressed from 0.
                        obj.Seek(flag ? num2 - this.overrideStart : num2);
                        obj.Read(buffer, i, num4);
                    }
                    i += num4;
                }
                return 0;
            }
        }
    }

    public class VolumeSource : DiskReader
    {
        public VolumeSource(string path, int number)
            : base((DriveInfo)null, path, new int?(number))
        {
            this.SetFormatName(Framework.Messages.Ol());
            this.SetDescription(Framework.Messages.Nm());
        }
    }
}
