/*
 * Holds a fixed name plus a settable description and enabled flag for list binding; setting either
 * of the last two raises a change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels;

public class OptionItem : ViewModelBase
{
    private string _message;
    private bool _showCancel;
    private string _caption;

    /// <summary>
    /// showCancel becomes the initial IsEnabled value, true by default.
    /// </summary>
    public OptionItem(string message, bool showCancel = true)
    {
        _message = message;
        _showCancel = showCancel;
        _caption = Messages.aC();
    }

    public string Name => _message;

    public string Description
    {
        get => _caption;
        set
        {
            _caption = value;
            // Notifies even when the new value equals the old one.
            OnPropertyChanged(Messages.ags());
        }
    }

    public bool IsEnabled
    {
        get => _showCancel;
        set
        {
            _showCancel = value;
            OnPropertyChanged(Messages.agT());
        }
    }
}
