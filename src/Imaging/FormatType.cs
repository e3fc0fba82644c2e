namespace DiskDigger.Formats
{
    /// <summary>
    /// The category of a file format. FormatRegistry lists the formats of each category in this
    /// order.
    /// </summary>
    public enum FormatType
    {
        Pictures,
        Video,
        Audio,
        Documents,
        Other
    }
}
