namespace FileFormats;

/// <summary>
/// An item's display state, one bit each.
/// </summary>
[Flags]
public enum EntryFlags
{
    Expanded = 1,
    Selected = 2,
    Loaded = 4,
    Busy = 8,
    Marked = 16,
    Hidden = 32,
    Completed = 64,
    Failed = 128,
    Folder = 256,
    Root = 512
}
