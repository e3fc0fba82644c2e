/*
 * Attribute type codes in steps of 0x10 up to 0x100, with End as -1.
 */
namespace DiskDigger
{
    public enum NtfsAttributeType
	{
		StandardInformation	= 0x10,
		AttributeList		= 0x20,
		FileName			= 0x30,
		VolumeVersion		= 0x40,
		/// <summary>
		/// Shares 0x40 with VolumeVersion, so that value cannot tell the two apart.
		/// </summary>
		ObjectID			= 0x40,
		SecurityDescriptor	= 0x50,
		VolumeName			= 0x60,
		VolumeInformation	= 0x70,
		Data				= 0x80,
		IndexRoot			= 0x90,
		IndexAllocation		= 0xA0,
		Bitmap				= 0xB0,
		SymbolicLink		= 0xC0,
		EAInformation		= 0xD0,
		EA					= 0xE0,
		PropertySet			= 0xF0,
		LoggedUtilityStream				= 0x100,
		End					= -1
	}
}
