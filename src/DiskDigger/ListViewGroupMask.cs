/*
 * Single-bit mask values from 0x1 to 0x10000, skipping 0x20 through 0x80, combinable by bitwise
 * OR; None, zero, selects nothing.
 */
namespace DiskDigger
{
    public enum ListViewGroupMask
    {
        None = 0x00000000,
        Header = 0x00000001,
        Footer = 0x00000002,
        State = 0x00000004,
        Align = 0x00000008,
        GroupId = 0x00000010,
        SubTitle = 0x00000100,
        Task = 0x00000200,
        DescriptionTop = 0x00000400,
        DescriptionBottom = 0x00000800,
        TitleImage = 0x00001000,
        ExtendedImage = 0x00002000,
        Items = 0x00004000,
        Subset = 0x00008000,
        SubsetItems = 0x00010000
    }
}
