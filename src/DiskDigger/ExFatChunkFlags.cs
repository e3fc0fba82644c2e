/*
 * Names two single-bit values, 0x40 and 0x80, usable as flags.
 */
namespace DiskDigger
{
    public enum ExFatChunkFlags
	{
		SubChunk = 0x40,
		Valid = 0x80,
	}
}
