/*
 * Three stages in order with implicit values zero, one, two.
 */
namespace DiskDigger
{
    public enum PartitionSearchStatus
    {
        Begin,
        Searching,
        End
    }
}
