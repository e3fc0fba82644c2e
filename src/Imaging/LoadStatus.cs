namespace Imaging
{
    /// <summary>
    /// What kind of preview a format handler's Decode gave: text in the text argument, a picture
    /// in the image argument (null when there is none), sound, video, or RTF text.
    /// </summary>
    public enum LoadStatus
    {
        Text,
        Image,
        Sound,
        Video,
        Rtf
    }
}
