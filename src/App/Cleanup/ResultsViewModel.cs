/*
 * Exposes a fixed collection of scan results plus two display toggles, folders and files, for a
 * results view, along with a logo image loaded from an embedded resource.
 */
using App.Text;
using App.Views;
using Avalonia.Media.Imaging;
using Core;
using DiskDigger.Collections;
using Support;

namespace App.Cleanup
{
    public class ResultsViewModel : ObservableBase
    {
        private readonly SemiObservableCollection<MetadataWriter.ScanResult> results = new SemiObservableCollection<MetadataWriter.ScanResult>();
        /// <summary>
        /// Both toggles start on, so folders and files are shown until one is switched off.
        /// </summary>
        private bool showFolders = true;
        private bool showFiles = true;

        /// <summary>
        /// Each read calls ImageLoader.LoadBitmap again.
        /// </summary>
        public Bitmap Logo => ImageLoader.LoadBitmap("DiskDigger.Images.Icon32.png");
        public SemiObservableCollection<MetadataWriter.ScanResult> Results => results;

        public bool ShowFolders
        {
            get => showFolders;
            set
            {
                showFolders = value;
                OnPropertyChanged(StringTable.FoldersPropertyName());
            }
        }

        public bool ShowFiles
        {
            get => showFiles;
            set
            {
                showFiles = value;
                OnPropertyChanged(StringTable.FilesPropertyName());
            }
        }
    }
}
