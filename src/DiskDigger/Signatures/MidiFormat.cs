/*
 * Recognizes MIDI data from a four-byte signature plus a header-length byte, and sizes it by
 * walking the track chunks named in the header. Reads go straight to the device in order, so each
 * Read continues where the last one ended.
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
    public class MidiFormat : FileFormat
    {
        public MidiFormat()
        {
            this.GetDescriptors().Add(new FormatDescriptor(this, FormatType.Audio, true, StringTable.AudioCategory(), StringTable.MidiExtension()));
        }

        public override FormatDescriptor Detect(byte[] bytes, BlockDevice device, long position)
        {
            FormatDescriptor type = null;
            if (bytes[0] == 0x4D && bytes[1] == 0x54 && bytes[2] == 0x68 && bytes[3] == 0x64 && bytes[7] == 0x06)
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
            record.Size = 0;
            uint numberbytes;
            byte[] buffer = new byte[14];
            // The 14-byte header holds the big-endian track count at offset 10. Size starts at 14
            // and grows by 8 plus the length of each valid track. Two tracks of 100 and 50 bytes
            // give 14 + 108 + 58 = 180.
            device.Seek(record.Offset);
            device.Read(buffer, 0, 14);

            record.Size += buffer.Length;

            ushort trackCount = Log.FromBigEndian(BitConverter.ToUInt16(buffer, 10));

            for (int i = 0; i < trackCount; i++)
            {
                device.Read(buffer, 0, 8);
                // An unexpected chunk ID or a length over 16 MiB ends the walk, and size keeps
                // only the tracks already accepted.
                if (buffer[0] != 0x4D || buffer[1] != 0x54 || buffer[2] != 0x72 || buffer[3] != 0x6B)
                {
                    break;
                }
                numberbytes = Log.FromBigEndian(BitConverter.ToUInt32(buffer, 4));
                if (numberbytes > 16777216) //16 MB
                {
                    break;
                }

                //found a valid track, select the data so far
                record.Size += 8;
                record.Size += numberbytes;

                //seek to the next track
                device.Skip((long)numberbytes);
            }
        }
    }
}
