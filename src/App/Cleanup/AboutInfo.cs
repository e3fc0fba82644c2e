using System.Reflection;
using App.Views;
using Core;

namespace App.Cleanup;

public class AboutInfo : ObservableBase
{
    public string ProductName => ScanOptions.ApplicationName;
    /// <summary>
    /// Empty string rather than null when the assembly carries no version, so bindings always get
    /// text.
    /// </summary>
    public string Version => Assembly.GetExecutingAssembly().GetName()?.Version?.ToString() ?? "";
    public string Copyright => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
}
