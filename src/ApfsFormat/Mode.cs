/*
 * Declares a five-step level scale, Unset through Maximum, as ints.
 */
namespace ApfsFormat;

public enum Mode : int
{
    /// <summary>
    /// Zero, so an unassigned Mode field reads as Unset.
    /// </summary>
    Unset = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Maximum = 4,
}
