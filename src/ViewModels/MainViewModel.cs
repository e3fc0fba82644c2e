/*
 * Holds the main window state: a preview bitmap, three thumbnail-backed collections for deleted
 * files, recovered files and folder contents, and two switches. The thumbnail switch is stored in
 * the FilterViewModel passed to the constructor, and the hidden-files switch is stored in
 * AppSettings.Enabled, so neither value is kept in this object.
 */
using App.Errors;
using Avalonia.Media.Imaging;
using DiskDigger.Collections;
using FileFormats;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private FilterViewModel filterViewModel;
        /// <summary>
        /// Starts as the same resource that DefaultIcon loads and keeps it until PreviewImage is
        /// set.
        /// </summary>
        private Bitmap previewImage = DiskDigger.App.LoadBitmap(Messages.agK());
        public System.Drawing.Image folderIcon = new System.Drawing.Image(DiskDigger.App.LoadBitmap(Messages.ago()));
        /// <summary>
        /// The constructor hands this image to all three collections as their placeholder
        /// thumbnail.
        /// </summary>
        public System.Drawing.Image placeholderIcon = new System.Drawing.Image(DiskDigger.App.LoadBitmap(Messages.agI()));
        private SemiObservableCollectionWithThumbnail<FolderItem> deletedFiles = new SemiObservableCollectionWithThumbnail<FolderItem>();
        private SemiObservableCollectionWithThumbnail<FolderItem> recoveredFiles = new SemiObservableCollectionWithThumbnail<FolderItem>();
        private SemiObservableCollectionWithThumbnail<FileItem> folderItems = new SemiObservableCollectionWithThumbnail<FileItem>();

        /// <summary>
        /// filter is stored without a check, and the filter-switch accessors call it directly, so
        /// it must not be null when they are used.
        /// </summary>
        public MainViewModel(FilterViewModel filter)
        {
            filterViewModel = filter;
            // Only these first collections get the placeholder; a collection passed to one of the
            // setters below is used as given.
            deletedFiles.PlaceholderThumbnail = placeholderIcon;
            recoveredFiles.PlaceholderThumbnail = placeholderIcon;
            folderItems.PlaceholderThumbnail = placeholderIcon;
        }

        public Bitmap DefaultIcon
        {
            // Each read calls LoadBitmap again instead of returning the previewImage field.
            get { return DiskDigger.App.LoadBitmap(Messages.agK()); }
        }

        public Bitmap EmptyIcon
        {
            get { return DiskDigger.App.LoadBitmap(Messages.agk()); }
        }

        public Bitmap PreviewImage
        {
            get { return previewImage; }
            set
            {
                previewImage = value;
                OnPropertyChanged(Messages.agL());
            }
        }

        public SemiObservableCollectionWithThumbnail<FolderItem> GetDeletedFiles()
        {
            return deletedFiles;
        }

        public void SetDeletedFiles(SemiObservableCollectionWithThumbnail<FolderItem> value)
        {
            deletedFiles = value;
            OnPropertyChanged(Messages.agM());
        }

        public SemiObservableCollectionWithThumbnail<FolderItem> GetRecoveredFiles()
        {
            return recoveredFiles;
        }

        public void SetRecoveredFiles(SemiObservableCollectionWithThumbnail<FolderItem> value)
        {
            recoveredFiles = value;
            OnPropertyChanged(Messages.agm());
        }

        public SemiObservableCollectionWithThumbnail<FileItem> GetFolderItems()
        {
            return folderItems;
        }

        public void SetFolderItems(SemiObservableCollectionWithThumbnail<FileItem> value)
        {
            folderItems = value;
            OnPropertyChanged(Messages.agN());
        }

        public bool GetFilterShowThumbnails()
        {
            return filterViewModel.GetShowThumbnails();
        }

        /// <summary>
        /// SetShowThumbnails on the filter raises that object's own notification, and this method
        /// then raises a second one, so bindings on either object update.
        /// </summary>
        public void SetFilterShowThumbnails(bool value)
        {
            filterViewModel.SetShowThumbnails(value);
            OnPropertyChanged(Messages.agn());
        }

        public bool GetShowHiddenFiles()
        {
            // Reads AppSettings.Enabled directly, so it returns whatever value any code last wrote
            // there.
            return AppSettings.Enabled;
        }

        public void SetShowHiddenFiles(bool value)
        {
            AppSettings.Enabled = value;
            OnPropertyChanged(Messages.agO());
        }
    }
}
