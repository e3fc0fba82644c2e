namespace ApfsFormat
{
    /// <summary>The btrfs item key types that the reader looks for.</summary>
    public enum ItemType2 : byte
    {
        InodeItem = 1,
        InodeRef = 12,
        XattrItem = 24,
        DirItem = 84,
        DirIndex = 96,
        ExtentData = 108,
        RootItem = 132,
        RootBackref = 144,
        ChunkItem = 228
    }
}
