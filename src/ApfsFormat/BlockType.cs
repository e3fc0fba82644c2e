namespace ApfsFormat
{
    /// <summary>The object type in an APFS object header (the low 16 bits of its type field).</summary>
    public enum BlockType
    {
        ContainerSuperblock = 0x1,
        BTree = 0x2,
        BTreeNode = 0x3,
        OMap = 0xB,
        CheckpointMap = 0xC,
        FS = 0xD,
        FSTree = 0xE
    }
}
