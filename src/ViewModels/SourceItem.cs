/*
 * Pairs a path fixed at construction with a settable label.
 */
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels;

public class SourceItem : ViewModelBase
{
    private string m_type;
    private string _message;

    public SourceItem(string initType)
    {
        m_type = initType;
        _message = Messages.aC();
    }

    public string Path => m_type;

    public string Label
    {
        get => _message;
        // Raises no change notification, so bound views miss later changes.
        set => _message = value;
    }
}
