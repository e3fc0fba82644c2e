/*
 * Checks DiskReader in two setups: a file-backed image read at awkward offsets, and a ClientBase
 * whose reads fail from a set offset. For the failing client it checks that failed blocks come
 * back as zeros and are recorded as error ranges.
 */
using System;
using System.IO;
using App.Errors;
using Xunit;

namespace Security.Tests
{
    public class DiskReaderTests
    {
        [Fact]
        public void ReadsAnImageAtAnyOffset()
        {
            string image = Path.GetTempFileName();
            byte[] data = new byte[300000];
            for (int i = 0; i < data.Length; i++)
            {
                // The pattern repeats every 251 bytes. A read from the wrong offset therefore
                // fails the comparison, unless it is off by a multiple of 251.
                data[i] = (byte)(i % 251);
            }
            File.WriteAllBytes(image, data);
            DiskReader disk = DiskReader.Create(image, 512, true, false);
            disk.Open();
            Assert.Equal(data.Length, disk.GetLength());
            Assert.Equal(512, disk.SectorSize());

            // A read across the read buffer's end, then one past the end of the image.
            byte[] buffer = new byte[100000];
            disk.Seek(65000);
            disk.Read(buffer, 0, buffer.Length);
            Assert.Equal(data.AsSpan(65000, buffer.Length).ToArray(), buffer);
            // Seeking to 299,990 and reading 20 bytes yields 10 real bytes and then 10 zeros. The
            // buffer still holds earlier data, so those zeros must come from the reader.
            disk.Seek(data.Length - 10);
            disk.Read(buffer, 0, 20);
            Assert.Equal(data.AsSpan(data.Length - 10, 10).ToArray(), buffer.AsSpan(0, 10).ToArray());
            Assert.Equal(new byte[10], buffer.AsSpan(10, 10).ToArray());
            disk.Close();
            File.Delete(image);
        }

        [Fact]
        public void AnUnreadableBlockReadsAsZeroesAndIsCounted()
        {
            // With the read-error messages turned off nobody is asked: the block is passed over.
            AppSettings.UseCache = true;
            try
            {
                // Reads fail from 1 << 20 = 1,048,576 bytes on, inside a 4 << 20 = 4,194,304-byte
                // disk.
                var disk = new DiskReader(new FailingClient { BadFrom = 1 << 20 }, "failing", 512, 4 << 20);
                byte[] buffer = new byte[1024];
                disk.Seek(1000);
                disk.Read(buffer, 0, buffer.Length);
                // This read covers bytes 1000 to 2023, well below BadFrom, so the client's sevens
                // come through and nothing is recorded.
                Assert.Equal(7, buffer[0]);
                Assert.False(disk.HasRecoveredData());

                disk.Seek((1 << 20) + 1024);
                disk.Read(buffer, 0, buffer.Length);
                // The client filled the buffer with sevens but reported failure, so these zeros
                // come from DiskReader.
                Assert.Equal(new byte[buffer.Length], buffer);
                Assert.True(disk.HasRecoveredData());
                // The error range starts at the sought offset, 1,049,600.
                Assert.Equal((1 << 20) + 1024, disk.GetErrorRanges().Ranges[0].Start);
            }
            finally
            {
                AppSettings.UseCache = false;
            }
        }

        /// <summary>A disk whose reads fail from an offset on; the rest reads as sevens.</summary>
        private class FailingClient : ClientBase
        {
            public long BadFrom;
            public int LastStatus => 0;
            public DiskInfo GetDiskInfo(string path, int sectorSize) => new DiskInfo();
            public bool Open(string path) => true;
            public void Close() { }
            public void Dispose() { }

            public int Read(long offset, byte[] buffer, int count)
            {
                // The buffer is filled with sevens even when the read fails.
                Array.Fill(buffer, (byte)7, 0, count);
                // Any read that ends past BadFrom reports a nonzero status. For example, offset
                // 1,048,064 with count 1024 ends at 1,049,088, which is past 1,048,576.
                return offset + count > BadFrom ? 23 : 0;
            }
        }
    }
}
