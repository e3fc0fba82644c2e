/*
 * Single-bit state values from 0x1 to 0x80, combinable by bitwise OR.
 */
namespace DiskDigger
{
    public enum ListViewGroupState
    {
        Normal = 0x00000000,  // none of the others
        Collapsed = 0x00000001,
        Hidden = 0x00000002,
        NoHeader = 0x00000004,
        Collapsible = 0x00000008,
        Focused = 0x00000010,
        Selected = 0x00000020,
        SubSeted = 0x00000040,
        SubSetLinkFocused = 0x00000080
    }
}
