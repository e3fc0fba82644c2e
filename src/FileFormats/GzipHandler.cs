/*
 * Recognizes gzip streams and classifies what they contain by decompressing the first few
 * kilobytes; when carving, it decompresses the whole member to measure its compressed length.
 * Identify runs header checks on the byte array and, when it has a reader, hands off to
 * DetectVariant, which picks one of six descriptors from the decompressed bytes. Recover inflates
 * from item.TotalBytes while keeping a running checksum and byte count of the output. It then
 * calls FindTrailer to pin the exact end by locating those two values as the 8-byte trailer.
 * Decode shows the start of the decompressed data as text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using DiskDigger.Formats;
using Imaging;
using App.Errors;
using FormatReaders;


namespace FileFormats
{
    public class GzipHandler : Imaging.FormatHandler // GZip Archives
    {
        public GzipHandler()
            : base()
        {
            // Other methods pick descriptors by index, so this order matters: 0 is the plain
            // fallback, 1 and 2 are chosen from strings in the content, 3 for the metafile check,
            // 4 for tar and 5 for the svgz case.
            Descriptors().Add(new Imaging.FormatDescriptor(this, FormatType.Other, false, Framework.Messages.kX(), new List<string> { Framework.Messages.Rh() }));
            Descriptors().Add(new Imaging.FormatDescriptor(this, FormatType.Other, true, Framework.Messages.LB(), new List<string> { Framework.Messages.RI() }));
            Descriptors().Add(new Imaging.FormatDescriptor(this, FormatType.Other, true, Framework.Messages.LB(), new List<string> { Framework.Messages.Ri() }));
            Descriptors().Add(new Imaging.FormatDescriptor(this, FormatType.Pictures, true, Framework.Messages.Lf(), new List<string> { Framework.Messages.RJ() }));
            Descriptors().Add(new Imaging.FormatDescriptor(this, FormatType.Other, false, Framework.Messages.kX(), new List<string> { Framework.Messages.Rj() }));
            Descriptors().Add(new Imaging.FormatDescriptor(this, FormatType.Other, true, Framework.Messages.Lf(), new List<string> { Framework.Messages.ou() }));
        }

        public override Imaging.FormatDescriptor Identify(byte[] bytes, DiskReader reader, long offset)
        {
            Imaging.FormatDescriptor result = null;
            // gzip header is 1f 8b then 08 (deflate) followed by flag
            if ((bytes[0] == 0x1f) && (bytes[1] == 0x8b) && (bytes[2] == 0x8))
            {
                // The header is rejected when both strings occur within the first 512 bytes at a
                // position above 0; a match at index 0 does not count.
                if (
                    EndianConverter.IndexOf(bytes, Framework.Messages.RK(), 0, 512) > 0 &&
                    EndianConverter.IndexOf(bytes, Framework.Messages.Rk(), 0, 512) > 0
                    )
                {
                    return null;
                }

                // xfl (deflate flags) are 0, 2 (maximum compression) or 4 (fastest) and compatible with deflate
                if (bytes[8] == 0 || bytes[8] == 2 || bytes[8] == 4)
                {
                    // compression_os is 0-13 or 255
                    if (bytes[9] <= 13 || bytes[9] == 255)
                    {
                        // Without a reader the payload can't be inspected, so the plain descriptor
                        // 0 is returned.
                        if (reader != null)
                            result = DetectVariant(reader, offset);
                        else
                            result = Descriptors()[0];
                    }
                }
            }
            return result;
        }

        public FormatDescriptor DetectVariant(DiskReader reader, long offset)
        {
            FormatDescriptor result = null;

            //here, we open the gzip to see what the file inside is
            try
            {
                int bytesRead = 0;

                SourceStream source = new SourceStream(reader, offset);
                using (var gzip = new System.IO.Compression.GZipStream(source,
                                                                    System.IO.Compression.CompressionMode.Decompress, true))
                {
                    // Use leaveOpen: true, to keep "source" mapping open
                    bytesRead = gzip.Read(FormatHandler.GetBuffer(), 0, 4096);
                }

                // A single Read may return fewer than 4096 bytes. If 512 bytes or fewer come out,
                // classification is skipped and the result falls back to descriptor 0.
                if (bytesRead > 512)
                {
                    if (FormatHandler.GetBuffer()[257] == 'u' //tar header?
                        && FormatHandler.GetBuffer()[258] == 's' && FormatHandler.GetBuffer()[259] == 't' && FormatHandler.GetBuffer()[260] == 'a' &&
                        FormatHandler.GetBuffer()[261] == 'r')
                    {
                        //uh-oh, this is a tar format
                        result = Descriptors()[4];
                    }
                    else if (FormatHandler.GetBuffer()[0] == 0x1 && FormatHandler.GetBuffer()[1] == 0x0 &&
                             FormatHandler.GetBuffer()[40] == 0x20 && FormatHandler.GetBuffer()[41] == 0x45 && FormatHandler.GetBuffer()[42] == 0x4D &&
                             FormatHandler.GetBuffer()[43] == 0x46)
                    {
                        //enhanced metafile
                        result = Descriptors()[3];
                    }
                    else
                    {
                        // The decompressed start is searched as ASCII text only when neither
                        // binary check matched. RL() takes precedence over Rl(), and the svgz test
                        // applies only if both are absent.
                        string s = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, bytesRead);

                        if (s.Contains(Framework.Messages.RL()))
                            result = Descriptors()[1];
                        else if (s.Contains(Framework.Messages.Rl()))
                            result = Descriptors()[2];
                        else
                        {
                            if (s.StartsWith(Framework.Messages.RM())) //is svgz
                                result = Descriptors()[5];
                            else
                                result = Descriptors()[0];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while inflating, such as data that isn't valid deflate, is logged
                // and ends in the fallback below.
                EndianConverter.Log(Framework.Messages.px() + Descriptors()[0].Name() + Framework.Messages.qb() + ex.Message);
            }

            //fallback to gzip
            if (result == null)
                result = Descriptors()[0];

            return result;
        }

        public override void Recover(DiskReader reader, ViewModels.FileItem item)
        {
            try
            {
                SourceStream source = new SourceStream(reader, item.TotalBytes); // offsets in virtual FS are relative to the file
                int bytesRead;
                bool firstBlock = true;
                //find the length of the gzip
                item.Size = 0;
                int readBufferSize = 4096;

                // Elapsed time is measured from here; the loop below stops after 20 seconds even
                // if data remains.
                long startTickCount = Environment.TickCount64;

                uint hash = 0;
                long totalRead = 0;

                using (var gzip = new System.IO.Compression.GZipStream(source, System.IO.Compression.CompressionMode.Decompress))
                {
                    do
                    {
                        bytesRead = gzip.Read(FormatHandler.GetBuffer(), 0, readBufferSize);

                        // hash and totalRead cover every decompressed byte, and these are the
                        // values searched for in the trailer; totalRead is cut to 32 bits when
                        // cast for that search.
                        hash = EndianConverter.Crc32(hash, FormatHandler.GetBuffer(), 0, bytesRead);
                        totalRead += bytesRead;

                        if (firstBlock && bytesRead > 512)
                        {
                            if (FormatHandler.GetBuffer()[257] == 'u' //tar header?
                                && FormatHandler.GetBuffer()[258] == 's' && FormatHandler.GetBuffer()[259] == 't' && FormatHandler.GetBuffer()[260] == 'a' &&
                                FormatHandler.GetBuffer()[261] == 'r')
                            {
                                //get the file name
                                string name = System.Text.Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, 100);
                                // The first 100 bytes of a tar header hold the entry name. It is
                                // cut at the first BN() match and used as the caption only if that
                                // match is past index 0 and something is left after the BX()
                                // replacement.
                                int nameEnd = name.IndexOf(Framework.Messages.BN());
                                if (nameEnd > 0 && nameEnd < name.Length)
                                {
                                    name = name.Substring(0, nameEnd).Replace(Framework.Messages.BX(), Framework.Messages.aC());
                                    if (name.Length > 0)
                                    {
                                        item.Caption = name; //为文件设定一个临时可读文件名
                                    }
                                }
                            }
                        }
                        firstBlock = false;
                        // The check runs after every chunk, so a cancelled item stops within one
                        // 4096-byte read.
                        if (item.Filter != null && item.Filter.IsEnabled == false) //this file was cancelled, exit
                        {
                            item.Size = 0; //if cancelled, keep no length, so the file won't appear in the export
                            return;
                        }
                    } while (
                    (Environment.TickCount64 - startTickCount <= 20 * 1000) && bytesRead > 0
                    ); //don't get caught in a loop - 20 second timeout

                    // On a timeout, when bytesRead is still above zero, this stream position is
                    // the size that is kept.
                    item.Size = source.Position;
                    // the decompressor may have read ahead; locate the gzip trailer to find the exact end

                    if (bytesRead == 0)
                    {
                        // The trailer is searched for only when the run reached the end of the
                        // output; if the 8 bytes aren't found, Size stays at the stream position.
                        // For example, a trailer found at offset 99,464 gives Size = 99,472.
                        long trailerOffset = FindTrailer(reader, item.TotalBytes, source.Position, hash, (uint)totalRead);
                        if (trailerOffset >= 0)
                        {
                            item.Size = trailerOffset + 8;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as corrupt deflate data leave the item with no size.
                item.Size = 0;
                EndianConverter.Log(Framework.Messages.px() + Descriptors()[0].Name() + Framework.Messages.qb() + ex.Message);
            }
        }

        // find the gzip trailer (checksum and input size) in the previous 64K
        private static long FindTrailer(DiskReader reader, long start, long position, uint checksum,
                              uint inputSize)
        {
            // Offsets here are relative to start. The window is the last 65,536 bytes before
            // position, or all of them if fewer were read; for example, position 100,000 gives
            // searchStart 34,464 and a 65,536-byte buffer.
            long searchStart = Math.Max(0, position - 65536);

            var input = new byte[position - searchStart];

            // fill buffer _outside_ critical section
            using (var virtualFS = new SourceStream(reader, start + searchStart, input.Length))
            {
                virtualFS.ReadExactly(input, 0, input.Length);
            }

            // The 8 bytes are the checksum followed by the size, each passed through
            // FromLittleEndian before BitConverter.GetBytes.
            byte[] trailer = new byte[2*sizeof (uint)];
            BitConverter.GetBytes(EndianConverter.FromLittleEndian(checksum)).CopyTo(trailer, 0);
            BitConverter.GetBytes(EndianConverter.FromLittleEndian(inputSize)).CopyTo(trailer, sizeof (uint));

            // now look for the 8 trailer bytes
            var index = EndianConverter.IndexOf(input, trailer, 0, 0);
            // The first match in the window wins, and its index plus searchStart is the trailer's
            // offset from start.
            if (index < 0)
            {
                return -1;
            }
            return(searchStart + index);
        }

        /// <summary>
        /// Decode inflates at most one 4096-byte read. text is set only if more than 256 bytes came
        /// out; otherwise it is left as passed in.
        /// </summary>
        public override void Decode(Stream stream, ref Image image, ref string text, ref LoadStatus status, PropertyWriter properties, bool preview)
        {
            image = null;
            status = LoadStatus.Text;

            try
            {
                int bytesRead = 0;
                using (var gzip = new System.IO.Compression.GZipStream(stream,
                                                                    System.IO.Compression.CompressionMode.Decompress,
                                                                    true))
                {
                    // Use leaveOpen: true, to keep the stream open
                    bytesRead = gzip.Read(FormatHandler.GetBuffer(), 0, 4096);
                }

                if (bytesRead > 256)
                {
                    text = Encoding.ASCII.GetString(FormatHandler.GetBuffer(), 0, bytesRead);
                }
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Framework.Messages.Rm() + Descriptors()[0].Name() + Framework.Messages.qb() + ex.Message);
            }
        }
    }
}
