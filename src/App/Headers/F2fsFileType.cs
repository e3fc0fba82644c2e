namespace App.Headers
{
    /// <summary>The file type byte of an F2FS directory entry.</summary>
    public enum F2fsFileType : byte
    {
        RegularFile = 1,
        Directory = 2
    }
}
