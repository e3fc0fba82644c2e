/*
 * Reads raw sectors from a Windows volume, physical device or disk image, or from a file on other
 * platforms, and finds the partitions on it. The constructor opens the target once to learn its
 * size, sector size, media type and model, then closes it again. OpenDisk must be called before
 * any read: it reopens the target and allocates the sector buffers and a multi-sector read cache.
 * ReadSector fills the cache and copies one sector into sectorBytes. ReadBytes, SkipBytes,
 * RewindBytes and the ReadUIntNN helpers then move a byte cursor (currentSector plus
 * readSectorMod) across sector boundaries. PopulatePartitions uses that cursor to check boot
 * sectors and MBR chains.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;




namespace DiskDigger
{
 
	/// <summary>
	/// Keeps one open handle or stream plus one cursor, so a single instance must not be read from
	/// two places at once.
	/// </summary>
	public class DiskReader
	{


		/// <summary>
		/// Field order and sizes follow the Windows DISK_GEOMETRY structure so
		/// Marshal.PtrToStructure can fill it straight from the DeviceIoControl output buffer.
		/// </summary>
		public struct DISK_GEOMETRY
		{
			public Int64 Cylinders;		        /* LARGE_INTEGER */
			public UInt32 MediaType;		/* MEDIA_TYPE */
			public Int32 TracksPerCylinder;
			public Int32 SectorsPerTrack;
			public Int32 BytesPerSector;
		}


		/// <summary>
		/// The Windows geometry fields followed by the disk size in bytes, filled from the output
		/// of DiskGetDriveGeometryEx.
		/// </summary>
		public struct DISK_GEOMETRY_EX
		{
			public Int64 Cylinders;		        /* LARGE_INTEGER */
			public UInt32 MediaType;		/* MEDIA_TYPE */
			public Int32 TracksPerCylinder;
			public Int32 SectorsPerTrack;
			public Int32 BytesPerSector;
			public Int64 DiskSize;
		}


		/// <summary>
		/// Windows device type numbers. The same numbers appear as the upper 16 bits of the control
		/// codes below; for example FileSystem is 9 and Video is 35.
		/// </summary>
		[Flags]
		public enum EFileDevice : uint
		{
			Beep = 0x00000001,
			CDRom = 0x00000002,
			CDRomFileSytem = 0x00000003,
			Controller = 0x00000004,
			Datalink = 0x00000005,
			Dfs = 0x00000006,
			Disk = 0x00000007,
			DiskFileSystem = 0x00000008,
			FileSystem = 0x00000009,
			InPortPort = 0x0000000a,
			Keyboard = 0x0000000b,
			Mailslot = 0x0000000c,
			MidiIn = 0x0000000d,
			MidiOut = 0x0000000e,
			Mouse = 0x0000000f,
			MultiUncProvider = 0x00000010,
			NamedPipe = 0x00000011,
			Network = 0x00000012,
			NetworkBrowser = 0x00000013,
			NetworkFileSystem = 0x00000014,
			Null = 0x00000015,
			ParellelPort = 0x00000016,
			PhysicalNetcard = 0x00000017,
			Printer = 0x00000018,
			Scanner = 0x00000019,
			SerialMousePort = 0x0000001a,
			SerialPort = 0x0000001b,
			Screen = 0x0000001c,
			Sound = 0x0000001d,
			Streams = 0x0000001e,
			Tape = 0x0000001f,
			TapeFileSystem = 0x00000020,
			Transport = 0x00000021,
			Unknown = 0x00000022,
			Video = 0x00000023,
			VirtualDisk = 0x00000024,
			WaveIn = 0x00000025,
			WaveOut = 0x00000026,
			Port8042 = 0x00000027,
			NetworkRedirector = 0x00000028,
			Battery = 0x00000029,
			BusExtender = 0x0000002a,
			Modem = 0x0000002b,
			Vdm = 0x0000002c,
			MassStorage = 0x0000002d,
			Smb = 0x0000002e,
			Ks = 0x0000002f,
			Changer = 0x00000030,
			Smartcard = 0x00000031,
			Acpi = 0x00000032,
			Dvd = 0x00000033,
			FullscreenVideo = 0x00000034,
			DfsFileSystem = 0x00000035,
			DfsVolume = 0x00000036,
			Serenum = 0x00000037,
			Termsrv = 0x00000038,
			Ksec = 0x00000039
		}

		/// <summary>
		/// Each code is built like the Windows CTL_CODE macro: device type shifted left 16,
		/// required access shifted left 14, function number shifted left 2, and the transfer method
		/// in the low two bits. For example, DiskGetDriveGeometryEx is (7 &lt;&lt; 16) | (0x28
		/// &lt;&lt; 2) = 0x70000 | 0xA0 = 0x700A0.
		/// </summary>
		[Flags]
		public enum EIOControlCode : uint
		{
			// Storage
			StorageBase = 0x2D,

			/// <summary>
			/// These two codes differ only in the access bits: 1 requires read access and 0
			/// requires none.
			/// </summary>
			StorageCheckVerify = (StorageBase << 16) | (0x200 << 2) | 0 | (1 << 14),
			StorageCheckVerify2 = (StorageBase << 16) | (0x200 << 2) | 0 | (0 << 14),

			StorageMediaRemoval = (StorageBase << 16) | (0x201 << 2) | 0 | (1 << 14),

			StorageEjectMedia = (StorageBase << 16) | (0x202 << 2) | 0 | (1 << 14),

			StorageLoadMedia = (StorageBase << 16) | (0x203 << 2) | 0 | (1 << 14),
			StorageLoadMedia2 = (StorageBase << 16) | (0x203 << 2) | 0 | (0 << 14),

			StorageReserve = (StorageBase << 16) | (0x204 << 2) | 0 | (1 << 14),

			StorageRelease = (StorageBase << 16) | (0x205 << 2) | 0 | (1 << 14),

			StorageFindNewDevices = (StorageBase << 16) | (0x206 << 2) | 0 | (1 << 14),

			StorageEjectionControl = (StorageBase << 16) | (0x250 << 2) | 0 | (0 << 14),

			StorageMcnControl = (StorageBase << 16) | (0x251 << 2) | 0 | (0 << 14),

			StorageGetMediaTypes = (StorageBase << 16) | (0x300 << 2) | 0 | (0 << 14),

			StorageGetMediaTypesEx = (StorageBase << 16) | (0x301 << 2) | 0 | (0 << 14),

			StorageResetBus = (StorageBase << 16) | (0x400 << 2) | 0 | (1 << 14),

			StorageResetDevice = (StorageBase << 16) | (0x401 << 2) | 0 | (1 << 14),

			StorageGetDeviceNumber = (StorageBase << 16) | (0x420 << 2) | 0 | (0 << 14),

			StoragePredictFailure = (StorageBase << 16) | (0x440 << 2) | 0 | (0 << 14),

			/// <summary>
			/// Same function numbers as StorageResetBus and StorageResetDevice, but with access 3
			/// (read and write).
			/// </summary>
			StorageObsoleteResetBus = (StorageBase << 16) | (0x400 << 2) | 0 | (3 << 14),
			StorageObsoleteResetDevice = (StorageBase << 16) | (0x401 << 2) | 0 | (3 << 14),

			StorageQueryProperty = (StorageBase << 16) | (0x500 << 2) | 0 | (0 << 14),

			// Disk

			DiskBase = 0x0007,

			/// <summary>
			/// This code and DiskGetDriveGeometry are the two the constructor uses to size the
			/// disk.
			/// </summary>
			DiskGetDriveGeometryEx = (DiskBase << 16) | (0x0028 << 2) | 0 | (0 << 14),
			DiskGetDriveGeometry = (DiskBase << 16) | (0x0000 << 2) | 0 | (0 << 14),
			DiskGetPartitionInfo = (DiskBase << 16) | (0x0001 << 2) | 0 | (1 << 14),
			DiskSetPartitionInfo = (DiskBase << 16) | (0x0002 << 2) | 0 | (3 << 14),
			DiskGetDriveLayout = (DiskBase << 16) | (0x0003 << 2) | 0 | (1 << 14),
			DiskSetDriveLayout = (DiskBase << 16) | (0x0004 << 2) | 0 | (3 << 14),
			DiskVerify = (DiskBase << 16) | (0x0005 << 2) | 0 | (0 << 14),
			DiskFormatTracks = (DiskBase << 16) | (0x0006 << 2) | 0 | (3 << 14),
			DiskReassignBlocks = (DiskBase << 16) | (0x0007 << 2) | 0 | (3 << 14),
			DiskPerformance = (DiskBase << 16) | (0x0008 << 2) | 0 | (0 << 14),
			DiskIsWritable = (DiskBase << 16) | (0x0009 << 2) | 0 | (0 << 14),
			DiskLogging = (DiskBase << 16) | (0x000a << 2) | 0 | (0 << 14),
			DiskFormatTracksEx = (DiskBase << 16) | (0x000b << 2) | 0 | (3 << 14),
			DiskHistogramStructure = (DiskBase << 16) | (0x000c << 2) | 0 | (0 << 14),
			DiskHistogramData = (DiskBase << 16) | (0x000d << 2) | 0 | (0 << 14),
			DiskHistogramReset = (DiskBase << 16) | (0x000e << 2) | 0 | (0 << 14),
			DiskRequestStructure = (DiskBase << 16) | (0x000f << 2) | 0 | (0 << 14),
			DiskRequestData = (DiskBase << 16) | (0x0010 << 2) | 0 | (0 << 14),
			DiskControllerNumber = (DiskBase << 16) | (0x0011 << 2) | 0 | (0 << 14),

			// Disk for SMART

			DiskSmartGetVersion = (DiskBase << 16) | (0x0020 << 2) | 0 | (1 << 14),
			DiskSmartSendDriveCommand = (DiskBase << 16) | (0x0021 << 2) | 0 | (3 << 14),
			DiskSmartRcvDriveData = (DiskBase << 16) | (0x0022 << 2) | 0 | (3 << 14),
			DiskUpdateDriveSize = (DiskBase << 16) | (0x0032 << 2) | 0 | (3 << 14),
			DiskGrowPartition = (DiskBase << 16) | (0x0034 << 2) | 0 | (3 << 14),
			DiskGetCacheInformation = (DiskBase << 16) | (0x0035 << 2) | 0 | (1 << 14),
			DiskSetCacheInformation = (DiskBase << 16) | (0x0036 << 2) | 0 | (3 << 14),
			DiskDeleteDriveLayout = (DiskBase << 16) | (0x0040 << 2) | 0 | (3 << 14),

			// Formatting
			DiskFormatDrive = (DiskBase << 16) | (0x00f3 << 2) | 0 | (3 << 14),
			DiskSenseDevice = (DiskBase << 16) | (0x00f8 << 2) | 0 | (0 << 14),

			// Disk Obsolete
			DiskCheckVerify = (DiskBase << 16) | (0x0200 << 2) | 0 | (1 << 14),
			DiskMediaRemoval = (DiskBase << 16) | (0x0201 << 2) | 0 | (1 << 14),
			DiskEjectMedia = (DiskBase << 16) | (0x0202 << 2) | 0 | (1 << 14),
			DiskLoadMedia = (DiskBase << 16) | (0x0203 << 2) | 0 | (1 << 14),
			DiskReserve = (DiskBase << 16) | (0x0204 << 2) | 0 | (1 << 14),
			DiskRelease = (DiskBase << 16) | (0x0205 << 2) | 0 | (1 << 14),
			DiskFindNewDevices = (DiskBase << 16) | (0x0206 << 2) | 0 | (1 << 14),
			DiskGetMediaTypes = (DiskBase << 16) | (0x0300 << 2) | 0 | (0 << 14),

			// CHANGER SUPPORT

			ChangerBase = 0x30,

			ChangerGetParameters = (ChangerBase << 16) | (0x0000 << 2) | 0 | (1 << 14),
			ChangerGetStatus = (ChangerBase << 16) | (0x0001 << 2) | 0 | (1 << 14),
			ChangerGetProductData = (ChangerBase << 16) | (0x0002 << 2) | 0 | (1 << 14),
			ChangerSetAccess = (ChangerBase << 16) | (0x0004 << 2) | 0 | (3 << 14),
			ChangerGetElementStatus = (ChangerBase << 16) | (0x0005 << 2) | 0 | (3 << 14),
			ChangerInitializeElementStatus = (ChangerBase << 16) | (0x0006 << 2) | 0 | (1 << 14),
			ChangerSetPosition = (ChangerBase << 16) | (0x0007 << 2) | 0 | (1 << 14),
			ChangerExchangeMedium = (ChangerBase << 16) | (0x0008 << 2) | 0 | (1 << 14),
			ChangerMoveMedium = (ChangerBase << 16) | (0x0009 << 2) | 0 | (1 << 14),
			ChangerReinitializeTarget = (ChangerBase << 16) | (0x000A << 2) | 0 | (1 << 14),
			ChangerQueryVolumeTags = (ChangerBase << 16) | (0x000B << 2) | 0 | (3 << 14),

			// FILE SYSTEM CONTROL

			FsctlRequestOplockLevel1 = (9 << 16) | (0x0000 << 2) | 0 | (0 << 14),
			FsctlRequestOplockLevel2 = (9 << 16) | (0x0001 << 2) | 0 | (0 << 14),
			FsctlRequestBatchOplock = (9 << 16) | (0x0002 << 2) | 0 | (0 << 14),
			FsctlOplockBreakAcknowledge = (9 << 16) | (0x0003 << 2) | 0 | (0 << 14),
			FsctlOpBatchAckClosePending = (9 << 16) | (0x0004 << 2) | 0 | (0 << 14),
			FsctlOplockBreakNotify = (9 << 16) | (0x0005 << 2) | 0 | (0 << 14),
			FsctlLockVolume = (9 << 16) | (0x0006 << 2) | 0 | (0 << 14),
			FsctlUnlockVolume = (9 << 16) | (0x0007 << 2) | 0 | (0 << 14),
			FsctlDismountVolume = (9 << 16) | (0x0008 << 2) | 0 | (0 << 14),
			FsctlIsVolumeMounted = (9 << 16) | (0x000a << 2) | 0 | (0 << 14),
			FsctlIsPathnameValid = (9 << 16) | (0x000b << 2) | 0 | (0 << 14),
			FsctlMarkVolumeDirty = (9 << 16) | (0x000c << 2) | 0 | (0 << 14),

			/// <summary>
			/// The low bits here are 3, the Neither transfer method, where the other codes use 0
			/// (Buffered).
			/// </summary>
			FsctlQueryRetrievalPointers = (9 << 16) | (0x000e << 2) | 3 | (0 << 14),
			FsctlGetCompression = (9 << 16) | (15 << 2) | 0 | (0 << 14),
			FsctlSetCompression = (9 << 16) | (16 << 2) | 0 | (3 << 14),

			FsctlMarkAsSystemHive = (9 << 16) | (0x0013 << 2) | 3 | (0 << 14),
			FsctlOplockBreakAckNo2 = (9 << 16) | (0x0014 << 2) | 0 | (0 << 14),
			FsctlInvalidateVolumes = (9 << 16) | (0x0015 << 2) | 0 | (0 << 14),
			FsctlQueryFatBpb = (9 << 16) | (0x0016 << 2) | 0 | (0 << 14),
			FsctlRequestFilterOplock = (9 << 16) | (0x0017 << 2) | 0 | (0 << 14),
			FsctlFileSystemGetStatistics = (9 << 16) | (0x0018 << 2) | 0 | (0 << 14),
			FsctlGetNtfsVolumeData = (9 << 16) | (0x0019 << 2) | 0 | (0 << 14),
			FsctlGetNtfsFileRecord = (9 << 16) | (0x001a << 2) | 0 | (0 << 14),
			FsctlGetVolumeBitmap = (9 << 16) | (0x001b << 2) | 3 | (0 << 14),
			FsctlGetRetrievalPointers = (9 << 16) | (0x001c << 2) | 3 | (0 << 14),
			FsctlMoveFile = (9 << 16) | (0x001d << 2) | 0 | (0 << 14),

			FsctlIsVolumeDirty = (9 << 16) | (0x001e << 2) | 0 | (0 << 14),

			FsctlGetHfsInformation = (9 << 16) | (0x001f << 2) | 0 | (0 << 14),

			FsctlAllowExtendedDasdIo = (9 << 16) | (0x0020 << 2) | 3 | (0 << 14),

			FsctlReadPropertyData = (9 << 16) | (0x0021 << 2) | 3 | (0 << 14),
			FsctlWritePropertyData = (9 << 16) | (0x0022 << 2) | 3 | (0 << 14),
			FsctlFindFilesBySid = (9 << 16) | (0x0023 << 2) | 3 | (0 << 14),

			FsctlDumpPropertyData = (9 << 16) | (0x0025 << 2) | 3 | (0 << 14),
			FsctlSetObjectId = (9 << 16) | (0x0026 << 2) | 0 | (0 << 14),
			FsctlGetObjectId = (9 << 16) | (0x0027 << 2) | 0 | (0 << 14),
			FsctlDeleteObjectId = (9 << 16) | (0x0028 << 2) | 0 | (0 << 14),
			FsctlSetReparsePoint = (9 << 16) | (0x0029 << 2) | 0 | (0 << 14),
			FsctlGetReparsePoint = (9 << 16) | (0x002a << 2) | 0 | (0 << 14),
			FsctlDeleteReparsePoint = (9 << 16) | (0x002b << 2) | 0 | (0 << 14),
			FsctlEnumUsnData = (9 << 16) | (0x002c << 2) | 3 | (0 << 14),
			FsctlSecurityIdCheck = (9 << 16) | (0x002d << 2) | 3 | (1 << 14),
			FsctlReadUsnJournal = (9 << 16) | (0x002e << 2) | 3 | (0 << 14),

			FsctlSetObjectIdExtended = (9 << 16) | (0x002f << 2) | 0 | (0 << 14),
			FsctlCreateOrGetObjectId = (9 << 16) | (0x0030 << 2) | 0 | (0 << 14),

			FsctlSetSparse = (9 << 16) | (0x0031 << 2) | 0 | (0 << 14),

			FsctlSetZeroData = (9 << 16) | (0x0032 << 2) | 0 | (2 << 14),
			FsctlQueryAllocatedRanges = (9 << 16) | (0x0033 << 2) | 3 | (1 << 14),

			FsctlEnableUpgrade = (9 << 16) | (0x0034 << 2) | 0 | (2 << 14),

			FsctlSetEncryption = (9 << 16) | (0x0035 << 2) | 3 | (0 << 14),
			FsctlEncryptionFsctlIo = (9 << 16) | (0x0036 << 2) | 3 | (0 << 14),
			FsctlWriteRawEncrypted = (9 << 16) | (0x0037 << 2) | 3 | (0 << 14),
			FsctlReadRawEncrypted = (9 << 16) | (0x0038 << 2) | 3 | (0 << 14),

			FsctlCreateUsnJournal = (9 << 16) | (0x0039 << 2) | 3 | (0 << 14),
			FsctlReadFileUsnData = (9 << 16) | (0x003a << 2) | 3 | (0 << 14),
			FsctlWriteUsnCloseRecord = (9 << 16) | (0x003b << 2) | 3 | (0 << 14),
			FsctlExtendVolume = (9 << 16) | (0x003c << 2) | 0 | (0 << 14),

			FsctlQueryUsnJournal = (9 << 16) | (0x003d << 2) | 0 | (0 << 14),
			FsctlDeleteUsnJournal = (9 << 16) | (0x003e << 2) | 0 | (0 << 14),
			FsctlMarkHandle = (9 << 16) | (0x003f << 2) | 0 | (0 << 14),

			FsctlSisCopyFile = (9 << 16) | (0x0040 << 2) | 0 | (0 << 14),
			FsctlSisLinkFiles = (9 << 16) | (0x0041 << 2) | 0 | (3 << 14),

			FsctlHsmMsg = (9 << 16) | (0x0042 << 2) | 0 | (3 << 14),

			FsctlNssControl = (9 << 16) | (0x0043 << 2) | 0 | (2 << 14),

			FsctlHsmData = (9 << 16) | (0x0044 << 2) | 3 | (3 << 14),

			FsctlRecallFile = (9 << 16) | (0x0045 << 2) | 3 | (0 << 14),

			FsctlNssRcontrol = (9 << 16) | (0x0046 << 2) | 0 | (1 << 14),

			// VIDEO BUS

			VideoQuerySupportedBrightness = (35 << 16) | (0x0125 << 2) | 0 | (0 << 14),
			VideoQueryDisplayBrightness = (35 << 16) | (0x0126 << 2) | 0 | (0 << 14),
			VideoSetDisplayBrightness = (35 << 16) | (0x0127 << 2) | 0 | (0 << 14),
		}

		/// <summary>
		/// Transfer method values that fill the low two bits of a control code.
		/// </summary>
		[Flags]
		public enum EMethod : uint
		{
			Buffered = 0,
			InDirect = 1,
			OutDirect = 2,
			Neither = 3,
		}

		/// <summary>
		/// Origin argument for SetFilePointer. ReadSector uses only Begin, so the distance passed
		/// is an absolute byte offset.
		/// </summary>
		public enum PtrMoveMethod : uint
		{
			Begin = 0,
			Current = 1,
			End = 2,
		}

		/// <summary>
		/// Sends a control code to an open handle. pBytesReturned receives how many bytes the
		/// driver wrote to OutBuffer.
		/// </summary>
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern bool DeviceIoControl(
									IntPtr handle,
									EIOControlCode IoControlCode,
									IntPtr InBuffer,
									int nInBufferSize,
									IntPtr OutBuffer,
									int nOutBufferSize,
									ref int pBytesReturned,
									IntPtr Overlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern IntPtr CreateFile(
									string lpFileName,
									uint dwDesiredAccess,
									uint dwShareMode,
									IntPtr lpSecurityAttributes,
									uint dwCreationDisposition,
									uint dwFlagsAndAttributes,
									IntPtr hTemplateFile
				  );


		const uint FILE_SHARE_READ = 0x00000001;
		const uint FILE_SHARE_WRITE = 0x00000002;
		const uint FILE_SHARE_DELETE = 0x00000004;
		const uint OPEN_EXISTING = 3;
		const uint GENERIC_READ = (0x80000000);
		const uint GENERIC_WRITE = (0x40000000);

		const int INVALID_HANDLE_VALUE = -1;

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// Takes a 64-bit position split into a low dword (lDistanceToMove) and a high dword. A
		/// return of -1 is treated as failure by ReadSector.
		/// </summary>
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern int SetFilePointer(
										IntPtr handle,
										uint lDistanceToMove,
										out uint lpDistanceToMoveHigh,
										PtrMoveMethod dwMoveMethod
										);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(
										IntPtr handle,
										byte[] buffer,
										uint bytesToRead,
										out uint bytesRead,
										IntPtr lpOverlapped
										);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WriteFile(
										IntPtr handle,
										byte[] buffer,
										uint bytesToWrite,
										out uint bytesWritten,
										ref System.Threading.NativeOverlapped lpOverlapped
										);			

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GetFileSizeEx(
				IntPtr hFile,
				out long lpFileSize
				);

		/// <summary>
		/// Input for StorageQueryProperty. data1 fills the trailing one-byte parameters field, so
		/// the marshalled size covers the whole header.
		/// </summary>
		public struct STORAGE_PROPERTY_QUERY
		{
			public uint PropertyId;
			public uint QueryType;
			public byte data1;
		}

		/// <summary>
		/// Used only on non-Windows platforms; null means the disk is closed there.
		/// </summary>
		FileStream accessStream;

		/// <summary>
		/// Device path or file name kept so GetDiskHandle and RenewDiskHandle can reopen the same
		/// target.
		/// </summary>
		string accessString = "";
		/// <summary>
		/// A value of -1 marks the Windows handle as closed; IsOpen and CloseDisk test against it.
		/// </summary>
		IntPtr accessHandle = (IntPtr)(-1);

		public long totalSectors = 0;
		public long totalBytes = 0;
		/// <summary>
		/// Byte offset where the disk data starts inside the target. ReadSector adds it to every
		/// sector offset, and the constructor subtracts it from the size.
		/// </summary>
		UInt64 virtualDiskOffset = 0;

		public string Model = "";
		public string MediaType = "";

		/// <summary>
		/// Starts at 512 and is replaced by the driver's value or the caller's value in the
		/// constructor.
		/// </summary>
		public int bytesPerSector = 512;

		/// <summary>
		/// Maps the bus type number from the storage device descriptor to a display name. Any value
		/// outside 1 through 15 gives "Unknown Bus Type".
		/// </summary>
		string StorageBusToStr(int storageBusType)
		{
			switch (storageBusType)
			{
				case 0x01:
					return "SCSI Device";
				case 0x02:
					return "ATAPI Device";
				case 0x03:
					return "ATA Device";
				case 0x04:
					return "1394 Device";
				case 0x05:
					return "SSA Device";
				case 0x06:
					return "Fibre Device";
				case 0x07:
					return "USB Drive";
				case 0x08:
					return "RAID Device";
				case 0x09:
					return "iSCSI Device";
				case 0x0A:
					return "SAS Device";
				case 0x0B:
					return "SATA Drive";
				case 0x0C:
					return "SD Card";
				case 0x0D:
					return "MMC Device";
				case 0x0E:
					return "Virtual Device";
				case 0x0F:
					return "File-backed Virtual Device";
				default:
					return "Unknown Bus Type";
			}
		}

		/// <summary>
		/// info selects a mounted drive; when it is null, DiskFileName is opened instead.
		/// _bytesPerSector is used whenever the driver reports no sector size or no geometry is
		/// available. The constructor sets totalSectors, totalBytes, bytesPerSector, MediaType and
		/// Model, and leaves the reader closed.
		/// </summary>
		public DiskReader(DriveInfo info, string DiskFileName, int _bytesPerSector)
		{
			if (Functions.IsWindows)
			{
				if (info != null)
				{
					if (info.DriveType == DriveType.Removable)
					{
						this.MediaType = "media_removable";
					}
					else if (info.DriveType == DriveType.CDRom)
					{
						this.MediaType = "media_cdrom";
					}
					else
					{
						this.MediaType = "media_harddisk";
					}
					// Turns a drive name such as "E:\" into the volume device path "\\.\E:" by
					// removing the backslash.
					accessString = "\\\\.\\" + info.Name.Replace("\\", "");
					try
					{
						// Reading the label can throw, for example on a drive with no media. The
						// error is ignored, and Model keeps its empty value.
						this.Model = info.VolumeLabel;
					}
					catch { }
				}
				else
				{
					this.MediaType = "media_diskimage";
					accessString = DiskFileName;
				}
				// Opens read-only but shares read and write, so other processes can keep using the
				// volume while it is scanned.
				accessHandle = CreateFile(accessString, GENERIC_READ, FILE_SHARE_WRITE | FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);

				if ((int)accessHandle == INVALID_HANDLE_VALUE) throw new Win32Exception(Marshal.GetLastWin32Error());

				// p1 receives the geometry output and is then reused as the input for the property
				// query. p2 receives the device descriptor. Both are freed after the query.
				byte[] outBuffer = new byte[256]; //256
				IntPtr p1 = Marshal.AllocHGlobal(outBuffer.Length);
				byte[] outBuffer2 = new byte[4096];
				IntPtr p2 = Marshal.AllocHGlobal(outBuffer2.Length);

				//get pertinent drive information
				DISK_GEOMETRY di = new DISK_GEOMETRY();
				DISK_GEOMETRY_EX di_ex = new DISK_GEOMETRY_EX();
				int bytesReturned = 0;
				// Tries the extended geometry first because it reports the disk size directly. If
				// both geometry calls fail, as they do for an ordinary image file, the third
				// branch uses the file size instead.
				if (DeviceIoControl(accessHandle, EIOControlCode.DiskGetDriveGeometryEx, IntPtr.Zero, 0, p1, Marshal.SizeOf(di_ex), ref bytesReturned, IntPtr.Zero))
				{
					di_ex = (DISK_GEOMETRY_EX)Marshal.PtrToStructure(p1, di_ex.GetType());

					// Values follow the Windows MEDIA_TYPE enumeration: 0 is unknown, 11 removable
					// and 12 fixed media. Every other value is one of the floppy formats and is
					// labelled as floppy here.
					if (di_ex.MediaType == 0)
					{
						this.MediaType = "media_harddisk";
					}
					else if (di_ex.MediaType == 11)
					{
						this.MediaType = "media_removable";
					}
					else if (di_ex.MediaType == 12)
					{
						this.MediaType = "media_harddisk";
					}
					else
					{
						this.MediaType = "media_floppy";
					}

					this.bytesPerSector = di_ex.BytesPerSector;

					// A zero sector size would make the division below throw, so the caller's
					// value is used instead.
					if (this.bytesPerSector == 0)
					{
						Functions.AddDebugString("Warning: driver reports 0 bytes per sector! Defaulting to 512...");
						this.bytesPerSector = _bytesPerSector;
					}

					this.totalBytes = di_ex.DiskSize;
					// Worked example: a DiskSize of 500,107,862,016 bytes at 512 bytes per sector
					// gives 976,773,168 sectors.
					this.totalSectors = (long)(this.totalBytes / this.bytesPerSector);

					if (this.totalSectors == 0)
					{
						this.totalSectors = (long)(di.Cylinders * di.TracksPerCylinder * di.SectorsPerTrack);
					}

					if (this.totalSectors == 0)
					{
						Functions.AddDebugString("Warning: driver reports 0 total sectors! Setting to default...");
						// With no size available, a fixed count of 10,000,000 sectors is assumed
						// so reads can still proceed.
						this.totalSectors = 10000000;
					}

				}
				else if (DeviceIoControl(accessHandle, EIOControlCode.DiskGetDriveGeometry, IntPtr.Zero, 0, p1, Marshal.SizeOf(di), ref bytesReturned, IntPtr.Zero))
				{
					//Get the geometry structure
					di = (DISK_GEOMETRY)Marshal.PtrToStructure(p1, di.GetType());

					switch (di.MediaType)
					{
						case (0):
							this.MediaType = "media_harddisk";
							break;
						case (11):
							this.MediaType = "media_removable";
							break;
						case (12):
							this.MediaType = "media_harddisk";
							break;
						default:
							this.MediaType = "media_floppy";
							break;
					}

					this.bytesPerSector = di.BytesPerSector;

					if (this.bytesPerSector == 0)
					{
						Functions.AddDebugString("Warning: driver reports 0 bytes per sector! Defaulting to 512...");
						this.bytesPerSector = _bytesPerSector;
					}

					// The count comes from the geometry: for example 30,401 cylinders × 255 tracks
					// × 63 sectors gives 488,392,065 sectors. Any sectors beyond the last full
					// cylinder are not counted.
					this.totalSectors = (long)(di.Cylinders * di.TracksPerCylinder * di.SectorsPerTrack);

					if (this.totalSectors == 0)
					{
						Functions.AddDebugString("Warning: driver reports 0 total sectors! Setting to default...");
						this.totalSectors = 10000000;
					}
				}
				else
				{
					// Image files answer neither geometry request, so the size comes from the file
					// length minus any virtual-disk header offset. The caller's sector size is
					// used.
					if (!GetFileSizeEx(accessHandle, out this.totalBytes))
						throw new Win32Exception(Marshal.GetLastWin32Error());
					VirtualDiskHelper.GetVDOffset(null, accessHandle, ref virtualDiskOffset);
					this.totalBytes -= (Int64)virtualDiskOffset;
					this.bytesPerSector = _bytesPerSector;
					this.totalSectors = (long)(this.totalBytes / _bytesPerSector);
				}

				// PropertyId 0 with QueryType 0 asks for the standard storage device descriptor.
				// The answer is used only to build the Model text, so any failure is ignored.
				STORAGE_PROPERTY_QUERY query = new STORAGE_PROPERTY_QUERY();
				query.PropertyId = 0;
				query.QueryType = 0;
				query.data1 = 0;

				Marshal.StructureToPtr(query, p1, false);

				try
				{
					if (DeviceIoControl(accessHandle, EIOControlCode.StorageQueryProperty, p1, Marshal.SizeOf(query), p2, outBuffer2.Length, ref bytesReturned, IntPtr.Zero))
					{
						Marshal.Copy(p2, outBuffer2, 0, bytesReturned);

						int pos = 0;

						// Parses the start of the storage device descriptor in its fixed order:
						// version, size, four single-byte flags, four string offsets and the bus
						// type. Each offset points into outBuffer2, and 0 means the string is
						// absent.
						uint Version = BitConverter.ToUInt32(outBuffer2, pos); pos += 4;
						uint Size = BitConverter.ToUInt32(outBuffer2, pos); pos += 4;
						byte DeviceType = (byte)outBuffer2[pos++];
						byte DeviceTypeMod = (byte)outBuffer2[pos++];
						byte RemovableMedia = (byte)outBuffer2[pos++];
						byte CommandQueueing = (byte)outBuffer2[pos++];

						int VendorIdOffset = BitConverter.ToInt32(outBuffer2, pos); pos += 4;
						int ProductIdOffset = BitConverter.ToInt32(outBuffer2, pos); pos += 4;
						int ProductRevisionOffset = BitConverter.ToInt32(outBuffer2, pos); pos += 4;
						int SerialNumberOffset = BitConverter.ToInt32(outBuffer2, pos); pos += 4;

						int StorageBusType = BitConverter.ToInt32(outBuffer2, pos); pos += 4;

						String VendorId = "";
						String ProductId = "";
						// Scans to the terminating zero. p stops one past it, so the string length
						// is p - offset - 1. For example, "ABC" at offset 40 leaves p at 44, so
						// the length is 3. An empty string leaves p at offset + 1 and is skipped.
						if (VendorIdOffset > 0)
						{
							int p = VendorIdOffset;
							while (outBuffer2[p++] != 0) ;
							if (p > VendorIdOffset + 1)
								VendorId = Encoding.ASCII.GetString(outBuffer2, VendorIdOffset, p - VendorIdOffset - 1).Trim();
						}
						if (ProductIdOffset > 0)
						{
							int p = ProductIdOffset;
							while (outBuffer2[p++] != 0) ;
							if (p > ProductIdOffset + 1)
								ProductId = Encoding.ASCII.GetString(outBuffer2, ProductIdOffset, p - ProductIdOffset - 1).Trim();
						}
						// For a mounted drive the vendor, product and bus are appended in
						// parentheses after the volume label. For an image they replace Model
						// entirely.
						if (info != null)
						{
							this.Model += " (" + VendorId + (VendorId.Length == 0 ? "" : " ") + ProductId + (ProductId.Length == 0 ? "" : " ") + StorageBusToStr(StorageBusType) + ")";
						}
						else
						{
							this.Model = "" + VendorId + (VendorId.Length == 0 ? "" : " ") + ProductId + (ProductId.Length == 0 ? "" : " ") + StorageBusToStr(StorageBusType);
						}
					}
				}
				catch { }

				// The constructor only probes the target. The handle is closed here, and OpenDisk
				// must be called before any sector is read.
				Marshal.FreeHGlobal(p1);
				Marshal.FreeHGlobal(p2);

				CloseHandle(accessHandle);
				accessHandle = (IntPtr)(-1);
			}
			else
			{
				// Outside Windows the target is always opened as a file or device path through
				// FileStream, and media type starts as hard disk.
				this.MediaType = "media_harddisk";
				accessString = DiskFileName;
				accessStream = new FileStream(accessString, FileMode.Open, FileAccess.Read);
				if (accessStream == null)
					throw new ApplicationException("Failed to open " + accessString);

				//find file size
				this.bytesPerSector = _bytesPerSector;

				accessStream.Seek(0, SeekOrigin.End);
				totalBytes = accessStream.Position;

				// Some block devices report a length of 0. The size is then found by probing with
				// Seek: a seek that succeeds moves the probe hi up by half the last step, and a
				// seek that throws records hi in hic and moves it down by half. Steps are rounded
				// up to whole sectors. For example, a distance of 1,000 at 512 bytes per sector
				// becomes 1,024, so the next step is 512. The loop ends when a successful seek is
				// within one sector of the last failing one, or when hi drops below one sector.
				if (totalBytes == 0)
				{
					//brute force the size of the file/blockdevice
					long hi = (long)bytesPerSector * 100000000000L;
					long lo = 0;
					long hic = totalBytes;
					long dif = 0;
					while (true)
					{
						try
						{
							accessStream.Seek(hi, SeekOrigin.Begin);
							dif = lo - hi;
							if (dif < 0) dif = -dif;
							if (dif % bytesPerSector > 0)
							{
								dif += (bytesPerSector - (dif % bytesPerSector));
							}
							if (hic - hi <= bytesPerSector) break;
							lo = hi;
							hi += dif / 2;
						}
						catch
						{
							hic = hi;
							dif = lo - hi;
							if (dif < 0) dif = -dif;
							if (dif % bytesPerSector > 0)
							{
								dif += (bytesPerSector - (dif % bytesPerSector));
							}
							lo = hi;
							hi -= dif / 2;
							if (hi < bytesPerSector) break;
						}
					}
					totalBytes = hi;
				}

				// Any header offset reported for the image is removed from the size here and added
				// back to each read in ReadSector.
				VirtualDiskHelper.GetVDOffset(accessStream, IntPtr.Zero, ref virtualDiskOffset);
				totalBytes -= (Int64)virtualDiskOffset;
				totalSectors = (long)(totalBytes / bytesPerSector);

				// Targets under 40,000,000,000 bytes are labelled removable.
				if (totalBytes < (long)(40UL * 1000UL * 1000UL * 1000UL))
				{
					MediaType = "media_removable";
				}

				try
				{
					accessStream.Close();
					accessStream.Dispose();
				}
				catch { };
				accessStream = null;
			}

			// Recomputes the byte count from whole sectors, dropping any trailing partial sector.
			// For example, 1,000,100 bytes gives 1,953 sectors and then 999,936 bytes.
			totalBytes = totalSectors * (long)bytesPerSector;

			// A CD drive, or an image name containing "CdRom", is labelled as a CD no matter what
			// the geometry said.
			if (info != null)
			{
				if (info.DriveType == DriveType.CDRom)
				{
					MediaType = "media_cdrom";
				}
			}
			else
			{
				if (DiskFileName.Contains("CdRom"))
					MediaType = "media_cdrom";
			}
			

			Functions.AddDebugString("Found disk: " + accessString + ": " + totalBytes);
		}

		/// <summary>
		/// Closes any current handle or stream first, so calling this again does not leak the
		/// previous one. An open failure throws.
		/// </summary>
		void GetDiskHandle()
		{
			CloseDisk();
			if (Functions.IsWindows)
			{
				accessHandle = CreateFile(accessString, GENERIC_READ, FILE_SHARE_WRITE | FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
				if ((int)accessHandle == INVALID_HANDLE_VALUE)
					throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			else
			{
				accessStream = new FileStream(accessString, FileMode.Open, FileAccess.Read);
				if (accessStream == null)
					throw new ApplicationException("Failed to open " + accessString);
			}

		}

		/// <summary>
		/// Opens the new handle before closing the old one. If reopening fails, the old handle
		/// stays in place and false is returned. ReadSector calls this after an error handler asks
		/// for a retry.
		/// </summary>
		bool RenewDiskHandle()
		{
			if (Functions.IsWindows)
			{
				IntPtr newDiskHandle = CreateFile(accessString, GENERIC_READ, FILE_SHARE_WRITE | FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
				if ((int)newDiskHandle != INVALID_HANDLE_VALUE)
				{
					if ((int)accessHandle != INVALID_HANDLE_VALUE)
					{
						CloseHandle(accessHandle);
					}
					accessHandle = newDiskHandle;
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				try
				{
					FileStream accessStreamNew = new FileStream(accessString, FileMode.Open, FileAccess.Read);
					if (accessStreamNew != null)
					{
						if (accessStream != null)
						{
							try
							{
								accessStream.Close();
								accessStream.Dispose();
							}
							catch { };
						}
						accessStream = accessStreamNew;
						return true;
					}
					else
					{
						return false;
					}
				}
				catch { };

				return false;
			}
		}


		/// <summary>
		/// Must run before ReadSector or any ReadBytes call, since it allocates every buffer they
		/// use. It also replaces Partitions with an empty list.
		/// </summary>
		public void OpenDisk()
		{
			Functions.AddDebugString("Opening disk...");
			GetDiskHandle();
			// The cache holds at most 512 sectors, or one sixty-fourth of the disk if that is
			// smaller. For example, 20,000 sectors gives 312. A disk under 64 sectors gives 0, so
			// each cache fill reads one sector.
			sectorsInCache = 512;
			if (totalSectors/ 64 < sectorsInCache)
				sectorsInCache = (int)(totalSectors / 64);

			sectorBytes = new byte[bytesPerSector];
			prevSectorBytes = new byte[bytesPerSector];
			// One slot more than sectorsInCache, because ReadSector reads the requested sector
			// plus up to sectorsInCache sectors after it.
			sectorCache = new byte[bytesPerSector * (sectorsInCache + 1)];
			tempBytes = new byte[16];

			Partitions = new List<PartitionBase>();

			Functions.AddDebugString("Finished opening disk...");
		}



		/// <summary>
		/// Does nothing when already closed, so it is safe to call from GetDiskHandle on every
		/// open.
		/// </summary>
		public void CloseDisk()
		{
			if (IsOpen())
			{
				if (Functions.IsWindows)
				{
					CloseHandle(accessHandle);
					accessHandle = (IntPtr)(-1);
				}
				else
				{
					try
					{
						accessStream.Close();
						accessStream.Dispose();
					}
					catch { };
					accessStream = null;
				}
			}
		}

		public bool IsOpen()
		{
			if (Functions.IsWindows)
			{
				return (accessHandle != (IntPtr)(-1));
			}
			else
			{
				return (accessStream != null);
			}
		}

		/// <summary>
		/// Sector currently copied into sectorBytes. -1 means none, so the first ReadSector call
		/// never returns early.
		/// </summary>
		long currentSector = -1;

		int sectorsInCache = 512;
		/// <summary>
		/// The cache holds sectors from cacheBegin up to, but not including, cacheEnd. Both start
		/// at -1, so the first read always misses.
		/// </summary>
		long cacheBegin = -1;
		long cacheEnd = -1;
		/// <summary>
		/// Holds the sector at the cursor. ReadBytes copies out of it starting at readSectorMod.
		/// </summary>
		public byte[] sectorBytes;
		public byte[] prevSectorBytes;
		byte[] sectorCache;

		/// <summary>
		/// Byte offset of the cursor inside sectorBytes, from 0 to bytesPerSector. Reaching
		/// bytesPerSector moves the cursor to the next sector.
		/// </summary>
		int readSectorMod = 0;

		public void ResetReadMod()
		{
			readSectorMod = 0;
		}

		/// <summary>
		/// Receives the last Win32 error after a failed seek or read. Returning true asks
		/// ReadSector to try again.
		/// </summary>
		public delegate bool DiskReadError(int LastError);
		DiskReadError dg;

		/// <summary>
		/// Subscribing and unsubscribing lock on the instance so the handler chain can be changed
		/// from another thread.
		/// </summary>
		public event DiskReadError OnDiskReadError
		{
			add
			{
				lock (this)
				{
					dg += value;
				}
			}
			remove
			{
				lock (this)
				{
					dg -= value;
				}
			}
		}
		
		/// <summary>
		/// Asking again for the sector already loaded returns at once without touching the disk or
		/// the cursor.
		/// </summary>
		public void ReadSector(long sector)
		{
			if (sector == currentSector) return;
			if (sector < 0 || sector >= totalSectors)
			{
				throw new ApplicationException("Attempted to read beyond the size of the disk.");
			}
			endOfDisk = false;
			if (sector < cacheBegin || sector >= cacheEnd)
			{
				// On a cache miss, the read covers the requested sector and up to sectorsInCache
				// sectors after it, stopping at the last sector. For example, sector 100 with 512
				// cached sectors reads sectors 100 to 612, which is 513 × 512 = 262,656 bytes.
				long toSector = sector + sectorsInCache;
				if (toSector >= totalSectors) toSector = totalSectors - 1;
				uint bytesToRead = (uint)((toSector + 1 - sector) * bytesPerSector);
				uint bytesRead = bytesToRead;

				// The absolute offset is split into 32-bit halves for SetFilePointer. For example,
				// 0x123456789 gives 0x23456789 as the low half and 1 as the high half.
				UInt64 targetOffset = (UInt64)sector * (UInt64)bytesPerSector + virtualDiskOffset;

				uint distLow = (uint)(targetOffset & 0xFFFFFFFF);
				uint distHigh = (uint)((targetOffset >> 32) & 0xFFFFFFFF);

				// A registered OnDiskReadError handler decides what happens on a failure.
				// Returning true reopens the handle on Windows and retries the seek and read.
				// Returning false stops retrying. With no handler, the loop ends after one pass.
				// Sectors given up on read as zeroes, not as what the cache held before.
				Array.Clear(sectorCache, 0, sectorCache.Length);
				while (true)
				{
					if (Functions.IsWindows)
					{
						int SetFilePointerRet = SetFilePointer(accessHandle, distLow, out distHigh, PtrMoveMethod.Begin);
						if (SetFilePointerRet == -1)
						{
							if (dg != null)
							{
								if (dg(Marshal.GetLastWin32Error()))
								{
									RenewDiskHandle();
									continue;
								}
								else
								{
									break;
								}
							}
							break;
						}

						bool readResult = ReadFile(accessHandle, sectorCache, bytesToRead, out bytesRead, IntPtr.Zero);
						// With no handler, a failed read is not retried; it falls through to the
						// final break and keeps the cleared cache.
						if (!readResult && dg != null)
						{
							if (dg(Marshal.GetLastWin32Error()))
							{
								RenewDiskHandle();
								continue;
							}
							else
							{
								break;
							}
						}
					}
					else
					{
						// On this path a retry repeats the seek and read on the same stream; the
						// stream is not reopened.
						try
						{
							accessStream.Seek((long)targetOffset, SeekOrigin.Begin);
						}
						catch
						{
							if (dg != null)
							{
								if (dg(Marshal.GetLastWin32Error()))
								{
									continue;
								}
								else
								{
									break;
								}
							}
							break;
						}
						try
						{
							accessStream.Read(sectorCache, 0, (int)bytesToRead);
						}
						catch
						{
							if (dg != null)
							{
								if (dg(Marshal.GetLastWin32Error()))
								{
									continue;
								}
								else
								{
									break;
								}
							}
						}
					}
					break;
				}

				// The cache range is recorded even when the read failed, so the zero-filled
				// sectors count as cached until the next miss.
				cacheBegin = sector;
				cacheEnd = cacheBegin + toSector + 1 - sector;
			}
			// Copies the requested sector from its position in the cache. For example, sector 105
			// with cacheBegin 100 starts at byte 5 × 512 = 2,560.
			Array.Copy(sectorCache, (int)((sector - cacheBegin) * bytesPerSector), sectorBytes, 0, bytesPerSector);

			currentSector = sector;
		}

		/// <summary>
		/// Loads the sector and puts the cursor at its first byte. Callers that need an offset
		/// inside the sector must set readSectorMod afterwards.
		/// </summary>
		public void SeekSector(long sector)
		{
			ReadSector(sector);
			ResetReadMod();
		}

		/// <summary>
		/// Set when a read ends exactly at the end of the last sector. The next ReadBytes then
		/// throws instead of reading past the disk. ReadSector clears it.
		/// </summary>
		bool endOfDisk = false;

		/// <summary>
		/// Copies count bytes from the cursor into bytes at offset, moving on to the next sector
		/// each time the current one is used up.
		/// </summary>
		public void ReadBytes(byte[] bytes, int offset, int count)
		{
			if (endOfDisk) throw new ApplicationException("Attempted to read beyond the size of the disk.");
			while (count > 0)
			{
				int c = bytesPerSector - readSectorMod;
				if (c > count) c = count;
				Array.Copy(sectorBytes, readSectorMod, bytes, offset, c);
				readSectorMod += c;
				if (readSectorMod >= bytesPerSector)
				{
					// After the last byte of the last sector there is no next sector to load, so
					// only the end flag is set. Otherwise the next sector is loaded and the cursor
					// returns to its start.
					if (count == (int)c && currentSector == totalSectors - 1) endOfDisk = true;
					else ReadSector(currentSector + 1);

					ResetReadMod();
				}
				offset += c;
				count -= c;
			}
		}

		/// <summary>
		/// Moves the cursor forward across whole sectors. For example, at offset 100 in a 512-byte
		/// sector, skipping 1,000 bytes gives 1,100, so the cursor moves 2 sectors ahead to offset
		/// 76.
		/// </summary>
		public void SkipBytes(long count)
		{
			long newC = (long)count + (long)readSectorMod;
			ResetReadMod();
			SeekSector(currentSector + newC / bytesPerSector);
			readSectorMod = (int)(newC % bytesPerSector);

		}

		/// <summary>
		/// Moves the cursor back by count bytes. For example, at offset 100, rewinding 700 uses up
		/// the 100 bytes in this sector. The remaining 600 is one whole sector plus 88 bytes, so
		/// the cursor moves back 2 sectors to offset 512 - 88 = 424.
		/// </summary>
		public void RewindBytes(int count)
		{
			int newC = count;
			if (readSectorMod > 0)
			{
				if (readSectorMod > newC)
				{
					readSectorMod -= newC;
					newC = 0;
				}
				else
				{
					newC -= readSectorMod;
					ResetReadMod();
				}
			}
			// SeekSector resets the in-sector offset, so the offset left over from a short rewind
			// is saved and put back. For example, rewinding 30 from offset 100 keeps the sector
			// and leaves the cursor at offset 70.
			int newMod = readSectorMod;
			SeekSector(currentSector - newC / bytesPerSector);
			readSectorMod = newMod;
			int m = newC % bytesPerSector;
			if (m > 0)
			{
				SeekSector(currentSector - 1);
				readSectorMod = bytesPerSector - m;
			}
		}

		/// <summary>
		/// Same cursor walk as the array overload, but it writes each piece to stream so long runs
		/// need no large buffer.
		/// </summary>
		public void ReadBytes(Stream stream, long count)
		{
			if (endOfDisk) throw new ApplicationException("Attempted to read beyond the size of the disk.");
			while (count > 0)
			{
				int c = bytesPerSector - readSectorMod;
				if (c > count) c = (int)count;
				stream.Write(sectorBytes, readSectorMod, c);
				readSectorMod += c;
				if (readSectorMod >= bytesPerSector)
				{
					if (count == c && currentSector == totalSectors - 1) endOfDisk = true;
					else ReadSector(currentSector + 1);

					ResetReadMod();
				}
				count -= c;
			}
		}

		/// <summary>
		/// Scratch buffer for the fixed-size readers below. Each call overwrites it, so values must
		/// be used before the next read.
		/// </summary>
		byte[] tempBytes;

		public Byte ReadByte()
		{
			ReadBytes(tempBytes, 0, 1);
			return tempBytes[0];
		}

		/// <summary>
		/// BitConverter decodes in the machine's byte order, which matches the little-endian disk
		/// structures on little-endian hosts.
		/// </summary>
		public UInt16 ReadUInt16()
		{
			ReadBytes(tempBytes, 0, 2);
			return BitConverter.ToUInt16(tempBytes, 0);
		}

		public UInt32 ReadUInt32()
		{
			ReadBytes(tempBytes, 0, 4);
			return BitConverter.ToUInt32(tempBytes, 0);
		}

		public UInt64 ReadUInt64()
		{
			ReadBytes(tempBytes, 0, 8);
			return BitConverter.ToUInt64(tempBytes, 0);
		}

		/// <summary>
		/// Reads one sector at startSector into a new buffer and picks a partition type from the
		/// signature text. The result is null when the sector has no 0x55 0xAA boot signature at
		/// bytes 510 and 511, or when no rule matches. The reader's cursor is left after that
		/// sector.
		/// </summary>
		PartitionBase DetectPartition(long startSector)
		{
			byte[] buf = new byte[bytesPerSector];
			SeekSector(startSector);
			ReadBytes(buf, 0, bytesPerSector);

			PartitionBase pb = null;

			if ((buf[510] != 0x55 || buf[511] != 0xAA))
			{
				//not a boot sector
				return pb;
			}

			// The FAT12 and FAT16 type text sits at byte 54, while FAT32 keeps it at byte 82, so
			// the two are checked in separate places.
			if (buf[54]=='F' && buf[55]=='A' && buf[56]=='T' && buf[57]=='1' && buf[58]=='2' ||
				buf[54]=='F' && buf[55]=='A' && buf[56]=='T' && buf[57]=='1' && buf[58]=='6'
				)
			{
				pb = new PartitionFat(this, startSector);
			}
			else if (buf[82] == 'F' && buf[83] == 'A' && buf[84] == 'T' && buf[85] == '3' && buf[86] == '2')
			{
				// A FAT32 label alone is not enough: byte 44 must also be nonzero, or no partition
				// is returned.
				if (buf[44] > 0) pb = new PartitionFat(this, startSector);
			}
			else if (buf[8] == 'I' && buf[9] == 'H' && buf[10] == 'C')
			{
				pb = new PartitionFat(this, startSector);
			}
			else if (buf[3] == 'N' && buf[4] == 'T' && buf[5] == 'F' && buf[6] == 'S')
			{
				// NTFS and exFAT put their name at byte 3, right after the jump instruction.
				pb = new PartitionNtfs(this, startSector);
			}
			else if (buf[3] == 'E' && buf[4] == 'X' && buf[5] == 'F' && buf[6] == 'A' && buf[7] == 'T')
			{
				pb = new PartitionExFat(this, startSector);
			}
			else if (totalBytes < 1300000)
			{
				// A target under 1,300,000 bytes with a boot signature but no known label is still
				// read as FAT.
				pb = new PartitionFat(this, startSector);
			}

			return pb;
		}

		public List<PartitionBase> Partitions;

		/// <summary>
		/// Clears Partitions and fills it again. A file system found at sector 0 is taken as the
		/// only partition. Otherwise the MBR entries are examined one by one, and an error in one
		/// entry is logged without stopping the rest.
		/// </summary>
		public void PopulatePartitions()
		{
			Functions.AddDebugString("Populating partitions...");
			PartitionBase pb = null;
			Partitions.Clear();

			Functions.AddDebugString("Detecting sector-0 partition...");
			pb = DetectPartition(0);
			if (pb != null)
			{
				Partitions.Add(pb);
			}
			else
			{
				SeekSector(0);

				// The cursor is moved back to sector 0 first, because DetectPartition left it one
				// sector further on.
				MBR_BootSector bs = new MBR_BootSector(this);

				foreach (MBR_Partition mp in bs.partitions)
				{
					try
					{
						Functions.AddDebugString("Detecting partition at sector " + mp.relSectors.ToString());
						pb = DetectPartition(mp.relSectors);
						if (pb != null) Partitions.Add(pb);
						else if (mp.partitionID == 0xF || mp.partitionID == 0xC || mp.partitionID == 0x5)
						{
							// An entry with ID 0x5, 0xC or 0xF that holds no recognised file
							// system is followed as a chain of extended tables.
							MBR_ExtendedPart xp = new MBR_ExtendedPart(this, mp.relSectors);
							long baseOffset = mp.relSectors;
							// The chain is followed for at most 100 links, so a table that points
							// back into itself cannot loop forever.
							for (int fail = 0; fail < 100; fail++)
							{
								bool foundMore = false;
								foreach (MBR_Partition mp2 in xp.partitions)
								{
									pb = DetectPartition(baseOffset + mp2.relSectors);
									if (pb != null) Partitions.Add(pb);
									else if (mp2.partitionID == 0xF || mp2.partitionID == 0xC || mp2.partitionID == 0x5)
									{

										//load a new part
										xp = new MBR_ExtendedPart(this, baseOffset + mp2.relSectors);
										// Each link's offsets count from the table that listed it,
										// so the base moves to the newly loaded table.
										baseOffset = baseOffset + mp2.relSectors;
										foundMore = true;
									}
								}
								if (!foundMore) break;
							}
						}
					}
					catch (Exception e)
					{
						Functions.AddDebugString("PopulatePartitions: " + e.Message);
					}
				}
			}
		}
	}
}
