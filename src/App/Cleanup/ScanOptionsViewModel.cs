/*
 * Lets a view edit scan settings through string and boolean properties. The constructor keeps the
 * result of ScanSettings.Copy instead of the argument, every setter writes into that object, and
 * Options returns it.
 */
using App.Text;
using App.Views;
using Core;

namespace App.Cleanup;

public class ScanOptionsViewModel : ObservableBase
{
    private ScanSettings settings;

    public ScanOptionsViewModel(ScanSettings settings)
    {
        this.settings = ScanSettings.Copy(settings);
    }

    public ScanSettings Options => settings;

    public string MinSize
    {
        // Shows the stored number in plain digits, whatever text was entered.
        get => settings.MinSize.ToString();
        set
        {
            // Text that Log.ParseSize rejects by throwing leaves size at 0, so invalid input
            // stores 0 rather than keeping the previous value.
            long size = 0;
            try
            {
                size = Log.ParseSize(value);
            }
            catch
            {
            }
            settings.MinSize = size;
        }
    }

    public string MaxSize
    {
        get => settings.MaxSize.ToString();
        set
        {
            long size = 0;
            try
            {
                size = Log.ParseSize(value);
            }
            catch
            {
            }
            // Same rule as MinSize: unparsable text stores 0. Neither size setter raises a change
            // notification.
            settings.MaxSize = size;
        }
    }

    public bool IncludeHidden
    {
        get => settings.IncludeHidden;
        set
        {
            settings.IncludeHidden = value;
            OnPropertyChanged(StringTable.HiddenPropertyName());
        }
    }

    public bool IncludeSystem
    {
        get => settings.IncludeSystem;
        set
        {
            settings.IncludeSystem = value;
            OnPropertyChanged(StringTable.SystemPropertyName());
        }
    }

    public bool IncludeDeleted
    {
        get => settings.IncludeDeleted;
        set
        {
            settings.IncludeDeleted = value;
            OnPropertyChanged(StringTable.DeletedPropertyName());
        }
    }

    public bool IncludeEmpty
    {
        get => settings.IncludeEmpty;
        set
        {
            settings.IncludeEmpty = value;
            OnPropertyChanged(StringTable.EmptyPropertyName());
        }
    }
}
