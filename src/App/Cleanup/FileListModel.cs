/*
 * Holds a collection of file records for a list view, raises a change notification when the
 * collection is swapped, and seeds ten sample records when shown in the designer.
 */
using App.Text;
using App.Views;
using Avalonia.Controls;
using DiskDigger.Collections;
using DiskDigger.Signatures;

namespace App.Cleanup
{
    public class FileListModel : ObservableBase
    {
        private SemiObservableCollectionWithThumbnail<FileRecord> files = new SemiObservableCollectionWithThumbnail<FileRecord>();

        public SemiObservableCollectionWithThumbnail<FileRecord> Files
        {
            get => files;
            set
            {
                files = value;
                OnPropertyChanged(StringTable.ItemsPropertyName());
            }
        }

        public FileListModel()
        {
            if (Design.IsDesignMode)
            {
                var designPic = new JpegFormat();
                // Each sample record takes the first entry of a new JpegFormat's
                // PrimaryStorageTable and an offset of i times 16 << 16, giving 0, 1048576,
                // 2097152 and so on.
                for (var i = 0; i < 10; i++)
                    Files.Add(new FileRecord(
                        designPic.PrimaryStorageTable[0], i * (16 << 16))
                    {
                        Name = "pic" + (i + 1) + ".jpg",
                        SizeBytes = 4096
                    });
            }
        }
    }
}
