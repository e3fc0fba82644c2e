using System;
using System.Collections.Generic;

namespace App.Errors
{
    /// <summary>
    /// A DOS partition table (MBR): a boot sector with four 16-byte partition records after its
    /// 446-byte loader, and the chain of extended boot records that an extended partition holds,
    /// each with one logical partition and a link to the next. Ported from the older version's
    /// MBR.cs (MBR_BootSector, MBR_ExtendedPart, MBR_Partition) and DiskReader.PopulatePartitions.
    /// </summary>
    public class PartitionTable
    {
        /// <summary>One 16-byte partition record.</summary>
        public class Entry
        {
            public byte Active;
            public byte BeginHead;
            public byte BeginSector;
            public byte BeginCylinder;
            public byte PartitionId;
            public byte EndHead;
            public byte EndSector;
            public byte EndCylinder;

            /// <summary>
            /// The first sector, relative to the table that holds the record; ReadAll makes a
            /// logical partition's absolute.
            /// </summary>
            public uint RelativeSectors;

            public uint SectorCount;

            public Entry(byte[] sector, int offset)
            {
                // Field order matches the on-disk layout: eight single bytes plus two 4-byte values
                // make the 16-byte record.
                Active = sector[offset];
                BeginHead = sector[offset + 1];
                BeginSector = sector[offset + 2];
                BeginCylinder = sector[offset + 3];
                PartitionId = sector[offset + 4];
                EndHead = sector[offset + 5];
                EndSector = sector[offset + 6];
                EndCylinder = sector[offset + 7];
                RelativeSectors = BitConverter.ToUInt32(sector, offset + 8);
                SectorCount = BitConverter.ToUInt32(sector, offset + 12);
            }

            /// <summary>CHS and LBA extended partitions, and Linux's extended type.</summary>
            public bool IsExtended()
            {
                return PartitionId == 0x05 || PartitionId == 0x0F || PartitionId == 0x85;
            }
        }

        /// <summary>The records of the table, four in a boot sector, the first two in an extended one.</summary>
        public readonly Entry[] Entries;

        /// <summary>Reads the table in the sector at the given sector number.</summary>
        public PartitionTable(DiskReader disk, long sector, int count)
        {
            int sectorSize = Math.Max(512, disk.SectorSize());
            byte[] data = new byte[sectorSize];
            lock (disk)
            {
                disk.Seek(sector * sectorSize);
                disk.Read(data, 0, data.Length);
            }

            Entries = new Entry[count];
            for (int i = 0; i < count; i++)
            {
                Entries[i] = new Entry(data, 446 + i * 16);
            }
        }

        /// <summary>
        /// The partitions the table lists: the primary ones, and for an
        /// extended partition the logical ones along its chain. A logical partition's start is
        /// relative to its own extended boot record, a link's to the start of the extended
        /// partition. The chain is cut after 100 steps, so a chain that points back on itself
        /// ends. Empty records are skipped.
        /// </summary>
        public static List<Entry> ReadAll(DiskReader disk)
        {
            var found = new List<Entry>();
            PartitionTable table = new PartitionTable(disk, 0, 4);
            foreach (Entry entry in table.Entries)
            {
                if (entry.RelativeSectors == 0)
                {
                    continue;
                }

                if (!entry.IsExtended())
                {
                    found.Add(entry);
                    continue;
                }

                long extendedStart = entry.RelativeSectors;
                long recordSector = extendedStart;
                for (int step = 0; step < 100; step++)
                {
                    PartitionTable extended = new PartitionTable(disk, recordSector, 2);
                    Entry logical = extended.Entries[0];
                    Entry link = extended.Entries[1];
                    if (logical.RelativeSectors != 0 && logical.SectorCount != 0)
                    {
                        logical.RelativeSectors = (uint)(recordSector + logical.RelativeSectors);
                        found.Add(logical);
                    }

                    if (link.RelativeSectors == 0 || !link.IsExtended())
                    {
                        break;
                    }
                    recordSector = extendedStart + link.RelativeSectors;
                }
            }
            return found;
        }
    }
}
