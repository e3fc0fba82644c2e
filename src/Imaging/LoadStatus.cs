namespace Imaging
{
    /// <summary>
    /// What kind of preview a format handler's Decode gave.
    /// </summary>
    public enum LoadStatus
    {
    }
}
