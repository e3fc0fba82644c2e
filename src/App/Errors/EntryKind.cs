namespace App.Errors
{
    /// <summary>
    /// What is known of a found entry's data. The default, Mapped, is an entry whose data lies
    /// where its record says.
    /// </summary>
    public enum EntryKind
    {
        /// <summary>The data lies where the entry's record says.</summary>
        Mapped,

        /// <summary>The data was found by matching the entry with a carved file.</summary>
        Matched,

        /// <summary>The data is gone: its clusters were taken by other files, or never found.</summary>
        Missing,

        /// <summary>The entry was found outside the folder tree (a lost folder, a lost file).</summary>
        Orphaned,

        /// <summary>The flat list's header check is reading the entry.</summary>
        Checking,

        /// <summary>The flat list's header check passed the entry by.</summary>
        Skipped,

        /// <summary>A Pick R83 record found outside its group's live records (TreeItem).</summary>
        Logical,

        /// <summary>A live Pick R83 record (TreeItem).</summary>
        Primary,

        /// <summary>A Pick R83 group, a folder of records (TreeItem).</summary>
        Group
    }
}
