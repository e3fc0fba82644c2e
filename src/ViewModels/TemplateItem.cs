/*
 * Bundles a title and a control template for display, and flags the item as primary when it was
 * created with OkCancel buttons.
 */
using Avalonia.Markup.Xaml.Templates;
using Compression;
using FileFormats;

namespace ViewModels;

public class TemplateItem : ViewModelBase
{
    public TemplateItem(string title, ControlTemplate editor, MessageDialog.DialogButtons closeType)
    {
        _title = title;
        _editor = editor;
        _closeType = closeType;
    }

    public string Title => _title;

    public ControlTemplate Template => _editor;

    /// <summary>
    /// Any other DialogButtons value, such as Ok, gives false.
    /// </summary>
    public bool IsPrimary => _closeType == MessageDialog.DialogButtons.OkCancel;

    private string _title;
    private ControlTemplate _editor;
    private MessageDialog.DialogButtons _closeType;
}
