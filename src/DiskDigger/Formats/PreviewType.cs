namespace DiskDigger.Formats
{
    // how should this file be previewed?
    public enum PreviewType { Text, Image, Sound, Video, Rtf, Html }
}
