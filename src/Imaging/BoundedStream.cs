using System;
using System.IO;

namespace Imaging
{
    /// <summary>
    /// An output stream that drops the first bytes written to it and passes the rest on. A volume
    /// that copies a file into it may call Skip for a run that falls wholly inside the dropped
    /// part, instead of reading that run from the disk.
    /// </summary>
    public class BoundedStream : Stream
    {
        private readonly Stream inner;
        private long remaining;
        private long position;

        public BoundedStream(Stream inner, long skipCount)
        {
            this.inner = inner;
            remaining = skipCount;
        }

        /// <summary>The bytes still to be dropped.</summary>
        public long Remaining()
        {
            return remaining;
        }

        /// <summary>Counts bytes as written and dropped without their data.</summary>
        public void Skip(long count)
        {
            long dropped = Math.Min(count, remaining);
            remaining -= dropped;
            position += dropped;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int dropped = (int)Math.Min(count, remaining);
            remaining -= dropped;
            position += count;
            if (count > dropped)
            {
                inner.Write(buffer, offset + dropped, count - dropped);
            }
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => position;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
