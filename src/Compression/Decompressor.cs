using System;
using System.IO;

namespace Compression
{
    /// <summary>
    /// The decoder for RedSea's compressed files. No package serves their compression, so this is a
    /// stand-in that reports it can't decode; RedSeaVolume.ExtractEntry then copies the raw bytes.
    /// </summary>
    public class Decompressor
    {
        /// <summary>Writes the decoded form of the first length bytes of data to the stream.</summary>
        public void Decompress(byte[] data, int length, Stream output)
        {
            throw new NotSupportedException(nameof(Decompressor));
        }
    }
}
