/*
 * Parses an HFS volume header from a big-endian byte buffer, and models extent records as three
 * fixed runs of 16-bit start block and block count. The HfsVolumeHeader constructor reads fields
 * in a fixed order, advancing one offset past each field and past unused gaps, so moving or
 * removing any step shifts every later field. HfsPartition uses the catalog and overflow
 * ExtentRecords built here to locate the catalog B-tree and the overflow extents file.
 * WriteProperties exposes the parsed values for display.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Errors;
using Framework;
using Imaging;

namespace App.Headers
{
    public class HfsVolumeHeader
    {
        public string VolumeName;
        public long blockSize;
        public long blockCount;
        public long freeBlocks;
        public long nextAllocationBlock;
        public long clumpSizeCatalog;
        public long headerOffset;
        public ExtentRecord extentsOverflowExtents;
        public long catalogFileSize;
        public ExtentRecord catalogExtents;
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
        /// <summary>
        /// Eight 32-bit words, filled in order by the constructor; the array is allocated here so
        /// the loop can write into it.
        /// </summary>
        private uint[] finderInfo = new uint[8];
        private ExtentRun embeddedExtent;
        private int embeddedSignature;

        /// <summary>
        /// size is the unit for the allocation-block start field, since headerOffset is that field
        /// times size. With size 512 and a start of 3, headerOffset is 1536, which ToAbsoluteOffset
        /// adds to every block position.
        /// </summary>
        public HfsVolumeHeader(byte[] buff, int cOfst, int size)
        {
            int offset = cOfst;

            this.signature = Encoding.ASCII.GetString(buff, offset, 2).Replace(Messages.BN(), Messages.aC());
            offset += 2;
            // Dates are stored as 32-bit big-endian values and converted by
            // EndianConverter.FromHfsTime.
            this.createdDate = EndianConverter.FromHfsTime((ulong)EndianConverter.Swap(BitConverter.ToUInt32(buff, offset)));
            offset += 4;
            this.modifiedDate = EndianConverter.FromHfsTime((ulong)EndianConverter.Swap(BitConverter.ToUInt32(buff, offset)));
            offset += 4;
            this.attributes = EndianConverter.Swap(BitConverter.ToUInt16(buff, offset));
            offset += 2;
            // Six bytes are skipped here without being read.
            offset += 6;
            // blockCount is a 16-bit field, while blockSize below is 32-bit; GetVolumeSize
            // multiplies the two.
            blockCount = EndianConverter.Swap(BitConverter.ToUInt16(buff, offset));
            offset += 2;

            // get allocation block size and offset
            blockSize = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            freeBlocks = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            ushort allocationBlockStart = (EndianConverter.Swap(BitConverter.ToUInt16(buff, offset)));
            offset += 2;
            headerOffset = allocationBlockStart * size;

            this.nextCatalogId = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.freeBlockCount = EndianConverter.Swap(BitConverter.ToUInt16(buff, offset));
            offset += 2;

            // Get drive name
            int len = buff[offset++];
            // The name is a length byte followed by 27 bytes that are always read. The text is cut
            // to the length byte when that is below 28; a length of 28 or more keeps all 27
            // characters.
            this.VolumeName = Encoding.ASCII.GetString(buff, offset, 27);

            offset += 27;    // skip name
            if (len < 28)
                this.VolumeName = this.VolumeName.Substring(0, len);

            this.backupDate = EndianConverter.FromHfsTime((ulong)EndianConverter.Swap(BitConverter.ToUInt32(buff, offset)));
            offset += 4;

            // Each bare offset increase like this one skips bytes that are not kept.
            offset += 2;

            this.writeCount = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.nextAllocationBlock = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.clumpSizeCatalog = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            offset += 2;

            this.fileCount = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            this.folderCount = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;

            // finderInfo takes 32 bytes as eight big-endian 32-bit words.
            for (int i = 0; i < 8; i++)
            {
                this.finderInfo[i] = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
                offset += 4;
            }

            // Extents
            this.embeddedSignature = EndianConverter.Swap(BitConverter.ToUInt16(buff, offset));
            offset += 2;
            // The embedded extent is one 4-byte run whose start block GetAllocationSize multiplies
            // by blockSize.
            this.embeddedExtent = new ExtentRun(buff, offset);
            offset += 4;

            this.overflowFileSize = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;
            // Each ExtentRecord spans 12 bytes, which is why offset advances by 12 after each one.
            this.extentsOverflowExtents = new ExtentRecord(buff, offset);
            offset += 12;

            this.catalogFileSize = EndianConverter.Swap(BitConverter.ToUInt32(buff, offset));
            offset += 4;
            this.catalogExtents = new ExtentRecord(buff, offset);
            offset += 12;
        }

        /// <summary>
        /// True only for two specific values of the 16-bit embedded signature;
        /// HfsPartition.GetEmbeddedOffset returns 0 for any other value.
        /// </summary>
        public bool IsHfsPlus()
        {
            return this.embeddedSignature == 0x482b || this.embeddedSignature == 0x4858;
        }

        /// <summary>
        /// Embedded extent start block times blockSize; start block 20 with 512-byte blocks gives
        /// 10240.
        /// </summary>
        public long GetAllocationSize()
        {
            return this.embeddedExtent.StartBlock * this.blockSize;
        }

        /// <summary>
        /// Dates are added as their ToString text, while numeric fields go through the overload
        /// taking a flag.
        /// </summary>
        public void WriteProperties(PropertyWriter pDlg)
        {
            pDlg.Add(Messages.IH(), this.attributes, true);
            pDlg.Add(Messages.at(), this.createdDate.ToString());
            pDlg.Add(Messages.aU(), this.modifiedDate.ToString());
            pDlg.Add(Messages.Ii(), this.backupDate.ToString());
            pDlg.Add(Messages.Ij(), this.fileCount, true);
            pDlg.Add(Messages.IK(), this.folderCount, true);
            pDlg.Add(Messages.Hr(), this.blockSize, true);
            pDlg.Add(Messages.Gv(), this.blockCount, true);
            pDlg.Add(Messages.Ik(), this.freeBlockCount, true);
            pDlg.Add(Messages.iB(), this.freeBlocks, true);
            pDlg.Add(Messages.ib(), this.nextAllocationBlock, true);
            pDlg.Add(Messages.iC(), this.clumpSizeCatalog, true);
            pDlg.Add(Messages.Im(), this.nextCatalogId, true);
            pDlg.Add(Messages.IN(), this.writeCount, true);
        }
    }

    /// <summary>
    /// Three consecutive 4-byte runs, each parsed by ExtentRun.
    /// </summary>
    public class ExtentRecord
    {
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

        /// <summary>
        /// Sums all three slots, including any that follow an empty one, unlike GetNonEmptyExtents.
        /// </summary>
        public long GetTotalBlocks()
        {
            long total = 0;
            for (int i = 0; i < 3; i++)
                total += this.Extents[i].BlockCount;
            return total;
        }

        /// <summary>
        /// Stops at the first zero-length run, so runs after a gap are dropped and an empty first
        /// slot gives an empty list. The returned list keeps slot order.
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

    /// <summary>
    /// Holds either a 16-bit HFS run (StartBlock, BlockCount) read from four bytes, or the APFS
    /// fields described below, which the byte constructor leaves at zero.
    /// </summary>
    public class ExtentRun
    {
        public long StartBlock;
        public long BlockCount;

        // An APFS file extent (BlockScanner, ApfsFileRecovery): where in the file it starts, its
        // first physical block, its length in bytes, and the transaction that wrote it.
        public ulong LogicalOffset;
        public long PhysicalBlock;
        public long Length;
        public ulong Xid;

        /// <summary>
        /// Leaves every field at its default, for callers that set the fields themselves.
        /// </summary>
        public ExtentRun()
        {
        }

        /// <summary>
        /// Reads two big-endian 16-bit values, so StartBlock and BlockCount never exceed 65535.
        /// </summary>
        public ExtentRun(byte[] buff, int ofst)
        {
            this.StartBlock = (EndianConverter.Swap(BitConverter.ToUInt16(buff, ofst)));
            this.BlockCount = (EndianConverter.Swap(BitConverter.ToUInt16(buff, ofst + 2)));
        }
    }
}
