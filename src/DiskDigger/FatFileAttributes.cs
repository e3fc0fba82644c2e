/*
 * Attribute values, each a distinct single bit, combinable with bitwise OR.
 */
namespace DiskDigger
{
    public enum FatFileAttributes
    {
        ReadOnly = 0x01,
        Hidden = 0x02,
        System = 0x04,
        VolumeLabel = 0x08,
        Directory = 0x10,
        Archive = 0x20
    }
}
