/*
 * Recognizes LFP files from a four-byte signature and sizes them by walking their packets.
 * LoadImage offers no preview, and ExtractMetadata hands record.Size to SkipBoxes, which adds up
 * the packet sizes from the start of the record.
 */
using System;
using System.Drawing;
using System.IO;
using App.Cleanup;
using App.Text;
using Core;
using DiskDigger.Formats;
using Support;

namespace DiskDigger.Signatures
{
    public class LfpFormat : FileFormat
    {

        public LfpFormat()
        {
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Pictures, true, StringTable.ImageCategory(), StringTable.LfpName()));
        }

        public override FormatDescriptor Detect(byte[] bytes, BlockDevice device, long position)
        {
            FormatDescriptor type = null;
            if (bytes[0] == 0x89 && bytes[1] == 0x4c && bytes[2] == 0x46 && bytes[3] == 0x50)
            {
                type = this.GetDescriptors()[0];
            }
            return type;
        }

        public override void LoadImage(Stream stream, ref Image img, ref string imgCache, ref ContentKind kind, MetadataWriter detailsList, bool exitAfterFindingThumb)
        {
            img = null;
            kind = ContentKind.Icon;
        }

        public override void ExtractMetadata(BlockDevice device, FileRecord record)
        {
            using (OffsetStream lfpStream = new OffsetStream(device, record.Offset))
            {
                this.SkipBoxes(lfpStream, ref record.Size, null);
            }
        }

        /// <summary>
        /// Reads 16-byte packet headers until the stream ends or an unknown packet ID appears. size
        /// is rebuilt from 0 on each call. A trailing fragment shorter than 16 bytes makes
        /// ReadExactly throw, and that is not caught here.
        /// </summary>
        public void SkipBoxes(Stream stream, ref long size, MetadataWriter properties)
        {
            size = 0;
            while (stream.Position < stream.Length)
            {
                stream.ReadExactly(sharedBuffer, 0, 16);

                //read the packet's identifier
                string packetId = System.Text.Encoding.ASCII.GetString(sharedBuffer, 1, 3);

                //read the packet's length inside the stream
                uint length = Log.FromBigEndian(BitConverter.ToUInt32(sharedBuffer, 12));

                // The packet length is padded up to a multiple of 16. A data length of 100 gives
                // 80 + 100 = 180, and 100 % 16 = 4 adds 12, for 192.
                uint packetLength = 16 + 64 + length;
                if ((length % 16) > 0) packetLength += (16 - (length % 16));

                if (packetId.Equals(StringTable.LfpName()))
                {
                    //file header
                    size += 16;
                }
                else if (packetId.Equals(StringTable.LfpMetadataPacket()) || packetId.Equals(StringTable.LfpContentPacket()))
                {
                    //header or data packet, skip it and continue looking
                    size += 16;
                    // The stream is moved on only when the data length is non-zero. Size grows
                    // either way.
                    size += packetLength;
                    if (length > 0)
                    {
                        stream.Seek(packetLength, SeekOrigin.Current);
                    }
                }
                else
                {
                    //unknown packet
                    break;
                }
            }
        }
    }
}
