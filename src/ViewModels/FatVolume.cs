/*
 * Presents FAT32 directory records carved from raw sectors as a volume. During the carving pass
 * ProcessRawSector hands each sector to a FatScanner. Afterwards RecoverEntries runs the scanner's
 * layout detection, recovery and tree building once and turns each found file into a FolderItem
 * whose TotalBytes holds a data offset or a negative marker. ExtractEntry copies data from that
 * offset, and ScanVolume only reports completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ApfsFormat;
using App.Errors;
using Framework;
using Imaging;

namespace ViewModels;

/// <summary>
/// FAT32 volume whose directory records are collected from raw sectors. Found files are
/// placed through the inferred cluster layout, matched to carved files of the same size
/// and extension, or listed without data.
/// </summary>
public class FatVolume : VolumeBase, IPartition
{
    /// <summary>
    /// Adds a handler without a lock: combines with the current list and retries if another thread
    /// replaced the field in between.
    /// </summary>
    public override void AddCompletedHandler(VolumeBase.CompletedHandler e)
    {
        for (;;)
        {
            var prev = completedHandlers;
            var next = (VolumeBase.CompletedHandler)Delegate.Combine(prev, e);
            if (Interlocked.CompareExchange(ref completedHandlers, next, prev) == prev) break;
        }
    }

    /// <summary>
    /// Same lock-free combine-and-retry as for completion handlers.
    /// </summary>
    public override void AddProgressHandler(VolumeBase.ProgressHandler e)
    {
        for (;;)
        {
            var prev = progressHandlers;
            var next = (VolumeBase.ProgressHandler)Delegate.Combine(prev, e);
            if (Interlocked.CompareExchange(ref progressHandlers, next, prev) == prev) break;
        }
    }

    public void SetExclusions(ISet<long> e, ISet<long> j) => excludedOffsets = j;

    /// <summary>
    /// j is the volume start and k its length in bytes; the scanner searches the same range.
    /// </summary>
    public FatVolume(DiskReader e, long j, long k) : base(e, j)
    {
        SetPartitionType(DiskDigger.PartitionType.Fat32);
        SetHasFileSystem(true);
        IsReconstructed = true;
        length = k;
        VolumeLabel = Messages.aea();
        scanner = new FatScanner(e, j, k);
    }

    public int ExactMatches() => exactMatches;

    private void SetExactMatches(int e) => exactMatches = e;

    public int NameMatches() => nameMatches;

    private void SetNameMatches(int e) => nameMatches = e;

    public int UnknownCount() => unknownCount;

    private void SetUnknownCount(int e) => unknownCount = e;

    public int OrphanCount() => orphanCount;

    private void SetOrphanCount(int e) => orphanCount = e;

    public bool HasEntries() => scanner.EntryCount() > 0;

    /// <summary>
    /// Any exception from one sector is discarded so the carving pass goes on with the next.
    /// </summary>
    public override void ProcessRawSector(long e, byte[] j, int k)
    {
        try
        {
            scanner.RecordEntry(e, j, k);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs once; later calls return an empty list. Carved items with a streamable filter and
    /// positive size are grouped by size. Each non-directory found file becomes mapped when its
    /// first cluster lands inside the volume, matched when an unused carved file of equal size and
    /// extension exists, or missing otherwise; mapped files whose offset is excluded are dropped.
    /// </summary>
    public List<FolderItem> RecoverEntries(IEnumerable<FileItem> items)
    {
        var files = new List<FolderItem>();
        if (recovered) return files;
        recovered = true;
        scanner.DetectLayout();
        // Must follow DetectLayout; the scanner's cluster size stays 0 when no layout was found.
        SetClusterSize(scanner.ClusterSize());
        scanner.RecoverAll();
        scanner.BuildTree();

        var byJpegSize = new Dictionary<long, List<FileItem>>();
        foreach (var item in items)
        {
            if (item.Filter == null || !item.Filter.IsStreamable() || item.Size <= 0) continue;
            if (!byJpegSize.TryGetValue(item.Size, out var list))
            {
                list = new List<FileItem>();
                byJpegSize[item.Size] = list;
            }

            list.Add(item);
        }

        var used = new HashSet<FileItem>();
        long dataOffset = -1;

        foreach (var f in scanner.files)
        {
            if (f.IsDirectory) continue;

            long offset = -1;
            // Only with a detected layout; empty files are never mapped.
            if (scanner.IsReady() && f.FirstCluster >= 2 && f.Size > 0)
            {
                long r = scanner.ClusterToOffset(f.FirstCluster);
                if (r >= GetStartOffset() && r < GetStartOffset() + length) offset = r;
            }

            if (offset >= 0 && excludedOffsets != null && excludedOffsets.Contains(offset)) continue;

            int count;
            if (f.IsOrphan)
            {
                count = OrphanCount();
                SetOrphanCount(count + 1);
            }

            var t = new FolderItem(this)
            {
                Caption = f.Name, Size = f.Size, CreatedOn = f.Created, ModifiedOn = f.Modified, AccessedOn = f.Accessed
            };
            t.SetExpanded(true);
            // The parent directory's path, later returned by GetPath for this item.
            t.DefaultTitle = scanner.GetPath(f.ParentOffset);

            if (offset >= 0)
            {
                // TotalBytes carries the data offset that ExtractEntry reads from.
                t.TotalBytes = offset;
                t.Kind = EntryKind.Mapped;
                count = ExactMatches();
                SetExactMatches(count + 1);
            }
            else if (TryMatchCarved(f, byJpegSize, used, out var matched))
            {
                if (matched != null)
                {
                    used.Add(matched);
                    t.TotalBytes = matched.TotalBytes;
                    t.Filter = matched.Filter;
                    t.Kind = EntryKind.Matched;
                    count = NameMatches();
                    SetNameMatches(count + 1);
                }
            }
            else
            {
                // Each entry without data gets a distinct negative value (-1, -2, …), for which
                // ExtractEntry returns nothing.
                t.TotalBytes = dataOffset--;
                t.Kind = EntryKind.Missing;
                count = UnknownCount();
                SetUnknownCount(count + 1);
            }

            files.Add(t);
        }

        return files;
    }

    /// <summary>
    /// Takes the text after the last '.', lowercased, and returns the first unused carved file of
    /// exactly that size whose filter lists the extension; e.g. 'IMG_1.JPG' of 20480 bytes needs an
    /// unused 20480-byte item whose filter includes 'jpg'. Names without an extension, or ending in
    /// '.', never match.
    /// </summary>
    private static bool TryMatchCarved(FoundFile file, Dictionary<long, List<FileItem>> bySize, HashSet<FileItem> used, out FileItem match)
    {
        match = null;
        if (file.Size <= 0) return false;

        int i = file.Name.LastIndexOf('.');
        if (i < 0 || i == file.Name.Length - 1) return false;

        string ext = file.Name.Substring(i + 1).ToLowerInvariant();
        if (!bySize.TryGetValue(file.Size, out var listOfSize)) return false;
        foreach (var r in listOfSize)
        {
            if (used.Contains(r)) continue;
            if (!r.Filter.Extensions().Contains(ext)) continue;
            match = r;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The entries are listed after the carving pass has shown the sectors (RecoverEntries): the
    /// file-system pass has nothing to list.
    /// </summary>
    public override void ScanVolume()
    {
        progressHandlers?.Invoke(Messages.Empty(), 100.0, DiskDigger.ProgressStage.Finished);
        completedHandlers?.Invoke(GetResults());
    }

    public override long GetVolumeSize() => length;

    /// <summary>
    /// TotalBytes holds the data offset set by RecoverEntries.
    /// </summary>
    public override long GetEntryOffset(FolderItem e) => e.TotalBytes;

    public override string GetPath(FolderItem e) => e.DefaultTitle;

    /// <summary>
    /// Every entry is listed as a flat file.
    /// </summary>
    public override bool IsDirectory(FolderItem e) => false;

    /// <summary>
    /// Copies the smallest of Size, maxLength when nonzero, and the bytes left before the volume
    /// end; e.g. an offset 1000 bytes before the end with Size 4096 copies 1000. Negative offsets
    /// copy nothing. The reader stays locked across seek and copy because the scanner seeks the
    /// same reader.
    /// </summary>
    public override void ExtractEntry(FolderItem item, Stream output, ulong maxLength)
    {
        if (item.TotalBytes < 0 || item.TotalBytes >= GetStartOffset() + length) return;
        var u = item.Size;
        if (maxLength > 0 && u > (long)maxLength) u = (long)maxLength;

        var v = GetStartOffset() + length - item.TotalBytes;
        if (u > v) u = v;
        if (u <= 0) return;
        lock (GetReader())
        {
            GetReader().Seek(item.TotalBytes);
            GetReader().CopyTo(output, u);
        }

        output.Flush();
    }

    private VolumeBase.CompletedHandler completedHandlers;
    private VolumeBase.ProgressHandler progressHandlers;
    private readonly FatScanner scanner;
    private readonly long length;
    /// <summary>Data offsets whose files are left out of the results.</summary>
    private ISet<long> excludedOffsets;

    private int exactMatches;
    private int nameMatches;
    private int unknownCount;
    /// <summary>Number of entries found after a directory's end marker.</summary>
    private int orphanCount;

    /// <summary>
    /// Set by the first RecoverEntries call.
    /// </summary>
    private bool recovered;
}
