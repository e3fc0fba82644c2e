using System;
using ViewModels;

namespace App.Errors
{
    /// <summary>
    /// The base of the volumes that keep their files in clusters chained through a table (FAT and
    /// exFAT): the cluster table and the dates of their directory entries.
    /// </summary>
    public abstract class ZipDirectoryBase : VolumeBase
    {
        protected ZipDirectoryBase(DiskReader reader, long offset)
            : base(reader, offset)
        {
        }

        /// <summary>
        /// A DOS date and time: the date's bits are year since 1980 (7), month (4) and day (5); the
        /// time's are hours (5), minutes (6) and seconds / 2 (5); hundredths add up to 1.99 s. An
        /// invalid date gives DateTime.MinValue.
        /// </summary>
        public static DateTime ParseDosDateTime(ushort date, ushort time, int hundredths)
        {
            try
            {
                DateTime result = new DateTime(1980 + (date >> 9), (date >> 5) & 0xF, date & 0x1F, time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2);
                return result.AddMilliseconds(hundredths * 10);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>The table's value for a cluster: the next cluster of its chain, or a marker.</summary>
        public abstract long ReadLocalOffset(long cluster);

        /// <summary>The disk offset of a cluster.</summary>
        public abstract long ReadDataOffset(long cluster);

        /// <summary>An entry for data that starts at a cluster with no directory entry; with checkDirectory, a cluster that starts with dot entries makes a folder.</summary>
        public abstract FolderItem GetEntryAt(long cluster, bool checkDirectory = false);
    }
}
