/*
 * Three flag bits: Compressed 0x0001, Encrypted 0x4000, Sparse 0x8000.
 */
namespace DiskDigger
{
    public enum NtfsAttributeFlags
    {
        Compressed = 0x0001,
        Encrypted = 0x4000,
        Sparse = 0x8000
    }
}
