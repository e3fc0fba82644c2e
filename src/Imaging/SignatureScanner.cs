/*
 * Runs one low-priority worker thread that takes queued folder items, newest first. For each item
 * whose uppercased caption ends with a descriptor name of a registered format handler, it extracts
 * up to 512 bytes and sets the item's Kind to Matched or Missing from that handler's Identify
 * result. Enqueue may run on any thread; the pending list is shared with the worker under its own
 * lock. Each result is posted to the UI thread, which asks the collection to refresh the item
 * unless Stop has already been called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Avalonia.Threading;
using DiskDigger.Collections;
using App.Errors;
using ViewModels;

namespace Imaging
{
    /// <summary>
    /// Background signature checker: reads the first bytes of each queued item,
    /// marks whether a known format handler recognizes them, and notifies the UI
    /// through the observable collection.
    /// </summary>
    public class SignatureScanner
    {
        private readonly SemiObservableCollection<FolderItem> fileList;
        private readonly bool isDeleted;
        private readonly int magicSearchBytes;
        private Thread thread;
        /// <summary>
        /// terminate is set by Stop and read by the worker between items; terminated is set by the
        /// worker as it exits.
        /// </summary>
        private bool terminate;
        private bool terminated;
        private readonly List<FolderItem> pending;
        private bool disposed;

        public SignatureScanner(SemiObservableCollection<FolderItem> fileList, bool isDeleted)
        {
            this.fileList = fileList;
            this.isDeleted = isDeleted;
            this.magicSearchBytes = 512;
            this.pending = new List<FolderItem>();
        }

        /// <summary>
        /// The finalizer stops the worker if its owner never did.
        /// </summary>
        ~SignatureScanner() { this.Stop(); }

        public void Start()
        {
            if (this.thread == null)
            {
                // Reset before the worker starts, so a Stop that comes first is not lost and a
                // scanner started again after Stop runs and notifies as before.
                this.terminate = false;
                this.terminated = false;
                this.disposed = false;
                this.thread = new Thread(this.Run, EndianConverter.ThreadStackSize)
                {
                    Priority = ThreadPriority.Lowest
                };
                this.thread.Start();
            }
        }

        public void Stop()
        {
            // This is set before waiting, so UI callbacks already queued by NotifyChanged do
            // nothing once stopping begins.
            this.disposed = true;
            if (this.thread != null)
            {
                this.terminate = true;
                while (!this.terminated) Thread.Sleep(100);
                this.thread = null;
            }
        }

        public void Enqueue(FolderItem file)
        {
            lock (this.pending)
            {
                // Once more than 256 items are waiting, the oldest is dropped; an item queued
                // again is moved to the end, so it is checked next.
                if (this.pending.Count > 256) this.pending.RemoveAt(0);
                this.pending.Remove(file);
                this.pending.Add(file);
            }
        }

        private void Run()
        {
            using var ms = new MemoryStream();
            try
            {
                byte[] buf = new byte[this.magicSearchBytes];
                while (!this.terminate)
                {
                    FolderItem file = null;
                    lock (this.pending)
                    {
                        if (this.pending.Count > 0)
                        {
                            // The last entry is taken, so the item queued most recently is checked
                            // first.
                            file = this.pending[this.pending.Count - 1];
                            this.pending.RemoveAt(this.pending.Count - 1);
                            file.Kind = EntryKind.Checking;
                        }
                    }
                    if (file == null)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    // The status stays Checking if no descriptor name matches the end of the
                    // caption or if extraction throws.
                    EntryKind status = EntryKind.Checking;
                    try
                    {
                        string ext = file.Caption.ToUpper();
                        foreach (var type in FormatRegistry.Handlers())
                        {
                            if (file.Kind == EntryKind.Matched) break;
                            foreach (var fi in type.Descriptors())
                            {
                                if (ext.EndsWith(fi.Name()))
                                {
                                    // The same MemoryStream and buffer serve every item, so the
                                    // stream is rewound before ExtractEntry writes and again
                                    // before reading; a file shorter than 512 bytes reads only its
                                    // Size, for example 100 bytes for a 100-byte file.
                                    ms.Seek(0, SeekOrigin.Begin);
                                    file.Provider?.ExtractEntry(file, ms, (ulong)this.magicSearchBytes);
                                    int toRead = file.Size < this.magicSearchBytes ? (int)file.Size : this.magicSearchBytes;
                                    ms.Seek(0, SeekOrigin.Begin);
                                    ms.ReadExactly(buf, 0, toRead);
                                    // When several descriptors match, the last one checked decides
                                    // the status.
                                    status = type.Identify(buf, null, 0L) != null ? EntryKind.Matched : EntryKind.Missing;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        EndianConverter.Log(Framework.Messages.fi() + e.Message);
                    }
                    file.Kind = status;
                    this.NotifyChanged(file);
                }
            }
            catch (Exception e)
            {
                EndianConverter.Log(Framework.Messages.fJ() + e.Message);
            }
            this.terminated = true;
        }

        private void NotifyChanged(FolderItem file)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (this.disposed) return;
                // Lists of deleted items pass the item's ViewMode to NotifyUpdate, and other lists
                // pass its SortOrder.
                this.fileList.NotifyUpdate(file, isDeleted ? file.ViewMode : file.SortOrder);
            });
        }
    }
}
