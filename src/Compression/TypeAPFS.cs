/*
 * Two fixed-layout records nested inside the volume superblock. Each decodes a slice of a byte
 * buffer at a given offset in its constructor and keeps no reference to the buffer. WritePrefixed
 * writes the decoded values under a label prefix chosen by the caller.
 */
using System;

namespace Compression {
    public class ModifiedBy {
        public string Name;
        public DateTime Timestamp;
        public ulong LastTransactionId;

        /// <summary>
        /// Reads 48 bytes: a 32-byte ASCII name passed through CleanText and trimmed, a 64-bit
        /// timestamp converted by ApfsVolume.ToDateTime, and a 64-bit transaction id.
        /// </summary>
        public ModifiedBy(byte[] data, int offset) {
            int pos = offset;
            this.Name = Imaging.EndianConverter.CleanText(System.Text.Encoding.ASCII.GetString(data, pos, 32)).Trim();
            pos += 32;
            this.Timestamp = (DateTime)ApfsRecovery.ApfsVolume.ToDateTime(Imaging.EndianConverter.FromLittleEndian((ulong)BitConverter.ToUInt64(data, pos)));
            pos += 8;
            this.LastTransactionId = Imaging.EndianConverter.FromLittleEndian((ulong)BitConverter.ToUInt64(data, pos));
            pos += 8;
        }

        /// <summary>
        /// Each label is the prefix followed by a Messages suffix, so distinct prefixes keep the
        /// labels of the nine records in a volume apart.
        /// </summary>
        public void WritePrefixed(string prefix, App.Errors.PropertyWriter writer) {
            writer.Add(prefix + Framework.Messages.jV(), Name);
            writer.Add(prefix + Framework.Messages.jv(), Timestamp.ToString());
            writer.Add(prefix + Framework.Messages.jW(), (long)LastTransactionId, true);
        }
    }

    public class WrappedCryptoState {
        public ushort MajorVersion;
        public ushort MinorVersion;
        public uint Flags;
        public uint PersistentClass;
        public uint OsVersion;
        public ushort KeyRevision;

        /// <summary>
        /// Reads 18 bytes: two 16-bit version numbers, three 32-bit words and a 16-bit key
        /// revision. Callers step over the record with their own stride.
        /// </summary>
        public WrappedCryptoState(byte[] data, int offset) {
            int pos = offset;
            this.MajorVersion = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, pos));
            pos += 2;
            this.MinorVersion = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, pos));
            pos += 2;
            this.Flags = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, pos));
            pos += 4;
            this.PersistentClass = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, pos));
            pos += 4;
            this.OsVersion = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, pos));
            pos += 4;
            this.KeyRevision = Imaging.EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, pos));
            pos += 2;
        }

        /// <summary>
        /// Writes all six values as longs, each labelled with the prefix plus a Messages suffix.
        /// </summary>
        public void WritePrefixed(string prefix, App.Errors.PropertyWriter writer) {
            writer.Add(prefix + Framework.Messages.jw(), (long)MajorVersion, true);
            writer.Add(prefix + Framework.Messages.jX(), (long)MinorVersion, true);
            writer.Add(prefix + Framework.Messages.jx(), (long)Flags, true);
            writer.Add(prefix + Framework.Messages.jY(), (long)PersistentClass, true);
            writer.Add(prefix + Framework.Messages.jy(), (long)OsVersion, true);
            writer.Add(prefix + Framework.Messages.jZ(), (long)KeyRevision, true);
        }
    }
}
