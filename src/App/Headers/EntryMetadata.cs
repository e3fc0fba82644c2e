/*
 * Plain holder of one entry's sizes, checksums, timestamps, flags and position; its only logic
 * tests one bit of Attributes.
 */
using System;

namespace App.Headers
{
    public class EntryMetadata
    {
        public long Size;

        /// <summary>
        /// Starts from a message string rather than null, so a name exists before one is assigned.
        /// </summary>
        public string Name = Framework.Messages.aC();

        public long PackedSize;

        public int Level;

        public int Crc;

        public byte Method;

        public long Offset;

        public long Checksum;

        public uint Attributes;

        public DateTime CreatedAt;

        public DateTime ModifiedAt;

        public DateTime AccessedAt;

        public long Length;

        public bool IsEncrypted;

        public bool IsDeleted;

        public bool HasExtendedFlag()
        {
            uint attributes = Attributes;
            // Masks the single bit 0x10000000; any other set bits still give false.
            return (attributes & 0x10000000) != 0;
        }

        public uint Version;

        public long Id;
        
    }
}
