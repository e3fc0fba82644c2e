/*
 * Wraps one entry of the disk list: an optional DiskReader plus the name, details text and two
 * flags chosen by the code that builds the list. Its properties work out what the list shows, a
 * size string and an icon, from those fields on each read, so nothing is cached. A null disk marks
 * an entry with no reader behind it, and both SizeText and Icon test for that first.
 */
using System;

using Avalonia.Media.Imaging;

namespace Compression
{
    public class DiskItem
    {
        private readonly App.Errors.DiskReader disk;
        private readonly string displayName;
        private readonly string details;
        private readonly bool isWmiEntry;
        private readonly bool isDriveEntry;
        /// <summary>
        /// The flags come in the order drive entry, then WMI entry. The list builder passes (true,
        /// false) for drives found through DriveInfo and (false, true) for WMI rows, so swapping
        /// them changes which icon branch an entry takes.
        /// </summary>
        public DiskItem(App.Errors.DiskReader disk, string displayName, string details, bool isDriveEntry, bool isWmiEntry)
        {
            this.disk = disk;
            this.displayName = displayName;
            this.details = details;
            this.isWmiEntry = isWmiEntry;
            this.isDriveEntry = isDriveEntry;
        }

        public App.Errors.DiskReader Disk => disk;

        public string SizeText
        {
            get
            {
                // Entries built without a reader, such as design-time placeholders and WMI rows,
                // take this branch instead of calling GetLength on null.
                if (Disk == null)
                {
                    return Framework.Messages.aC();
                }
                return Imaging.EndianConverter.FormatSize(Disk.GetLength());
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }
        }

        public string Details
        {
            get
            {
                return details;
            }
        }

        public bool IsWmiEntry
        {
            get
            {
                return isWmiEntry;
            }
        }

        public bool IsDriveEntry
        {
            get
            {
                return isDriveEntry;
            }
        }

        public Bitmap Icon
        {
            get
            {
                string i;
                // The checks run in a fixed order: no disk, then drive entry, then the lowercased
                // Disk.MediaType() text tested against bN, bO and bo in turn. The first match wins, and
                // anything else gets the NZ icon.
                if (Disk == null)
                {
                    i = Framework.Messages.Nw();
                }
                else if (IsDriveEntry)
                {
                    i = Framework.Messages.NX();
                }
                else
                {
                    // Lowercased once before the Contains tests below, which are ordinal and
                    // case-sensitive, so each test compares against this lowercase copy.
                    var os = Disk.MediaType().ToLower();
                    if (os.Contains(Framework.Messages.bN()))
                    {
                        i = Framework.Messages.Nx();
                    }
                    else if (os.Contains(Framework.Messages.bO()))
                    {
                        i = Framework.Messages.NY();
                    }
                    else if (os.Contains(Framework.Messages.bo()))
                    {
                        i = Framework.Messages.Ny();
                    }
                    else
                    {
                        i = Framework.Messages.NZ();
                    }
                }

                // The chosen resource key is loaded again on every read of Icon.
                return DiskDigger.App.LoadBitmap(i);
            }
        }

    }
}
