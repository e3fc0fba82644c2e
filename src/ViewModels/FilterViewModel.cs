/*
 * Keeps two display switches, for thumbnails and files, which both start true, along with a fixed
 * collection of PropertyWriter.FilterOption items and a logo bitmap. Each setter stores its value
 * first and then raises a change notification.
 */
using App.Errors;
using Avalonia.Media.Imaging;
using DiskDigger.Collections;
using FileFormats;
using Imaging;
using Messages = Framework.Messages;

namespace ViewModels
{
    public class FilterViewModel : ViewModelBase
    {
        /// <summary>
        /// The field is readonly and has no setter, so callers change the options by editing this
        /// collection and never by swapping it.
        /// </summary>
        private readonly SemiObservableCollection<PropertyWriter.FilterOption> filterItems = new SemiObservableCollection<PropertyWriter.FilterOption>();
        private bool showThumbnails = true;
        private bool showFiles = true;

        public Bitmap Logo
        {
            // ImageCache.Load is called on every read of Logo.
            get { return ImageCache.Load(Messages.agi()); }
        }

        public SemiObservableCollection<PropertyWriter.FilterOption> GetFilterItems()
        {
            return filterItems;
        }

        public bool GetShowThumbnails()
        {
            return showThumbnails;
        }

        public void SetShowThumbnails(bool value)
        {
            showThumbnails = value;
            OnPropertyChanged(Messages.agJ());
        }

        public bool GetShowFiles()
        {
            return showFiles;
        }

        public void SetShowFiles(bool value)
        {
            showFiles = value;
            OnPropertyChanged(Messages.agj());
        }
    }
}
