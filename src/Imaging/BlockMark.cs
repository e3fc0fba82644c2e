namespace Imaging;

/// <summary>What a block was found to hold by a scan (ScanState.Marks).</summary>
public enum BlockMark
{
    Unused,
    Frame,
    Primary,
    Overflow,
    Child
}
