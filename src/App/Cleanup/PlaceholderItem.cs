/*
 * A view model with no state or behavior of its own.
 */
using App.Views;

namespace App.Cleanup;

public class PlaceholderItem : ViewModelBase
{
    public PlaceholderItem()
    {
    }
}
