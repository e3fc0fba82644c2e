/*
 * Holds a fixed label paired with a value that starts as the StringTable.GetString59 text.
 */
using App.Text;
using App.Views;

namespace App.Cleanup;

public class LabelValue : ViewModelBase
{
    private string label;
    private string value;

    public LabelValue(string label)
    {
        this.label = label;
        value = StringTable.GetString59();
    }

    public string GetLabel()
    {
        return label;
    }

    public string GetValue()
    {
        return value;
    }

    /// <summary>
    /// Replaces the value without raising a property change notification.
    /// </summary>
    public void SetValue(string value)
    {
        this.value = value;
    }
}
