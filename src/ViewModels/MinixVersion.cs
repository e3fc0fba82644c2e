namespace ViewModels
{
    /// <summary>The Minix file system layouts: V1 and V2 share a superblock, V3 has its own.</summary>
    public enum MinixVersion
    {
        V1V2,
        V3
    }
}
