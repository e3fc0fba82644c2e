/*
 * Three entry kinds with explicit values zero, one and two.
 */
namespace DiskDigger
{
    public enum ExFatEntryType
    {
        File = 0,
        Directory = 1,
        Empty = 2
    }
}
