/*
 * Recognizes plain-text and RTF data from their first bytes and works out where each one ends on
 * the device. TextSignatureHandler takes the length as the run of printable ASCII and common
 * control characters in the first 32768 bytes. RtfHandler instead counts balanced braces block by
 * block. Their ExtractInfo methods put the file's decoded text in fileExtension and set a text or
 * document kind.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using App.Cleanup;
using App.Text;
using Core;
using Support;
using FormatType = DiskDigger.Formats.FormatType;

namespace DiskDigger.Signatures
{
    public class TextSignatureHandler : FileFormat
    {
        public TextSignatureHandler()
        {
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.GetString866(), StringTable.GetString1814()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.GetString866(), [StringTable.GetString1815(), StringTable.GetString1816()]));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.GetString866(), StringTable.GetString1817()));
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Other, true, StringTable.GetString866(), StringTable.GetString1818()));
        }

        /// <summary>
        /// Two entry patterns are accepted. The first is five dashes followed by 64 bytes from
        /// offset 5 that start with one of three prefixes (descriptors 0 to 2), which needs at
        /// least 69 bytes. The second is six fixed letters, a line break at offset 6, and two
        /// required substrings within the first 64 bytes (descriptor 3).
        /// </summary>
        public override FormatDescriptor? MatchSignature(byte[] bytes, BlockDevice dr, long batchSize)
        {
            FormatDescriptor? result = null;

            if (bytes[0] == '-' && bytes[1] == '-' && bytes[2] == '-' && bytes[3] == '-' && bytes[4] == '-')
            {
                string type = Encoding.ASCII.GetString(bytes, 5, 64);
                if (type.StartsWith(StringTable.GetString1819(), StringComparison.InvariantCulture))
                {
                    result = SupportedFormats()[0];
                }
                else if (type.StartsWith(StringTable.GetString1820(), StringComparison.InvariantCulture))
                {
                    result = SupportedFormats()[1];
                }
                else if (type.StartsWith(StringTable.GetString1821(), StringComparison.InvariantCulture))
                {
                    result = SupportedFormats()[2];
                }
            }
            else if (bytes[0] == 'c' && bytes[1] == 'l' && bytes[2] == 'i' && bytes[3] == 'e' && bytes[4] == 'n' && bytes[5] == 't')
            {
                if (bytes[6] == '\n' || bytes[6] == '\r')
                {
                    string quarantineType = Encoding.ASCII.GetString(bytes, 0, 64);
                    if (quarantineType.Contains(StringTable.GetString1822()) && quarantineType.Contains(StringTable.GetString1823()))
                    {
                        result = SupportedFormats()[3];
                    }
                }
            }
            return result;
        }

        public override void ExtractInfo(Stream stream, ref Image? preview, ref string fileExtension, ref ContentKind formatType, MetadataWriter propertyList, bool scanEverything)
        {
            preview = null;
            formatType = ContentKind.Text2;

            // A stream under 16 bytes keeps the text kind but leaves fileExtension as passed in.
            if (stream.Length < 16)
            {
                return;
            }

            // Reads at most 32768 bytes, but GetTextLength always scans up to 32768 positions, so
            // its result is clamped to the stream length before decoding.
            stream.ReadExactly(sharedBuffer, 0, Math.Min(32768, (int)stream.Length));
            long pos = 0;
            GetTextLength(sharedBuffer, ref pos);
            pos = Math.Min(pos, stream.Length);

            fileExtension = Encoding.ASCII.GetString(sharedBuffer, 0, (int)pos);
        }

        public override void ReadSize(BlockDevice dr, FileRecord refFrr)
        {
            dr.Seek(refFrr.StartPosition);
            dr.ReadExactly(sharedBuffer, 0, 32768);
            GetTextLength(sharedBuffer, ref refFrr.Length);
        }

        /// <summary>
        /// Counts the leading bytes that are 32 to 127, tab, line feed, form feed or carriage
        /// return, stopping at the first other byte or at 32768; 100 text bytes followed by a zero
        /// byte give 100. r must hold at least 32768 bytes.
        /// </summary>
        private static void GetTextLength(byte[] r, ref long s)
        {
            int pos = 0;
            while (pos < 32768)
            {
                if ((r[pos] >= ' ' && r[pos] < 128) || r[pos] == '\t' || r[pos] == '\n' || r[pos] == '\f' || r[pos] == '\r')
                {
                    pos++;
                    continue;
                }

                break;
            }

            s = pos;
        }
    }

    public class RtfHandler : FileFormat
    {
        public RtfHandler()
        {
            SupportedFormats().Add(new FormatDescriptor(this, FormatType.Documents, true, StringTable.GetString866(), StringTable.GetString1824()));
        }

        public override FormatDescriptor? MatchSignature(byte[] bytes, BlockDevice dr, long batchSize)
        {
            FormatDescriptor? result = null;

            if (bytes[0] == '{' && bytes[1] == '\\' && bytes[2] == 'r' && bytes[3] == 't' && bytes[4] == 'f')
            {
                result = SupportedFormats()[0];
            }
            return result;
        }

        public override void ExtractInfo(Stream stream, ref Image? preview, ref string fileExtension, ref ContentKind formatType, MetadataWriter propertyList, bool scanEverything)
        {
            formatType = ContentKind.Document;
            StreamReader r = new StreamReader(stream);
            fileExtension = r.ReadToEnd();
        }

        /// <summary>
        /// Tracks brace depth across 2048-byte reads, ignoring a brace right after a backslash;
        /// buffer0 carries the last byte over, so an escape split across two reads is still seen.
        /// Length grows by the bytes examined and ends just after the brace that brings depth back
        /// to 0: {\rtf1 {a}} gives 11. For data that passed MatchSignature the first byte opens a
        /// brace, so depth returns to 0 only at its match. If it never does, the length reaches
        /// 8192 blocks of 2048, or 16777216 bytes.
        /// </summary>
        public override void ReadSize(BlockDevice dr, FileRecord refFrr)
        {
            refFrr.Length = 0;
            dr.Seek(refFrr.StartPosition);
            const int max = 2048;
            int scopePos = 0;
            byte buffer0 = 0;
            for (int j = 0; j < 8192; j++)//max 16mb
            {
                dr.ReadExactly(sharedBuffer, 0, max);
                int i = 0;
                bool found = false;
                while (i < max)
                {
                    if (sharedBuffer[i] == '{' && buffer0 != '\\')
                    {
                        scopePos++;
                    }

                    if (sharedBuffer[i] == '}' && buffer0 != '\\')
                    {
                        scopePos--;
                    }

                    buffer0 = sharedBuffer[i];
                    i++;
                    if (scopePos <= 0)
                    {
                        found = true;
                        break;
                    }
                }

                refFrr.Length += i;

                if (found)
                {
                    break;
                }
            }
        }
    }
}
