/*
 * Holds a file-entry collection for a list view and notifies bindings when the whole collection is
 * replaced; designer previews get ten sample entries.
 */
using App.Text;
using App.Views;
using Avalonia.Controls;
using DiskDigger.Collections;

namespace App.Cleanup
{
    public class EntryListModel : ObservableBase
    {
        private SemiObservableCollectionWithThumbnail<FileEntry> entries = new SemiObservableCollectionWithThumbnail<FileEntry>();

        public SemiObservableCollectionWithThumbnail<FileEntry> Entries
        {
            get => entries;
            set
            {
                entries = value;
                OnPropertyChanged(StringTable.ItemsPropertyName());
            }
        }

        public EntryListModel()
        {
            // Only in the designer: ten fake entries named pic1.jpg to pic10.jpg, all with one
            // offset and a 4096-byte size.
            if (Design.IsDesignMode)
            {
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
