/*
 * Works like ResultsGridViewModel but over FileItem entries: one replaceable collection, plus a
 * size of 140 by default that sets ThumbnailWidth, with ThumbnailHeight derived from it as six
 * sevenths. In the designer previewer it holds ten samples built from a JpegImageFormat descriptor
 * and gets the placeholder bitmap from Messages.agI().
 */
using System.Collections.ObjectModel;
using DiskDigger.Collections;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class ThumbnailGridViewModel : ViewModelBase
    {
        private SemiObservableCollectionWithThumbnail<FileItem> thumbnailItems = new SemiObservableCollectionWithThumbnail<FileItem>();
        private int thumbnailSize = 140;

        public ThumbnailGridViewModel()
        {
            if (Avalonia.Controls.Design.IsDesignMode)
            {
                thumbnailItems.PlaceholderThumbnail = new System.Drawing.Image(DiskDigger.App.LoadBitmap(Messages.agI()));
                var format = new JpegImageFormat();
                // Each sample uses the first entry of format.Descriptors() and a second
                // constructor argument of i * 1048576, which runs 0, 1048576 and so on up to
                // 9437184 for i = 9.
                for (int i = 0; i < 10; i++)
                {
                    ((Collection<FileItem>)GetThumbnailItems()).Add(new FileItem(format.Descriptors()[0], i * 1048576)
                    {
                        Caption = Messages.agG() + (i + 1).ToString() + Messages.agg(),
                        Size = 4096L,
                    });
                }
            }
        }

        public SemiObservableCollectionWithThumbnail<FileItem> RecoverableEntries => GetThumbnailItems();

        public int ThumbnailWidth => GetThumbnailSize();

        public int ThumbnailHeight => GetGridWidth();

        public SemiObservableCollectionWithThumbnail<FileItem> GetThumbnailItems()
        {
            return thumbnailItems;
        }

        public void SetThumbnailItems(SemiObservableCollectionWithThumbnail<FileItem> value)
        {
            thumbnailItems = value;
            OnPropertyChanged(Messages.agf());
        }

        public int GetThumbnailSize()
        {
            return thumbnailSize;
        }

        public void SetThumbnailSize(int value)
        {
            thumbnailSize = value;
            OnPropertyChanged(Messages.agH());
            OnPropertyChanged(Messages.agh());
        }

        public int GetGridWidth()
        {
            // Uses truncating integer math, so 140 * 6 / 7 = 120, and a size of 7 gives 6.
            return GetThumbnailSize() * 6 / 7;
        }
    }
}
