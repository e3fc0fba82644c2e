/*
 * Bundles a name, an Avalonia control template and a MessageDialog button kind, all fixed at
 * construction, and reports whether that kind is Default.
 */
using App.Views;
using Avalonia.Markup.Xaml.Templates;

namespace App.Cleanup;

public class TemplatedItem : ViewModelBase
{
    private string name;
    private ControlTemplate template;
    private MessageDialog.MessageButtons kind;

    public TemplatedItem(string name, ControlTemplate template, MessageDialog.MessageButtons kind)
    {
        this.name = name;
        this.template = template;
        this.kind = kind;
    }

    public string GetName2()
    {
        return name;
    }

    public ControlTemplate GetTemplate()
    {
        return template;
    }

    /// <summary>
    /// True only when the kind given to the constructor equals MessageButtons.Default.
    /// </summary>
    public bool IsDefaultKind()
    {
        return kind == MessageDialog.MessageButtons.Default;
    }
}
