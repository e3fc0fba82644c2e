/*
 * Empty view model with no state.
 */
using FileFormats;

namespace ViewModels;

public class PlaceholderViewModel : ViewModelBase
{
    public PlaceholderViewModel()
    {
    }
}
