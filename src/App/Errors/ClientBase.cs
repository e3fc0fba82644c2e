using System;

namespace App.Errors
{
    /// <summary>
    /// The back end under a DiskReader: the native device reader, the helper daemon's client, or
    /// an overlay of two readers.
    /// </summary>
    public interface ClientBase : IDisposable
    {
        /// <summary>The error code of the last call; 0 when it succeeded.</summary>
        int LastStatus { get; }

        /// <summary>Describes the device or file at path; throws when it can't be opened.</summary>
        DiskInfo GetDiskInfo(string path, int sectorSize);

        bool Open(string path);

        void Close();

        /// <summary>Reads count bytes at offset, zero-filling past the end; 0 or an error code.</summary>
        int Read(long offset, byte[] buffer, int count);
    }

    public class DiskInfo
    {
        public int SectorSize;
        public long TotalSize;
        public long SectorCount;
        public string MediaType = Framework.Messages.Empty();
        public string Description = Framework.Messages.Empty();
        public string SerialNumber = Framework.Messages.Empty();
        public string BusType = Framework.Messages.Empty();
        public bool SeekPenalty;
        public bool TrimEnabled;
    }

    /// <summary>A disk as the helper daemon lists it.</summary>
    public class ItemInfo
    {
        public long Cv;     // size in bytes
        public int CW;      // sector size
        public bool Cw;     // removable
        public string CV;   // path
        public string CX;   // description
        public string Cx;   // serial number
    }

    /// <summary>A request the helper daemon refused, with its status code.</summary>
    public class ProtocolException : Exception
    {
        public int Status { get; }

        public ProtocolException(string message, int status) : base(message)
        {
            Status = status;
        }
    }
}
