/*
 * Two flag bits, InUse 0x1 and Directory 0x2, combinable.
 */
namespace DiskDigger
{
    public enum NtfsMftFileFlags
    {
        InUse = 0x0001,
        Directory = 0x0002
    }
}
