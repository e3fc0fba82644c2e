using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ViewModels;

namespace App.Errors
{
    public abstract partial class VolumeBase
    {
        /// <summary>
        /// Adds the HFS or HFS+ volume that starts at the offset: both keep their volume header
        /// 1024 bytes in, with the signature "BD" (HFS), "H+" or "HX" (HFS+). A volume whose
        /// constructor throws is logged and left out.
        /// </summary>
        private static void DetectApple(DiskReader disk, long offset, List<VolumeBase> volumes)
        {
            byte[] header = new byte[512];
            lock (disk)
            {
                disk.Seek(offset + 1024);
                disk.Read(header, 0, header.Length);
            }

            try
            {
                if (header[0] == 'B' && header[1] == 'D')
                {
                    volumes.Add(new HfsPartition(disk, offset));
                }
                else if (header[0] == 'H' && (header[1] == '+' || header[1] == 'X'))
                {
                    volumes.Add(new HfsPlusVolume(disk, offset));
                }
            }
            catch (Exception e)
            {
                Imaging.EndianConverter.LogException(e);
            }
        }

        /// <summary>
        /// The entry's content as UTF-8 text, at most maxLength bytes (a symbolic link's target
        /// stored as the file's data).
        /// </summary>
        protected string ReadText(FolderItem item, uint maxLength)
        {
            using MemoryStream data = new MemoryStream();
            ExtractEntry(item, data, maxLength);
            return Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)Math.Min(data.Length, maxLength));
        }
    }
}
