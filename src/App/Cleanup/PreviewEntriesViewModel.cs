/*
 * Holds the file entries to preview, which are replaced as one collection with bindings notified
 * of the swap; in the designer it starts with ten sample entries.
 */
using App.Text;
using App.Views;
using Avalonia.Controls;
using DiskDigger.Collections;

namespace App.Cleanup
{
    public class PreviewEntriesViewModel : ObservableBase
    {
        private SemiObservableCollectionWithThumbnail<FileEntry> previewEntries = new SemiObservableCollectionWithThumbnail<FileEntry>();

        public SemiObservableCollectionWithThumbnail<FileEntry> PreviewEntries
        {
            get => previewEntries;
            set
            {
                previewEntries = value;
                OnPropertyChanged(StringTable.ItemsPropertyName());
            }
        }

        public PreviewEntriesViewModel()
        {
            // Runs only under the designer, so at run time the collection starts empty.
            if (Design.IsDesignMode)
            {
                for (var i = 0; i < 10; i++)
                {
                    var entry = new FileEntry
                    {
                        Name = "pic" + (i + 1) + ".jpg",
                        Offset = 0x12345678L,
                        SizeBytes = 4096
                    };
                    // Goes through the getter, so this class raises no property notification per
                    // added entry.
                    PreviewEntries.Add(entry);
                }
            }
        }
    }
}
