namespace App.Errors
{
    /// <summary>
    /// A volume that the carving pass can be told about: which sectors hold files it already
    /// found. Each volume names its method differently (SetAllowedClusters, ApplyExclusions,
    /// SetExcludedBlocks, SetExclusions, SetExcludedSectors, ApplyFilter) and no caller calls it
    /// through the interface, so the interface declares none.
    /// </summary>
    public interface IPartition
    {
    }
}
