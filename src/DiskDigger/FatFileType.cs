/*
 * Five entry kinds with implicit values, File being zero.
 */
namespace DiskDigger
{
    public enum FatFileType
    {
        File,
        Directory,
        VolumeLabel,
        LFN,
        Empty
    }
}
