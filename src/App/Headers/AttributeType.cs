namespace App.Headers
{
    /// <summary>
    /// The type codes of the NTFS attributes that are read. End (0xFFFFFFFF) closes a record's
    /// attribute list.
    /// </summary>
    public enum AttributeType
    {
        StandardInformation = 0x10,
        AttributeList = 0x20,
        FileName = 0x30,
        VolumeName = 0x60,
        Data = 0x80,
        IndexRoot = 0x90,
        IndexAllocation = 0xA0,
        ReparsePoint = 0xC0,
        LoggedUtilityStream = 0x100,
        End = -1
    }

    /// <summary>
    /// The flags of an NTFS attribute header. The low byte holds the compression method.
    /// </summary>
    [System.Flags]
    public enum AttributeFlags
    {
        Compressed = 0x0001,
        CompressionMask = 0x00FF,
        Encrypted = 0x4000
    }
}
