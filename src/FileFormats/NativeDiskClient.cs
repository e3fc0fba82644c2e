/*
 * Reads raw disks and image files through the operating system's native calls, and reports a
 * device's size, sector size, media kind, description, serial number, seek penalty and TRIM
 * support. GetDiskInfo opens its own short-lived handle and dispatches to a Windows path that
 * tries a chain of device queries, or a Unix path that seeks, probes and reads sysfs text files.
 * Open, Read and Close share the instance's handle, the Windows event-backed overlapped record
 * with its unmanaged transfer buffer, and the chosen seek and pread entry points. Open must
 * succeed before Read; a closed instance reports status 38 from Read, and LastStatus holds the
 * status of the latest Open or Read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using App.Errors;
using Imaging;
using Framework;

namespace FileFormats
{
	public sealed class NativeDiskClient : ClientBase, IDisposable
	{
		/// <summary>
		/// The status of the latest Open or Read: zero on success, otherwise the system error, the
		/// wait result or a fixed code.
		/// </summary>
		public int LastStatus
		{
			get { return lastError; }
		}

		private void SetLastError(int error)
		{
			lastError = error;
		}

		public bool IsOpen()
		{
			return handle != SystemInterop.InvalidHandle;
		}

		/// <summary>
		/// The returned DiskInfo starts with the caller's sector size, which each platform path
		/// overwrites once it finds the device's own value.
		/// </summary>
		public DiskInfo GetDiskInfo(string path, int sectorSize)
		{
			DiskInfo info = new DiskInfo
			{
				SectorSize = sectorSize
			};
			bool isWindows = EndianConverter.IsWindows;
			if (isWindows)
			{
				GetDiskInfoWindows(path, info);
			}
			else
			{
				GetDiskInfoUnix(path, info);
			}
			return info;
		}

		private static void GetDiskInfoWindows(string path, DiskInfo info)
		{
			// A second handle, separate from the one Open keeps, used only for the queries below
			// and closed in the finally block.
			IntPtr fileHandle = SystemInterop.CreateFile(path, 2147483648u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
			bool openFailed = fileHandle == SystemInterop.InvalidHandle;
			if (openFailed)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			EndianConverter.Log(Messages.OpeningDevice() + path + Messages.LogSuffix());
			IntPtr queryBuffer = Marshal.AllocHGlobal(new byte[256].Length);
			byte[] array = new byte[4096];
			IntPtr outputBuffer = Marshal.AllocHGlobal(array.Length);
			try
			{
				SystemInterop.ExtentRecord geometry;
				geometry = default(SystemInterop.ExtentRecord);
				SystemInterop.FileExtent geometryEx;
				geometryEx = default(SystemInterop.FileExtent);
				int bytesReturned = 0;
				// The size queries form a chain: each runs only while TotalSize is still zero, so
				// the first one that yields a size wins.
				bool sizeUnknown = info.TotalSize == 0L;
				if (sizeUnknown)
				{
					EndianConverter.Log(Messages.QueryingGeometryEx());
					bool gotGeometryEx = SystemInterop.DeviceIoControl(fileHandle, SystemInterop.IoControlCode.IoControl25, IntPtr.Zero, 0, queryBuffer, Marshal.SizeOf(geometryEx), ref bytesReturned, IntPtr.Zero);
					if (gotGeometryEx)
					{
						geometryEx = (SystemInterop.FileExtent)Marshal.PtrToStructure(queryBuffer, geometryEx.GetType());
						// Flag values 0 and 12 mean fixed media here, 11 means removable, and any
						// other value is unknown.
						bool isFlags0 = geometryEx.Flags == 0u;
						if (isFlags0)
						{
							info.MediaType = Messages.FixedMedia();
						}
						else
						{
							bool isFlags11 = geometryEx.Flags == 11u;
							if (isFlags11)
							{
								info.MediaType = Messages.RemovableMedia();
							}
							else
							{
								bool isFlags12 = geometryEx.Flags == 12u;
								if (isFlags12)
								{
									info.MediaType = Messages.FixedMedia();
								}
								else
								{
									info.MediaType = Messages.UnknownMedia();
								}
							}
						}
						// A sector size of zero is logged and replaced by 512, so that the
						// divisions below never divide by zero.
						info.SectorSize = geometryEx.Level;
						bool noSectorSize = info.SectorSize == 0;
						if (noSectorSize)
						{
							EndianConverter.Log(Messages.InvalidSectorSize() + info.SectorSize.ToString() + Messages.LogSuffix());
							info.SectorSize = 512;
						}
						info.TotalSize = geometryEx.Length;
						info.SectorCount = info.TotalSize / (long)info.SectorSize;
						bool noSectors = info.SectorCount == 0L;
						if (noSectors)
						{
							// The extended query gives a byte length; when it divides to zero
							// sectors, the product of the plain geometry's three fields is tried,
							// and then a default of 10,000,000 sectors.
							info.SectorCount = geometry.Offset * geometry.Index * geometry.Count;
						}
						bool stillNoSectors = info.SectorCount == 0L;
						if (stillNoSectors)
						{
							EndianConverter.Log(Messages.DefaultSectorCount());
							info.SectorCount = 10000000L;
						}
						// The size is rebuilt from whole sectors, so a length that is not a
						// multiple of the sector size is rounded down.
						info.TotalSize = info.SectorCount * (long)info.SectorSize;
					}
				}
				bool sizeStillUnknown = info.TotalSize == 0L;
				if (sizeStillUnknown)
				{
					// Reached only when the extended query failed or left the size at zero; it
					// maps the same values to media kinds and computes sectors from the product of
					// three geometry fields.
					EndianConverter.Log(Messages.QueryingGeometry());
					bool gotGeometry = SystemInterop.DeviceIoControl(fileHandle, SystemInterop.IoControlCode.IoControl26, IntPtr.Zero, 0, queryBuffer, Marshal.SizeOf(geometry), ref bytesReturned, IntPtr.Zero);
					if (gotGeometry)
					{
						geometry = (SystemInterop.ExtentRecord)Marshal.PtrToStructure(queryBuffer, geometry.GetType());
						bool isAttributes0 = geometry.Attributes == 0u;
						if (isAttributes0)
						{
							info.MediaType = Messages.FixedMedia();
						}
						else
						{
							bool isAttributes11 = geometry.Attributes == 11u;
							if (isAttributes11)
							{
								info.MediaType = Messages.RemovableMedia();
							}
							else
							{
								bool isAttributes12 = geometry.Attributes == 12u;
								if (isAttributes12)
								{
									info.MediaType = Messages.FixedMedia();
								}
								else
								{
									info.MediaType = Messages.UnknownMedia();
								}
							}
						}
						info.SectorSize = geometry.Status;
						bool noSectorSize = info.SectorSize == 0;
						if (noSectorSize)
						{
							EndianConverter.Log(Messages.InvalidSectorSize() + info.SectorSize.ToString() + Messages.LogSuffix());
							info.SectorSize = 512;
						}
						info.SectorCount = geometry.Offset * geometry.Index * geometry.Count;
						bool noSectors = info.SectorCount == 0L;
						if (noSectors)
						{
							EndianConverter.Log(Messages.DefaultSectorCount());
							info.SectorCount = 10000000L;
						}
						info.TotalSize = info.SectorCount * (long)info.SectorSize;
					}
				}
				// A short path containing a colon, such as a drive letter path of six characters,
				// is a volume, whose own length replaces the whole-disk size found above.
				bool isVolume = path.Length < 8 && path.Contains(':');
				if (isVolume)
				{
					EndianConverter.Log(Messages.QueryingPartitionLength());
					SystemInterop.PackedValue lengthInfo;
					lengthInfo = default(SystemInterop.PackedValue);
					bool gotLength = SystemInterop.DeviceIoControl(fileHandle, SystemInterop.IoControlCode.IoControl27, IntPtr.Zero, 0, queryBuffer, Marshal.SizeOf(lengthInfo), ref bytesReturned, IntPtr.Zero);
					if (gotLength)
					{
						lengthInfo = (SystemInterop.PackedValue)Marshal.PtrToStructure(queryBuffer, lengthInfo.GetType());
						bool hasLength = lengthInfo.Value > 0L;
						if (hasLength)
						{
							info.TotalSize = lengthInfo.Value;
							info.SectorCount = info.TotalSize / (long)info.SectorSize;
						}
					}
				}
				// The last resort is the handle's file size, which covers image files and raw
				// files opened through this client; a failure here throws.
				bool noSize = info.TotalSize == 0L;
				if (noSize)
				{
					EndianConverter.Log(Messages.QueryingFileSize());
					long fileSize;
					bool sizeFailed = !SystemInterop.GetFileSizeEx(fileHandle, out fileSize);
					if (sizeFailed)
					{
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}
					info.TotalSize = fileSize;
					info.SectorCount = info.TotalSize / (long)info.SectorSize;
				}
				// Three property queries follow, each with its own empty catch, so a device that
				// rejects one still reports the others and GetDiskInfo still returns.
				SystemInterop.StorageQuery query = new SystemInterop.StorageQuery
				{
					PropertyId = 0u,
					QueryType = 0u,
					AdditionalParameters = 0
				};
				Marshal.StructureToPtr(query, queryBuffer, false);
				try
				{
					bool gotDescriptor = SystemInterop.DeviceIoControl(fileHandle, SystemInterop.IoControlCode.StorageQueryProperty, queryBuffer, Marshal.SizeOf(query), outputBuffer, array.Length, ref bytesReturned, IntPtr.Zero);
					if (gotDescriptor)
					{
						Marshal.Copy(outputBuffer, array, 0, bytesReturned);
						int pos = 0;
						// The descriptor starts with two 32-bit fields and four single bytes that
						// are skipped; then come the offsets of the vendor, product, an unused
						// field and the serial, and the bus type.
						EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						pos++;
						pos++;
						pos++;
						pos++;
						int vendorOffset = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						int productOffset = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						int serialOffset = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						int busType = (int)EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						string vendor = Messages.Empty();
						string product = Messages.Empty();
						// Each string is ASCII and ends at a zero byte; an offset of zero means
						// absent, and a string of length zero is left empty.
						bool hasVendor = vendorOffset > 0;
						if (hasVendor)
						{
							int i = vendorOffset;
							while (array[i++] != 0)
							{
							}
							// After the scan i sits one past the terminator, so i - offset - 1 is
							// the string's length; a vendor of "ABC" at offset 40 ends with i = 44
							// and reads 3 bytes.
							bool vendorNotEmpty = i > vendorOffset + 1;
							if (vendorNotEmpty)
							{
								vendor = Encoding.ASCII.GetString(array, vendorOffset, i - vendorOffset - 1).Trim();
							}
						}
						bool hasProduct = productOffset > 0;
						if (hasProduct)
						{
							int j = productOffset;
							while (array[j++] != 0)
							{
							}
							bool productNotEmpty = j > productOffset + 1;
							if (productNotEmpty)
							{
								product = Encoding.ASCII.GetString(array, productOffset, j - productOffset - 1).Trim();
							}
						}
						bool hasSerial = serialOffset > 0;
						if (hasSerial)
						{
							int k = serialOffset;
							while (array[k++] != 0)
							{
							}
							bool serialNotEmpty = k > serialOffset + 1;
							if (serialNotEmpty)
							{
								info.SerialNumber = Encoding.ASCII.GetString(array, serialOffset, k - serialOffset - 1).Trim();
							}
						}
						info.BusType = SystemInterop.GetFieldName(busType);
						// The description joins vendor, product and bus type with single spaces,
						// leaving out the space after an empty vendor or product.
						info.Description = string.Concat(new string[]
						{
							vendor,
							(vendor.Length != 0) ? Messages.Space() : Messages.Empty(),
							product,
							(product.Length != 0) ? Messages.Space() : Messages.Empty(),
							info.BusType
						});
						// A fixed disk whose product name contains the keyword, compared in lower
						// case, is given the keyword's own media kind.
						bool keywordMatch = product.ToLower().Contains(Messages.ProductKeyword()) && info.MediaType == Messages.FixedMedia();
						if (keywordMatch)
						{
							info.MediaType = Messages.ProductKeywordMedia();
						}
					}
				}
				catch
				{
				}
				query.PropertyId = 7u;
				query.QueryType = 0u;
				query.AdditionalParameters = 0;
				Marshal.StructureToPtr(query, queryBuffer, false);
				try
				{
					bool gotSeekPenalty = SystemInterop.DeviceIoControl(fileHandle, SystemInterop.IoControlCode.StorageQueryProperty, queryBuffer, Marshal.SizeOf(query), outputBuffer, array.Length, ref bytesReturned, IntPtr.Zero);
					if (gotSeekPenalty)
					{
						Marshal.Copy(outputBuffer, array, 0, bytesReturned);
						int pos = 0;
						EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						// The third 32-bit field of the result is the flag; any nonzero value
						// counts as true.
						uint seekPenalty = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						info.SeekPenalty = (seekPenalty > 0u);
					}
				}
				catch
				{
				}
				query.PropertyId = 8u;
				query.QueryType = 0u;
				query.AdditionalParameters = 0;
				Marshal.StructureToPtr(query, queryBuffer, false);
				try
				{
					bool gotTrim = SystemInterop.DeviceIoControl(fileHandle, SystemInterop.IoControlCode.StorageQueryProperty, queryBuffer, Marshal.SizeOf(query), outputBuffer, array.Length, ref bytesReturned, IntPtr.Zero);
					if (gotTrim)
					{
						Marshal.Copy(outputBuffer, array, 0, bytesReturned);
						int pos = 0;
						EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						uint trimEnabled = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(array, pos));
						pos += 4;
						info.TrimEnabled = (trimEnabled > 0u);
					}
				}
				catch
				{
				}
			}
			finally
			{
				// Runs on every exit, including the throws, so both unmanaged buffers and the
				// query handle are always released.
				Marshal.FreeHGlobal(queryBuffer);
				Marshal.FreeHGlobal(outputBuffer);
				SystemInterop.CloseHandle(fileHandle);
			}
		}

		private static void GetDiskInfoUnix(string path, DiskInfo info)
		{
			int fd = SystemInterop.Open(path, 0);
			bool openFailed = fd == (int)SystemInterop.InvalidHandle;
			if (openFailed)
			{
				int lastWin32Error = Marshal.GetLastWin32Error();
				throw new ApplicationException(Messages.CannotOpenDevice() + path + Messages.ErrorSeparator() + SystemInterop.GetLocalizedText(lastWin32Error) + Messages.ErrorCodePrefix() + lastWin32Error.ToString() + Messages.ErrorCodeSuffix());
			}
			// Fixed unless the size test below finds the disk small.
			info.MediaType = Messages.FixedMedia();
			try
			{
				EndianConverter.Log(Messages.OpeningDevice() + path + Messages.LogSuffix());
				// Seeking to the end with the 64-bit call both tests that the entry point exists
				// and, if it throws, switches to the plain seek for the rest of the method.
				SystemInterop.SeekCallback seek = SystemInterop.LSeek64;
				try
				{
					seek(fd, 0L, 2);
				}
				catch
				{
					EndianConverter.Log(Messages.SeekFallback());
					seek = SystemInterop.LSeek;
				}
				bool sizeUnknown = info.TotalSize == 0L;
				if (sizeUnknown)
				{
					EndianConverter.Log(Messages.SeekingToEnd());
					// The end offset is the size when it is positive; a device that reports zero
					// here is sized by probing below.
					long endOffset = (long)seek(fd, 0L, 2);
					bool hasEnd = endOffset > 0L;
					if (hasEnd)
					{
						info.TotalSize = endOffset;
						EndianConverter.Log(Messages.DiskSizeFound() + info.TotalSize.ToString());
					}
				}
				int sectorSize = 0;
				// The ioctl is used only on Linux and only when it succeeds with a positive value;
				// otherwise the size is found by trial reads.
				bool gotSectorSize = EndianConverter.IsLinux && SystemInterop.IoCtl(fd, 4712u, ref sectorSize) == 0 && sectorSize > 0;
				if (gotSectorSize)
				{
					info.SectorSize = sectorSize;
				}
				else
				{
					info.SectorSize = DetectSectorSize(fd, seek);
				}
				EndianConverter.Log(Messages.SectorSizeFound() + info.SectorSize.ToString());
				bool sizeStillUnknown = info.TotalSize == 0L;
				if (sizeStillUnknown)
				{
					EndianConverter.Log(Messages.DetectingDiskSize());
					info.TotalSize = DetectDiskSize(fd, seek, info.SectorSize);
				}
				bool hasSectorSize = info.SectorSize > 0;
				if (hasSectorSize)
				{
					info.SectorCount = info.TotalSize / (long)info.SectorSize;
				}
				// A disk under 24,000,000,000 bytes is taken as removable: a 16,000,000,000-byte
				// stick is removable, a 500,000,000,000-byte disk stays fixed.
				bool isSmall = info.TotalSize < 24000000000L;
				if (isSmall)
				{
					info.MediaType = Messages.RemovableMedia();
				}
				ReadSysfsInfo(path, info);
				bool noDescription = info.Description.Length == 0;
				if (noDescription)
				{
					info.Description = path;
				}
			}
			finally
			{
				SystemInterop.Close(fd);
			}
		}

		private static void ReadSysfsInfo(string path, DiskInfo info)
		{
			try
			{
				// The block device's name, the last part of the path, picks its directory under
				// the sysfs block path.
				string fileName = Path.GetFileName(path);
				bool noName = string.IsNullOrEmpty(fileName);
				if (!noName)
				{
					string devicePath = Messages.SysBlockPath() + fileName + Messages.DeviceSubPath();
					string vendor = ReadTextFile(devicePath + Messages.VendorFile());
					string model = ReadTextFile(devicePath + Messages.ModelFile());
					string serial = ReadTextFile(devicePath + Messages.SerialFile());
					bool noSerial = serial.Length == 0;
					if (noSerial)
					{
						// When the serial file is missing or empty, the WWID file is used instead.
						serial = ReadTextFile(devicePath + Messages.WwidFile());
					}
					info.SerialNumber = serial;
					info.Description = ((vendor.Length > 0) ? (vendor + Messages.Space()) : Messages.Empty()) + model;
					EndianConverter.Log(string.Concat(new string[]
					{
						Messages.DeviceModelLog(),
						info.Description,
						Messages.SerialLog(),
						info.SerialNumber
					}));
				}
			}
			catch (Exception ex)
			{
				EndianConverter.Log(Messages.SysfsError() + ex.Message);
			}
		}

		private static string ReadTextFile(string path)
		{
			string result;
			try
			{
				// Any failure, such as a missing file, gives an empty string, so each sysfs
				// attribute is optional.
				result = File.ReadAllText(path).Trim();
			}
			catch
			{
				result = Messages.Empty();
			}
			return result;
		}

		/// <summary>
		/// Tries sizes 512, 1024, 2048, 4096 and 8192: for each it seeks to that offset and reads
		/// that many bytes, and the first full read gives the sector size; if none succeeds the
		/// result is 512.
		/// </summary>
		private static int DetectSectorSize(int fd, SystemInterop.SeekCallback seek)
		{
			int size = 512;
			byte[] bytes = new byte[16384];
			while (size < 16384)
			{
				try
				{
					seek(fd, (long)size, 0);
					bool readAll = (long)SystemInterop.Read(fd, bytes, (uint)size) == (long)size;
					if (readAll)
					{
						return size;
					}
				}
				catch (IOException)
				{
				}
				size *= 2;
			}
			return 512;
		}

		/// <summary>
		/// Binary search over sector-aligned offsets for the last one from which a whole sector can
		/// be read; the size is that offset plus one sector.
		/// </summary>
		private static long DetectDiskSize(int fd, SystemInterop.SeekCallback seek, int sectorSize)
		{
			byte[] bytes = new byte[sectorSize];
			long low = 0L;
			// The upper bound is the largest multiple of the sector size that fits in a long, so
			// the search needs no size hint.
			long high = 9223372036854775807L / (long)sectorSize * (long)sectorSize;
			long result = 0L;
			while (low <= high)
			{
				long middle = low + (high - low) / 2L;
				// The midpoint is rounded down to a sector boundary, so every probe reads a whole
				// sector.
				middle = middle / (long)sectorSize * (long)sectorSize;
				try
				{
					seek(fd, middle, 0);
					bool readAll = (long)SystemInterop.Read(fd, bytes, (uint)bytes.Length) == (long)sectorSize;
					if (readAll)
					{
						// A full read means the disk reaches at least this far, so the search
						// moves up; a short read or an IOException moves it down.
						result = middle;
						low = middle + (long)sectorSize;
					}
					else
					{
						high = middle - (long)sectorSize;
					}
				}
				catch (IOException)
				{
					high = middle - (long)sectorSize;
				}
				bool narrowed = high - low < 0L;
				if (narrowed)
				{
					// With 512-byte sectors and a 1024-byte disk the last readable offset is 512,
					// so the result is 1024.
					return result + (long)sectorSize;
				}
			}
			return result;
		}

		public bool Open(string path)
		{
			// Closing first releases any handle and buffers from an earlier Open, so an instance
			// can be reopened.
			this.Close();
			bool isWindows = EndianConverter.IsWindows;
			if (isWindows)
			{
				// The Windows handle is opened for overlapped reads, and Read waits on the event
				// created here.
				this.InitOverlapped();
				handle = SystemInterop.CreateFile(path, 2147483648u, 3u, IntPtr.Zero, 3u, 1073741824u, IntPtr.Zero);
			}
			else
			{
				handle = SystemInterop.Open(path, 0);
				bool opened = handle != SystemInterop.InvalidHandle;
				if (opened)
				{
					// The seek and pread entry points are chosen once per Open: each 64-bit call
					// is tried and the plain one is used when the trial fails.
					seek = SystemInterop.LSeek64;
					try
					{
						seek((int)handle, 0L, 2);
					}
					catch
					{
						seek = SystemInterop.LSeek;
					}
					pread = SystemInterop.PRead64;
					byte probe = 0;
					try
					{
						// A zero-byte read at offset zero only tests that the 64-bit pread entry
						// point exists.
						pread((int)handle, ref probe, (nuint)0, 0L);
					}
					catch (EntryPointNotFoundException)
					{
						pread = SystemInterop.PRead;
					}
				}
			}
			bool failed = handle == SystemInterop.InvalidHandle;
			bool result;
			if (failed)
			{
				// On failure the system error is kept for LastStatus and the overlapped record is
				// freed, because no handle will use it.
				this.SetLastError(Marshal.GetLastWin32Error());
				this.FreeBuffers();
				result = false;
			}
			else
			{
				this.SetLastError(0);
				result = true;
			}
			return result;
		}

		public void Close()
		{
			bool isOpen = this.IsOpen();
			if (isOpen)
			{
				try
				{
					bool isWindows = EndianConverter.IsWindows;
					if (isWindows)
					{
						SystemInterop.CloseHandle(handle);
					}
					else
					{
						SystemInterop.Close((int)handle);
					}
				}
				catch
				{
				}
				// The handle is marked invalid even if closing threw, so IsOpen turns false and a
				// second Close does nothing to it.
				handle = SystemInterop.InvalidHandle;
			}
			this.FreeBuffers();
		}

		public int Read(long offset, byte[] data, int count)
		{
			bool notOpen = !this.IsOpen();
			int result;
			if (notOpen)
			{
				this.SetLastError(38);
				result = this.LastStatus;
			}
			else
			{
				bool isWindows = EndianConverter.IsWindows;
				if (isWindows)
				{
					bool noOverlapped = overlappedPtr == IntPtr.Zero;
					if (noOverlapped)
					{
						this.InitOverlapped();
					}
					// The unmanaged buffer only grows: it is reallocated when a request is larger
					// than any before and reused for smaller ones.
					bool bufferTooSmall = bufferSize < count;
					if (bufferTooSmall)
					{
						bool hasBuffer = buffer != IntPtr.Zero;
						if (hasBuffer)
						{
							Marshal.FreeHGlobal(buffer);
						}
						buffer = Marshal.AllocHGlobal(count);
						bufferSize = count;
					}
					// The read's disk offset is stored in the overlapped record, which is copied
					// to unmanaged memory before each ReadFile.
					overlapped.Size = offset;
					Marshal.StructureToPtr(overlapped, overlappedPtr, false);
					bool readFailed = !SystemInterop.ReadFile(handle, buffer, (uint)count, IntPtr.Zero, overlappedPtr);
					if (readFailed)
					{
						int lastWin32Error = Marshal.GetLastWin32Error();
						// Any error other than 997 or 0 is returned at once; with those two the
						// read is waited on.
						bool realError = lastWin32Error != 997L && lastWin32Error != 0L;
						if (realError)
						{
							this.SetLastError(lastWin32Error);
							return lastWin32Error;
						}
						// The read gets 7 seconds; after a timeout it is cancelled and given 5
						// more seconds, and the wait result is returned as the status.
						uint waitResult = SystemInterop.WaitForSingleObject(overlapped.Handle, 7000);
						bool timedOut = waitResult != 0u;
						if (timedOut)
						{
							SystemInterop.CancelIoEx(handle, overlappedPtr);
							bool stillPending = SystemInterop.WaitForSingleObject(overlapped.Handle, 5000) != 0u;
							if (stillPending)
							{
								EndianConverter.Log(Messages.ReadTimeoutPrefix() + offset.ToString() + Messages.ReadTimeoutSuffix());
								// When the cancelled read still hasn't finished, the pointers are
								// dropped without being freed, so FreeBuffers won't release memory
								// that read can still write to, and the next Read allocates fresh
								// ones.
								overlappedPtr = IntPtr.Zero;
								buffer = IntPtr.Zero;
								bufferSize = 0;
							}
							this.SetLastError((int)waitResult);
							return (int)waitResult;
						}
					}
					int bytesRead;
					bool resultFailed = !SystemInterop.GetOverlappedResult(handle, overlappedPtr, out bytesRead, false);
					if (resultFailed)
					{
						int lastWin32Error2 = Marshal.GetLastWin32Error();
						// A result error of 38 counts as zero bytes read, so the whole request
						// reads as zeroes; any other error is returned.
						bool notEndOfFile = lastWin32Error2 != 38L;
						if (notEndOfFile)
						{
							this.SetLastError(lastWin32Error2);
							return lastWin32Error2;
						}
						bytesRead = 0;
					}
					// Bytes past those read are zeroed, so a short read at the end of a disk fills
					// the caller's buffer with zeroes after the data.
					bytesRead = Math.Clamp(bytesRead, 0, count);
					Marshal.Copy(buffer, data, 0, bytesRead);
					Array.Clear(data, bytesRead, count - bytesRead);
					this.SetLastError(0);
					result = 0;
				}
				else
				{
					int total = 0;
					while (total < count)
					{
						// pread takes an explicit offset, so the loop needs no seek and continues
						// where the previous partial read stopped.
						IntPtr bytesRead = pread((int)handle, ref data[total], (nuint)(count - total), offset + (long)total);
						bool readError = bytesRead < IntPtr.Zero;
						if (readError)
						{
							int lastWin32Error3 = Marshal.GetLastWin32Error();
							// Error 4 leaves the loop to try the same read again; any other error
							// is returned, with zero reported as 5.
							bool notInterrupted = lastWin32Error3 != 4;
							if (notInterrupted)
							{
								this.SetLastError((lastWin32Error3 != 0) ? lastWin32Error3 : 5);
								return this.LastStatus;
							}
						}
						else
						{
							// A zero-byte read ends the loop, and the rest of the request is
							// zeroed below.
							bool endOfData = bytesRead == IntPtr.Zero;
							if (endOfData)
							{
								break;
							}
							total += (int)bytesRead;
						}
					}
					Array.Clear(data, total, count - total);
					this.SetLastError(0);
					result = 0;
				}
			}
			return result;
		}

		/// <summary>
		/// The event is auto-reset and starts unsignalled; each overlapped read signals it when it
		/// completes.
		/// </summary>
		private void InitOverlapped()
		{
			overlapped = new SystemInterop.PackedHandleRecord
			{
				Handle = SystemInterop.CreateEvent(IntPtr.Zero, false, false, IntPtr.Zero)
			};
			overlappedPtr = Marshal.AllocHGlobal(Marshal.SizeOf(overlapped));
		}

		private void FreeBuffers()
		{
			bool hasOverlapped = overlappedPtr != IntPtr.Zero;
			if (hasOverlapped)
			{
				Marshal.FreeHGlobal(overlappedPtr);
				overlappedPtr = IntPtr.Zero;
				// The event is closed only together with the record it belongs to.
				bool hasEvent = overlapped.Handle != IntPtr.Zero;
				if (hasEvent)
				{
					SystemInterop.CloseHandle(overlapped.Handle);
					overlapped.Handle = IntPtr.Zero;
				}
			}
			bool hasBuffer = buffer != IntPtr.Zero;
			if (hasBuffer)
			{
				Marshal.FreeHGlobal(buffer);
				buffer = IntPtr.Zero;
				bufferSize = 0;
			}
		}

		public void Dispose()
		{
			this.Close();
		}

		/// <summary>
		/// The open device or file; InvalidHandle whenever the client is closed.
		/// </summary>
		private IntPtr handle = SystemInterop.InvalidHandle;

		/// <summary>
		/// Unmanaged copy of the overlapped record, passed to ReadFile and GetOverlappedResult on
		/// Windows.
		/// </summary>
		private IntPtr overlappedPtr = IntPtr.Zero;

		/// <summary>
		/// Unmanaged buffer that Windows reads fill before the data is copied into the caller's
		/// array; bufferSize is its size in bytes.
		/// </summary>
		private IntPtr buffer = IntPtr.Zero;

		private int bufferSize;

		/// <summary>
		/// Seek entry point picked by Open; it is replaced by the plain call where the 64-bit one
		/// fails.
		/// </summary>
		private SystemInterop.SeekCallback seek = SystemInterop.LSeek64;

		private int lastError;

		/// <summary>
		/// Positioned-read entry point for Unix reads, picked by Open the same way.
		/// </summary>
		private SystemInterop.PReadCallback pread = SystemInterop.PRead64;

		private SystemInterop.PackedHandleRecord overlapped;
	}
}
