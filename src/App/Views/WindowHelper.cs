using Avalonia.Controls;
using Core;
using Support;

namespace App.Views;

public class WindowHelper
{
    private const int GWL_STYLE = -16;
    private const long WS_MAXIMIZEBOX = 0x00010000;
    private const long WS_MINIMIZEBOX = 0x00020000;

    /// <summary>
    /// Removes the minimize and maximize buttons from a native window on Windows.
    /// </summary>
    /// <param name="handle">Native window handle</param>
    public static void DisableMinMaxButtons(nint? handle)
    {
        // Non-Windows platforms and a missing handle are a no-op, so callers can pass the handle
        // unconditionally.
        if (!handle.HasValue || !Log.IsWindows)
            return;
        // Failures in the native style calls are swallowed; the window simply keeps its buttons.
        try
        {
            nint style = NativeWindow.GetWindowLong(handle.Value, GWL_STYLE);
            // Read-modify-write keeps every other style bit and clears only the two box bits.
            NativeWindow.SetWindowLong(handle.Value, GWL_STYLE, (nint)(style & ~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX)));
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Returns the object itself if it is a panel, otherwise its parent or grandparent panel, if any.
    /// </summary>
    public static Panel? FindParentPanel(object o)
    {
        // Checks run from nearest to farthest, so the object itself wins over its parent and the
        // parent over the grandparent; null when none is a panel.
        Panel? result = null;
        if (o is Panel)
        {
            result = (Panel)o;
        }
        else if (o is Control control && control.Parent is Panel parentPanel)
        {
            result = parentPanel;
        }
        else if (o is Control childControl && childControl.Parent?.Parent is Panel grandParentPanel)
        {
            result = grandParentPanel;
        }

        return result;
    }
}
