namespace DiskDigger
{
    /// <summary>
    /// The file system (or kind of area) a volume holds.
    /// </summary>
    public enum PartitionType
    {
        Unknown,
        Fat12,
        Fat16,
        Fat32,
        exFAT,
        NTFS,
        ReFS,
        HPFS,
        HFS,
        HFSPlus,
        APFS,
        ext4,
        BTRFS,
        F2FS,
        Minix,
        ZFS,
        Xenix,
        Swap,
        ISO9660,
        Joliet,
        RedSea,
        CommodoreD64,
        BitLockerContainer,
        PickR83
    }
}
