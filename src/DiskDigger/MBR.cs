using System.Windows.Forms;

namespace DiskDigger {
    // an MBR (Master Boot Record) is a boot sector with 4 16-byte partition records and a boot signature
    public class MBR_BootSector {
        public byte[] bootLoader;
        public MBR_Partition[] partitions;

        // constructor - parse Boot sector + partition records from a disk
        public MBR_BootSector(DiskReader disk) {
            // The 446-byte loader, four 16-byte records and the 2-byte signature together fill one
            // 512-byte sector.
            partitions = new MBR_Partition[4];

            // read boot sector (ignore)
            bootLoader = new byte[446];
            // No seek is done here, so the reader must already be at the start of the boot sector;
            // each read advances it.
            disk.ReadBytes(bootLoader, 0, 446);

            //  read partition records
            for (int i = 0; i < 4; i++)
                partitions[i] = new MBR_Partition(disk);

            // ignore boot signature
            disk.ReadUInt16();
        }
    }

    public class MBR_ExtendedPart {
        public MBR_Partition[] partitions;

        // constructor - parse 1st+2nd partition records from an extended partition
        public MBR_ExtendedPart(DiskReader disk, long startSector) {
            disk.SeekSector(startSector);

            // Only the first two of the four records are read, leaving the reader 32 bytes before
            // the signature when it reads the signature.
            partitions = new MBR_Partition[2];

            // read boot sector (ignore)
            byte[] bootLoader = new byte[446];
            disk.ReadBytes(bootLoader, 0, 446);

            //  read partition records
            for (int i = 0; i < 2; i++)
                partitions[i] = new MBR_Partition(disk);

            // ignore boot signature
            disk.ReadUInt16();
        }
    }

    public class MBR_Partition {
        public long startSector;

        // partition record fields
        public byte active;
        public byte beginHead;
        public byte beginSector;
        public byte beginCylinder;
        public byte partitionID;
        public byte endHead;
        public byte endSector;
        public byte endCylinder;
        public uint relSectors;
        public uint numSectors;

        // constructor
        public MBR_Partition(DiskReader disk) {
            // Field order matches the on-disk layout: eight single bytes plus two 4-byte values
            // make the 16-byte record.
            active = disk.ReadByte();
            beginHead = disk.ReadByte();
            beginSector = disk.ReadByte();
            beginCylinder = disk.ReadByte();
            partitionID = disk.ReadByte();
            endHead = disk.ReadByte();
            endSector = disk.ReadByte();
            endCylinder = disk.ReadByte();
            relSectors = disk.ReadUInt32();
            numSectors = disk.ReadUInt32();

            // The start is taken as-is from the record, with no base offset added.
            startSector = relSectors;
        }
    }
}
