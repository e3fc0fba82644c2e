/*
 * Presents one disk entry row built from a format descriptor and a byte count, giving text for its
 * description, output name, size and modification time. Size and time show a shared placeholder
 * when zero or negative.
 */
using System;

namespace ViewModels
{
    public class FileItem : FileFormats.DiskViewModel
    {
        public int IconIndex;

        public int SortOrder2;

        public long ModifiedTicks;

        /// <summary>
        /// Both text methods that dereference Filter need a non-null h.
        /// </summary>
        public FileItem(Imaging.FormatDescriptor h, long i)
        {
            TotalBytes = i;
            Filter = h;
        }

        public new string IsExpanded()
        {
            return Filter.Description();
        }

        public new string IsSelected()
        {
            return Filter.owner.GetOutputName(this);
        }

        public new string SizeText()
        {
            if (Size <= 0L)
            {
                return Framework.Messages.aC();
            }

            return Imaging.EndianConverter.FormatSize(Size);
        }

        public new string ModifiedDateText()
        {
            if (ModifiedTicks <= 0L)
            {
                return Framework.Messages.aC();
            }

            // ModifiedTicks is read as DateTime ticks and formatted in the current culture.
            return new DateTime(ModifiedTicks).ToString();
        }
    }
}
