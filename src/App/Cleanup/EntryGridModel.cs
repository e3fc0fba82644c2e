/*
 * Holds a collection of file entries and an adjustable tile size for a grid view, and raises
 * change notifications so bound controls refresh. In the designer it fills in ten sample entries
 * with a placeholder thumbnail.
 */
using App.Text;
using App.Views;
using Avalonia.Controls;
using DiskDigger.Collections;
using Image = System.Drawing.Image;

namespace App.Cleanup
{
    public class EntryGridModel : ObservableBase
    {
        private SemiObservableCollectionWithThumbnail<FileEntry> entries = new SemiObservableCollectionWithThumbnail<FileEntry>();
        private int entrySize = 140;

        public SemiObservableCollectionWithThumbnail<FileEntry> Entries
        {
            get => entries;
            set
            {
                entries = value;
                OnPropertyChanged(StringTable.ItemsPropertyName());
            }
        }

        public int EntrySize
        {
            get => entrySize;
            set
            {
                entrySize = value;
                OnPropertyChanged(StringTable.SizePropertyName());
                // EntryPreviewSize is derived from this value and has no setter of its own, so its
                // change must be announced here too.
                OnPropertyChanged(StringTable.PreviewSizePropertyName());
            }
        }

        /// <summary>
        /// Integer math keeps six sevenths, rounded down: the default 140 gives 120.
        /// </summary>
        public int EntryPreviewSize => EntrySize * 6 / 7;

        public EntryGridModel()
        {
            if (Design.IsDesignMode)
            {
                entries.PlaceholderThumbnail = new Image(DiskDigger.App.LoadStreamFromResource("DiskDigger.Images.doc.png"));
                for (var i = 0; i < 10; i++)
                    Entries.Add(new FileEntry
                    {
                        Name = "pic" + (i + 1) + ".jpg",
                        Offset = 0x12345678L,
                        SizeBytes = 4096
                    });
            }
        }
    }
}
