/*
 * Holds one replaceable collection of FolderItem entries, read through Entries, and fills it with
 * ten sample folders when it runs in the Avalonia designer previewer.
 */
using System.Collections.ObjectModel;
using DiskDigger.Collections;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class FileListViewModel : ViewModelBase
    {
        private SemiObservableCollectionWithThumbnail<FolderItem> fileItems = new SemiObservableCollectionWithThumbnail<FolderItem>();

        public FileListViewModel()
        {
            // Design.IsDesignMode is true only inside the designer previewer, so a running app
            // starts with an empty collection.
            if (Avalonia.Controls.Design.IsDesignMode)
            {
                for (int i = 0; i < 10; i++)
                {
                    // Captions join Messages.agG(), the numbers 1 through 10 and Messages.agg(),
                    // and every sample gets the same fixed TotalBytes and Size.
                    FolderItem folder = new FolderItem()
                    {
                        Caption = Messages.agG() + (i + 1).ToString() + Messages.agg(),
                        TotalBytes = 305419896L,
                        Size = 4096L,
                    };
                    ((Collection<FolderItem>)GetFileItems()).Add(folder);
                }
            }
        }

        public SemiObservableCollectionWithThumbnail<FolderItem> Entries => GetFileItems();

        public SemiObservableCollectionWithThumbnail<FolderItem> GetFileItems()
        {
            return fileItems;
        }

        public void SetFileItems(SemiObservableCollectionWithThumbnail<FolderItem> value)
        {
            // Assigns before notifying, so a listener that reads Entries during the notification
            // already gets the new collection.
            fileItems = value;
            OnPropertyChanged(Messages.agf());
        }
    }
}
