/*
 * Holds one replaceable collection of FileItem entries, read through RecoverableEntries. In the
 * designer previewer it is filled with ten samples built from a JpegImageFormat descriptor, and no
 * placeholder thumbnail is set.
 */
using System.Collections.ObjectModel;
using DiskDigger.Collections;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class ThumbnailListViewModel : ViewModelBase
    {
        private SemiObservableCollectionWithThumbnail<FileItem> thumbnailFiles = new SemiObservableCollectionWithThumbnail<FileItem>();

        public ThumbnailListViewModel()
        {
            if (Avalonia.Controls.Design.IsDesignMode)
            {
                var format = new JpegImageFormat();
                // Sample i gets the caption number i + 1 and a second constructor argument of i *
                // 1048576, while Size stays 4096 for every sample.
                for (int i = 0; i < 10; i++)
                {
                    ((Collection<FileItem>)GetThumbnailFiles()).Add(new FileItem(format.Descriptors()[0], i * 1048576)
                    {
                        Caption = Messages.agG() + (i + 1).ToString() + Messages.agg(),
                        Size = 4096L,
                    });
                }
            }
        }

        public SemiObservableCollectionWithThumbnail<FileItem> RecoverableEntries => GetThumbnailFiles();

        public SemiObservableCollectionWithThumbnail<FileItem> GetThumbnailFiles()
        {
            return thumbnailFiles;
        }

        public void SetThumbnailFiles(SemiObservableCollectionWithThumbnail<FileItem> value)
        {
            // Assigns before notifying, so listeners read the new collection.
            thumbnailFiles = value;
            OnPropertyChanged(Messages.agf());
        }
    }
}
