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
                data[i] = (byte)(i % 251);
            }
            File.WriteAllBytes(image, data);
            DiskReader disk = DiskReader.A(image, 512, true, false);
            disk.N();
            Assert.Equal(data.Length, disk.GetLength());
            Assert.Equal(512, disk.SectorSize());

            // A read across the read buffer's end, then one past the end of the image.
            byte[] buffer = new byte[100000];
            disk.Seek(65000);
            disk.Read(buffer, 0, buffer.Length);
            Assert.Equal(data.AsSpan(65000, buffer.Length).ToArray(), buffer);
            disk.Seek(data.Length - 10);
            disk.Read(buffer, 0, 20);
            Assert.Equal(data.AsSpan(data.Length - 10, 10).ToArray(), buffer.AsSpan(0, 10).ToArray());
            Assert.Equal(new byte[10], buffer.AsSpan(10, 10).ToArray());
            disk.Close();
            File.Delete(image);
        }
    }
}
