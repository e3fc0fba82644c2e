/*
 * Extends the batched collection with a thumbnail lookup: with no ThumbnailHelper set it returns
 * PlaceholderThumbnail, otherwise it passes the entry to the helper.
 */
using App.Views;
using Support;
using System.Drawing;

namespace DiskDigger.Collections
{
    public class SemiObservableCollectionWithThumbnail<T>: SemiObservableCollection<T>
    {
        public ItemAdapter? ThumbnailHelper { get; set; }

        public Image? PlaceholderThumbnail { get; set; }

        public Image? GetThumbnail(DiskEntry? entry)
        {
            if (ThumbnailHelper == null)
                return PlaceholderThumbnail;

            return ThumbnailHelper.GetThumbnail(entry!);
        }
    }
}
