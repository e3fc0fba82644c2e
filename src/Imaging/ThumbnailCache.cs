/*
 * Makes thumbnails on one low-priority background thread. Callers queue entries with Enqueue; the
 * thread takes the oldest request that is not yet cached, finds a format handler, decodes the
 * image, scales it to fit the size limits, caches it, sets the entry's Partition state and calls
 * the ready handlers. GetThumbnail answers from the cache at once, falling back to the failed or
 * placeholder image. The request list, the cache and its insertion-order queue are shared with the
 * thread under lock(this), and the volatile stopping flag is polled to end the loop.
 */
namespace Imaging
{
	using App.Errors;
	using FileFormats;
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Threading;
	using System.Threading.Tasks;
	using ViewModels;

	// Class representing a thread whose task is to make thumbnails of disk files
	public class ThumbnailCache
	{
		public delegate void ThumbnailReadyHandler(DiskViewModel entry);
		private readonly DiskReader reader;
		private int maxWidth;
		private int maxHeight;

		public int MaxWidth()
		{
			return maxWidth;
		}

		private void SetMaxWidth(int value)
		{
			maxWidth = value;
		}

		public int MaxHeight()
		{
			return maxHeight;
		}

		private void SetMaxHeight(int value)
		{
			maxHeight = value;
		}
		private Image failedImage;
		private Image placeholderImage;
		private volatile bool stopping;
		private Thread thread;
		private ThumbnailReadyHandler readyHandler;

		/// <summary>
		/// Adds the handler without a lock: if another thread replaced readyHandler between the
		/// read and the swap, CompareExchange returns that newer value and the loop combines again.
		/// </summary>
		public void AddReadyHandler(ThumbnailReadyHandler handler)
		{
			ThumbnailReadyHandler current = readyHandler;
			ThumbnailReadyHandler previous;
			do
			{
				previous = current;
				ThumbnailReadyHandler combined = (ThumbnailReadyHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref readyHandler, combined, previous);
			}
			while (current != previous);
		}

		// Images which have been loaded (already downsized to the appropriate thumbnail size)
		private readonly Dictionary<DiskViewModel, Image> thumbnails = new Dictionary<DiskViewModel, Image>();

		// Queue used to remove older entries from thumbnails
		private readonly Queue<DiskViewModel> thumbnailOrder = new Queue<DiskViewModel>();

		// List of requested entries
		private readonly List<DiskViewModel> requests = new List<DiskViewModel>();

		/// <summary>
		/// One size is used for both limits, so thumbnails fit a square box.
		/// </summary>
		public ThumbnailCache(DiskReader reader, int size, Image failedImage, Image placeholderImage)
		{
			this.reader = reader;
			this.failedImage = failedImage;
			this.placeholderImage = placeholderImage;
			SetSize(size);
		}

		public void SetSize(int size)
		{
			SetMaxWidth(size);
			SetMaxHeight(MaxWidth());
		}

		public void Start()
		{
			// A second Start is a no-op while a thread exists; Stop clears the field so the thread
			// can be started again.
			if (thread == null)
			{
				stopping = false;
				thread = new Thread(Run, EndianConverter.ThreadStackSize)
				{
					Priority = ThreadPriority.Lowest
				};
				thread.Start();
			}
		}

		public void Stop()
		{
			stopping = true;
			// Blocks the caller, polling every 100 ms, until the thread has left its loop; only
			// then are requests and cache cleared.
			while (thread != null && thread.IsAlive)
			{
				Thread.Sleep(100);
			}
			thread = null;
			requests.Clear();
			thumbnails.Clear();
		}

		/// <summary>
		/// Waits for the thread with Join on the thread pool, then calls Stop, which finds the
		/// thread finished and clears state.
		/// </summary>
		public async Task StopAsync()
		{
			stopping = true;
			var current = thread;
			if (current != null)
				await Task.Run(current.Join);
			Stop();
		}

		private void Run()
		{
			try
			{
				DiskViewModel entry = null;
				Image image = null;
				string text = null;
				LoadStatus status = LoadStatus.Text;
				while (!stopping)
				{
					entry = null;
					Image thumbnail;
					lock (this)
					{
						// Requests are taken oldest first; entries already cached, or whose
						// Partition is above Loaded in the enum order, are dropped without being
						// decoded.
						while (requests.Count > 0)
						{
							DiskViewModel candidate = requests[0];
							requests.RemoveAt(0);
							if (!thumbnails.ContainsKey(candidate) && candidate.Partition <= EntryState.Loaded)
							{
								entry = candidate;
								break;
							}
						}
					}
					if (entry == null)
					{
						// With nothing to do the thread sleeps 200 ms before checking again.
						Thread.Sleep(200);
					}
					else
					{
						image = null;
						text = null;
						status = LoadStatus.Text;
						try
						{
							if (entry is FolderItem folderItem && folderItem.Provider != null)
							{
								using MemoryStream data = new MemoryStream();
								folderItem.Provider.ExtractEntry(folderItem, data, (ulong)reader.SectorSize());
								byte[] header = new byte[reader.SectorSize()];
								// The header is one sector long; for a smaller entry only its size
								// is read. Example: sector 512, entry of 100 bytes gives 100 bytes
								// followed by zeros.
								int count = entry.Size < reader.SectorSize() ? (int)entry.Size : reader.SectorSize();
								data.Seek(0L, SeekOrigin.Begin);
								data.Read(header, 0, count);
								FormatHandler handler = null;
								// The first handler whose Identify returns non-null is used.
								foreach (FormatHandler candidateHandler in FormatRegistry.Handlers())
								{
									if (candidateHandler.Identify(header, null, 0L) != null)
									{
										handler = candidateHandler;
										break;
									}
								}
								// A handler that supports partial decoding reads from the provider
								// as a stream; any other handler gets up to 20,000,000 bytes
								// extracted into memory.
								if (handler != null && handler.SupportsPartial())
								{
									using ProviderStream providerStream = new ProviderStream(folderItem.Provider, folderItem);
									handler.Decode(providerStream, ref image, ref text, ref status, new PropertyWriter(), true);
								}
								else if (handler != null)
								{
									data.Seek(0L, SeekOrigin.Begin);
									folderItem.Provider.ExtractEntry(folderItem, data, 20000000uL);
									data.Seek(0L, SeekOrigin.Begin);
									handler.Decode(data, ref image, ref text, ref status, new PropertyWriter(), true);
								}
							}
							else
							{
								// Selectable entries are read at their own size; others are read
								// from TotalBytes up to the end of the disk, capped at 20,000,000
								// bytes. The reader is locked so this read does not interleave
								// with other users of it.
								long length = entry.CanSelect() ? entry.Size : Math.Min(reader.GetLength() - entry.TotalBytes, 20000000L);
								lock (reader)
								{
									using SourceStream source = new SourceStream(reader, entry.TotalBytes, length);
									entry.Filter.owner.Decode(source, ref image, ref text, ref status, new PropertyWriter(), true);
								}
							}
						}
						catch (Exception ex)
						{
							// A decode error is only logged; with no image the entry is then
							// marked Failed below.
							EndianConverter.Log("Thumbnail exception: " + ex.Message + "\r\n" + ex.StackTrace);
						}
						thumbnail = null;
						if (image != null)
						{
							if (image.Width <= MaxWidth() && image.Height <= MaxHeight())
							{
								thumbnail = image;
							}
							else
							{
								// Example: 800x600 with a limit of 128 gives scale min(0.16,
								// 0.213) = 0.16, so 128x96; Math.Max keeps very thin images at
								// least 1 pixel wide or tall.
								double scale = Math.Min((double)MaxWidth() / (double)image.Width, (double)MaxHeight() / (double)image.Height);
								int width = Math.Max(1, (int)((double)image.Width * scale));
								int height = Math.Max(1, (int)((double)image.Height * scale));
								thumbnail = ImageFactory.Scale(image, width, height);
								image.Dispose();
							}
						}
						// Checked after decoding so nothing is stored or reported once stopping
						// has begun.
						if (stopping)
						{
							break;
						}
						if (thumbnail != null)
						{
							lock (this)
							{
								// The order queue gets an entry only on first insert, so replacing
								// a cached image does not add a duplicate.
								if (!thumbnails.ContainsKey(entry))
								{
									thumbnailOrder.Enqueue(entry);
								}
								thumbnails[entry] = thumbnail;
								// Past 4096 cached images the 100 oldest are dropped and set back
								// to NotLoaded, so they can be requested and decoded again.
								if (thumbnailOrder.Count > 4096)
								{
									for (int i = 0; i < 100; i++)
									{
										DiskViewModel oldest = thumbnailOrder.Dequeue();
										thumbnails.Remove(oldest);
										oldest.Partition = EntryState.NotLoaded;
									}
								}
							}
							entry.Partition = EntryState.Loaded;
						}
						else
						{
							entry.Partition = EntryState.Failed;
						}
						// Ready handlers run on this worker thread, not on the caller's thread.
						readyHandler(entry);
					}
				}
			}
			catch (Exception ex)
			{
				EndianConverter.Log("Thumbnail thread exception: " + ex.Message + "\r\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Pending requests are always dropped; cached images only when clearCache is true.
		/// </summary>
		public void Clear(bool clearCache = false)
		{
			lock (this)
			{
				if (clearCache)
				{
					thumbnailOrder.Clear();
					thumbnails.Clear();
				}
				requests.Clear();
			}
		}

		public Image GetThumbnail(DiskViewModel entry)
		{
			lock (this)
			{
				Image result;
				if (thumbnails.TryGetValue(entry, out result))
				{
					return result;
				}
				// An entry not in the cache gets the failed image if decoding failed before,
				// otherwise the placeholder.
				if (entry.Partition == EntryState.Failed)
				{
					return failedImage;
				}
				return placeholderImage;
			}
		}

		/// <summary>
		/// Entries already cached, already failed or already pending are ignored; past 256 pending
		/// requests the oldest is dropped.
		/// </summary>
		public void Enqueue(DiskViewModel entry)
		{
			lock (this)
			{
				if (thumbnails.TryGetValue(entry, out var _))
				{
					return;
				}
				if (entry.Partition == EntryState.Failed)
				{
					return;
				}
				if (requests.Contains(entry))
				{
					return;
				}
				requests.Remove(entry);
				requests.Add(entry);
				if (requests.Count > 256)
				{
					requests.RemoveAt(0);
				}
			}
		}

		/// <summary>
		/// Removes only the pending request; a decode already running for this entry still
		/// finishes.
		/// </summary>
		public void Cancel(DiskViewModel entry)
		{
			lock (this)
			{
				requests.Remove(entry);
			}
		}
	}
}
