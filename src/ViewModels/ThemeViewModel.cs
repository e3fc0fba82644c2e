/*
 * Mirrors the application theme as a dark-mode flag. The constructor reads the current variant,
 * and changing the flag requests Dark or Light on the application.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FileFormats;

namespace ViewModels;

public partial class ThemeViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates the IsDarkTheme property, which calls OnIsDarkThemeChanged when the
    /// value changes.
    /// </summary>
    [ObservableProperty]
    private bool isDarkTheme;

    public ThemeViewModel()
    {
        if (Avalonia.Application.Current != null)
        {
            // This setting runs OnIsDarkThemeChanged, but the value matches the actual variant, so
            // no new theme is requested.
            IsDarkTheme = Avalonia.Application.Current.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        }
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        if (Avalonia.Application.Current != null)
        {
            // Comparing with ActualThemeVariant means a request is made only when the theme in
            // effect differs from the flag.
            if (value && Avalonia.Application.Current.ActualThemeVariant != Avalonia.Styling.ThemeVariant.Dark)
            {
                Avalonia.Application.Current.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
                return;
            }

            if (!value && Avalonia.Application.Current.ActualThemeVariant != Avalonia.Styling.ThemeVariant.Light)
            {
                Avalonia.Application.Current.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
            }
        }
    }
}
