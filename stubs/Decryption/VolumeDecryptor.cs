using System;
using App.Errors;

namespace Compression
{
    /// <summary>
    /// Stand-in for the BitLocker decryptor, which no served package provides: it reports that it
    /// can't unlock, so the password dialog shows the error and the other volumes are scanned.
    /// </summary>
    public static class VolumeDecryptor
    {
        public static DiskReader UnlockVolume(DiskReader disk, long offset, string password)
        {
            throw new NotSupportedException("BitLocker volumes can't be unlocked in this build.");
        }
    }
}
