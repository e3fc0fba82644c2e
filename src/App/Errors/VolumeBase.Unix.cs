using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FormatReaders;
using ViewModels;

namespace App.Errors
{
    public abstract partial class VolumeBase
    {
        /// <summary>
        /// Adds the volume of a btrfs file system (its superblock 64 KiB in) or of a ZFS pool (the
        /// label's name-value list at byte 16384, where LooksLikeZfsLabel finds its "version" pair)
        /// that starts at the offset. A volume whose constructor throws is logged and left out.
        /// </summary>
        private static void DetectUnix(DiskReader disk, long offset, List<VolumeBase> volumes)
        {
            byte[] head = new byte[69632];
            lock (disk)
            {
                disk.Seek(offset);
                disk.Read(head, 0, head.Length);
            }

            try
            {
                if (BtrfsFileSystem.IsValidSuperblock(head))
                {
                    volumes.Add(new BtrfsFileSystem(disk, offset));
                }
                else if (ZfsVolume.LooksLikeZfsLabel(head))
                {
                    volumes.Add(new ZfsVolume(disk, offset));
                }
            }
            catch (Exception e)
            {
                Imaging.EndianConverter.LogException(e);
            }
        }

        /// <summary>A link's target: the first maxLength bytes of its data, as UTF-8.</summary>
        protected string ReadLinkText(FolderItem item, uint maxLength)
        {
            using (MemoryStream target = new MemoryStream())
            {
                ExtractEntry(item, target, maxLength);
                return Encoding.UTF8.GetString(target.GetBuffer(), 0, (int)target.Length);
            }
        }
    }
}
