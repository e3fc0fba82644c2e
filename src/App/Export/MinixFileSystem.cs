/*
 * Reads a Minix file system from a partition. The constructor loads the superblock from block 1,
 * switches to the block size it reports, and builds the root directory entry from inode 1.
 * readNode parses inodes on demand and caches them in the inherited inodes map, so every entry
 * created for the same number shares one MinixInode. A directory's contents come from streaming
 * its blocks through ExtractEntry and cutting the bytes into fixed-size records. Scan resets the
 * found list and walks the tree from the root, reading each subdirectory before descending into it
 * and collecting every non-directory entry through AddFoundEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Text;
using Core;
using DiskDigger;
using FileSystems;
using Support;

namespace App.Export
{
    public class MinixFileSystem : CachingFileSystem
    {
        /// <summary>
        /// Byte order and record lengths used by every parse in this file: an InodeSize of 64
        /// selects the wider inode layout, and a RecordSize of 64 selects a 4-byte inode number in
        /// directory records.
        /// </summary>
        public Log.ByteOrder Endianness;
        public int InodeSize;
        public int RecordSize;
        /// <summary>
        /// Chooses where the block size comes from: SuperBlock uses the value stored in the
        /// superblock, and any other value uses 1024.
        /// </summary>
        public SizeSource SizeMode;

        private readonly MinixSuperBlock superBlock;
        private readonly global::FileEntry root;

        protected override int GetRootInodeNumber()
        {
            return 1;
        }

        public override event CompletedHandler Finished;

        public override event ProgressHandler ProgressChanged;

        public MinixFileSystem(BlockDevice phys, long partOff, int ssize = 1024) : base(phys, partOff)
        {
            SizeMode = SizeSource.SuperBlock;
            SetPartitionType(PartitionType.Minix);
            SetSectorSize(ssize);
            // The superblock is read with the sector size passed in, because the real block size
            // is only known after the superblock is parsed.
            byte[] data = new byte[GetBlockSize()];
            ReadBlock(1L, data);
            superBlock = new MinixSuperBlock(data, this);
            // SizeMode is assigned SuperBlock at the top of this constructor, so here the block
            // size stored in the superblock is applied.
            SetSectorSize(((SizeMode == SizeSource.SuperBlock) ? superBlock.BlockSize : 1024));
            root = (global::FileEntry)CreateNode(GetRootInodeNumber());
            root.name = Log.PathSeparator.ToString();
            // The root directory is read at once, so its children exist before the first
            // LoadChildren call.
            readDirectory(root, 0);
        }

        private MinixInode readNode(int inNum)//读取Inode
        {
            if (inodes.ContainsKey(inNum))
            {
                return (MinixInode)inodes[inNum];
            }
            // Inode numbers start at 1, so inode n sits in table slot n - 1. Example: a table at
            // block 5 with 1024-byte blocks and 32-byte inodes puts inode 3 at FirstBlockOffset()
            // + 5120 + 64.
            long pos = FirstBlockOffset() + superBlock.InodeTableBlock * GetBlockSize() + (inNum - 1) * InodeSize;
            // MinixInode reads from the device's current position, so the seek and the read must
            // stay inside the same lock; otherwise another thread could move the device in
            // between.
            lock (GetDevice())
            {
                GetDevice().Seek(pos);
                MinixInode _inode = new MinixInode(inNum, this);
                // The inode is cached before returning, so later calls for the same number get
                // this instance without reading the device again.
                inodes[inNum] = _inode;
                return _inode;
            }
        }

        //get File : start by root dir
        public override void LoadChildren(global::App.Cleanup.FileEntry n)
        {
            if (!IsContainer(n))
            {
                return;
            }
            // Children are read only once; an entry whose list is already filled is left as it is.
            if (n.children == null || n.children.Count == 0)
            {
                readDirectory((global::FileEntry)n, 0);
            }
        }

        //Directory parsing
        private void readDirectory(global::FileEntry file, int lev = 0)//查找所有的目录项
        {
            if (lev > 64)
            {
                throw new ApplicationException(StringTable.GetString2924());
            }
            // Skips non-directories, directories with no data blocks and directories already read,
            // so repeated calls add no duplicate children.
            if (!IsContainer(file) || ((MinixInode)file.GetNode()).Blocks.Count == 0 || file.children?.Count > 0)
            {
                return;
            }
            file.children = new List<global::App.Cleanup.FileEntry>();
            byte[] dir;
            using (MemoryStream ms = new MemoryStream())
            {
                // A limit of 0 makes ExtractEntry copy the whole directory, bounded only by the
                // inode's Size.
                ExtractEntry(file, ms, 0ul);
                ms.Seek(0, SeekOrigin.Begin);
                dir = ms.ToArray();
            }
            // Integer division drops a trailing partial record. Example: 2000 bytes with 32-byte
            // records gives 62 records, and the last 16 bytes are ignored.
            int max = dir.Length / RecordSize;
            for (int i = 0; i < max; i++)
            {
                // Records of 64 bytes start with a 4-byte inode number and all others with a
                // 2-byte one; the name fills the rest of the record, for example 30 bytes in a
                // 32-byte record.
                uint inode = RecordSize == 64 ? Log.ReadUInt32(dir, i * RecordSize, Endianness) : Log.ReadUInt16(dir, i * RecordSize, Endianness);
                // Inode number 0 marks an unused directory slot.
                if (inode == 0)
                {
                    continue;
                }
                int start = RecordSize == 64 ? 4 : 2;
                string name = Log.CleanName(Encoding.ASCII.GetString(dir, i * RecordSize + start, RecordSize - start).Replace(StringTable.GetString117(), StringTable.GetString59()));
                // Records whose name equals either of these two string-table values are not added
                // as children.
                if (name == StringTable.GetString278() || name == StringTable.GetString251())
                {
                    continue;
                }
                global::FileEntry _newfile = (global::FileEntry)CreateNode(inode);
                _newfile.name = name;
                file.children.Add(_newfile);
            }
        }

        //get File file data(4.根据文件block的位置(从inode读取而来)去访问文件，然后转换写入流当中)
        public override void ExtractEntry(global::App.Cleanup.FileEntry file, Stream output, ulong _size)//traverse the data block，get the total data of the file
        {
            //take down file, the data address in indoe
            MinixInode __file = (MinixInode)((global::FileEntry)file).GetNode();
            //byte the buffer
            byte[] buffer = new byte[GetBlockSize()];
            int read_size = 0;
            for (int i = 0; i < __file.Blocks.Count; i++)
            {
                int size = GetBlockSize();
                // Bytes of the file not yet written. Each block copy is cut to this count, so the
                // output never exceeds the inode's Size. Example: a Size of 2500 with 1024-byte
                // blocks writes 1024, 1024 and then 452 bytes.
                int target_size = (int)__file.Size - read_size;
                if (target_size < 0)
                {
                    break;
                }
                if (size > target_size)
                {
                    size = target_size;
                }
                ReadBlock(__file.Blocks[i], buffer);

                read_size += size;
                output.Write(buffer, 0, size);
                // A nonzero _size stops the copy early, but only after a whole block has been
                // written, so up to one block more than _size can reach the output.
                if (_size > 0ul && (ulong)(long)read_size >= _size)
                {
                    break;
                }
            }
        }

        public override global::App.Cleanup.FileEntry CreateNode(long pos)
        {
            // The position is taken as an inode number; the entry's size and its three timestamps
            // are copied from the inode.
            global::FileEntry x = new global::FileEntry(this, readNode((int)pos));
            x.size = x.GetNode().Size;
            x.atime = x.GetNode().AccessTime;
            x.ctime = x.GetNode().ChangeTime;
            x.mtime = x.GetNode().ModifiedTime;
            return x;
        }

        public override NodeInfo GetInode(long __start)
        {
            return readNode((int)__start);
        }

        public override string GetEntryPath(global::App.Cleanup.FileEntry n)
        {
            return n.FullPath;
        }

        public override long GetSize()
        {
            // Total byte size is the superblock's block count times the current block size.
            return superBlock.BlockCount * GetBlockSize();
        }

        public override void WriteInfo(MetadataWriter f)
        {
            base.WriteInfo(f);
            superBlock.WriteInfo(f);
        }

        public override long GetEntryOffset(global::App.Cleanup.FileEntry n)
        {
            global::FileEntry nn = (global::FileEntry)n;
            MinixInode _file = (MinixInode)nn.GetNode();
            if (_file.Blocks.Count == 0)
            {
                return 0L;
            }
            // Byte offset of the entry's first data block; entries without blocks report 0.
            return FirstBlockOffset() + _file.Blocks[0] * GetBlockSize();
        }

        public override void Scan()
        {
            // Finished and the final progress event are raised even when the walk throws, because
            // the exception is only logged.
            ProgressChanged(StringTable.GetString59(), 0d, ProgressStage.Started);
            try
            {
                ResetScan();

                // The root's FullPath seeds the path prefix that traverse builds for every
                // descendant.
                root.FullPath = StringTable.GetString59();//Restoring the root Name
                traverse(root, 0);//walk the tree from the root directory
            }
            catch (Exception _e)
            {
                Log.Write(StringTable.GetString2976() + _e.Message);
            }
            Finished(GetFoundEntries());
            ProgressChanged(StringTable.GetString59(), 100d, ProgressStage.Completed);
        }

        // deep traversal, get all files
        private void traverse(global::FileEntry __file, int lev)
        {
            // Depth-first walk. Each directory is filled by readDirectory just before its own
            // children are visited, and entries with no children list are treated as leaves.
            if (__file.children == null)
            {
                return;
            }
            if (lev > 64)
            {
                return;
            }
            for (int i = 0; i < __file.children.Count; i++)
            {
                global::FileEntry child = (global::FileEntry)__file.children[i];
                // FullPath holds the containing folder: the parent's path, plus the parent's name,
                // plus a separator. The entry's own name is not part of it.
                child.FullPath = __file.FullPath + __file.name + Log.PathSeparator;
                // The progress percentage is the child's position in the current directory; for
                // example, child 3 of 12 gives 25.
                if (IsContainer(child))
                {
                    //When the current task is interrupted
                    if (IsProgressDue() && !ProgressChanged(StringTable.GetString2435() + child.name, (double)i * 100 / (double)__file.children.Count, ProgressStage.Running))
                    {
                        // A false answer from the progress handler returns from this level only;
                        // callers further up the recursion keep looping over their remaining
                        // children.
                        return;
                    }
                    readDirectory(child, 0);
                    traverse(child, lev + 1);
                }
                else
                {
                    // Non-directory entries are the scan results.
                    AddFoundEntry(child);
                }
            }
        }
    }
}
