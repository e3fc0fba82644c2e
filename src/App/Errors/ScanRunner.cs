using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FileFormats;
using Imaging;
using ViewModels;

namespace App.Errors
{
    /// <summary>
    /// The carving pass: steps through the disk's sectors from a start offset, shows each sector
    /// to the volumes (ProcessRawSector) and to the enabled format handlers, and hands each file
    /// a handler identifies to the host, sized by the handler's Recover. It runs on its own thread
    /// from Resume until the end of the disk or until Stop; a stopped pass is paused and resumes
    /// where it stopped.
    /// </summary>
    public class ScanRunner
    {
        /// <summary>The bytes shown to the handlers at each sector. Some handlers look past the
        /// first sector (a font's tables, a custom signature searched in the whole buffer).</summary>
        private const int IdentifyLength = 8192;

        /// <summary>The bytes read from the disk at once.</summary>
        private const int WindowLength = 1 << 20;

        private readonly DiskReader reader;
        private readonly List<VolumeBase> partitions;
        private readonly List<FormatHandler> handlers;
        private readonly IExportHost host;
        private readonly List<Action> progressHandlers = new List<Action>();
        /// <summary>How many of each volume's entries the host has already been given.</summary>
        private readonly Dictionary<VolumeBase, int> entriesHanded = new Dictionary<VolumeBase, int>();
        private long position;
        private volatile bool stopRequested;
        private volatile bool paused;
        private Thread thread;

        public ScanRunner(DiskReader reader, List<VolumeBase> partitions, long startOffset, List<FormatHandler> handlers, IExportHost host)
        {
            this.reader = reader;
            this.partitions = partitions ?? new List<VolumeBase>();
            this.handlers = handlers;
            this.host = host;
            int sectorSize = SectorLength();
            // The pass steps by whole sectors.
            position = Math.Max(0, startOffset) / sectorSize * sectorSize;
        }

        /// <summary>Called on the scan thread after each stretch of the disk is read.</summary>
        public void AddProgressHandler(Action handler)
        {
            progressHandlers.Add(handler);
        }

        /// <summary>The disk offset the pass has reached.</summary>
        public long CurrentPosition()
        {
            return Interlocked.Read(ref position);
        }

        public bool IsRunning()
        {
            Thread current = thread;
            return current != null && current.IsAlive;
        }

        /// <summary>True once a stopped pass has ended before the end of the disk.</summary>
        public bool IsPaused()
        {
            return paused;
        }

        /// <summary>Starts the pass, or goes on from where it stopped. Does nothing while it runs.</summary>
        public void Resume()
        {
            if (IsRunning())
            {
                return;
            }
            stopRequested = false;
            paused = false;
            // What the volumes listed before the pass the host already has.
            foreach (VolumeBase volume in partitions)
            {
                if (!entriesHanded.ContainsKey(volume))
                {
                    entriesHanded[volume] = volume.GetResults().Count;
                }
            }
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start();
        }

        /// <summary>Asks the pass to stop after the sector it is on; does not wait.</summary>
        public void Stop()
        {
            stopRequested = true;
        }

        /// <summary>Stops the pass and waits, off the calling thread, until it has ended.</summary>
        public async Task StopAsync()
        {
            Stop();
            Thread current = thread;
            if (current != null)
            {
                await Task.Run(current.Join);
            }
        }

        private int SectorLength()
        {
            int size = reader.SectorSize();
            return size > 0 ? size : 512;
        }

        /// <summary>
        /// VolumeBase.IsAborted is not asked: page 2 sets it when it is left, before this pass
        /// starts, and a read error the user cancels ends the pass by its own exception.
        /// </summary>
        private bool ShouldStop()
        {
            return stopRequested || reader.GetCancellationToken().IsCancellationRequested;
        }

        private void Run()
        {
            host.ExportStarted();
            try
            {
                Scan();
            }
            catch (Exception ex)
            {
                EndianConverter.LogException(ex);
            }
            finally
            {
                // A pass that stops before the end is paused, so it can be resumed.
                paused = CurrentPosition() < reader.GetLength();
                HandNewEntries();
                host.ExportFinished();
            }
        }

        private void Scan()
        {
            int sectorSize = SectorLength();
            long length = reader.GetLength();
            // The window is read with IdentifyLength bytes to spare, so each sector's buffer is a
            // copy out of it.
            int windowSectors = Math.Max(1, WindowLength / sectorSize);
            int identifyLength = Math.Max(sectorSize, IdentifyLength / sectorSize * sectorSize);
            byte[] window = new byte[windowSectors * sectorSize + identifyLength];
            byte[] bytes = new byte[identifyLength];
            byte[] sector = new byte[sectorSize];

            while (CurrentPosition() < length && !ShouldStop())
            {
                long windowStart = CurrentPosition();
                lock (reader)
                {
                    reader.Seek(windowStart);
                    reader.Read(window, 0, window.Length);
                }
                for (int i = 0; i < windowSectors; i++)
                {
                    long offset = windowStart + (long)i * sectorSize;
                    if (offset >= length || ShouldStop())
                    {
                        break;
                    }
                    Array.Copy(window, i * sectorSize, bytes, 0, bytes.Length);
                    Array.Copy(window, i * sectorSize, sector, 0, sectorSize);
                    foreach (VolumeBase volume in partitions)
                    {
                        try
                        {
                            volume.ProcessRawSector(offset, sector, sectorSize);
                        }
                        catch (Exception ex)
                        {
                            EndianConverter.LogException(ex);
                        }
                    }
                    IdentifyAt(offset, bytes);
                    Interlocked.Exchange(ref position, offset + sectorSize);
                }
                foreach (Action handler in progressHandlers)
                {
                    handler();
                }
            }
        }

        /// <summary>
        /// Asks each handler in turn; the first that identifies the bytes with an enabled format
        /// makes the item. The reader is held and set at the offset for each call, since some
        /// handlers read from its position.
        /// </summary>
        private void IdentifyAt(long offset, byte[] bytes)
        {
            foreach (FormatHandler handler in handlers)
            {
                FileItem item;
                FileItem overlay = null;
                lock (reader)
                {
                    FormatDescriptor descriptor;
                    try
                    {
                        reader.Seek(offset);
                        descriptor = handler.Identify(bytes, reader, offset);
                    }
                    catch (Exception ex)
                    {
                        EndianConverter.LogException(ex);
                        descriptor = null;
                    }
                    // A signature that lies HeaderOffset bytes into its file must be that far
                    // from the disk's start.
                    if (descriptor == null || !descriptor.IsEnabled || offset < descriptor.HeaderOffset())
                    {
                        continue;
                    }
                    item = new FileItem(descriptor, offset - descriptor.HeaderOffset());
                    try
                    {
                        reader.Seek(offset);
                        descriptor.owner.Recover(reader, item);
                        if (descriptor.owner is DvdIfoFormat dvd)
                        {
                            overlay = dvd.CreateOverlayItem(reader, item, bytes);
                        }
                    }
                    catch (Exception ex)
                    {
                        EndianConverter.LogException(ex);
                    }
                    reader.Seek(offset);
                }
                Hand(item);
                if (overlay != null && overlay.Filter.IsEnabled)
                {
                    Hand(overlay);
                }
                return;
            }
        }

        private void Hand(FileItem item)
        {
            // A size of 0 means the handler could not tell where the file ends.
            if (item.Size <= 0L)
            {
                item.SetBusy(true);
            }
            host.AddFile(item);
        }

        /// <summary>Gives the host the entries the volumes added since it was last given theirs.</summary>
        private void HandNewEntries()
        {
            foreach (VolumeBase volume in partitions)
            {
                List<FolderItem> results = volume.GetResults();
                entriesHanded.TryGetValue(volume, out int handed);
                if (results.Count > handed)
                {
                    host.AddFolders(results.GetRange(handed, results.Count - handed));
                }
                entriesHanded[volume] = results.Count;
            }
        }
    }
}
