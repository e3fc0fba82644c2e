namespace App.Headers
{
    /// <summary>
    /// One run of an NTFS attribute's data: Length clusters from cluster Lcn, or a sparse run
    /// (Lcn -1) that reads as zeros. A resident run holds Length bytes inside an MFT record: Lcn
    /// is then the disk offset of those bytes and RecordOffset that of the record.
    /// </summary>
    public struct DataRun
    {
        public long Lcn;

        public long Length;

        public bool IsResident;

        public long RecordOffset;

        public bool IsSparse => Lcn < 0;
    }
}
