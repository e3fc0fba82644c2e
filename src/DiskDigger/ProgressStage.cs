namespace DiskDigger
{
    /// <summary>
    /// Where a volume's scan stands when it reports progress.
    /// </summary>
    public enum ProgressStage
    {
        Started,
        Running,
        Finished
    }
}
