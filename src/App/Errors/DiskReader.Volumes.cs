using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace App.Errors
{
    public partial class DiskReader
    {
        /// <summary>The volumes found on the disk, filled by VolumeBase.FindVolumes.</summary>
        public List<VolumeBase> Volumes = new List<VolumeBase>();

        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        /// <summary>Set when the work reading the disk is to stop.</summary>
        public CancellationToken GetCancellationToken()
        {
            return cancellation.Token;
        }

        /// <summary>Copies count bytes from the position to the stream and moves past them.</summary>
        public void CopyTo(Stream stream, long count)
        {
            byte[] buffer = new byte[(int)Math.Min(Math.Max(count, 0), 1 << 20)];
            while (count > 0)
            {
                int chunk = (int)Math.Min(count, buffer.Length);
                Read(buffer, 0, chunk);
                stream.Write(buffer, 0, chunk);
                count -= chunk;
            }
        }
    }
}
