/*
 * Holds one replaceable grid of FolderItem entries and a size value, 140 by default, that sets
 * ThumbnailWidth; ThumbnailHeight is derived from that size. In the designer previewer it fills
 * itself with ten sample folders, using the placeholder bitmap from Messages.agI().
 */
using System.Collections.ObjectModel;
using DiskDigger.Collections;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class ResultsGridViewModel : ViewModelBase
    {
        private SemiObservableCollectionWithThumbnail<FolderItem> resultList = new SemiObservableCollectionWithThumbnail<FolderItem>();
        private int resultSize = 140;

        public ResultsGridViewModel()
        {
            if (Avalonia.Controls.Design.IsDesignMode)
            {
                resultList.PlaceholderThumbnail = new System.Drawing.Image(DiskDigger.App.LoadBitmap(Messages.agI()));
                for (int i = 0; i < 10; i++)
                {
                    ((Collection<FolderItem>)GetResultList()).Add(new FolderItem()
                    {
                        Caption = Messages.agG() + (i + 1).ToString() + Messages.agg(),
                        TotalBytes = 305419896L,
                        Size = 4096L,
                    });
                }
            }
        }

        public SemiObservableCollectionWithThumbnail<FolderItem> RecoverableEntries => GetResultList();

        public int ThumbnailWidth => GetResultSize();

        /// <summary>
        /// ThumbnailHeight has no field of its own; it comes from GetPreviewWidth and so follows
        /// resultSize.
        /// </summary>
        public int ThumbnailHeight => GetPreviewWidth();

        public SemiObservableCollectionWithThumbnail<FolderItem> GetResultList()
        {
            return resultList;
        }

        public void SetResultList(SemiObservableCollectionWithThumbnail<FolderItem> value)
        {
            resultList = value;
            OnPropertyChanged(Messages.agf());
        }

        public int GetResultSize()
        {
            return resultSize;
        }

        /// <summary>
        /// Two change notifications follow the assignment, one for Messages.agH() and one for
        /// Messages.agh(), because both ThumbnailWidth and ThumbnailHeight depend on this field.
        /// </summary>
        public void SetResultSize(int value)
        {
            resultSize = value;
            OnPropertyChanged(Messages.agH());
            OnPropertyChanged(Messages.agh());
        }

        public int GetPreviewWidth()
        {
            // Multiplies before dividing, in truncating integer math: 140 gives 840 / 7 = 120, and
            // 141 gives 846 / 7 = 120.
            return GetResultSize() * 6 / 7;
        }
    }
}
