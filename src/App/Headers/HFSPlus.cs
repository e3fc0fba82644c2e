using System;
using System.Collections.Generic;
using System.Text;
using App.Errors;
using Framework;
using Imaging;

namespace App.Headers
{
    /// <summary>
    /// Fields are big-endian and read strictly in sequence, so every offset step, including the
    /// skips, must match the on-disk layout.
    /// </summary>
    public class HfsVolumeHeader
    {
        public string VolumeName;
        public long blockSize;
        public long blockCount;
        public long freeBlocks;
        public long nextAllocationBlock;
        public long clumpSizeCatalog;
        public long headerOffset;
        public ExtentRecord catalogExtents;
        public long extentsFileSize;
        public ExtentRecord extentsOverflowExtents;
        private long freeBlockCount;
        private long nextCatalogId;
        private long writeCount;
        private System.DateTime createdDate;
        private System.DateTime backupDate;
        private System.DateTime modifiedDate;
        private long fileCount;
        private long folderCount;

        private string signature;
        private uint attributes;
        private long overflowFileSize;
        private uint[] finderInfo = new uint[8];
        private ExtentRun embeddedExtent;
        private int embeddedSignature;

        public HfsVolumeHeader(byte[] buff, int cOfst, int size)
        {
            int offset = cOfst;

            this.signature = Encoding.ASCII.GetString(buff, offset, 2).Replace(Messages.BN(), Messages.aC());
            offset += 2;
            this.createdDate = EndianConverter.c((ulong)EndianConverter.B(BitConverter.ToUInt32(buff, offset)));
            offset += 4;
            this.modifiedDate = EndianConverter.c((ulong)EndianConverter.B(BitConverter.ToUInt32(buff, offset)));
            offset += 4;
            this.attributes = EndianConverter.B(BitConverter.ToUInt16(buff, offset));
            offset += 2;
            // Six bytes of fields that are not kept.
            offset += 6;
            // Only 16 bits wide here.
            blockCount = EndianConverter.B(BitConverter.ToUInt16(buff, offset));
            offset += 2;

            // get allocation block size and offset
            blockSize = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            freeBlocks = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            ushort allocationBlockStart = (EndianConverter.B(BitConverter.ToUInt16(buff, offset)));
            offset += 2;
            // Scaled by the buffer length passed in, not by blockSize. With the 512-byte buffer
            // from HfsPartition, a start of 3 gives 1536.
            headerOffset = allocationBlockStart * size;

            this.nextCatalogId = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.freeBlockCount = EndianConverter.B(BitConverter.ToUInt16(buff, offset));
            offset += 2;

            // Get drive name
            int len = buff[offset++];
            // Always reads 27 bytes and trims to the length byte when it is below 28, so a longer
            // length keeps all 27.
            this.VolumeName = Encoding.ASCII.GetString(buff, offset, 27);

            offset += 27;    // skip name
            if (len < 28)
                this.VolumeName = this.VolumeName.Substring(0, len);

            this.backupDate = EndianConverter.c((ulong)EndianConverter.B(BitConverter.ToUInt32(buff, offset)));
            offset += 4;

            offset += 2;

            this.writeCount = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.nextAllocationBlock = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.clumpSizeCatalog = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            offset += 2;

            this.fileCount = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.folderCount = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            for (int i = 0; i < 8; i++)
            {
                this.finderInfo[i] = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
                offset += 4;
            }

            // Extents
            this.embeddedSignature = EndianConverter.B(BitConverter.ToUInt16(buff, offset));
            offset += 2;
            // An ExtentRun takes 4 bytes: a 16-bit start and a 16-bit count.
            this.embeddedExtent = new ExtentRun(buff, offset);
            offset += 4;

            this.overflowFileSize = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;
            // An ExtentRecord takes 12 bytes: three runs of 4.
            this.catalogExtents = new ExtentRecord(buff, offset);
            offset += 12;

            this.extentsFileSize = EndianConverter.B(BitConverter.ToUInt32(buff, offset));
            offset += 4;
            this.extentsOverflowExtents = new ExtentRecord(buff, offset);
            offset += 12;
        }

        public bool IsHfsPlus()
        {
            // True only for these two embedded signature values.
            return this.embeddedSignature == 0x482b || this.embeddedSignature == 0x4858;
        }

        public long GetAllocationSize()
        {
            // Example: StartBlock 4 with blockSize 4096 gives 16384.
            return this.embeddedExtent.StartBlock * this.blockSize;
        }

        public void WriteProperties(PropertyWriter pDlg)
        {
            pDlg.A(Messages.IH(), this.attributes, true);
            pDlg.A(Messages.at(), this.createdDate.ToString());
            pDlg.A(Messages.aU(), this.modifiedDate.ToString());
            pDlg.A(Messages.Ii(), this.backupDate.ToString());
            pDlg.A(Messages.Ij(), this.fileCount, true);
            pDlg.A(Messages.IK(), this.folderCount, true);
            pDlg.A(Messages.Hr(), this.blockSize, true);
            pDlg.A(Messages.Gv(), this.blockCount, true);
            pDlg.A(Messages.Ik(), this.freeBlockCount, true);
            pDlg.A(Messages.iB(), this.freeBlocks, true);
            pDlg.A(Messages.ib(), this.nextAllocationBlock, true);
            pDlg.A(Messages.iC(), this.clumpSizeCatalog, true);
            pDlg.A(Messages.Im(), this.nextCatalogId, true);
            pDlg.A(Messages.IN(), this.writeCount, true);
        }
    }

    public class ExtentRecord
    {
        /// <summary>
        /// Always exactly three runs, matching the 12 bytes the header skips past.
        /// </summary>
        public ExtentRun[] Extents = new ExtentRun[3];

        public ExtentRecord(byte[] buff, int ofst)
        {
            int offset = ofst;

            for (int i = 0; i < 3; i++)
            {
                this.Extents[i] = new ExtentRun(buff, offset);
                offset += 4;
            }
        }

        public long GetTotalBlocks()
        {
            long total = 0;
            for (int i = 0; i < 3; i++)
                total += this.Extents[i].BlockCount;
            return total;
        }

        /// <summary>
        /// Stops at the first zero-length run, so any run after it is ignored even if non-empty.
        /// Each call returns a new list.
        /// </summary>
        public List<ExtentRun> GetNonEmptyExtents()
        {
            var retExt = new List<ExtentRun>();
            foreach (var forkExt in this.Extents)
            {
                if (forkExt.BlockCount == 0) break;
                retExt.Add(forkExt);
            }

            return retExt;
        }
    }

    public class ExtentRun
    {
        public long StartBlock;
        public long BlockCount;

        public ExtentRun(byte[] buff, int ofst)
        {
            // The 16-bit fields are widened to long, so products with blockSize do not overflow.
            this.StartBlock = (EndianConverter.B(BitConverter.ToUInt16(buff, ofst)));
            this.BlockCount = (EndianConverter.B(BitConverter.ToUInt16(buff, ofst + 2)));
        }
    }
}
