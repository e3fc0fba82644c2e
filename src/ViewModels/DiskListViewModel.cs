/*
 * Builds the observable list of disks the view binds to, and exposes options that read and write
 * static settings fields shared across the program. Refresh clears the list and refills it in a
 * fixed order: logical disks first, then Windows drives, then WMI rows added by
 * getPhysicalDriveStatuses. The first two passes catch exceptions per entry, so one failing disk
 * or drive is skipped while the rest are still listed; the WMI pass logs and stops at its first
 * error. Refresh always ends by clearing AppSettings.UseCache, the same flag DiskDetailViewModel
 * exposes as IsScanning.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskDigger.Collections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Management;

namespace ViewModels
{
    /// <summary>
    /// Builds the disk list in three passes: entries from ScanOptions.ListDisks() always, then DriveInfo
    /// drives and WMI entries only when EndianConverter.IsWindows is set.
    /// </summary>
    public class DiskListViewModel : FileFormats.ViewModelBase
    {
        private readonly ObservableCollection<Compression.DiskItem> disks = new ObservableCollection<Compression.DiskItem>();
        public ObservableCollection<Compression.DiskItem> Disks
        {
            get
            {
                return disks;
            }
        }

        /// <summary>
        /// Collects the FormatName() of each logical disk that Refresh adds, and is cleared
        /// together with Disks at the start of each refresh.
        /// </summary>
        private readonly List<string> diskIds = new List<string>();

        private string statusText = Framework.Messages.aC();
        public string StatusText
        {
            get
            {
                return statusText;
            }
            set
            {
                statusText = value;
            }
        }

        /// <summary>
        /// These option properties pass straight through to static fields, so every instance and
        /// any other code reading those fields sees the same value; of them, only ShowSystemFiles
        /// raises a change notification.
        /// </summary>
        public bool ShowLostFiles
        {
            get
            {
                return Imaging.EndianConverter.cy;
            }
            set
            {
                Imaging.EndianConverter.cy = value;
            }
        }

        public bool ShowHiddenDisks
        {
            get
            {
                return App.Errors.DiskReader.Co;
            }
            set
            {
                App.Errors.DiskReader.Co = value;
            }
        }

        public bool ShowPartitions
        {
            get
            {
                return App.Errors.AppSettings.ReadOnly;
            }
            set
            {
                App.Errors.AppSettings.ReadOnly = value;
            }
        }

        public bool ShowUnallocated
        {
            get
            {
                return App.Errors.AppSettings.Encrypted;
            }
            set
            {
                App.Errors.AppSettings.Encrypted = value;
            }
        }


        /// <summary>
        /// ShowSystemFiles also decides in Refresh whether Windows drives already shown under a
        /// logical disk are listed again as separate drive entries.
        /// </summary>
        public bool ShowSystemFiles
        {
            get
            {
                return App.Errors.AppSettings.Compressed;
            }
            set
            {
                App.Errors.AppSettings.Compressed = value;
                OnPropertyChanged(Framework.Messages.My());
            }
        }

        public DiskListViewModel()
        {
            // In the designer, five placeholder entries with null readers are added, so DiskItem
            // shows its no-disk size text and icon for each.
            if (Design.IsDesignMode)
            {
                for (int i = 0; i < 5; i++)
                {
                    Disks.Add(new Compression.DiskItem(null, Framework.Messages.agu() + (i + 1), (i + 1) + Framework.Messages.cw(), false, false));
                }
            }
        }

        public void Refresh()
        {
            try
            {
                // Clearing both lists first makes each call rebuild the whole list rather than
                // append to it.
                Disks.Clear();
                diskIds.Clear();

                var logicalDisks = App.Errors.ScanOptions.ListDisks();

                var drives = new List<DriveInfo>();

                // DriveInfo drives are gathered only on Windows; elsewhere an empty list is passed
                // to DrivesByDisk and DriveSizes.
                if (Imaging.EndianConverter.IsWindows)
                {
                    drives.AddRange(System.IO.DriveInfo.GetDrives());
                }

                // driveInfos is read as a map from a disk's DeviceName() to the drive names on it,
                // and driveSizes as a map from a drive name to its size, each checked with
                // ContainsKey before use.
                var driveInfos = App.Errors.ScanOptions.DrivesByDisk(drives);
                var driveSizes = App.Errors.ScanOptions.DriveSizes(drives);

                foreach (var d in logicalDisks)
                {
                    try
                    {
                        var vols = Framework.Messages.aC();
                        var name = Imaging.Localizer.Translate(d.MediaType());
                        // When the disk has drives, their names are joined with the bE text,
                        // wrapped in q and R, and appended to the name. vols gathers the formatted
                        // sizes of just the drives that driveSizes knows. For example, drives C
                        // and D with only C sized give a details text of C's size alone.
                        if (driveInfos.ContainsKey(d.DeviceName()))
                        {
                            name += Framework.Messages.q() + string.Join(Framework.Messages.bE(), driveInfos[d.DeviceName()]) + Framework.Messages.R();
                            foreach (var v in driveInfos[d.DeviceName()])
                            {
                                if (driveSizes.ContainsKey(v))
                                {
                                    if (vols.Length > 0) { vols += Framework.Messages.bE(); }
                                    vols += Imaging.EndianConverter.FormatSize(driveSizes[v]);
                                }
                            }
                        }
                        if (d.FormatName() != Framework.Messages.aC())
                        {
                            name += Framework.Messages.Q() + d.FormatName();
                        }
                        if (!Imaging.EndianConverter.IsWindows)
                        {
                            // Off Windows the name also carries DevicePath().
                            name += Framework.Messages.Q() + d.DevicePath();
                        }
                        Disks.Add(new Compression.DiskItem(d, name, vols, false, false));
                        diskIds.Add(d.FormatName());
                    }
                    catch { }
                }


                if (Imaging.EndianConverter.IsWindows)
                {
                    foreach (var drive in drives)
                    {
                        try
                        {
                            if (drive.DriveType == DriveType.Network)
                            {
                                continue;
                            }
                            // w is the drive's Name with every bL text replaced by the aC text;
                            // the same w is matched against driveInfos values and used as the
                            // driveSizes key.
                            var w = drive.Name.Replace(Framework.Messages.bL(), Framework.Messages.aC());
                            var name = Framework.Messages.agV() + w;

                            var driveFound = false;
                            // driveFound is set only when some device's drive names contain w and
                            // that device is also among the logical disks from the first pass.
                            foreach (var s in driveInfos.Keys)
                            {
                                if (driveInfos[s].Contains(w)
                                    && logicalDisks.Find(x => x.DeviceName() == s) != null)
                                {
                                    driveFound = true;
                                    break;
                                }
                            }

                            // Unless ShowSystemFiles is set, a drive already listed under its
                            // logical disk is skipped, so by default it appears only once, under
                            // its disk.
                            if (!ShowSystemFiles && driveFound)
                            {
                                continue;
                            }

                            var d = new App.Errors.DiskReader(drive, Framework.Messages.aC(), null);
                            if (d.GetLength() == 0)
                                continue; //we'll just hide all 0 size partitions for partitions we only find via windows

                            if (d.FormatName() != Framework.Messages.aC())
                            {
                                name += Framework.Messages.Q() + d.FormatName();
                            }
                            // These entries are flagged as drive entries, which gives them the NX
                            // icon; their details text is the size from driveSizes, or the aC text
                            // when w has no size.
                            Disks.Add(new Compression.DiskItem(d, name, driveSizes.ContainsKey(w) ? Imaging.EndianConverter.FormatSize(driveSizes[w])
                                : Framework.Messages.aC(), true, false));
                        }
                        catch (Exception e)
                        {
                            // A failing drive is logged with the agv prefix, and the loop moves on
                            // to the next drive.
                            Imaging.EndianConverter.Log(Framework.Messages.agv() + e.Message);
                        }
                    }
                }

                if (Imaging.EndianConverter.IsWindows)
                {
                    // WMI rows are appended last, after all disk and drive entries.
                    getPhysicalDriveStatuses();
                }
            } catch (Exception ex)
            {
                Imaging.EndianConverter.Log(Framework.Messages.agW() + ex.Message);
            }
            finally
            {
                App.Errors.AppSettings.UseCache = false;
            }
        }

        /// <summary>
        /// Runs the agw WMI query and adds a row for each result whose agX property, lowercased,
        /// contains the agx text. The row's name joins the hq and aAR values with Q, or uses
        /// whichever one is non-empty; for example, an empty hq value and an aAR value of 3 give a
        /// name of 3. Rows carry no reader, so they get the no-disk size text and icon, and they
        /// are flagged as WMI entries.
        /// </summary>
        private void getPhysicalDriveStatuses()
        {
            try
            {
                ManagementObjectCollection dr;

                using (var searcher = new ManagementObjectSearcher(Framework.Messages.agw()))
                {
                    dr = searcher.Get();
                }
                foreach (ManagementBaseObject d in dr)
                {
                    var model = (string?)d.GetPropertyValue(Framework.Messages.agX());
                    // Results without an agX value are skipped before the lowercase test, which
                    // would throw on null.
                    if (model == null)
                        continue;

                    if (!model.ToLower().Contains(Framework.Messages.agx()))
                        continue;

                    // Missing values become empty strings so that the Length checks below can run.
                    var vol = (string)d.GetPropertyValue(Framework.Messages.hq()) ?? string.Empty;
                    var driveNumber = (string)d.GetPropertyValue(Framework.Messages.aAR()) ?? string.Empty;
                    if(driveNumber.Length > 0)
                    {
                        if (vol.Length > 0)
                        {
                            vol += Framework.Messages.Q();
                        }
                        vol += driveNumber;
                    }

                    Disks.Add(new Compression.DiskItem(null, vol, Framework.Messages.aC(), false, true));
                    
                }

                dr.Dispose();
            }
            catch (Exception e)
            {
                // Any failure, including one in the query itself, is logged with only its message
                // and never reaches the handler in Refresh.
                Imaging.EndianConverter.Log(e.Message);
            }
        }
    }
}
