/*
 * Backs the scan page for one disk. It lists the disk's volumes as FileItem rows, lists every
 * format descriptor from FormatRegistry as a checkable FileTypeItem, and exposes scan settings.
 * The static flags and the two start-offset properties read and write static AppSettings fields,
 * so every instance shares them rather than holding them per disk. SectorCount and SectorsPercent
 * are two views of the same AppSettings.Store.ScanStartOffset: one in sectors of the current disk,
 * the other as a percentage of its length.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DiskDigger.Collections;

namespace ViewModels
{
    public class DiskDetailViewModel : FileFormats.ViewModelBase
    {
        public App.Errors.DiskReader Disk;
        private readonly ObservableCollection<Compression.FileItem> files = new ObservableCollection<Compression.FileItem>();
        public ObservableCollection<Compression.FileItem> Files
        {
            get
            {
                return files;
            }
        }

        /// <summary>
        /// Filled once in the constructor, with one item per descriptor of each handler, in handler
        /// order.
        /// </summary>
        private readonly SemiObservableCollection<FileTypeItem> fileTypes = new SemiObservableCollection<FileTypeItem>();
        public SemiObservableCollection<FileTypeItem> FileTypes
        {
            get
            {
                return fileTypes;
            }
        }

        public DiskDetailViewModel(App.Errors.DiskReader disk)
        {
            Disk = disk;
            foreach (var c in Imaging.FormatRegistry.Handlers())
            {

                foreach (var f in c.Descriptors())
                {
                    FileTypes.Add(new FileTypeItem(f));
                }
            }
        }

        /// <summary>
        /// IsScanning shares AppSettings.UseCache with DiskListViewModel.Refresh, which sets it to
        /// false when it finishes.
        /// </summary>
        public static bool IsScanning
        {
            get
            {
                return App.Errors.AppSettings.UseCache;
            }
            set
            {
                App.Errors.AppSettings.UseCache = value;
            }
        }

        public static bool IsDeepScan
        {
            get
            {
                return App.Errors.AppSettings.Verbose;
            }
            set
            {
                App.Errors.AppSettings.Verbose = value;
            }
        }

        public static bool StopRequested
        {
            get
            {
                return App.Errors.AppSettings.Debug;
            }
            set
            {
                App.Errors.AppSettings.Debug = value;
            }
        }

        public static bool AutoSelectFileTypes
        {
            get
            {
                return App.Errors.AppSettings.Trace;
            }
            set
            {
                App.Errors.AppSettings.Trace = value;
            }
        }

        /// <summary>
        /// Shows ScanStartOffset divided by Disk.SectorSize(), dropping any remainder. For example, ScanStartOffset 1048576 with SectorSize()
        /// 512 reads 2048. Setting multiplies back, and text that fails to parse sets ScanStartOffset to 0.
        /// </summary>
        public string SectorCount
        {
            get
            {
                return (App.Errors.AppSettings.Store.ScanStartOffset / Disk.SectorSize()).ToString();
            }
            set
            {
                long.TryParse(value, out var j);
                App.Errors.AppSettings.Store.ScanStartOffset = j * Disk.SectorSize();
                OnPropertyChanged(Framework.Messages.agY());
            }
        }

        /// <summary>
        /// Shows ScanStartOffset as a percentage of Disk.GetLength(), rounded to two places. For example, ScanStartOffset 250 against
        /// GetLength() 1000 reads 25. Setting strips the agy text first, and unparsable input sets ScanStartOffset to 0.
        /// </summary>
        public string SectorsPercent
        {
            get
            {
                // With a disk length of 0, this floating-point division yields NaN or infinity
                // instead of throwing.
                return Math.Round((App.Errors.AppSettings.Store.ScanStartOffset * 100.0) / Disk.GetLength(), 2).ToString();
            }
            set
            {
                double.TryParse(value.Replace(Framework.Messages.agy(), Framework.Messages.aC()), out var j);
                // The product is formed before dividing by 100 and is then cast, which drops any
                // fraction. For example, length 1000 with text 12.5 gives an offset of 125, and
                // 33.33 gives 333.
                App.Errors.AppSettings.Store.ScanStartOffset = (long)(Disk.GetLength() * j / 100);
                OnPropertyChanged(Framework.Messages.agZ());
            }
        }

        /// <summary>
        /// Rebuilds Files from Disk.Volumes on each call, so the rows match the volumes at call
        /// time and earlier IsSelected choices are dropped with the old items.
        /// </summary>
        public void LoadFiles()
        {
            Files.Clear();
            foreach (var d in Disk.Volumes)
            {
                Files.Add(new Compression.FileItem(d));
            }
        }

    }

    /// <summary>
    /// Wraps one format descriptor for the file type list; its checkbox writes straight through to
    /// the descriptor's IsEnabled.
    /// </summary>
    public class FileTypeItem : FileFormats.ViewModelBase
    {
        private Imaging.FormatDescriptor fileType;
        public FileTypeItem(Imaging.FormatDescriptor fileType)
        {
            this.fileType = fileType;
        }

        public bool IsChecked
        {
            get
            {
                return fileType.IsEnabled;
            }
            set
            {
                fileType.IsEnabled = value;
                OnPropertyChanged(Framework.Messages.agz());
            }
        }

        public string Label
        {
            get
            {
                // Built on each read from the descriptor's Name(), uppercased, and its
                // OutputExtension(), joined by the Q text.
                return fileType.Name().ToUpper() + Framework.Messages.Q() + fileType.OutputExtension();
            }
        }

        public Bitmap Icon //icon
        {
            get
            {
                // The icon is looked up by the descriptor's Description(), not by its extension.
                return Compression.ExtensionIconConverter.GetIcon(fileType.Description());
            }
        }
    }
}
