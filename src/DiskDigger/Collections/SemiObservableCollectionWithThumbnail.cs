/*
 * Adds an optional thumbnail source: a lookup goes to the ThumbnailCache when one is set and
 * otherwise returns the placeholder image.
 */
using System.Drawing;
using FileFormats;
using Imaging;

namespace DiskDigger.Collections;

public class SemiObservableCollectionWithThumbnail<T> : SemiObservableCollection<T>
{
    public ThumbnailCache? ThumbnailHelper { get; set; }

    public Image? PlaceholderThumbnail { get; set; }

    public Image? GetThumbnail(DiskViewModel entry)
    {
        if (ThumbnailHelper is null)
            return PlaceholderThumbnail;
        return ThumbnailHelper.GetThumbnail(entry);
    }
}
