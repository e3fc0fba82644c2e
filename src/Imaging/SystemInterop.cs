using System;
using System.Runtime.InteropServices;

namespace Imaging
{
    /// <summary>
    /// Calls into the operating system: the Windows disk and window calls, and the Unix file calls
    /// that the native disk reader makes.
    /// </summary>
    public static class SystemInterop
    {
        public static readonly IntPtr InvalidHandle = new IntPtr(-1);

        public enum IoControlCode : uint
        {
            IoControl26 = 0x70000,      // disk geometry
            IoControl25 = 0x700A0,      // disk geometry with the disk size
            IoControl27 = 0x7405C,      // length of a partition or disk
            StorageQueryProperty = 0x2D1400,
        }

        private enum BusType
        {
            Unknown, Scsi, Atapi, Ata, Ieee1394, Ssa, Fibre, Usb, Raid, iScsi, Sas, Sata, Sd, Mmc,
            Virtual, FileBackedVirtual, Spaces, Nvme, Scm, Ufs,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ExtentRecord
        {
            public long Offset;       // cylinders
            public uint Attributes;   // media type
            public uint Index;        // tracks per cylinder
            public uint Count;        // sectors per track
            public int Status;        // bytes per sector
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FileExtent
        {
            public long Cylinders;
            public uint Flags;        // media type
            public uint Tracks;
            public uint Sectors;
            public int Level;         // bytes per sector
            public long Length;       // disk size
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PackedValue
        {
            public long Value;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct StorageQuery
        {
            public uint PropertyId;
            public uint QueryType;
            public byte AdditionalParameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PackedHandleRecord
        {
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public long Size;         // read offset
            public IntPtr Handle;     // event
        }

        public delegate long SeekCallback(int fd, long offset, int whence);

        public delegate IntPtr PReadCallback(int fd, ref byte buffer, nuint count, long offset);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
        public static extern IntPtr CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr device, IoControlCode code, IntPtr inBuffer, int inSize, IntPtr outBuffer, int outSize, ref int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileSizeEx(IntPtr file, out long size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(IntPtr file, IntPtr buffer, uint count, IntPtr bytesRead, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CancelIoEx(IntPtr file, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetOverlappedResult(IntPtr file, IntPtr overlapped, out int bytesRead, bool wait);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateEventW")]
        public static extern IntPtr CreateEvent(IntPtr security, bool manualReset, bool initialState, IntPtr name);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtrW")]
        public static extern nint GetWindowLongValue(nint window, int index);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
        public static extern nint SetWindowLongValue(nint window, int index, nint value);

        [DllImport("libc", SetLastError = true, EntryPoint = "open")]
        public static extern int Open(string path, int flags);

        [DllImport("libc", SetLastError = true, EntryPoint = "close")]
        public static extern int Close(int fd);

        [DllImport("libc", SetLastError = true, EntryPoint = "read")]
        public static extern IntPtr Read(int fd, byte[] buffer, nuint count);

        [DllImport("libc", SetLastError = true, EntryPoint = "ioctl")]
        public static extern int IoCtl(int fd, nuint request, ref int value);

        [DllImport("libc", SetLastError = true, EntryPoint = "lseek64")]
        public static extern long LSeek64(int fd, long offset, int whence);

        [DllImport("libc", SetLastError = true, EntryPoint = "lseek")]
        public static extern long LSeek(int fd, long offset, int whence);

        [DllImport("libc", SetLastError = true, EntryPoint = "pread64")]
        public static extern IntPtr PRead64(int fd, ref byte buffer, nuint count, long offset);

        [DllImport("libc", SetLastError = true, EntryPoint = "pread")]
        public static extern IntPtr PRead(int fd, ref byte buffer, nuint count, long offset);

        /// <summary>The system's text for an error code.</summary>
        public static string GetLocalizedText(int error)
        {
            return Marshal.GetPInvokeErrorMessage(error);
        }

        /// <summary>The name of a storage bus type.</summary>
        public static string GetFieldName(int busType)
        {
            return ((BusType)busType).ToString();
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IconInfo
        {
            public bool IsIcon;
            public int HotspotX;
            public int HotspotY;
            public IntPtr MaskBitmap;
            public IntPtr ColorBitmap;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BitmapObject
        {
            public int Type;
            public int Width;
            public int Height;
            public int RowBytes;
            public ushort Planes;
            public ushort BitsPerPixel;
            public IntPtr Bits;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BitmapInfoHeader
        {
            public uint HeaderSize;
            public int Width;
            public int Height;         // negative for rows top down
            public ushort Planes;
            public ushort BitCount;
            public uint Compression;
            public uint ImageSize;
            public int XPixelsPerMeter;
            public int YPixelsPerMeter;
            public uint ColorsUsed;
            public uint ColorsImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BitmapInfo
        {
            public BitmapInfoHeader Header;
            public uint Colors;        // first colour table entry
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

        [DllImport("gdi32.dll", SetLastError = true, EntryPoint = "GetObjectW")]
        public static extern int GetObject(IntPtr gdiObject, int size, ref BitmapObject bitmap);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetDC(IntPtr window);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int ReleaseDC(IntPtr window, IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern bool DeleteObject(IntPtr gdiObject);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint startLine, uint lineCount, byte[] bits, ref BitmapInfo info, uint usage);
    }
}
