/*
 * Skips the two zlib header bytes without checking them and inflates the raw deflate data that
 * follows into destination. Disposing the DeflateStream also closes source.
 */
using System;
using System.IO;
using System.IO.Compression;
 
namespace Compression
{
    public class ZlibDecompressor
    {
        public static void DecompressStream(Stream source, Stream destination)
        {
            source.ReadByte();
            source.ReadByte();
 
            using var deflateStream = new DeflateStream(source, CompressionMode.Decompress);
            deflateStream.CopyTo(destination);
        }
    }
}
