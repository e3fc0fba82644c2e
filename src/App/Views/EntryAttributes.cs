namespace App.Views
{
    /// <summary>
    /// What a directory entry of a volume names. The default, None, is an entry not yet read.
    /// </summary>
    public enum EntryAttributes
    {
        None,
        File,
        Directory
    }
}
