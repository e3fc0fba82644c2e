/*
 * Declares a byte-sized level enum and three field-only structs that hold offset ranges, labelled
 * objects with parent and generation, and named entries with kind and size.
 */
using DiskDigger.FileSystem.Apfs;

namespace ApfsFormat;

/// <summary>
/// Stored as a byte, with values running contiguously from None at 0 to Full at 8.
/// </summary>
public enum Level : byte
{
    None = 0,
    Basic = 1,
    Standard = 2,
    Advanced = 3,
    Expert = 4,
    Custom = 5,
    Extended = 6,
    Legacy = 7,
    Full = 8,
}

internal struct Offsets
{
    public long Start;
    public long Length;
    public long End;
}

internal struct NamedBlock
{
    public ulong ObjectId;
    public ulong ParentId;
    public string Label;
    public ulong Generation;
}

internal struct EntryRecord
{
    public ulong NodeId;
    public ulong ParentNodeId;
    public string Name;
    public ItemType ItemKind;
    public long Size;
}
