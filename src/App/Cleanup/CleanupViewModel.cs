/*
 * Builds the list of partitions, drives and disks shown on the cleanup screen, and exposes scan
 * options that read and write static settings held in Log, BlockDevice and ScanOptions. Refresh
 * clears Items and refills it from FileScanner's partitions. Only when Log.ScanUnmounted is set
 * does it also add DriveInfo drives and then the disks found through WMI by GetAllPhysicalDrives.
 * Its finally block resets ScanOptions.IsRefreshing even when the rebuild throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using App.Text;
using App.Views;
using Avalonia.Controls;
using Core;

namespace App.Cleanup;

public class CleanupViewModel : ObservableBase
{
    private readonly ObservableCollection<ListItem> _driveList = new ObservableCollection<ListItem>();

    /// <summary>
    /// Receives the VolumeLabel of each partition that Refresh adds, and is cleared at the start of
    /// every Refresh.
    /// </summary>
    private readonly List<String> _drivesScannedLetters = new List<String>();

    /// <summary>
    /// Backing field for SearchText, which stores and returns it without raising change
    /// notification.
    /// </summary>
    private string _activeVolumeLetter = StringTable.GetString59();

    public ObservableCollection<ListItem> Items
    {
        get { return _driveList; }
    }

    public string SearchText
    {
        get { return _activeVolumeLetter; }
        set { _activeVolumeLetter = value; }
    }

    /// <summary>
    /// These options forward to static members, so a change made here is seen by every instance and
    /// by any code reading those classes.
    /// </summary>
    public bool ShowSystemFiles
    {
        get { return Log.ShowSystemFiles; }
        set { Log.ShowSystemFiles = value; }
    }

    public bool IncludeEmptyEntries
    {
        get { return BlockDevice.IncludeEmptyEntries; }
        set { BlockDevice.IncludeEmptyEntries = value; }
    }

    public bool RemoveEmptyFolders
    {
        get { return ScanOptions.RemoveEmptyFolders; }
        set { ScanOptions.RemoveEmptyFolders = value; }
    }

    public bool SkipSystemFiles
    {
        get { return ScanOptions.SkipSystemFiles; }
        set { ScanOptions.SkipSystemFiles = value; }
    }

    public bool DeleteInUse
    {
        get { return ScanOptions.DeleteInUse; }
        set
        {
            ScanOptions.DeleteInUse = value;
            // Of these option setters, only DeleteInUse raises a change notification, using the
            // property name taken from StringTable.
            OnPropertyChanged(StringTable.GetString1011());
        }
    }

    /// <summary>
    /// Populates the list with sample data when running in the designer.
    /// </summary>
    public CleanupViewModel()
    {
        if (Design.IsDesignMode)
        {
            // Five sample rows numbered 1 to 5, each with no partition object, so the designer has
            // something to show.
            for (var i = 0; i < 5; i++)
            {
                Items.Add(new ListItem(null,
                    StringTable.GetString2831() + (i + 1),
                    (i + 1) + StringTable.GetString261(), false, false));
            }
        }
    }

    public void Refresh()
    {
        try
        {
            Items.Clear();
            // Both collections are cleared first, so entries from an earlier Refresh never mix
            // with the new results.
            _drivesScannedLetters.Clear();
            var parts = FileScanner.GetAllPartitions();
            var drives = new List<DriveInfo>();

            // The drive list is filled only when scanning unmounted volumes, and both maps below
            // are built from that list.
            if (Log.ScanUnmounted)
            {
                drives.AddRange(DriveInfo.GetDrives());
            }

            var physicalMap = FileScanner.BuildPartitionMap(drives);
            var physicalParts = FileScanner.GetPhysicalPartitionByPhysicalKey(drives);

            foreach (var part in parts)
            {
                try
                {
                    var partitionInfo = Localizer.Describe(part.DeviceKind);
                    var spaceText = StringTable.GetString59();

                    if (physicalMap.TryGetValue(part.PartitionId, out var list))
                    {
                        // The ids mapped to this partition are joined into its description, and
                        // spaceText collects their free space. For example, two ids that are both
                        // found in physicalParts give FormatBytes(a), then GetString150(), then
                        // FormatBytes(b). An id missing from physicalParts is skipped, and the
                        // separator is only added once spaceText already holds text.
                        partitionInfo = partitionInfo + StringTable.GetString32() + string.Join(StringTable.GetString150(), list) + StringTable.GetString33();

                        foreach (var t in list)
                        {
                            if (!physicalParts.TryGetValue(t, out var freeSpace)) continue;

                            if (spaceText.Length > 0)
                            {
                                spaceText += StringTable.GetString150();
                            }

                            spaceText += Log.FormatBytes(freeSpace);
                        }
                    }

                    if (part.VolumeLabel != StringTable.GetString59())
                    {
                        partitionInfo = partitionInfo + StringTable.GetString31() + part.VolumeLabel;
                    }

                    // The file system format is appended only in the normal mode, not when
                    // unmounted drives are scanned.
                    if (!Log.ScanUnmounted)
                    {
                        partitionInfo = partitionInfo + StringTable.GetString31() + part.Format;
                    }

                    Items.Add(new ListItem(part, partitionInfo, spaceText, false, false));
                    _drivesScannedLetters.Add(part.VolumeLabel);
                }
                catch
                {
                }
            }

            if (Log.ScanUnmounted)
            {
                foreach (var drive in drives)
                {
                    try
                    {
                        // Network drives are never listed.
                        if (drive.DriveType == DriveType.Network)
                        {
                            continue;
                        }

                        var driveLetter = drive.Name.Replace(StringTable.GetString164(), StringTable.GetString59());
                        var bootDriveInfo = StringTable.GetString2832() + driveLetter;

                        var volumeIsMounted = false;

                        // A drive counts as mounted when its letter appears in the map entry of an
                        // id that also matches a partition from GetAllPartitions.
                        foreach (var t in physicalMap.Keys)
                        {
                            if (!(physicalMap[t].Contains(driveLetter) &&
                                  parts.Find(x => x.PartitionId == t) != null)) continue;
                            volumeIsMounted = true;
                            break;
                        }

                        // Mounted drives are listed only when DeleteInUse is set.
                        if (!DeleteInUse && volumeIsMounted) continue;
                        var partitionInfo = new BlockDevice(drive, StringTable.GetString59(), null);
                        // Drives that report zero free bytes are left out.
                        if (partitionInfo.FreeBytes == 0)
                        {
                            continue;
                        }

                        if (partitionInfo.VolumeLabel != StringTable.GetString59())
                        {
                            bootDriveInfo = bootDriveInfo + StringTable.GetString31() + partitionInfo.VolumeLabel;
                        }


                        var txt = drive.Name.Replace(StringTable.GetString164(), StringTable.GetString59());
                        // The true flag marks rows that come from DriveInfo. Free space is looked
                        // up by the drive name after GetString164 is replaced, and if none is
                        // found the row gets the GetString59 text.
                        Items.Add(new ListItem(partitionInfo, bootDriveInfo,
                            physicalParts.TryGetValue(txt, out var partition)
                                ? Log.FormatBytes(partition)
                                : StringTable.GetString59(), true, false));
                    }
                    catch (Exception e)
                    {
                        // A failure on one drive is logged, and the remaining drives are still
                        // processed.
                        Log.WriteException(StringTable.GetString2833() + e.Message);
                    }
                }
            }

            if (Log.ScanUnmounted)
            {
                GetAllPhysicalDrives();
            }
        }
        catch (Exception e)
        {
            // Items added before the failure stay in the list, because the clear happened at the
            // start.
            Log.WriteException(StringTable.GetString2834() + e.Message);
        }
        finally
        {
            ScanOptions.IsRefreshing = false;
        }
    }

    /// <summary>
    /// Adds the disks reported by WMI to the list.
    /// </summary>
    private void GetAllPhysicalDrives()
    {
        try
        {
            ManagementObjectCollection disks;
            // The searcher is disposed right after Get, and the returned collection is enumerated
            // after that.
            using (var query = new ManagementObjectSearcher(StringTable.GetString2835()))
            {
                disks = query.Get();
            }

            foreach (var disk in disks)
            {
                var deviceId = (String) disk.GetPropertyValue(StringTable.GetString2836());
                // Disks with no device id are skipped. The id is lowercased before the Contains
                // check, so that filter ignores case.
                if (deviceId == null || !deviceId.ToLower().Contains(StringTable.GetString2837())) continue;
                var model = (String) disk.GetPropertyValue(StringTable.GetString635()) ?? String.Empty;
                var mediaType = (String) disk.GetPropertyValue(StringTable.GetString2334()) ?? String.Empty;

                // The media type is appended to the model. For example, model M with media type T
                // gives M, then GetString31(), then T. With an empty model only T is used, with no
                // separator.
                if (mediaType.Length > 0)
                {
                    if (model.Length > 0)
                    {
                        model += StringTable.GetString31();
                    }

                    model += mediaType;
                }

                // Disk rows carry no partition object, and the final true flag marks them as WMI
                // disks.
                Items.Add(new ListItem(null, model, StringTable.GetString59(), false, true));
            }

            disks.Dispose();
        }
        catch (Exception e)
        {
            // Any exception ends the loop, and disks already added stay in the list.
            Log.WriteException(e.Message);
        }
    }
}
