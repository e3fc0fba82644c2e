/*
 * Folder-list item adding index, offset, size, attribute and state fields to FolderItem;
 * StartOffset starts at -1 and IsActive at true.
 */
using ApfsFormat;
using App.Errors;
using ViewModels;

namespace App.Views;

public class VirtualEntry(VolumeBase volume) : FolderItem(volume)
{
    public int Index;

    public long Offset;

    public bool IsHidden3;

    public long Size4;

    public bool IsLinked;

    public bool IsSystem;

    public EntryAttributes Attributes = EntryAttributes.None;

    public long StartOffset = -1;

    public bool IsActive = true;
}
