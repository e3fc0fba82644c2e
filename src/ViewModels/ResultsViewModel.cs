/*
 * Holds one replaceable collection of FolderItem entries, read through RecoverableEntries, and
 * fills it with ten sample folders in the designer previewer. Unlike ResultsGridViewModel, it sets
 * no placeholder thumbnail.
 */
using System.Collections.ObjectModel;
using DiskDigger.Collections;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class ResultsViewModel : ViewModelBase
    {
        private SemiObservableCollectionWithThumbnail<FolderItem> resultItems = new SemiObservableCollectionWithThumbnail<FolderItem>();

        public ResultsViewModel()
        {
            if (Avalonia.Controls.Design.IsDesignMode)
            {
                // Ten samples, numbered 1 through 10 in their captions, each with the same fixed
                // TotalBytes and Size.
                for (int i = 0; i < 10; i++)
                {
                    ((Collection<FolderItem>)GetResultItems()).Add(new FolderItem()
                    {
                        Caption = Messages.agG() + (i + 1).ToString() + Messages.agg(),
                        TotalBytes = 305419896L,
                        Size = 4096L,
                    });
                }
            }
        }

        public SemiObservableCollectionWithThumbnail<FolderItem> RecoverableEntries => GetResultItems();

        public SemiObservableCollectionWithThumbnail<FolderItem> GetResultItems()
        {
            return resultItems;
        }

        public void SetResultItems(SemiObservableCollectionWithThumbnail<FolderItem> value)
        {
            // Assigns before notifying, so a listener that reads RecoverableEntries during the
            // notification gets the new collection.
            resultItems = value;
            OnPropertyChanged(Messages.agf());
        }
    }
}
