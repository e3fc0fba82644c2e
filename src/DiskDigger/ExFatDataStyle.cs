/*
 * Two style codes; Contiguous, 0x3, includes Normal's bit 0x1.
 */
namespace DiskDigger
{
    public enum ExFatDataStyle
	{
		Normal = 0x1,
		Contiguous = 0x3
	}
}
