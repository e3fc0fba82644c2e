/*
 * Reads a catalog-based partition after checking a signature in its first sector and taking an
 * 8-byte volume label from offset 8. Space past catPos is split into 1024 blocks of 2048 bytes,
 * followed by catShift catalog blocks of 512 bytes. read_cluster follows the next-block links in
 * each block header and copies the block payloads into a stream, and get_cat_files turns that
 * stream into records made of fields. The root lists one entry per catalog block that holds a
 * typed, label or attribute record, and LoadChildren expands entries lazily. Scan does not walk
 * the catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Text;
using Core;
using DiskDigger;

namespace FileSystems
{
    public class PackedFileSystem : FileSystemBase
    {
        public override event CompletedHandler Finished;
        public override event ProgressHandler ProgressChanged;

        private readonly string volumeLabel;
        /// <summary>
        /// Number of 512-byte catalog blocks after the large blocks; catalog block numbers run from
        /// gatSize to gatSize + catShift - 1.
        /// </summary>
        private readonly int catShift;
        private readonly FileEntry rootFolder;
        /// <summary>
        /// Container whose Block the constructor sets to the catalog block holding a particular
        /// typed record; it stays 0 when no such block is found.
        /// </summary>
        private readonly FileEntry catsystemfile;

        private readonly int blockSize = 2048;
        private readonly int catSize = 512;
        private readonly int gatSize = 1024;
        /// <summary>
        /// Byte offset of block 0, measured from FirstBlockOffset().
        /// </summary>
        private readonly long catPos = 66048L;

        public PackedFileSystem(BlockDevice phys, long partOff) : base(phys, partOff)
        {
            SetPartitionType(PartitionType.PickR83);

            // read first sector of partition
            byte[] data = new byte[phys.SectorSize()];
            int dataIndex = 0;
            lock (phys)
            {
                phys.Seek(partOff);
                phys.Read(data, 0, phys.SectorSize());
            }

            // Construction fails unless the signature is found at offset 0 of the first sector.
            if (Log.VerifyBytes(data, StringTable.GetString2491(), 0, 0) < 0)
            {
                throw new ApplicationException(StringTable.GetString2492());
            }

            dataIndex = 8;
            volumeLabel = Encoding.ASCII.GetString(data, dataIndex, 8).Trim();

            SetSectorSize(phys.SectorSize());

            // Computed from the whole device length. Example: a 100,000,000-byte device with
            // FirstBlockOffset() 0 leaves 100,000,000 - 66,048 - 2,097,152 = 97,836,800 bytes,
            // which gives a catShift of 191,087.
            catShift = (int)((phys.GetLength() - FirstBlockOffset() - catPos - gatSize * blockSize) / catSize);

            rootFolder = new FileEntry(this);
            rootFolder.name = StringTable.GetString2493();
            catsystemfile = new FileEntry(this);
            catsystemfile.name = StringTable.GetString2494();

            // try to find the block that holds the system entry of the catalog
            lock (phys)
            {
                // Each catalog block is read alone (limit 1) and parsed. The first block
                // containing a typed record with the wanted name wins, and blocks that
                // read_cluster rejects return 0 and are skipped.
                for (int z = gatSize; z < gatSize + catShift; z++)
                {
                    using (MemoryStream tmp = new MemoryStream())
                    {
                        if (read_cluster(tmp, z, 1) == 0)
                        {
                            continue;
                        }

                        tmp.Seek(0, SeekOrigin.Begin);
                        if (get_cat_files(tmp, z).Find(x => (x is TypedEntry && x.Name == StringTable.GetString2975())) != null)
                        {
                            catsystemfile.Block = z;
                            break;
                        }
                    }
                }
            }
        }

        public long GetBlockOffset(long block)
        {
            // Numbers below gatSize are 2048-byte blocks, and the rest are 512-byte catalog blocks
            // counted from the end of that area. Example: block 10 is at FirstBlockOffset() +
            // 66048 + 20480, and block 1030 is at FirstBlockOffset() + 66048 + 2097152 + 3072.
            if (block < gatSize)
            {
                return FirstBlockOffset() + catPos + block * blockSize;
            }
            return FirstBlockOffset() + catPos + gatSize * blockSize + (block - gatSize) * catSize;
        }

        public override long GetSize()
        {
            // Covers the block area only, not the 66048 bytes that precede it.
            return (long)gatSize * blockSize + (long)catShift * catSize;
        }

        public override void WriteInfo(MetadataWriter writer)
        {
            base.WriteInfo(writer);
            writer.AddProperty(StringTable.GetString2334(), volumeLabel);
        }

        public override void LoadChildren(global::App.Cleanup.FileEntry n)
        {
            FileEntry p = (FileEntry)n;
            // A filled child list is kept. An empty one, as left by the bare constructor, still
            // triggers loading.
            if (p.children != null && p.children.Count > 0)
            {
                return;
            }
            getfiles(p);
        }

        public override bool IsContainer(global::App.Cleanup.FileEntry n)
        {
            FileEntry p = (FileEntry)n;
            // The root, the catalog system entry and every typed record can hold children; all
            // other records are leaves.
            return p == rootFolder || p == catsystemfile || p is TypedEntry;
        }

        // follows the chain of blocks starting at the given one and copies their payload
        private int read_cluster(Stream output, int block, long maxBlocks = 0L)
        {
            // One sector is read per block. Its first 12 bytes are the EntryHeader and the rest is
            // payload, so 512-byte sectors carry 500 bytes each.
            byte[] buffer = new byte[GetDevice().SectorSize()];
            List<int> visited = new List<int>();
            int count = 0;
            lock (GetDevice())
            {
                // The loop also ends once the stream holds GetSize() bytes, which bounds the
                // output of long chains.
                while (output.Length < GetSize())
                {
                    GetDevice().Seek(GetBlockOffset(block));
                    GetDevice().Read(buffer, 0, buffer.Length);
                    visited.Add(block);
                    EntryHeader header = new EntryHeader(buffer, 0);
                    // Precedence makes this (count == 0 && Length != 0) || Block < 0. A start
                    // block with a nonzero Length is rejected, and a negative link ends the chain
                    // before any copy.
                    if (count == 0 && header.Length != 0 || header.Block < 0)
                    {
                        break;
                    }
                    // A link past the catalog area ends the chain before this block's payload is
                    // written.
                    if (header.Block >= catShift + gatSize)
                    {
                        break;
                    }
                    count++;
                    output.Write(buffer, 12, buffer.Length - 12);
                    // After the write, a link below gatSize ends the chain, so only catalog blocks
                    // are followed.
                    if (header.Block < gatSize || header.Block >= gatSize + catShift)
                    {
                        break;
                    }
                    block = header.Block;
                    // The visited list stops cycles in the link chain.
                    if (visited.Contains(block))
                    {
                        break;
                    }
                    // A maxBlocks of 0 means no limit, and 1 reads only the starting block.
                    if (maxBlocks > 0L && visited.Count >= maxBlocks)
                    {
                        break;
                    }
                }
            }
            // Number of blocks whose payload was copied; 0 means the start block was rejected.
            return count;
        }

        public override void ExtractEntry(global::App.Cleanup.FileEntry n, Stream stream, ulong size)
        {
            FileEntry file = (FileEntry)n;
            // size is converted into a block count limit, rounded up over the payload of each
            // block. A size of 0 gives 0, which means the whole chain is read.
            int payload = GetDevice().SectorSize() - 12;
            // Example: a size of 1200 with a 500-byte payload gives (1200 + 499) / 500 = 3 blocks.
            read_cluster(stream, file.Block, (long)((size + (ulong)payload - 1) / (ulong)payload));
        }

        public override string GetEntryPath(global::App.Cleanup.FileEntry n)
        {
            return StringTable.GetString59();
        }

        public override long GetEntryOffset(global::App.Cleanup.FileEntry n)
        {
            FileEntry file = (FileEntry)n;
            return GetBlockOffset(file.Block);
        }

        private void getfiles(FileEntry p)
        {
            if (p.children != null && p.children.Count > 0 || !IsContainer(p))
            {
                return;
            }

            p.children = new List<global::App.Cleanup.FileEntry>();

            //if root file
            if (p == rootFolder)
            {
                // For the root, each catalog block is read alone and yields at most one child.
                for (int z = gatSize; z < gatSize + catShift; z++)
                {
                    using (MemoryStream tmp = new MemoryStream())
                    {
                        if (read_cluster(tmp, z, 1) == 0)
                        {
                            continue;
                        }

                        tmp.Seek(0, SeekOrigin.Begin);
                        List<FileEntry> parents = get_cat_files(tmp, z);
                        FileEntry prc = null;
                        string name = StringTable.GetString59();

                        foreach (FileEntry cat in parents)
                        {
                            if (cat is TypedEntry || cat is LabelEntry || cat is AttributeEntry)
                            {
                                if (prc == null)
                                {
                                    // The first typed, label or attribute record in the block
                                    // becomes the child. Its Block is set to the catalog block,
                                    // replacing the number a typed record took from its own
                                    // fields.
                                    prc = cat;
                                    prc.Block = z;
                                    p.children.Add(prc);
                                }
                            }
                            if (name.Length > 0)
                                name += StringTable.GetString150();

                            // The child's name joins the names of all records in the block, in
                            // order, with a string-table separator.
                            name += cat.name;
                        }

                        // A block without a typed, label or attribute record adds no child.
                        if (prc == null)
                        {
                            continue;
                        }
                        prc.name = name;
                    }
                }
                return;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                // Other containers read their whole chain from their Block and list every record
                // in it as a child.
                int es = read_cluster(ms, p.Block);
                if (es == 0)
                {
                    return;
                }

                ms.Seek(0, SeekOrigin.Begin);
                List<FileEntry> cat = get_cat_files(ms, p.Block);
                foreach (FileEntry parent in cat)
                {
                    p.children.Add(parent);
                }

                return;
            }
        }

        public override void Scan()
        {
            ProgressChanged(StringTable.GetString59(), 0d, ProgressStage.Started);
            try
            {
                // Reports the found entries as they stand; an exception from the Finished handler
                // is logged with its stack trace.
                Finished(GetFoundEntries());
            }
            catch (Exception ex)
            {
                Log.Write(StringTable.GetString2497() + ex.Message);
                Log.Write(ex.StackTrace);
            }
            ProgressChanged(StringTable.GetString59(), 100d, ProgressStage.Completed);
        }

        // reads the records of a catalog chain: a 4 digit hex length, fields separated by 0xFE, ended by 0xFF
        private List<FileEntry> get_cat_files(Stream stream, int block, int max = 0)
        {
            List<FileEntry> entries = new List<FileEntry>();
            byte[] header = new byte[512];
            // Runs only while more than 4 bytes remain, so the 4-byte length prefix can always be
            // read.
            while (stream.Position < stream.Length - 4L)
            {
                // A max of 0 means no limit on the number of records.
                if (max > 0 && entries.Count >= max)
                {
                    break;
                }
                stream.ReadExactly(header, 0, 4);
                string lengthText = Encoding.ASCII.GetString(header, 0, 4);
                // A first byte of 0xFF ends the catalog.
                if (header[0] == 0xFF)
                {
                    return entries;
                }
                foreach (char c in lengthText)
                {
                    // Any non-hex character in the length prefix ends parsing; records already
                    // read are still returned.
                    if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                    {
                        return entries;
                    }
                }
                // The length includes the 4 prefix characters. Example: "000B" followed by A B
                // 0xFE C D 0xFE 0xFF reads 7 more bytes and gives a terminated record with the
                // fields "AB" and "CD".
                int length = Convert.ToInt32(lengthText, 16);
                if (length > 0x7FFF)
                {
                    return entries;
                }
                List<string> fields = new List<string>();
                int pos = 4;
                bool terminated = false;
                StringBuilder field = new StringBuilder();
                // Bytes are consumed until the record length is reached or the stream ends.
                while (pos < length && stream.Position < stream.Length)
                {
                    int value = stream.ReadByte();
                    pos++;
                    if (value == 0xFF)
                    {
                        terminated = true;
                    }
                    else if (value == 0xFE)
                    {
                        // Only a 0xFE separator stores a field, so text gathered after the last
                        // 0xFE is not added.
                        fields.Add(field.ToString());
                        field.Clear();
                    }
                    else
                    {
                        field.Append((char)value);
                    }
                }
                // Records without a 0xFF byte, or without any field, are dropped.
                if (terminated && fields.Count > 0)
                {
                    // A record whose constructor throws, such as a typed record with non-numeric
                    // fields 2 to 4, is skipped, and parsing continues with the next record.
                    try
                    {
                        FileEntry entry;
                        // The second field is compared with string-table values to pick the record
                        // class; the plain FileEntry is used when none match.
                        string kind = fields.Count > 1 ? fields[1] : StringTable.GetString59();
                        if (kind == StringTable.GetString2498() || kind == StringTable.GetString2499() || kind == StringTable.GetString2500() || kind == StringTable.GetString2501() || kind == StringTable.GetString2502() || kind == StringTable.GetString2503())
                        {
                            entry = new TypedEntry(this, block, fields);
                        }
                        else if (kind == StringTable.GetString2504())
                        {
                            entry = new LabelEntry(this, block, fields);
                        }
                        else if (kind == StringTable.GetString2505() || kind == StringTable.GetString132())
                        {
                            entry = new AttributeEntry(this, block, fields);
                        }
                        else
                        {
                            entry = new FileEntry(this, block, fields);
                        }
                        entries.Add(entry);
                    }
                    catch
                    {
                    }
                }
            }
            return entries;
        }

        public class EntryHeader
        {
            public int Kind;
            public int Flags;
            public int Block;
            public int Length;

            public EntryHeader(byte[] data, int offset)
            {
                // Byte 0 is skipped. Then come the kind at byte 1, the next-block link at bytes 2
                // to 5, the length at 6 to 9 and the flags at 10, with both 4-byte values
                // byte-swapped from BitConverter's reading. read_cluster skips all 12 header
                // bytes.
                int pos = offset + 1;
                Kind = data[pos++];
                Block = (int)Log.SwapBytes(BitConverter.ToUInt32(data, pos));
                pos += 4;
                Length = (int)Log.SwapBytes(BitConverter.ToUInt32(data, pos));
                pos += 4;
                Flags = data[pos++];
            }
        }

        public class TypedEntry : FileEntry
        {
            public int FirstNumber;
            public int SecondNumber;
            public int ThirdNumber;
            public string titleText;
            public string subjectText;
            public string descriptionText;

            public TypedEntry(PackedFileSystem fs, int block, List<string> fields) : base(fs, block, fields)
            {
                // Fields 2 to 4 are parsed as decimal integers, and missing fields become 0.
                FirstNumber = fields.Count > 2 ? Convert.ToInt32(fields[2]) : 0;
                SecondNumber = fields.Count > 3 ? Convert.ToInt32(fields[3]) : 0;
                ThirdNumber = fields.Count > 4 ? Convert.ToInt32(fields[4]) : 0;
                titleText = fields.Count > 5 ? fields[5] : StringTable.GetString59();
                subjectText = fields.Count > 6 ? fields[6] : StringTable.GetString59();
                descriptionText = fields.Count > 13 ? fields[13] : StringTable.GetString59();
                // The record's contents chain starts at its first number, which LoadChildren then
                // follows; getfiles replaces this value for entries listed under the root.
                Block = FirstNumber;
            }
        }

        public class LabelEntry : FileEntry
        {
            public string FirstText;
            public string SecondText;
            public string thirdText;
            public string fourthText;

            public LabelEntry(PackedFileSystem fs, int block, List<string> fields) : base(fs, block, fields)
            {
                // Takes fields 2, 3, 5 and 6; field 4 is not read.
                FirstText = fields.Count > 2 ? fields[2] : StringTable.GetString59();
                SecondText = fields.Count > 3 ? fields[3] : StringTable.GetString59();
                thirdText = fields.Count > 5 ? fields[5] : StringTable.GetString59();
                fourthText = fields.Count > 6 ? fields[6] : StringTable.GetString59();
            }
        }

        public class AttributeEntry : FileEntry
        {
            public string FirstText;
            public string SecondText;
            public string ThirdText;
            public string FourthText;

            public AttributeEntry(PackedFileSystem fs, int block, List<string> fields) : base(fs, block, fields)
            {
                // Takes fields 2 to 4 and field 8.
                FirstText = fields.Count > 2 ? fields[2] : StringTable.GetString59();
                SecondText = fields.Count > 3 ? fields[3] : StringTable.GetString59();
                ThirdText = fields.Count > 4 ? fields[4] : StringTable.GetString59();
                FourthText = fields.Count > 8 ? fields[8] : StringTable.GetString59();
            }
        }

        public class FileEntry : global::App.Cleanup.FileEntry
        {
            public int Block;
            public string Name;
            public string SecondaryName;
            public string Kind;
            public string Note;
            public List<string> rawFields = new List<string>();

            public FileEntry(PackedFileSystem fs) : base(fs)
            {
                // Used for the root and the catalog system entry, which start with an empty child
                // list.
                children = new List<global::App.Cleanup.FileEntry>();
            }

            public FileEntry(PackedFileSystem fs, int block, List<string> fields) : base(fs)
            {
                Block = block;
                // All fields are kept. Field 0 becomes the display name, and fields 7, 9 and 10
                // become the secondary name, kind and note; missing fields take a string-table
                // value.
                rawFields = fields;
                Name = fields.Count > 0 ? fields[0] : StringTable.GetString59();
                SecondaryName = fields.Count > 7 ? fields[7] : StringTable.GetString59();
                Kind = fields.Count > 9 ? fields[9] : StringTable.GetString59();
                Note = fields.Count > 10 ? fields[10] : StringTable.GetString59();
                name = Name;
            }
        }
    }
}
