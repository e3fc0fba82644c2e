/*
 * Holds the decoded fields of one 32-byte directory entry as plain public data: packed time and
 * date words, attributes, start cluster, deletion and contiguity flags and child entries.
 */
using System.Collections.Generic;

namespace DiskDigger
{
    public class ExFat_DirectoryEntry : RecoverableEntry
    {
        public static int ByteLength = 32;

        public ExFatEntryType EntryType = ExFatEntryType.Empty;
        public ushort createTime;
        public ushort createDate;
        public ushort modifyTime;
        public ushort modifyDate;
        public ushort accessTime;
        public ushort accessDate;
        public byte createCS; //10ms
        public byte modifyCS; //10ms
        public ushort Attributes;
        public uint startCluster;
        public bool dataContiguous = false;
        public bool Deleted = false;
        /// <summary>
        /// Never initialized here, so it stays null until some caller assigns a list.
        /// </summary>
        public List<ExFat_DirectoryEntry> children;
    }
}
