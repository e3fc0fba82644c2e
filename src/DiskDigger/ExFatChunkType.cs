/*
 * Chunk kind codes; Data (0x40) and Name (0x41) both have bit 0x40 set.
 */
namespace DiskDigger
{
    public enum ExFatChunkType
    {
        EOD = 0x00,
        Bitmap = 0x01,
        UpCase = 0x02,
        Label = 0x03,
        DirEnt = 0x05,
        Data = 0x40,
        Name = 0x41
    }
}
