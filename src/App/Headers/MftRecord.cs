/*
 * Decodes one attribute header from a byte buffer, bounded by end, into public fields, and
 * optionally echoes each decoded value to a PropertyWriter. Any bounds or consistency failure sets
 * IsValid false and returns at once, leaving later fields at their defaults. A resident record
 * copies its content bytes into Data. A non-resident record reads its VCN range, sizes and
 * compression unit, then decodes the packed run list into Runs through ParseRunList, which sets
 * RunListCorrupt instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Errors;
using Imaging;

namespace App.Headers
{
    internal class MftRecord
    {
        /// <summary>
        /// True only when a compression flag bit is set and the header's compression unit was in
        /// 1..15, which gave ClusterSize a nonzero value. Resident records always leave ClusterSize
        /// at 0.
        /// </summary>
        public bool HasClusterFlags()
        {
            return (this.Flags & AttributeFlags.CompressionMask) != 0 && ClusterSize > 0;
        }

        public MftRecord(byte[] buffer, int offset, int end, PropertyWriter writer = null)
        {
            // Clamping end keeps every later bounds test inside the buffer, even if the caller
            // passes a larger limit.
            end = Math.Min(end, buffer.Length);
            // Four bytes are needed just for the type field.
            if (offset < 0 || offset + 4 > end)
            {
                this.IsValid = false;
                return;
            }
            this.RecordType = (AttributeType)(int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, offset));
            // The End type terminates an attribute list; every other type needs the 24-byte common
            // header.
            if (this.RecordType == AttributeType.End || offset + 24 > end)
            {
                this.IsValid = false;
                return;
            }
            this.UsedSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, offset + 4));
            // UsedSize must cover at least the common header and fit in what remains before end,
            // because all later offsets are checked against it.
            if (this.UsedSize < 24U || (long)this.UsedSize > end - offset)
            {
                this.IsValid = false;
                return;
            }
            writer?.Add(Framework.Messages.AttributeHeading(), Framework.Messages.AttributeHeading());
            writer?.Add(Framework.Messages.TypeLabel(), this.RecordType.ToString(), (long)this.RecordType, true);
            byte nonResident = buffer[offset + 8];
            this.IsNonResident = nonResident != 0;
            byte nameLength = buffer[offset + 9];
            int nameOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 10));
            int flags = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 12));
            this.Flags = (AttributeFlags)flags;
            this.SequenceNumber = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 14));
            writer?.Add(Framework.Messages.LengthLabel(), (long)this.UsedSize, true);
            writer?.Add(Framework.Messages.NonResidentLabel(), (long)nonResident, true);
            writer?.Add(Framework.Messages.FlagsLabel(), (long)flags, true);
            writer?.Add(Framework.Messages.AttributeIdLabel(), (long)this.SequenceNumber, true);
            if (nameLength > 0)
            {
                // The name is UTF-16, two bytes per character, and must end inside the record: a
                // 4-character name at offset 64 needs a UsedSize of at least 72.
                if (nameOffset + 2 * nameLength > (long)this.UsedSize)
                {
                    this.IsValid = false;
                    return;
                }
                this.Name = Encoding.Unicode.GetString(buffer, offset + nameOffset, 2 * nameLength);
                // Any text after an embedded NUL is dropped.
                int terminator = this.Name.IndexOf('\0');
                if (terminator >= 0)
                {
                    this.Name = this.Name.Substring(0, terminator);
                }
                writer?.Add(Framework.Messages.NameLabel(), this.Name);
            }
            if (!this.IsNonResident)
            {
                uint contentLength = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, offset + 16));
                int contentOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 20));
                byte indexed = buffer[offset + 22];
                writer?.Add(Framework.Messages.ContentLengthLabel(), (long)contentLength, true);
                writer?.Add(Framework.Messages.ContentOffsetLabel(), (long)contentOffset, true);
                writer?.Add(Framework.Messages.IndexedLabel(), (long)indexed, true);
                // The test uses subtraction so a large contentLength cannot overflow the sum; the
                // content must lie entirely within UsedSize.
                if (contentOffset > (long)this.UsedSize || (long)contentLength > (long)this.UsedSize - contentOffset)
                {
                    this.IsValid = false;
                    return;
                }
                this.Data = new byte[(int)contentLength];
                this.DataOffset = offset + contentOffset;
                Array.Copy(buffer, (long)this.DataOffset, this.Data, 0L, (long)contentLength);
                this.InitializedSize = (long)contentLength;
                // Resident content has no separate allocation, so all three sizes equal its
                // length.
                this.RealSize = this.AllocatedSize = (long)contentLength;
                return;
            }
            // The non-resident header has fields up to offset 64, so shorter records are rejected.
            if (this.UsedSize < 64U)
            {
                this.IsValid = false;
                return;
            }
            this.StartVcn = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, offset + 16));
            this.LastVcn = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, offset + 24));
            int runListOffset = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 32));
            int compressionUnit = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(buffer, offset + 34));
            this.AllocatedSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, offset + 40));
            this.RealSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, offset + 48));
            this.InitializedSize = (long)EndianConverter.FromLittleEndian(BitConverter.ToUInt64(buffer, offset + 56));
            // A compression unit n in 1..15 gives 1 << n, so 4 gives 16. Zero or larger values
            // give 0, which HasClusterFlags reads as no compression.
            this.ClusterSize = (compressionUnit > 0 && compressionUnit < 16) ? (1 << compressionUnit) : 0;
            writer?.Add(Framework.Messages.StartVcnLabel(), this.StartVcn, true);
            writer?.Add(Framework.Messages.LastVcnLabel(), this.LastVcn, true);
            writer?.Add(Framework.Messages.RunListOffsetLabel(), (long)runListOffset, true);
            writer?.Add(Framework.Messages.CompressionUnitLabel(), (long)compressionUnit, true);
            writer?.Add(Framework.Messages.AllocatedSizeLabel(), this.AllocatedSize, true);
            writer?.Add(Framework.Messages.RealSizeLabel(), this.RealSize, true);
            writer?.Add(Framework.Messages.InitializedSizeLabel(), this.InitializedSize, true);
            // These fields come from unsigned 64-bit values, so a negative result means the top
            // bit was set, and such a record is rejected.
            if (this.StartVcn < 0L || this.RealSize < 0L || this.AllocatedSize < 0L)
            {
                this.IsValid = false;
                return;
            }
            // The run list must start after the 64-byte non-resident header and inside the record.
            if (runListOffset < 64 || runListOffset >= (long)this.UsedSize)
            {
                this.IsValid = false;
                return;
            }
            // The run list may reach the end of the record; ParseRunList stops earlier at a zero
            // header byte.
            this.Runs = this.ParseRunList(buffer, offset + runListOffset, offset + (int)this.UsedSize, writer);
        }

        /// <summary>
        /// Each run starts with a header byte: its low nibble gives the byte count of the run
        /// length, and its high nibble the byte count of a signed little-endian cluster delta from
        /// the previous run. For example, header 0x21 followed by 0x10, 0x00, 0x01 gives a
        /// 16-cluster run at the previous cluster + 256. Runs decoded before a corruption are kept
        /// and returned.
        /// </summary>
        private List<DataRun> ParseRunList(byte[] buffer, int position, int end, PropertyWriter writer)
        {
            List<DataRun> runs = new List<DataRun>();
            // Running absolute cluster: each delta is added to it, and sparse runs leave it
            // unchanged.
            long cluster = 0L;
            while (position < end)
            {
                int header = buffer[position++];
                if (header == 0)
                {
                    break;
                }
                int lengthSize = header & 15;
                int offsetSize = header >> 4;
                // Rejects a zero-length field, fields wider than a long and fields running past
                // end, and marks the run list corrupt.
                if (lengthSize == 0 || lengthSize > 8 || offsetSize > 8 || position + lengthSize + offsetSize > end)
                {
                    this.RunListCorrupt = true;
                    break;
                }
                long runLength = 0L;
                for (int i = 0; i < lengthSize; i++)
                {
                    runLength |= (long)buffer[position++] << 8 * i;
                }
                // A zero length, or an eight-byte length with the top bit set, is treated as
                // corruption.
                if (runLength <= 0L)
                {
                    this.RunListCorrupt = true;
                    break;
                }
                DataRun run = new DataRun
                {
                    Length = runLength
                };
                if (offsetSize == 0)
                {
                    // No offset bytes means a sparse run with no clusters on disk, marked by an
                    // Lcn of -1.
                    run.Lcn = -1L;
                }
                else
                {
                    long delta = 0L;
                    for (int j = 0; j < offsetSize; j++)
                    {
                        delta |= (long)buffer[position++] << 8 * j;
                    }
                    // Sign-extends deltas shorter than eight bytes: a single byte 0xF0 becomes
                    // -16, which moves back 16 clusters.
                    if (offsetSize < 8 && (delta & 1L << offsetSize * 8 - 1) != 0L)
                    {
                        delta |= -1L << offsetSize * 8;
                    }
                    cluster += delta;
                    // A delta that moves before cluster 0 is treated as corruption.
                    if (cluster < 0L)
                    {
                        this.RunListCorrupt = true;
                        break;
                    }
                    run.Lcn = cluster;
                }
                runs.Add(run);
                writer?.Add(Framework.Messages.RunOffsetLabel(), run.Lcn, true);
                writer?.Add(Framework.Messages.RunLengthLabel(), run.Length, true);
            }
            return runs;
        }

        public bool IsValid = true;

        public AttributeType RecordType;

        public int SequenceNumber;

        public uint UsedSize;

        public bool IsNonResident;

        public string Name = Framework.Messages.EmptyText();

        /// <summary>
        /// Absolute index into the source buffer where resident content begins, not an offset
        /// within the record.
        /// </summary>
        public int DataOffset;

        /// <summary>
        /// Left null for resident records and for records rejected before the run list is parsed.
        /// </summary>
        public List<DataRun> Runs;

        public bool RunListCorrupt;

        public long LastVcn;

        public long AllocatedSize;

        public long StartVcn;

        public AttributeFlags Flags;

        public long RealSize;

        public long InitializedSize;

        public byte[] Data;

        public int ClusterSize;

        public long PendingBytes;
    }
}
