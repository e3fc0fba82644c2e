/*
 * Represents a keyed setting with an enabled flag and a text value, raising a property change
 * notification whenever either is set through its setters.
 */
using App.Text;
using App.Views;

namespace App.Cleanup;

public class SettingItem : ViewModelBase
{
    private string key;
    private bool enabled;
    private string text;

    /// <summary>
    /// enabled defaults to true, and text starts as the StringTable.GetString59 value.
    /// </summary>
    public SettingItem(string key, bool enabled = true)
    {
        this.key = key;
        this.enabled = enabled;
        text = StringTable.GetString59();
    }

    public string GetKey()
    {
        return key;
    }

    public string GetText()
    {
        return text;
    }

    public void SetText(string value)
    {
        text = value;
        OnPropertyChanged(StringTable.GetTextPropertyName());
    }

    public bool IsEnabled()
    {
        return enabled;
    }

    public void SetEnabled(bool value)
    {
        enabled = value;
        OnPropertyChanged(StringTable.GetEnabledPropertyName());
    }
}
