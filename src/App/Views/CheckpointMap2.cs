/*
 * Parses a checkpoint map block and lists it as labelled properties. A flags word and an entry
 * count sit at offset + 32, followed by 40-byte CheckpointMapEntry records. The entries are parsed
 * only when all of them fit in the buffer, and EntriesLoaded records whether that happened.
 */
using System;
using App.Errors;
using Compression;
using Imaging;

namespace App.Views
{
    public class CheckpointMap2 : ObjectHeader
    {
        /// <summary>
        /// Stays false when the constructor's size check skipped parsing, and Entries is then null.
        /// </summary>
        public bool EntriesLoaded;

        public uint Flags6;

        public CheckpointMapEntry[] Entries;

        public CheckpointMap2(long position, byte[] data, int offset) : base(position, data, offset)
        {
            int cursor = offset + 32;
            Flags6 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            long count = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, cursor));
            cursor += 4;
            // The product is computed as a long so that a large count cannot overflow. For
            // example, count 3 at cursor 40 needs 160 bytes, so a 150-byte buffer returns here.
            if (count * 40L + cursor > data.Length)
            {
                return;
            }

            Entries = new CheckpointMapEntry[count];
            for (int index = 0; index < count; index++)
            {
                Entries[index] = new CheckpointMapEntry(data, cursor);
                cursor += 40;
            }

            EntriesLoaded = true;
        }

        public override void WriteFields(PropertyWriter writer)
        {
            base.WriteFields(writer);
            writer.Add(Framework.Messages.hp(), (long)Flags6, true);
            // When parsing was skipped only the flags are written. Otherwise six fields of each
            // entry are written under labels carrying the entry's index.
            if (Entries == null)
            {
                return;
            }

            for (int i = 0; i < Entries.Length; i++)
            {
                writer.Add(Framework.Messages.anM() + i.ToString() + Framework.Messages.anm(), (long)Entries[i].ObjectId, true);
                writer.Add(Framework.Messages.anM() + i.ToString() + Framework.Messages.anN(), (long)Entries[i].PhysicalAddress, true);
                writer.Add(Framework.Messages.anM() + i.ToString() + Framework.Messages.ann(), (long)Entries[i].FileSystemObjectId, true);
                writer.Add(Framework.Messages.anM() + i.ToString() + Framework.Messages.anO(), (long)Entries[i].Padding, true);
                writer.Add(Framework.Messages.anM() + i.ToString() + Framework.Messages.ano(), Entries[i].Type.ToString());
                writer.Add(Framework.Messages.anM() + i.ToString() + Framework.Messages.anP(), (long)Entries[i].Size, true);
            }
        }
    }
}
