using System;
using Avalonia.Controls;
using Imaging;

namespace Compression
{
    public class WindowUtilities
    {
        private const int GWL_STYLE = -16;
        private const long WS_MAXIMIZEBOX = 0x10000L;
        private const long WS_MINIMIZEBOX = 0x20000L;

        /// <summary>
        /// Clears only the minimize and maximize bits of the window style. It returns without
        /// change when no handle is given or EndianConverter.IsWindows is false, and it ignores any
        /// error from the style calls.
        /// </summary>
        public static void RemoveMinMaxBoxes(nint? handle)
        {
            if (!handle.HasValue || !EndianConverter.IsWindows)
            {
                return;
            }
            try
            {
                // The current style is read first so every other style bit is written back
                // unchanged.
                nint style = SystemInterop.GetWindowLongValue(handle.Value, GWL_STYLE);
                SystemInterop.SetWindowLongValue(handle.Value, GWL_STYLE, (nint)(style & ~(WS_MINIMIZEBOX | WS_MAXIMIZEBOX)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the sender, then its parent, then its grandparent, and returns the first Panel
        /// found. Returns null if none of the three is a Panel.
        /// </summary>
        public static Panel FindPanel(object sender)
        {
            Panel panel = null;
            if (sender is Panel senderPanel)
            {
                panel = senderPanel;
            }
            else if (sender is Control control && control.Parent is Panel parentPanel)
            {
                panel = parentPanel;
            }
            else if (sender is Control child && child.Parent != null && child.Parent.Parent is Panel grandParentPanel)
            {
                panel = grandParentPanel;
            }
            return panel;
        }
    }
}
