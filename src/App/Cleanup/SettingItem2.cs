/*
 * Pairs a fixed label with an enabled flag that is read from and written to
 * ScanOptions.OptionEnabled instead of being held by the instance, notifying bindings on each set.
 */
using App.Text;
using App.Views;
using Core;

namespace App.Cleanup;

public class SettingItem2 : ObservableBase
{
    private readonly string label;

    public SettingItem2(string label)
    {
        this.label = label;
    }

    public string Label => label;

    public bool IsEnabled
    {
        get => ScanOptions.OptionEnabled;
        set
        {
            ScanOptions.OptionEnabled = value;
            OnPropertyChanged(StringTable.EnabledPropertyName());
        }
    }
}
