namespace App.Errors
{
    /// <summary>
    /// What the format handlers call on a disk reader besides seeking and reading.
    /// </summary>
    public partial class DiskReader
    {
        /// <summary>
        /// Moves the position forward by count bytes without reading them.
        /// </summary>
        public void Skip(long count)
        {
            Seek(GetPosition() + count);
        }
    }
}
