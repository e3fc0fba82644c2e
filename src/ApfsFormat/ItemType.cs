namespace DiskDigger.FileSystem.Apfs
{
    /// <summary>An APFS directory entry's file type (the DT_ values).</summary>
    public enum ItemType
    {
        Directory = 4,
        File = 8,
        SymLink = 10
    }
}
