namespace App.Errors
{
    public abstract partial class VolumeBase
    {
        /// <summary>
        /// True for a volume rebuilt from structures found in raw sectors (a carving volume),
        /// not opened from a readable file system.
        /// </summary>
        public bool IsReconstructed;
    }
}
