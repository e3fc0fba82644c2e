/*
 * Gives every view model ObservableObject's property-change notification through one shared base.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FileFormats
{
    public class ViewModelBase : ObservableObject
    {
    }
}
