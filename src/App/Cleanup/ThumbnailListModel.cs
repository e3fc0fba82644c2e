/*
 * Holds file records and an adjustable thumbnail size for a thumbnail view. Setting ThumbnailSize
 * notifies both it and the derived PreviewSize, and replacing the collection notifies the items
 * binding. In the designer it adds ten sample records and a placeholder image.
 */
using App.Text;
using App.Views;
using Avalonia.Controls;
using DiskDigger.Collections;
using DiskDigger.Signatures;
using Image = System.Drawing.Image;

namespace App.Cleanup
{
    public class ThumbnailListModel : ObservableBase
    {
        private SemiObservableCollectionWithThumbnail<FileRecord> thumbnails = new SemiObservableCollectionWithThumbnail<FileRecord>();
        private int thumbnailSize = 140;

        public SemiObservableCollectionWithThumbnail<FileRecord> Thumbnails
        {
            get => thumbnails;
            set
            {
                thumbnails = value;
                OnPropertyChanged(StringTable.ItemsPropertyName());
            }
        }

        public int ThumbnailSize
        {
            get => thumbnailSize;
            set
            {
                thumbnailSize = value;
                OnPropertyChanged(StringTable.SizePropertyName());
                OnPropertyChanged(StringTable.PreviewSizePropertyName());
            }
        }

        /// <summary>
        /// Six sevenths of the thumbnail size, rounded down by integer division: 140 gives 120, 100
        /// gives 85.
        /// </summary>
        public int PreviewSize => ThumbnailSize * 6 / 7;

        public ThumbnailListModel()
        {

            if (Design.IsDesignMode)
            {
                // Attached to the collection rather than to individual records.
                thumbnails.PlaceholderThumbnail = new Image(DiskDigger.App.LoadStreamFromResource("DiskDigger.Images.doc.png"));
                var designPic = new JpegFormat();
                // Sample offsets start at 0 and step by 16 << 16, which is 1048576.
                for (var i = 0; i < 10; i++)
                    Thumbnails.Add(new FileRecord(
                            designPic.PrimaryStorageTable[0], i * (16 << 16))
                        {
                            Name = "pic" + (i + 1) + ".jpg",
                            SizeBytes = 4096
                        }
                        );
            }
        }
    }
}
