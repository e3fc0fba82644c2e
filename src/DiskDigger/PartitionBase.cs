/*
 * Base for partition readers. It stores the disk, start sector, label and type, and declares the
 * events that report scan progress and found entries, plus an abstract method that copies an
 * entry's contents. Its virtual date and start-sector accessors return defaults, and its scan does
 * nothing, until a subclass overrides them.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DiskDigger
{
  public abstract class PartitionBase
  {
    public delegate bool UpdateStatus(String Status, double percent, PartitionSearchStatus status);
		public abstract event UpdateStatus OnUpdateStatus;

    public delegate void RecoverableFileFound(RecoverableEntry entry);
		public abstract event RecoverableFileFound OnFindRecoverableFile;

    public abstract void GetEntryContents(RecoverableEntry entry, Stream stream, ulong maxSize, bool saveToFile, FileStream saveFile);

		public long StartSector = 0;
		public DiskReader disk;
		public String VolumeLabel = "";
		public PartitionType PartitionType;
		public bool GetAllFiles = false;

		public PartitionBase(DiskReader disk, long startSector)
		{
			this.disk = disk;
			this.StartSector = startSector;
		}

		/// <summary>
		/// Returns the default DateTime value; the two methods below do the same when a subclass
		/// supplies no time.
		/// </summary>
		public virtual DateTime GetCreateDateTime(RecoverableEntry entry)
		{
			return new DateTime();
		}

		public virtual DateTime GetModifyDateTime(RecoverableEntry entry)
		{
			return new DateTime();
		}

		public virtual DateTime GetAccessDateTime(RecoverableEntry entry)
		{
			return new DateTime();
		}

		public virtual long GetStartingSector(RecoverableEntry _entry)
		{
			return 0;
		}

		public virtual void GetRecoverableFiles()
		{

		}

    /// <summary>
    /// An empty VolumeLabel shows the localized no-label text; any other label is shown in double
    /// quotes after the type.
    /// </summary>
    public override string ToString()
		{
			String retStr = "";
			//return a nicely formatted string of the partition type
			retStr = string.Format(Localizer.GetLocalizedUIString("msg_partitionType"), PartitionType.ToString()) + ": ";
			if (VolumeLabel == "")
				retStr += Localizer.GetLocalizedUIString("msg_noLabel");
			else
				retStr += "\"" + VolumeLabel + "\"";
			return retStr;
		}
	}
}
