using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Errors;
using App.Views;
using FormatReaders;
using Imaging;
using ViewModels;

namespace Imaging
{
    public abstract class FileContentReader : VolumeBase
    {
        protected Dictionary<long, FileEntry2> EntryCache = new Dictionary<long, FileEntry2>();

        protected FileContentReader(DiskReader reader, long offset) : base(reader, offset)
        {
        }

        protected virtual int ElementSize()
        {
            return 2;
        }

        public virtual int BlockSize()
        {
            return GetClusterSize();
        }

        public virtual void ReadBlock(long index, byte[] buffer)
        {
            // Seek and read on the shared reader must not interleave with other threads.
            lock (GetReader())
            {
                // The stride is BlockSize(), but the read length is always GetClusterSize(), even when an
                // override changes BlockSize().
                GetReader().Seek(GetStartOffset() + (index * BlockSize()));
                GetReader().Read(buffer, 0, GetClusterSize());
            }
        }

        protected void CopyFileData(FileWithBlocks file, Stream outputStream, ulong finalSize)
        {
            var length = finalSize <= 0 ? file.Size : Math.Min(file.Size, (long)Math.Min(finalSize, long.MaxValue));
            var usePositions = !file.IsDirectory();
            var buffer = new byte[GetClusterSize()];
            var zeros = new byte[GetClusterSize()];
            long written = 0;
            var index = 0;
            long position = 0;
            // For non-directories the loop runs on past the address list, writing zeros up to
            // length. Directories stop at the last listed block.
            while (written < length && (usePositions || index < file.BlockAddresses.Count))
            {
                var count = (int)Math.Min(GetClusterSize(), length - written);
                // A block is present at this logical position when its recorded position equals
                // position. With no BlockPositions, the index itself is the position. Example:
                // positions [0,2] map logical block 0 to the first address, write zeros for 1, and
                // map 2 to the second address.
                var hasBlock = index < file.BlockAddresses.Count ? !usePositions || (file.BlockPositions?[index] ?? index) == position : false;

                if (outputStream is BoundedStream bounded && bounded.Remaining() >= count)
                {
                    bounded.Skip(count);
                }
                else if (hasBlock)
                {
                    ReadBlock(file.BlockAddresses[index], buffer);
                    outputStream.Write(buffer, 0, count);
                }
                else
                {
                    outputStream.Write(zeros, 0, count);
                }

                // index advances only when a block was consumed, including when the bounded skip
                // path took it.
                if (hasBlock)
                {
                    index++;
                }
                written += count;
                position++;
            }
        }

        public abstract int GetBlockCount();

        /// <summary>
        /// Fetch the directory entry at the specified index
        /// </summary>
        public abstract FolderItem GetRecord(long index);

        /// <summary>
        /// Fetch the entry at the index
        /// </summary>
        public abstract FileEntry2 GetEntry(long index);

        /// <summary>
        /// Walk this directory using the supplied callbacks
        /// </summary>
        protected bool VisitChildren(FileNode node, Action<FileNode> visit, Func<string, double, bool> progress, HashSet<long> visited = null, int depth = 0)
        {
            // The root is marked visited up front. Directories reached again, such as through
            // loops, are skipped.
            visited ??= new HashSet<long> { node.IsExpanded().Id };
            if (node.Children == null || depth > 64)
            {
                return true;
            }

            for (var i = 0; i < node.Children.Count; i++)
            {
                var child = (FileNode)node.Children[i];
                child.DefaultTitle = node.DefaultTitle + node.Caption + EndianConverter.PathSeparator;

                // Entries with no FileEntry2 count as non-directories and go to AddEntry.
                if (!IsDirectory(child))
                {
                    AddEntry(child);
                    continue;
                }

                if (!visited.Add(child.IsExpanded().Id))
                {
                    continue;
                }

                // Progress is reported only when IsReportingProgress() holds. A false result aborts the whole walk
                // up through every level. Example: child 3 of 12 reports 25.
                if (IsReportingProgress() && !progress(Framework.Messages.aax() + child.Caption, (((double)i) * 100) / node.Children.Count))
                {
                    return false;
                }

                try
                {
                    visit(child);
                }
                catch (Exception e) when (!GetReader().GetCancellationToken().IsCancellationRequested)
                {
                    EndianConverter.Log(Framework.Messages.aaY() + child.DefaultTitle + child.Caption + Framework.Messages.BQ() + e.Message);
                }

                if (!VisitChildren(child, visit, progress, visited, depth + 1))
                {
                    return false;
                }
            }

            return true;
        }

        public override bool IsDirectory(FolderItem item)
        {
            var entry = ((FileNode)item).IsExpanded();
            return entry != null && entry.IsDirectory();
        }

        public override bool IsSymbolicLink(FolderItem item)
        {
            var entry = ((FileNode)item).IsExpanded();
            return entry != null && entry.IsSymbolicLink();
        }

        public static DateTime FromUnixSeconds(uint seconds)
        {
            var date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            try
            {
                date = date.AddSeconds(seconds);
            }
            catch
            {
            }
            return date;
        }
    }
}

namespace Imaging
{
    public class FileEntry2
    {
        public long Id;
        public long Size;

        /// <summary>
        /// Mode bits, see POSIX stat(2) specification.
        /// </summary>
        public ushort Mode;
        protected uint OwnerId;
        protected uint GroupId;
        protected int Flags;

        public DateTime AccessTime;
        public DateTime ChangeTime;
        public DateTime ModifyTime;

        public int FileType()
        {
            // The top 4 bits are the POSIX file type: 0x8000 regular, 0x4000 directory, 0xA000
            // symlink.
            return Mode & 0xF000;
        }

        public bool IsRegularFile()
        {
            return FileType() == 0x8000;
        }

        public bool IsDirectory()
        {
            return FileType() == 0x4000;
        }

        public bool IsSymbolicLink()
        {
            return FileType() == 0xA000;
        }

        protected static void ReadBlockPointers(FileContentReader dataset, EndianConverter.Endianness byteOrder, byte[] metaData, int index, FileWithBlocks stream, int blockPtrSize, int dataSize, int[] numBlocksAtLevel)
        {
            // MaxBlocks is the file size in blocks, rounded up. pointersPerBlock is how many
            // dataSize entries fit in one block.
            var builder = new BlockMapBuilder(stream, (stream.Size + dataset.GetClusterSize() - 1) / dataset.GetClusterSize(), dataset.GetClusterSize() / dataSize);
            var position = index;
            // Stops once MaxBlocks is reached, so pointers beyond the file size are ignored.
            // Example: size 10000 with 4096-byte blocks gives MaxBlocks 3.
            for (var level = 0; level < numBlocksAtLevel.Length && builder.BlockCount < builder.MaxBlocks; level++)
            {
                var pointer = ReadPointer(metaData, position, blockPtrSize, byteOrder);
                position = position + blockPtrSize;
                // A zero pointer is a hole covering all the blocks its level would address.
                if (pointer <= 0)
                {
                    builder.SkipBlocks(numBlocksAtLevel[level]);
                }
                else if (numBlocksAtLevel[level] == 0)
                {
                    builder.AddBlock(pointer);
                }
                else
                {
                    ReadIndirectBlock(dataset, byteOrder, pointer, builder, dataSize, 1, numBlocksAtLevel[level]);
                }
            }
        }

        private static void ReadIndirectBlock(FileContentReader dataset, EndianConverter.Endianness byteOrder, long blockPtr, BlockMapBuilder blockSizes, int dataSize, int level, int maxLevel)
        {
            var metaData = new byte[dataset.GetClusterSize()];
            dataset.ReadBlock(blockPtr, metaData);

            for (var i = 0; i < metaData.Length / dataSize && blockSizes.BlockCount < blockSizes.MaxBlocks; i++)
            {
                var pointer = ReadPointer(metaData, i * dataSize, dataSize, byteOrder);
                if (pointer <= 0)
                {
                    // A zero entry at this level stands for a whole subtree. At the last level
                    // that is 1 block; one level up it is pointersPerBlock blocks.
                    blockSizes.SkipBlocks(maxLevel - level);
                }
                else if (level < maxLevel)
                {
                    ReadIndirectBlock(dataset, byteOrder, pointer, blockSizes, dataSize, level + 1, maxLevel);
                }
                else
                {
                    blockSizes.AddBlock(pointer);
                }
            }
        }

        private static long ReadPointer(byte[] buffer, int index, int size, EndianConverter.Endianness byteOrder)
        {
            switch (size)
            {
                case 2:
                    return EndianConverter.ReadUInt16(buffer, index, byteOrder);
                case 3:
                    return EndianConverter.ReadUInt24(buffer, index, byteOrder);
                case 8:
                    return (long)EndianConverter.ReadUInt64(buffer, index, byteOrder);
                default:
                    return (int)EndianConverter.ReadUInt32(buffer, index, byteOrder);
            }
        }

        private class BlockMapBuilder
        {
            public readonly long MaxBlocks;
            private FileWithBlocks file;
            private long pointersPerBlock;
            public long BlockCount;

            public BlockMapBuilder(FileWithBlocks file, long maxBlocks, long pointersPerBlock)
            {
                this.file = file;
                this.pointersPerBlock = pointersPerBlock;
                this.MaxBlocks = maxBlocks;
            }

            public void AddBlock(long address)
            {
                // BlockPositions stays null while blocks are contiguous from 0. At the first gap
                // it is back-filled with 0..n-1 for the blocks already added. Example: add, add,
                // skip 1, add gives positions [0,1,3].
                if (this.file.BlockPositions == null && this.BlockCount != this.file.BlockAddresses.Count)
                {
                    this.file.BlockPositions = new List<long>();
                    for (var index = 0; index < this.file.BlockAddresses.Count; index++)
                    {
                        this.file.BlockPositions.Add(index);
                    }
                }
                this.file.BlockAddresses.Add(address);
                this.file.BlockPositions?.Add(this.BlockCount);
                this.BlockCount++;
            }

            public void SkipBlocks(int levels)
            {
                long count = 1;
                for (var index = 0; index < levels && count < this.MaxBlocks; index++)
                {
                    // Computes pointersPerBlock to the power levels, capped at MaxBlocks. The cap
                    // is tested before multiplying so the product can't overflow. Example: 1024
                    // per block and 2 levels skips 1048576 blocks.
                    count = count > this.MaxBlocks / this.pointersPerBlock ? this.MaxBlocks : count * this.pointersPerBlock;
                }

                this.BlockCount = Math.Min(this.MaxBlocks, this.BlockCount + count);
            }
        }
    }
}

namespace FormatReaders
{
    public class FileWithBlocks : FileEntry2
    {
        public List<long> BlockPositions;

        public List<long> BlockAddresses = new List<long>();
    }
}

namespace App.Views
{
    public class FileNode : FolderItem
    {
        private Imaging.FileEntry2 entry;

        public string DisplayName;

        public FileNode(VolumeBase volume, Imaging.FileEntry2 entry) : base(volume)
        {
            this.entry = entry;
        }

        public Imaging.FileEntry2 IsExpanded()
        {
            return entry;
        }
    }
}
