/*
 * Wraps one volume of a disk as a selectable row, with its name taken from the volume's ToString()
 * and a fixed Nx icon.
 */
using System.Runtime.CompilerServices;
using Avalonia;

using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Framework;

namespace Compression
{
    public class FileItem
    {
        public readonly App.Errors.VolumeBase Source;
        private bool isSelected;
        public FileItem(App.Errors.VolumeBase source)
        {
            Source = source;
            // New items start selected, so every volume that LoadFiles adds counts as chosen until
            // IsSelected is cleared.
            isSelected = true;
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
            }
        }

        public string Name
        {
            get
            {
                return Source.ToString();
            }
        }

        public Bitmap Icon //icon
        {
            get
            {
                string resource = Messages.Nx();
                return DiskDigger.App.LoadBitmap(resource);
            }
        }
    }
}
