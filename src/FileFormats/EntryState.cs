namespace FileFormats;

/// <summary>
/// Where an item's thumbnail stands. The order matters: states after Loaded are not requested
/// again.
/// </summary>
public enum EntryState
{
    NotLoaded,
    Loaded,
    Failed
}
