/*
 * Opens a disk volume found at a byte offset in an image, checks its boot area and superblock, and
 * builds a browsable directory tree along with a search for deleted entries. The constructor reads
 * the first 18 sectors and loads a sector remap table and code page encodings, then reads the root
 * record and its first level of children. Every sector access goes through ReadSectors or
 * CopySectors, which lock the shared reader and send remapped sectors to their replacements.
 * ScanVolume rebuilds an index of live allocated runs, and RecoverDeleted then recreates deleted
 * entries from records that are no longer allocated and from leftover entries in directory blocks.
 * ProcessRawSector feeds sectors from an outside raw scan into the same index, and RecoverEntries
 * returns the orphan records gathered that way, once per scan.
 */
using System.Numerics;
using System.Text;
using App.Errors;
using App.Headers;
using App.Views;
using DiskDigger;
using FileFormats;
using Imaging;
using FileEntry = App.Views.FileEntry;
using ViewModels;
using Messages = Framework.Messages;
using Extent2 = Imaging.Extent2;

namespace FormatReaders;

/// <summary>
/// Volume reader that also takes part in raw-sector scanning through IPartition.
/// </summary>
public class HpfsVolume : VolumeBase, IPartition
{
#pragma warning disable CS8618
    private CompletedHandler? completedHandler;
    private ProgressHandler? progressHandler;
#pragma warning restore CS8618

    /// <summary>
    /// Lock-free append: if another thread swaps the field between the read and CompareExchange,
    /// the loop retries with the newer value, so no concurrently added handler is lost.
    /// </summary>
    public override void AddCompletedHandler(CompletedHandler handler)
    {
        CompletedHandler? current = completedHandler;
        CompletedHandler? previous;
        do
        {
            previous = current;
            CompletedHandler? combined = (CompletedHandler?)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref completedHandler, combined, previous);
        }
        while (current != previous);
    }

    /// <summary>
    /// Uses the same compare-and-swap retry as AddCompletedHandler.
    /// </summary>
    public override void AddProgressHandler(ProgressHandler handler)
    {
        ProgressHandler? current = progressHandler;
        ProgressHandler? previous;
        do
        {
            previous = current;
            ProgressHandler? combined = (ProgressHandler?)Delegate.Combine(previous, handler);
            current = Interlocked.CompareExchange(ref progressHandler, combined, previous);
        }
        while (current != previous);
    }

    public readonly BootSector Header;

    public readonly ChunkHeader Superblock;

    public readonly AttributeBlock CodePageBlock;

    /// <summary>
    /// Sector count the superblock claims, taken from DataOffset.
    /// </summary>
    private readonly long totalSectors;

    /// <summary>
    /// Smaller of totalSectors and the sectors that actually exist in the reader past the volume
    /// start. IsValidSector checks against it, so a truncated image is never read past its end.
    /// </summary>
    private readonly long readableSectors;

    private readonly FileEntry rootDirectory;

    /// <summary>
    /// Maps an original sector number to its replacement sector. ReadSectors and CopySectors
    /// consult it on every read.
    /// </summary>
    private readonly Dictionary<long, long> hotfixMap = new();

    /// <summary>
    /// Encoding for each code page index named in directory entries. DecodeName falls back to index
    /// 0, then to defaultEncoding.
    /// </summary>
    private readonly Dictionary<int, Encoding> codePageEncodings = new();

    private readonly List<string> codePageDescriptions = [];

    private byte[]? bitmap;

    /// <summary>
    /// Set before loading, so a failed load leaves bitmap null and is not retried.
    /// </summary>
    private bool bitmapLoaded;

    /// <summary>
    /// Record sectors reached from the live tree. RecoverDeleted and ProcessRawSector skip these
    /// sectors.
    /// </summary>
    private readonly HashSet<long> visitedFnodes = [];

    /// <summary>
    /// First sectors of the 4-sector directory blocks walked with fullDump. IsDirectoryBlock and
    /// the slack scans use them.
    /// </summary>
    private readonly HashSet<long> directoryBlocks = [];

    /// <summary>
    /// Live directories keyed by record sector. ResolvePath uses them as anchors for full paths.
    /// </summary>
    private readonly Dictionary<long, FileEntry> knownDirectories = new();

    private readonly Encoding defaultEncoding;

    /// <summary>
    /// Disk sector ranges [start, end) of live file data. RebuildIndex copies them, sorted by
    /// start, into runStarts and runEnds for the binary search in IsAllocated.
    /// </summary>
    private readonly List<(long Start, long End)> allocatedRuns = [];

    private long[] runStarts = [];

    private long[] runEnds = [];

    /// <summary>
    /// First data sector of each live file mapped to its record, for IsStaleCopy.
    /// </summary>
    private readonly Dictionary<long, ImageHeader> firstRunOwners = new();

    /// <summary>
    /// For each target record sector, up to 16 leftover directory entries found in directory block
    /// slack that point to it.
    /// </summary>
    private readonly Dictionary<long, List<HeaderRef>> remnants = new();

    private readonly HashSet<long> scannedDirBlocks = [];

    private readonly Dictionary<long, FileEntry> recoveredEntries = new();

    /// <summary>
    /// Resolved path and nesting depth for each recovered directory record, so ResolvePath does not
    /// walk the same chain twice.
    /// </summary>
    private readonly Dictionary<long, (string Name, int Depth)> pathCache = new();

    /// <summary>
    /// Plausible unallocated records collected by ProcessRawSector, waiting for RecoverEntries.
    /// </summary>
    private readonly Dictionary<long, ImageHeader> orphanFnodes = new();

    /// <summary>
    /// False until a full index build finishes without cancellation. ProcessRawSector rebuilds the
    /// index lazily while this is false.
    /// </summary>
    private bool indexReady;

    private bool orphansReturned;

    public HpfsVolume(DiskReader bufferedReader, long fileOffset)
        : base(bufferedReader, fileOffset)
    {
        base.SetPartitionType(PartitionType.HPFS);
        SetClusterSize(512);
        SetHasFileSystem(true);
        // 9216 bytes is 18 sectors. That covers the boot sector at byte 0, the superblock at byte
        // 8192 (sector 16) and the block at byte 8704 (sector 17).
        byte[] array = new byte[9216];
        // The reader is shared, so Seek and Read must happen together under its lock.
        lock (bufferedReader)
        {
            bufferedReader.Seek(fileOffset);
            bufferedReader.Read(array, 0, array.Length);
        }
        Header = new BootSector(array, 0);
        Superblock = new ChunkHeader(array, 8192);
        if (!Superblock.HasValidMagic())
        {
            throw new ApplicationException(Messages.acB());
        }

        totalSectors = Superblock.DataOffset;
        // The volume must be larger than the 18 header sectors, and the root record sector must
        // lie strictly between 17 and totalSectors. For example, TextOffset 5000 with DataOffset
        // 4000 is rejected.
        if (totalSectors <= 17 || Superblock.TextOffset <= 17 || Superblock.TextOffset >= totalSectors)
        {
            throw new ApplicationException(Messages.acb() + totalSectors + Messages.acC() + Superblock.TextOffset + Messages.gx());
        }

        // Example: 1,048,576 bytes past fileOffset gives 2048 sectors, so a superblock claiming
        // 4096 is clamped to 2048. If the reader reports no length, the claimed count is used
        // unchanged.
        var maxSectorNumber = (bufferedReader.GetLength() - fileOffset) / 512L;
        readableSectors = maxSectorNumber > 0 ? Math.Min(totalSectors, maxSectorNumber) : totalSectors;
        CodePageBlock = new AttributeBlock(array, 8704);
        try
        {
            // Code page 850 is used for names with no matching table, and ASCII is the fallback
            // where that encoding can't be obtained.
            defaultEncoding = Encoding.GetEncoding(850);
        }
        catch
        {
            defaultEncoding = EndianConverter.Ascii;
        }
        if (CodePageBlock.IsRecognized())
        {
            try
            {
                // Hotfixes are loaded first so the code page sector read below already honours
                // remapping. Each step is guarded on its own, so one failure does not stop the
                // other.
                LoadHotfixes();
            }
            catch (Exception ex)
            {
                EndianConverter.Log(Messages.acc() + ex.Message);
            }
            try
            {
                LoadCodePages();
            }
            catch (Exception ex2)
            {
                EndianConverter.Log(Messages.acD() + ex2.Message);
            }
        }
        else
        {
            EndianConverter.Log(Messages.acd());
        }

        VolumeLabel = Header.Title.Length > 0 ? Header.Title : Superblock.Description;
        // IsCompressed marks a directory everywhere in this class, as IsDirectory shows.
        // StartOffset is the record sector, and Length is later set to the first directory block.
        rootDirectory = new FileEntry(this)
        {
            Caption = Messages.aC(),
            DefaultTitle = Messages.aC(),
            StartOffset = Superblock.TextOffset,
            EndOffset = Superblock.TextOffset,
            IsCompressed = true,
            Kind3 = 16
        };
        try
        {
            ImageHeader dirSector = ReadFnode(Superblock.TextOffset)
                ?? throw new ApplicationException(Messages.acE() + Superblock.TextOffset);
            // A root record without HasExtra is not treated as a directory and is rejected.
            if (!dirSector.HasExtra())
            {
                throw new ApplicationException(Messages.ace());
            }

            rootDirectory.Record = dirSector;
            rootDirectory.Length = dirSector.TailValue();
            LoadChildren(rootDirectory, false);
        }
        catch (Exception ex3)
        {
            // On any root failure the volume still opens, just with an empty root.
            EndianConverter.Log(Messages.acF() + ex3.Message);
            rootDirectory.Children = [];
        }
    }

    /// <summary>
    /// Requires at least 8200 bytes and compares two little-endian 32-bit words at byte 8192, the
    /// offset where the constructor parses the superblock.
    /// </summary>
    public static bool HasVolumeSignature(byte[] dataStart)
    {
        var num = 8192;
        return dataStart.Length >= num + 8 && EndianConverter.FromLittleEndian(BitConverter.ToUInt32(dataStart, num)) == 4187351113u && EndianConverter.FromLittleEndian(BitConverter.ToUInt32(dataStart, num + 4)) == 4199803333u;
    }

    /// <summary>
    /// The table takes 4 sectors (512 entries of 4 bytes). Entries 0..hk-1 hold original sectors
    /// and entries hl..hl+hk-1 hold their replacements. For example, with hk=2 and hl=100, entry 0
    /// pairs with entry 100 and entry 1 with entry 101. Because hk ≤ hl ≤ 256, the largest index
    /// read is (256+255)*4, which fits in 2048 bytes. Pairs with an invalid sector on either side
    /// are dropped.
    /// </summary>
    private void LoadHotfixes()
    {
        long hk = CodePageBlock.MinSize;
        long hl = CodePageBlock.MaxStart;
        if (hk == 0L)
        {
            return;
        }

        if (hl > 256 || hk > hl || !IsValidSector(CodePageBlock.BaseAddress, 4L))
        {
            EndianConverter.Log(Messages.acf() + hk + Messages.GE() + hl + Messages.acG() + CodePageBlock.BaseAddress);
            return;
        }

        var array = new byte[2048];
        ReadSectors(CodePageBlock.BaseAddress, array, 0, 4);
        for (var i = 0; i < hk; i++)
        {
            long num = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, i * 4));
            long num2 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, (int)(hl + i) * 4));
            if (IsValidSector(num) && IsValidSector(num2))
            {
                hotfixMap[num] = num2;
            }
        }
    }

    /// <summary>
    /// Reads one sector at Limit2 and checks its signature. Entries are 16 bytes long starting at
    /// byte 16, and the count is capped at 31 so that 16 + 31*16 = 512 stays inside the sector.
    /// Each entry's first word is the index and its second is the code page number. A code page the
    /// runtime can't supply is logged, but its description is still listed.
    /// </summary>
    private void LoadCodePages()
    {
        if (!IsValidSector(CodePageBlock.Limit2))
        {
            return;
        }

        var array = new byte[512];
        ReadSectors(CodePageBlock.Limit2, array, 0, 1);
        if (EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 0)) != 1229267447u)
        {
            return;
        }

        long num = Math.Min(EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 4)), 31u);
        for (var i = 0; i < num; i++)
        {
            int num2 = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(array, 16 + i * 16));
            int num3 = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(array, 16 + i * 16 + 2));
            codePageDescriptions.Add(num2 + Messages.BQ() + num3);
            try
            {
                codePageEncodings[num2] = Encoding.GetEncoding(num3);
            }
            catch
            {
                EndianConverter.Log(Messages.acg() + num3 + Messages.acH());
            }
        }
    }

    /// <summary>
    /// The range [sectorNumber, sectorNumber+count) must start above sector 0 and end at or before
    /// readableSectors. With readableSectors 2048 and count 4, sector 2044 passes and 2045 fails.
    /// </summary>
    private bool IsValidSector(long sectorNumber, long count = 1L)
    {
        return sectorNumber > 0 && sectorNumber + count <= readableSectors;
    }

    /// <summary>
    /// Splits the request at remapped sectors. CountUnmapped returns how many leading sectors are
    /// unmapped, and 0 means the current sector is remapped, so only its replacement is read.
    /// Example: start 100, count 4, with 102 remapped: sectors 100–101 are read in one call, then
    /// 102's replacement, then 103.
    /// </summary>
    private void ReadSectors(long start, byte[] dest, int offset, int count)
    {
        lock (GetReader())
        {
            for (var i = 0; i < count;)
            {
                var num = hotfixMap.Count == 0 ? count - i : CountUnmapped(start + i, count - i);
                if (num == 0)
                {
                    GetReader().Seek(GetStartOffset() + hotfixMap[start + i] * 512L);
                    GetReader().Read(dest, offset + i * 512, 512);
                    i++;
                }
                else
                {
                    GetReader().Seek(GetStartOffset() + (start + i) * 512L);
                    GetReader().Read(dest, offset + i * 512, num * 512);
                    i += num;
                }
            }
        }
    }

    /// <summary>
    /// Streams length bytes starting at sector start, and the last sector contributes only the
    /// bytes that remain. Example: 1300 bytes with no remapping is one 1300-byte copy. If the start
    /// sector is remapped, at most 512 bytes come from its replacement and the loop moves on one
    /// sector.
    /// </summary>
    private void CopySectors(long start, long length, Stream dest)
    {
        lock (GetReader())
        {
            while (length > 0)
            {
                var sreading = (length + 512 - 1) / 512;
                long nreading = hotfixMap.Count == 0 ? sreading : CountUnmapped(start, (int)Math.Min(sreading, int.MaxValue));
                long num2;
                if (nreading == 0)
                {
                    num2 = Math.Min(length, 512L);
                    GetReader().Seek(GetStartOffset() + hotfixMap[start] * 512L);
                    nreading = 1L;
                }
                else
                {
                    num2 = Math.Min(length, nreading * 512L);
                    GetReader().Seek(GetStartOffset() + start * 512L);
                }

                GetReader().CopyTo(dest, num2);
                start += nreading;
                length -= num2;
            }
        }
    }

    /// <summary>
    /// Returns the distance from lookup to the nearest remapped sector inside [lookup,
    /// lookup+count), or count if there is none. Every key in the map is scanned on each call.
    /// </summary>
    private int CountUnmapped(long lookup, int count)
    {
        var val = count;
        foreach (var key in hotfixMap.Keys)
        {
            if (key >= lookup && key < lookup + val)
            {
                val = (int)(key - lookup);
            }
        }

        return val;
    }

    /// <summary>
    /// Returns null for sectors out of range or without the signature. allowDeleted also accepts
    /// sectors whose signature is gone but that pass IsPlausible, which lets recovery parse deleted
    /// records.
    /// </summary>
    private ImageHeader? ReadFnode(long lbn, bool allowDeleted = false)
    {
        if (!IsValidSector(lbn))
        {
            return null;
        }

        var array = new byte[512];
        ReadSectors(lbn, array, 0, 1);
        if (!ImageHeader.HasSignature(array, 0))
        {
            if (!allowDeleted || !ImageHeader.IsPlausible(array, 0))
            {
                return null;
            }
        }

        return new ImageHeader(array, 0);
    }

    private static bool IsAllocSector(byte[] buffer, long number, bool checkNumber)
    {
        var num = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 0));
        // With checkNumber, a sector whose first word is zero is still accepted when its second
        // word equals its own sector number and the header at byte 12 matches.
        return num == 937691822 || checkNumber && num == 0 && EndianConverter.FromLittleEndian(BitConverter.ToUInt32(buffer, 4)) == number && IndexBlock.Matches(buffer, 12, 40, 60);
    }

    private string DecodeName(byte[] bytes, int codepage)
    {
        if (!codePageEncodings.TryGetValue(codepage, out var value))
        {
            if (!codePageEncodings.TryGetValue(0, out value))
            {
                value = defaultEncoding;
            }
        }

        return value.GetString(bytes);
    }

    /// <summary>
    /// Loads on first use under the reader lock, so concurrent callers share one attempt.
    /// </summary>
    private byte[]? GetBitmap()
    {
        lock (GetReader())
        {
            if (!bitmapLoaded)
            {
                bitmapLoaded = true;
                bitmap = LoadBitmap();
            }

            return bitmap;
        }
    }

    private byte[]? LoadBitmap()
    {
        try
        {
            // Each band bitmap is 4 sectors (2048 bytes, 16384 bits), so num is the number of
            // bands. num2 is the number of sectors in the pointer list, at 128 four-byte pointers
            // per sector. Example: 100,000 sectors gives 7 bands, 1 list sector and a 14,336-byte
            // bitmap.
            var num = (totalSectors + 16384 - 1) / 16384;
            var num2 = (int)((num + 127) / 128);
            if (!IsValidSector(Superblock.ExportOffset, num2))
            {
                throw new ApplicationException(Messages.ach() + Superblock.ExportOffset);
            }

            var array = new byte[num2 * 512];
            ReadSectors(Superblock.ExportOffset, array, 0, num2);
            var array2 = new byte[num * 2048];
            for (var i = 0; i < num; i++)
            {
                long num3 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, i * 4));
                if (IsValidSector(num3, 4L))
                {
                    ReadSectors(num3, array2, i * 2048, 4);
                }
                else
                {
                    // A band with a bad pointer is filled with set bits, so IsSectorFree reports
                    // its sectors as not free.
                    Array.Fill<byte>(array2, byte.MaxValue, i * 2048, 2048);
                }
            }

            return array2;
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.acI() + ex.Message);
            return null;
        }
    }

    private bool IsSectorFree(long sectorNumber)
    {
        var array = GetBitmap();
        if (array == null || sectorNumber < 0 || sectorNumber >> 3 >= array.Length)
        {
            return false;
        }

        // Sector n is bit (n & 7) of byte n >> 3, and a clear bit means free. Sector 19 is byte 2,
        // bit 3. A missing bitmap or an out-of-range sector counts as not free.
        return (array[sectorNumber >> 3] & (1 << (int)(sectorNumber & 7))) == 0;
    }

    private long CountSetBits(byte[] dataStart)
    {
        long num = 0L;
        // Whole bytes are counted with PopCount up to totalSectors/8, and the remaining bits are
        // tested one by one, so padding bits past totalSectors are ignored. With 20 sectors, bytes
        // 0–1 are counted whole, then bits 16–19.
        var num2 = Math.Min(totalSectors >> 3, dataStart.Length);
        for (long num3 = 0L; num3 < num2; num3 += 1L)
        {
            num += BitOperations.PopCount(dataStart[num3]);
        }

        for (var num4 = num2 << 3; num4 < totalSectors && num4 >> 3 < dataStart.Length; num4++)
        {
            if ((dataStart[num4 >> 3] & (1 << (int)(num4 & 7))) != 0)
            {
                num++;
            }
        }

        return num;
    }

    /// <summary>
    /// Each call starts a fresh visited set and uses directory.Length as the first block.
    /// </summary>
    private void LoadChildren(FileEntry directory, bool fullDump)
    {
        var childrenResult = new List<FolderItem>();
        ReadDirectoryBlock(directory, directory.Length, childrenResult, [], 0, fullDump);
        directory.Children = childrenResult;
    }

    /// <summary>
    /// The depth cap of 64 and the visited set stop cyclic or corrupt block chains. Each block is 4
    /// sectors with entries from byte 20 up to DataSize, clamped to the block.
    /// </summary>
    private void ReadDirectoryBlock(FileEntry parentDir, long dirSectorNumber, List<FolderItem> children, HashSet<long> visited, int depth, bool fullDump)
    {
        if (depth > 64 || !IsValidSector(dirSectorNumber, 4L) || !visited.Add(dirSectorNumber))
        {
            return;
        }

        var array = new byte[2048];
        ReadSectors(dirSectorNumber, array, 0, 4);
        var fNODE = new VersionHeader(array, 0);
        if (fNODE.Magic != 2011433646)
        {
            EndianConverter.Log(Messages.aci() + dirSectorNumber + Messages.acJ() + parentDir.DefaultTitle + parentDir.Caption + Messages.R());
            return;
        }

        var fNODEEnd = Math.Clamp((int)fNODE.DataSize, 20, 2048);
        if (fullDump)
        {
            directoryBlocks.Add(dirSectorNumber);
            // fullDump records the block as live and scans the unused bytes after DataSize for
            // leftover entries.
            ScanForRemnants(array, 0, dirSectorNumber, fNODEEnd);
        }

        var num2 = 20;
        while (num2 < fNODEEnd)
        {
            var dirEntry = RecordHeader2.Parse(array, num2, fNODEEnd, false);
            if (dirEntry == null)
            {
                EndianConverter.Log(Messages.acj() + num2 + Messages.acK() + dirSectorNumber);
                break;
            }

            if (dirEntry.IsSigned())
            {
                // A signed entry's child block is read before the entry itself is added, so the
                // entries of a lower block come before the entry that points to it.
                ReadDirectoryBlock(parentDir, dirEntry.Trailer, children, visited, depth + 1, fullDump);
            }
            if (dirEntry.IsDebug())
            {
                // The end entry stops the block, but only after its child block has been read
                // above.
                break;
            }

            if (!dirEntry.IsRelocatable())
            {
                children.Add(CreateChild(parentDir, dirEntry, dirSectorNumber));
            }

            num2 += (int)dirEntry.TotalSize;
        }
    }

    private FileEntry CreateChild(FileEntry dir, RecordHeader2 dir2, long fnode)
    {
        var eI = new FileEntry(this)
        {
            Caption = DecodeName(dir2.Names, dir2.Ordinal2)
        };
        var slash = EndianConverter.PathSeparator;
        // The path is the parent's path plus its name and a separator. EndOffset keeps the
        // parent's record sector and Limit keeps the block the entry came from, which recovery and
        // ResolvePath use later.
        eI.DefaultTitle = dir.DefaultTitle + dir.Caption + slash;
        eI.Parent = dir;
        eI.EndOffset = dir.StartOffset;
        eI.Limit = fnode;
        eI.LoadFrom(dir2);
        return eI;
    }

    private ImageHeader? GetFnode(FileEntry f)
    {
        // IsMarked remembers a failed read so the sector is not read again. A directory's Length
        // is refreshed from its record.
        if (f.Record == null && !f.IsMarked)
        {
            f.Record = ReadFnode(f.StartOffset);
            f.IsMarked = f.Record == null;
            if (f.Record != null && f.IsCompressed)
            {
                f.Length = f.Record.TailValue();
            }
        }

        return f.Record;
    }

    public override void LoadChildren(FolderItem dir)
    {
        if (dir is not FileEntry eI || !eI.IsCompressed || eI.Children != null)
        {
            return;
        }

        if (GetFnode(eI) == null)
        {
            eI.Children = [];
            return;
        }

        LoadChildren(eI, false);
        // Child directories whose record sector equals that of this directory or any ancestor are
        // dropped, so a corrupt tree can't nest forever.
        eI.Children.RemoveAll(f => f is FileEntry eI2 && eI2.IsCompressed && IsAncestorFnode(eI, eI2.StartOffset));
    }

    private static bool IsAncestorFnode(FileEntry dir, long fnode)
    {
        for (FolderItem? directory = dir; directory != null; directory = directory.Parent)
        {
            if (directory is FileEntry eI && eI.StartOffset == fnode)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Results are cached in Links, and IsEnabled records whether the runs are complete. A
    /// directory gets no runs and counts as complete. Live entries read their runs from the record
    /// table. Entries marked expanded (recovered ones) are parsed from raw bytes with stricter
    /// checks, and are complete only if they cover ceil(Size/512) sectors. Runs are sorted by
    /// file-relative start.
    /// </summary>
    private List<Extent2> GetRuns(FileEntry f)
    {
        if (f.Links == null)
        {
            var tempResult = new List<Extent2>();
            var array = GetFnode(f);
            if (array == null || f.IsCompressed)
            {
                f.IsEnabled = f.IsCompressed;
            }
            else if (!((DiskViewModel)f).IsExpanded())
            {
                f.IsEnabled = CollectExtents(array.Table, tempResult, [], 0);
            }
            else
            {
                long length = (f.Size + 512 - 1) / 512;
                f.IsEnabled = CollectRuns(array.Raw, 0, 8, 12, 0L, length, tempResult, [], 0) >= length;
            }

            f.Links = [.. tempResult.OrderBy(x => x.Start)];
        }

        return f.Links;
    }

    /// <summary>
    /// A direct table contributes its extents as they are. An extended table points to one-sector
    /// allocation blocks, each of which must carry the signature and is followed recursively. A bad
    /// pointer marks the result incomplete but does not stop its siblings. The visited set is
    /// shared across the whole walk to stop loops.
    /// </summary>
    private bool CollectExtents(IndexBlock allocationHeaderExtended, List<Extent2> result, HashSet<long> visited, int depth)
    {
        if (!allocationHeaderExtended.IsExtended())
        {
            result.AddRange(allocationHeaderExtended.Extents);
            return true;
        }

        var flag = true;
        var array = new byte[512];
        foreach (var (item, num) in allocationHeaderExtended.Pairs)
        {
            if (depth > 64 || !IsValidSector(num) || !visited.Add(num))
            {
                flag = false;
                continue;
            }

            ReadSectors(num, array, 0, 1);
            if (EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, 0)) != 937691822)
            {
                flag = false;
                continue;
            }

            var eXTRA_ALLOCATION = new IndexBlock(array, 12, 40, 60);
            flag &= CollectExtents(eXTRA_ALLOCATION, result, visited, depth + 1);
        }

        return flag;
    }

    /// <summary>
    /// Leaf entries are 12 bytes from start+8: file-relative start, length, disk sector. They are
    /// accepted only while they continue contiguously from sectorNumber. Example:
    /// (0,10,500),(10,5,900) with end 15 collects both and returns 15. If leaves fall short, the
    /// same bytes are reread as 8-byte node entries (upper bound, child sector), and each child
    /// block must pass IsAllocSector. Whichever reading reaches further is kept, and the sector
    /// reached is returned.
    /// </summary>
    private long CollectRuns(byte[] allocationHeader, int start, int count, int countExtra, long sectorNumber, long endSectorNumber, List<Extent2> cmprunsResult, HashSet<long> visited, int depth)
    {
        var num = start + 8;
        var list = new List<Extent2>();
        var num2 = sectorNumber;
        for (var i = 0; i < count && num2 < endSectorNumber; i++)
        {
            var num3 = num + i * 12;
            long num4 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(allocationHeader, num3));
            long num5 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(allocationHeader, num3 + 4));
            long num6 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(allocationHeader, num3 + 8));
            if (num4 != num2 || num5 == 0L || !IsValidSector(num6, num5))
            {
                break;
            }

            list.Add(new Extent2(num4, num5, num6));
            num2 += num5;
        }

        if (num2 >= endSectorNumber || depth >= 64)
        {
            cmprunsResult.AddRange(list);
            return num2;
        }

        var source = new List<Extent2>();
        var num7 = sectorNumber;
        for (var i = 0; i < countExtra && num7 < endSectorNumber; i++)
        {
            var num3 = num + i * 8;
            long num8 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(allocationHeader, num3));
            long num9 = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(allocationHeader, num3 + 4));
            // Each node bound must lie past the current position, and each child sector is visited
            // once.
            if (num8 <= num7 || !IsValidSector(num9) || !visited.Add(num9))
            {
                break;
            }

            var dest = new byte[512];
            ReadSectors(num9, dest, 0, 1);
            if (!IsAllocSector(dest, num9, checkNumber: true))
            {
                break;
            }

            var num10 = Math.Min(num8, endSectorNumber);
            if ((num7 = CollectRuns(dest, 12, 40, 60, num7, num10, source, visited, depth + 1)) < num10)
            {
                break;
            }
        }

        if (num7 > num2)
        {
            cmprunsResult.AddRange(source);
            return num7;
        }

        cmprunsResult.AddRange(list);
        return num2;
    }

    /// <summary>
    /// num is the output position in bytes. Gaps before a run are zero-filled, runs the output has
    /// already passed are skipped, and bytes beyond readableSectors come out as zeros. Example: a
    /// run with Start 2, Length2 3 and Tag 700, and 2000 output bytes: 1024 zero bytes, then 976
    /// bytes copied from sector 700.
    /// </summary>
    private void WriteRuns(List<Extent2> filerun, long outputLength, Stream dest)
    {
        long num = 0L;
        foreach (var item in filerun)
        {
            if (num >= outputLength)
            {
                break;
            }

            var num4 = item.Start * 512;
            if (num4 > num)
            {
                var num5 = Math.Min(num4, outputLength) - num;
                WriteZeros(dest, num5);
                num += num5;
            }

            var num6 = num - num4;
            var num7 = item.Length2 * 512;
            if (!(num6 >= num7))
            {
                var num8 = Math.Min(num7 - num6, outputLength - num);
                var num9 = item.Tag + num6 / 512;
                var num10 = Math.Max(0L, (readableSectors - num9) * 512);
                if (num8 > num10)
                {
                    CopySectors(num9, num10, dest);
                    WriteZeros(dest, num8 - num10);
                }
                else
                {
                    CopySectors(num9, num8, dest);
                }

                num += num8;
            }
        }

        if (num < outputLength)
        {
            WriteZeros(dest, outputLength - num);
        }
    }

    /// <summary>
    /// Writes zeros through a buffer of at most 64 KiB.
    /// </summary>
    private static void WriteZeros(Stream dest, long count)
    {
        var zeros = new byte[(int)Math.Min(count, 65536L)];
        while (count > 0)
        {
            var chunk = (int)Math.Min(count, zeros.Length);
            dest.Write(zeros, 0, chunk);
            count -= chunk;
        }
    }

    public override void ExtractEntry(FolderItem file, Stream outputStream, ulong length)
    {
        if (file is not FileEntry eI || eI.IsCompressed)
        {
            return;
        }

        try
        {
            // A length of 0, or one at or above the file size, means the whole file.
            var length2 = (length > 0 && length < (ulong)eI.Size) ? ((long)length) : eI.Size;
            WriteRuns(GetRuns(eI), length2, outputStream);
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.ack() + eI.DefaultTitle + eI.Caption + Messages.BQ() + ex.Message);
        }

        // Flushed even after a logged failure, so partial output still reaches the stream.
        outputStream.Flush();
    }

    /// <summary>
    /// Rebuilds the live index and adds live files first. Recovery runs only if the progress
    /// handler returns true. completedHandler is reached even after an exception.
    /// </summary>
    public override void ScanVolume()
    {
        progressHandler(Messages.aC(), 0.0, ProgressStage.Started);
        try
        {
            ResetEntries();
            orphanFnodes.Clear();
            orphansReturned = false;
            RebuildIndex(true);
            if (progressHandler(Messages.acL(), 100.0, ProgressStage.Running))
            {
                RecoverDeleted();
            }
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.acl() + ex.Message);
            EndianConverter.LogException(ex);
        }
        completedHandler(GetResults());
        progressHandler(Messages.aC(), 100.0, ProgressStage.Finished);
    }

    /// <summary>
    /// ScanDirectoryBand fills remnants first. Recovering a directory scans its block, which can
    /// add remnants for further records, so the pass repeats while any directory was recovered. The
    /// dictionary stores the remnant count seen when a record was last tried, so a record is
    /// retried only after new remnants arrive for it. Example: pass 1 recovers a directory at
    /// sector 5000 and finds a remnant for a file at sector 6000; pass 2 recovers that file.
    /// </summary>
    private void RecoverDeleted()
    {
        ScanDirectoryBand();
        var list = new List<FileEntry>();
        var dictionary = new Dictionary<long, int>();
        var flag = true;
        while (flag)
        {
            flag = false;
            // ToList takes a snapshot because ScanDirBlock adds to remnants during the loop.
            foreach (var item in remnants.ToList())
            {
                var (key, value) = item;
                if (visitedFnodes.Contains(key) || recoveredEntries.ContainsKey(key) || IsAllocated(key))
                {
                    continue;
                }

                if (dictionary.TryGetValue(key, out var value2) && value2 == value.Count)
                {
                    continue;
                }

                dictionary[key] = value.Count;
                var ba = ReadFnode(key, allowDeleted: true);
                var item2 = (ba != null) ? FindRemnant(key, ba) : null;
                if (ba == null || item2 == null || !ba.Validate(totalSectors) || IsStaleCopy(ba))
                {
                    continue;
                }

                var generatedRootEntry = CreateRecoveredEntry(key, ba, item2);
                recoveredEntries[key] = generatedRootEntry;
                if (generatedRootEntry.IsCompressed)
                {
                    ScanDirBlock(generatedRootEntry.Length);
                    flag = true;
                }
                else
                {
                    list.Add(generatedRootEntry);
                }
            }
        }

        // Paths are resolved only after the loop ends, so every recovered parent directory is
        // already known.
        foreach (var item3 in list)
        {
            item3.DefaultTitle = ResolvePath(item3.EndOffset);
            AddEntry(item3);
        }
    }

    /// <summary>
    /// EndOffset takes the parent record sector from the record. Timestamps start at zero and are
    /// overwritten by LoadFrom when a remnant exists. SetExpanded(true) makes GetRuns use the
    /// strict raw parser. Without a remnant, name, kind and size come from the record itself.
    /// </summary>
    private FileEntry CreateRecoveredEntry(long sectorNumber, ImageHeader dirEntry, HeaderRef? remnant)
    {
        var eI = new FileEntry(this)
        {
            StartOffset = sectorNumber,
            Record = dirEntry,
            EndOffset = dirEntry.Section,
            IsCompressed = dirEntry.HasExtra()
        };
        eI.Length = (eI.IsCompressed ? dirEntry.TailValue() : 0);
        ((DiskViewModel)eI).SetExpanded(true);
        eI.CreatedOn = new DateTime(0L);
        eI.ModifiedOn = new DateTime(0L);
        eI.AccessedOn = new DateTime(0L);
        var eI2 = eI;
        if (remnant != null)
        {
            eI2.Caption = DecodeName(remnant.Header.Names, remnant.Header.Ordinal2);
            eI2.LoadFrom(remnant.Header);
            eI2.Limit = remnant.Offset;
        }
        else
        {
            eI2.Caption = DecodeName(dirEntry.NameBytes, 0);
            eI2.Kind3 = (byte)(dirEntry.HasExtra() ? 16 : 0);
            eI2.Size = (dirEntry.HasExtra() ? 0 : dirEntry.Symbol);
            eI2.IsVisible = dirEntry.NameLength > 15;
        }

        if (!eI2.IsCompressed)
        {
            GetRuns(eI2);
            eI2.Kind = GetEntryKind(eI2);
            if (eI2.IsVisible)
            {
                eI2.Caption += Messages.acM() + DetectFileType(eI2);
            }
        }
        else if (eI2.IsVisible)
        {
            eI2.Caption += Messages.acM();
        }

        return eI2;
    }

    /// <summary>
    /// Returns Missing when the runs are incomplete, or when a non-empty file has none. A data
    /// sector inside live allocated runs also means Missing. Free data sectors are tolerated only
    /// if the record's own sector is free and outside a live directory block. Only sectors within
    /// the file size are checked: size 1500 gives 3 sectors, so a run starting at file sector 2
    /// checks just 1 sector.
    /// </summary>
    private EntryKind GetEntryKind(FileEntry f)
    {
        var list = GetRuns(f);
        if (!f.IsEnabled || (list.Count == 0 && f.Size > 0))
        {
            return EntryKind.Missing;
        }

        var flag = IsSectorFree(f.StartOffset) && !IsDirectoryBlock(f.StartOffset);
        long num = (f.Size + 512 - 1) / 512;
        foreach (var item in list)
        {
            long num2 = Math.Min(item.Length2, Math.Max(0L, num - item.Start));
            for (var num3 = item.Tag; num3 < item.Tag + num2; num3++)
            {
                if (IsAllocated(num3) || (!flag && IsSectorFree(num3)))
                {
                    return EntryKind.Missing;
                }
            }
        }

        return EntryKind.Mapped;
    }

    /// <summary>
    /// Reads up to the first 512 bytes, zero-padded, and returns the lowercased name from the first
    /// registered handler that identifies them. Errors give the same result as no match.
    /// </summary>
    private string DetectFileType(FileEntry f)
    {
        try
        {
            var list = GetRuns(f);
            if (list.Count == 0 || f.Size == 0)
            {
                return Messages.aC();
            }

            using var memoryStream = new MemoryStream();
            WriteRuns(list, Math.Min(f.Size, 512L), memoryStream);
            var array = new byte[512];
            System.Buffer.BlockCopy(memoryStream.ToArray(), 0, array, 0, (int)memoryStream.Length);
            foreach (var fileType in FormatRegistry.Handlers())
            {
                var file = fileType.Identify(array, null, 0L);
                if (file != null)
                {
                    return Messages.gx() + file.Name().ToLower();
                }
            }
        }
        catch
        {
        }

        return Messages.aC();
    }

    /// <summary>
    /// Walks up through EndOffset for at most 64 levels. The walk stops at a live directory (full
    /// path), a cached path, a loop, or a parent that can't be recovered (fallback root made from
    /// the separators and Messages.Ib()). The path is then built back down, caching each
    /// directory's path and depth. A depth above 64 restarts at the fallback root.
    /// </summary>
    private string ResolvePath(long fnode)
    {
        var value = EndianConverter.PathSeparator.ToString();
        var text = value + Messages.Ib() + value;
        var list = new List<FileEntry>();
        var hashSet = new HashSet<long>();
        var name = text;
        var num = 0;
        var key = fnode;
        while (true)
        {
            FileEntry? eI;
            if (knownDirectories.TryGetValue(key, out eI))
            {
                name = eI.DefaultTitle + eI.Caption + value;
                break;
            }

            (string Name, int Depth) tuple;
            if (pathCache.TryGetValue(key, out tuple))
            {
                (string Name, int Depth) tuple2 = tuple;
                name = tuple2.Name;
                num = tuple2.Depth;
                break;
            }

            if (list.Count >= 64 || !hashSet.Add(key))
            {
                break;
            }

            var item = GetRecoveredDirectory(key);
            if (item == null)
            {
                break;
            }

            list.Add(item);
            key = item.EndOffset;
        }

        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (++num > 64)
            {
                name = text;
                num = 1;
            }

            name = name + list[i].Caption + value;
            pathCache[list[i].StartOffset] = (name, num);
        }

        return name;
    }

    /// <summary>
    /// Returns a recovered directory for the record sector, creating it from an orphan or a
    /// deleted-allowed read. A live record sector that was never recovered, or a recovered
    /// non-directory, gives null.
    /// </summary>
    private FileEntry? GetRecoveredDirectory(long fnode)
    {
        FileEntry? value;
        if (!recoveredEntries.TryGetValue(fnode, out value))
        {
            ImageHeader? ba = null;
            if (!visitedFnodes.Contains(fnode))
            {
                ImageHeader? ba2;
                ba = (orphanFnodes.TryGetValue(fnode, out ba2) ? ba2 : ReadFnode(fnode, allowDeleted: true));
            }

            if (ba == null || !ba.HasExtra() || !ba.Validate(totalSectors))
            {
                return null;
            }

            value = CreateRecoveredEntry(fnode, ba, FindRemnant(fnode, ba));
            recoveredEntries[fnode] = value;
        }

        if (!value.IsCompressed)
        {
            return null;
        }

        return value;
    }

    public override void ProcessRawSector(long start, byte[] sector, int offset)
    {
        var lookup = start - GetStartOffset();
        // start is an absolute byte position and must be sector-aligned inside the volume, and
        // offset must be at least 512.
        if (lookup < 0 || lookup % 512 != 0 || offset < 512)
        {
            return;
        }

        var num = lookup / 512;
        if (num >= totalSectors)
        {
            return;
        }

        try
        {
            var flag = ImageHeader.HasSignature(sector, 0) || ImageHeader.IsPlausible(sector, 0);
            if (!flag && !VersionHeader.IsValid(sector, 0, num, true))
            {
                return;
            }

            if (!indexReady)
            {
                // The index is built without adding entries, and only until a build completes
                // uncancelled.
                RebuildIndex(false);
            }

            if (IsAllocated(num))
            {
                return;
            }

            // Record-like sectors that are unknown, valid and not stale copies become orphans.
            // Otherwise the sector passed as a directory block and is scanned for remnants.
            if (flag)
            {
                if (!(visitedFnodes.Contains(num) || recoveredEntries.ContainsKey(num) || orphanFnodes.ContainsKey(num)))
                {
                    var ba = new ImageHeader(sector, 0);
                    if (ba.Validate(totalSectors) && !IsStaleCopy(ba))
                    {
                        orphanFnodes[num] = ba;
                    }
                }
            }
            else
            {
                ScanDirBlock(num);
            }
        }
        catch (Exception ex)
        {
            EndianConverter.Log(Messages.acm() + ex.Message);
        }
    }

    /// <summary>
    /// Every cache is cleared and the root is seeded. The finally block rebuilds the sorted arrays
    /// even after an exception or cancellation, and indexReady stays false when cancelled so
    /// ProcessRawSector tries again.
    /// </summary>
    private void RebuildIndex(bool e)
    {
        visitedFnodes.Clear();
        directoryBlocks.Clear();
        knownDirectories.Clear();
        allocatedRuns.Clear();
        firstRunOwners.Clear();
        remnants.Clear();
        scannedDirBlocks.Clear();
        recoveredEntries.Clear();
        pathCache.Clear();
        visitedFnodes.Add(rootDirectory.StartOffset);
        knownDirectories[rootDirectory.StartOffset] = rootDirectory;
        try
        {
            if (rootDirectory.Record != null)
            {
                IndexDirectory(rootDirectory, e, 0);
            }
        }
        finally
        {
            runStarts = new long[allocatedRuns.Count];
            runEnds = new long[allocatedRuns.Count];
            var num = 0;
            foreach (var item in allocatedRuns.OrderBy(x => x.Start))
            {
                var start = item.Start;
                var end = item.End;
                runStarts[num] = start;
                runEnds[num] = end;
                num++;
            }

            indexReady = !GetReader().GetCancellationToken().IsCancellationRequested;
        }
    }

    /// <summary>
    /// Returns false only to pass cancellation up the tree. Progress is reported at the top level
    /// only, by child position: child 3 of 10 reports 20%.
    /// </summary>
    private bool IndexDirectory(FileEntry dir, bool fullDump, int depth)
    {
        if (depth > 64)
        {
            return true;
        }

        LoadChildren(dir, true);
        var list = dir.Children ?? [];
        for (var i = 0; i < list.Count; i++)
        {
            var directory = (FileEntry)list[i];
            if (!visitedFnodes.Add(directory.StartOffset))
            {
                continue;
            }

            if (directory.IsCompressed)
            {
                if (depth == 0 && IsReportingProgress() && !progressHandler(Messages.aax() + directory.Caption, i * 100.0 / list.Count, ProgressStage.Running))
                {
                    return false;
                }

                if (GetFnode(directory) == null)
                {
                    directory.Children = [];
                    continue;
                }

                knownDirectories[directory.StartOffset] = directory;
                if (!IndexDirectory(directory, fullDump, depth + 1))
                {
                    return false;
                }
            }
            else
            {
                var list2 = GetRuns(directory);
                foreach (var item in list2)
                {
                    // Stored as disk ranges [Tag, Tag+Length2).
                    allocatedRuns.Add((item.Tag, item.Tag + item.Length2));
                }

                if (list2.Count > 0 && directory.Record != null)
                {
                    firstRunOwners[list2[0].Tag] = directory.Record;
                }

                if (fullDump)
                {
                    AddEntry(directory);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// BinarySearch finds the last run starting at or before the sector, and ~num-1 handles a miss.
    /// Up to 8 earlier runs are checked for an end past the sector. Example: starts [10,50], ends
    /// [20,60]: sector 55 maps to index 1 and is allocated; sector 5 gives -1, so the answer is
    /// false.
    /// </summary>
    private bool IsAllocated(long sectorNumber)
    {
        var num = Array.BinarySearch(runStarts, sectorNumber);
        if (num < 0)
        {
            num = ~num - 1;
        }

        for (var i = num; i >= 0 && i > num - 8; i--)
        {
            if (sectorNumber < runEnds[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True if the sector falls in any of the 4 sectors of a live directory block.
    /// </summary>
    private bool IsDirectoryBlock(long sectorNumber)
    {
        for (var i = 0; i < 4; i++)
        {
            if (directoryBlocks.Contains(sectorNumber - i))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsStaleCopy(ImageHeader dirEntry)
    {
        var num = 8;
        // The bytes at 8, 12 and 16 are the first leaf run of a direct table (file start 0,
        // nonzero length, disk sector). A file record whose first run starts where a live file's
        // does, and whose name is identical, is treated as a copy of that live record.
        return !dirEntry.HasExtra() && !dirEntry.Table.IsExtended() && BitConverter.ToUInt32(dirEntry.Raw, num) == 0 && BitConverter.ToUInt32(dirEntry.Raw, num + 4) != 0 && firstRunOwners.TryGetValue(EndianConverter.FromLittleEndian(BitConverter.ToUInt32(dirEntry.Raw, num + 8)), out var value) && value.NameLength == dirEntry.NameLength && dirEntry.NameBytes.AsSpan().SequenceEqual(value.NameBytes.AsSpan());
    }

    /// <summary>
    /// Scanning starts after the used bytes rounded up to 4 (45 becomes 48), and each candidate
    /// needs 32 bytes of room. A failed lenient parse advances 4 bytes. An accepted entry advances
    /// by its size and is stored under its target, at most 16 per target.
    /// </summary>
    private void ScanForRemnants(byte[] sector, int start, long fnode, int noNameNameLength)
    {
        var num = noNameNameLength + 3 & -4;
        var num2 = start + 2048;
        while (start + num + 32 <= num2)
        {
            var dirEntry = RecordHeader2.Parse(sector, start + num, num2, true);
            if (dirEntry == null || dirEntry.IsRelocatable() || dirEntry.IsDebug() || !IsValidSector(dirEntry.BaseAddress2) || !dirEntry.HasValidNames())
            {
                num += 4;
                continue;
            }

            if (!remnants.TryGetValue(dirEntry.BaseAddress2, out List<HeaderRef>? value))
            {
                value = [];
                remnants[dirEntry.BaseAddress2] = value;
            }

            if (value.Count < 16)
            {
                value.Add(new HeaderRef(dirEntry, fnode));
            }

            num += (int)dirEntry.TotalSize;
        }
    }

    /// <summary>
    /// Checks every 4-sector-aligned block from LinkerOffset to SymbolOffset inclusive, reading 128
    /// sectors at a time, with each chunk trimmed to a multiple of 4. Example: the band 1000..1009
    /// tests blocks 1000 and 1004. Blocks not walked live are scanned from byte 20.
    /// </summary>
    private void ScanDirectoryBand()
    {
        long num = Superblock.LinkerOffset;
        var num2 = Math.Min(Superblock.SymbolOffset + 1, readableSectors);
        if (!IsValidSector(num) || num2 <= num)
        {
            return;
        }

        var array = new byte[65536];
        for (var num3 = num; num3 + 4 <= num2; num3 += 128L)
        {
            var num4 = (int)Math.Min(128L, num2 - num3);
            num4 -= num4 % 4;
            ReadSectors(num3, array, 0, num4);
            for (var i = 0; i < num4; i += 4)
            {
                var sectorNumber = num3 + i;
                if (!directoryBlocks.Contains(sectorNumber) && VersionHeader.IsValid(array, i * 512, sectorNumber, true) && scannedDirBlocks.Add(sectorNumber))
                {
                    ScanForRemnants(array, i * 512, sectorNumber, 20);
                }
            }
        }
    }

    /// <summary>
    /// Scans a single block for remnants, skipping live blocks and blocks already scanned.
    /// </summary>
    private void ScanDirBlock(long fnode)
    {
        if (!IsValidSector(fnode, 4L) || directoryBlocks.Contains(fnode) || !scannedDirBlocks.Add(fnode))
        {
            return;
        }

        var array = new byte[2048];
        ReadSectors(fnode, array, 0, 4);
        if (VersionHeader.IsValid(array, 0, fnode, true))
        {
            ScanForRemnants(array, 0, fnode, 20);
        }
    }

    /// <summary>
    /// Returns the first remnant whose name matches the record and whose directory flag agrees with
    /// it.
    /// </summary>
    private HeaderRef? FindRemnant(long fnode, ImageHeader dirEntryFile)
    {
        if (remnants.TryGetValue(fnode, out List<HeaderRef>? value))
        {
            foreach (var item in value)
            {
                if (dirEntryFile.MatchesName(item.Header.Names) && dirEntryFile.HasExtra() == item.Header.IsPacked())
                {
                    return item;
                }
            }
        }

        return null;
    }

    public bool HasOrphanFnodes()
    {
        return orphanFnodes.Count > 0;
    }

    public void SetExclusions(ISet<long> recoveredSectors, ISet<long> allReferencedSectors)
    {
    }

    /// <summary>
    /// Runs once per scan (ScanVolume resets the flag) in sector order. Recovered directories are
    /// registered so paths resolve through them, but only files are returned.
    /// </summary>
    public List<FolderItem> RecoverEntries(IEnumerable<FileItem> items)
    {
        var list = new List<FolderItem>();
        if (orphansReturned)
        {
            return list;
        }

        orphansReturned = true;
        var list2 = new List<FileEntry>();
        foreach (var item in orphanFnodes.OrderBy(x => x.Key))
        {
            var key = item.Key;
            var value = item.Value;
            if (!recoveredEntries.ContainsKey(key))
            {
                var num = CreateRecoveredEntry(key, value, FindRemnant(key, value));
                recoveredEntries[key] = num;
                if (!num.IsCompressed)
                {
                    list2.Add(num);
                }
            }
        }

        foreach (var item2 in list2)
        {
            item2.DefaultTitle = ResolvePath(item2.EndOffset);
            list.Add(item2);
        }

        return list;
    }

    public override long GetVolumeSize()
    {
        return totalSectors * 512;
    }

    public override string GetPath(FolderItem file)
    {
        return file.DefaultTitle;
    }

    public override bool IsDirectory(FolderItem file)
    {
        return file is FileEntry eI && eI.IsCompressed;
    }

    /// <summary>
    /// A file reports the disk position of its first run in file order, and anything else reports
    /// its record sector.
    /// </summary>
    public override long GetEntryOffset(FolderItem file)
    {
        if (file is not FileEntry eI)
        {
            return 0L;
        }

        if (!eI.IsCompressed)
        {
            var list = GetRuns(eI);
            if (list.Count > 0)
            {
                return GetStartOffset() + list[0].Tag * 512;
            }
        }

        return GetStartOffset() + eI.StartOffset * 512;
    }

    /// <summary>
    /// Fragmented means some run in file order does not start on disk right after the previous one.
    /// </summary>
    public override bool IsFragmented(FolderItem file)
    {
        if (file is not FileEntry eI || eI.IsCompressed)
        {
            return false;
        }

        var list = GetRuns(eI);
        for (var i = 1; i < list.Count; i++)
        {
            if (list[i].Tag != list[i - 1].Tag + list[i - 1].Length2)
            {
                return true;
            }
        }

        return false;
    }

    public override void WriteProperties(PropertyWriter properties)
    {
        base.WriteProperties(properties);
        properties.Add(Messages.acN(), Header.ProductName);
        properties.Add(Messages.vw(), Header.Checksum.ToString(Messages.FC()));
        properties.Add(Messages.acn(), Header.Size, true);
        properties.Add(Messages.acO(), (long)Header.Flags, true);
        Superblock.WriteTo(properties);
        if (CodePageBlock.IsRecognized())
        {
            CodePageBlock.WriteTo(properties);
            properties.Add(Messages.aco(), (codePageDescriptions.Count > 0) ? string.Join(Messages.bE(), codePageDescriptions) : Messages.bS());
        }
        else
        {
            properties.Add(Messages.acP(), Messages.acp());
        }

        // The count appears only if the bitmap was already loaded; this method does not trigger a
        // load.
        if (bitmap != null)
        {
            properties.Add(Messages.acQ(), CountSetBits(bitmap), true);
        }
    }
}
