/*
 * Holds the values read for one MFT record. Only its starting sector and MFT index are set on
 * construction; the other public fields keep their defaults until assigned.
 */
using System;
using System.Collections.Generic;

namespace DiskDigger
{
	class NtfsMftEntry : RecoverableEntry
  {
    public UInt16 Flags;
    public UInt32 FileAttributes;
    public List<NtfsDataRun> DataRuns;
    public byte[] Contents;
    public Int64 MFTIndex;
    public Int64 ParentDirIndex;
    public Int64 CreateTime;
    public Int64 ModifyTime;
    public Int64 AccessTime;
    public Int64 MFTChangeTime;
		public Int64 StartSector;
    public bool Valid = true;

    public NtfsMftEntry(long startSector, Int64 mftIndex)
    {
			this.StartSector = startSector;
      this.MFTIndex = mftIndex;
    }

  }
}
