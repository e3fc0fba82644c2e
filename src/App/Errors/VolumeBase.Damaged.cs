namespace App.Errors
{
    public abstract partial class VolumeBase
    {
        /// <summary>The volume's file system is damaged; the results page then lists every file, not only deleted ones.</summary>
        public bool IsDamaged;
    }
}
