namespace ApfsFormat
{
	using App.Errors;
	using ApfsRecovery;
	using Framework;
	using Imaging;
	using System;
	using System.Collections.Generic;
	using System.Text;
	using ViewModels;

	// Collects ext directory blocks while the disk is scanned. Once the scan is done it
	// takes journal copies of inode table blocks, so that deleted files can be listed
	// with their names and folder paths.
	internal class DirectoryScanner
	{
		private readonly DiskReader reader;
		private readonly long start;
		private readonly long length;
		private long inodeCount;
		private Ext4FileSystem2 fileSystem;
		private long tableBlocks;
		private long inodesPerBlock;
		private int foundCount;
		private int processedCount;
		/// <summary>
		/// -1 until the primary superblock is found; every check against GetTableOffset &lt; 0
		/// relies on this.
		/// </summary>
		private long tableOffset = -1L;
		public long GetTableOffset { get { return tableOffset; } private set { tableOffset = value; } }
		/// <summary>
		/// Used until the superblock gives the real block size.
		/// </summary>
		private int blockSize = 4096;
		/// <summary>
		/// Each inode maps to up to 16 names found in directory blocks.
		/// </summary>
		private readonly Dictionary<uint, List<PathRecord>> names = new Dictionary<uint, List<PathRecord>>();
		/// <summary>
		/// Each inode maps to its parent directory inode; the first link recorded wins.
		/// </summary>
		private readonly Dictionary<uint, uint> parents = new Dictionary<uint, uint>();
		private readonly HashSet<uint> directoryInodes = new HashSet<uint>();
		/// <summary>
		/// Each filesystem block maps to the directory inode whose extents cover it.
		/// </summary>
		private readonly Dictionary<long, uint> blockOwners = new Dictionary<long, uint>();
		/// <summary>
		/// Each journal block's physical number maps to the filesystem block it is a copy of.
		/// </summary>
		private readonly Dictionary<long, long> relocations = new Dictionary<long, long>();
		/// <summary>
		/// Keyed by inode number and generation, with the journal transaction sequence of the copy kept.
		/// </summary>
		private readonly Dictionary<(uint Number, uint Generation), (Inode Content, uint Sequence)> recovered = new Dictionary<(uint Number, uint Generation), (Inode Content, uint Sequence)>();
		public int GetFoundCount { get { return foundCount; } private set { foundCount = value; } }
		/// <summary>
		/// Sorted ascending; tableGroups gives the group of the start at the same index.
		/// </summary>
		private long[] tableStarts = Array.Empty<long>();
		private int[] tableGroups = Array.Empty<int>();
		public int GetProcessedCount { get { return processedCount; } private set { processedCount = value; } }
		// Whether any deleted inode or any directory entry name was found.
		public bool HasEntries { get { return recovered.Count > 0 || names.Count > 0; } }
		public DirectoryScanner(DiskReader reader, long start, long length)
		{
			this.reader = reader;
			this.start = start;
			this.length = length;
		}
		// Inspect one block (or block-aligned chunk) read at the given byte offset,
		// looking for ext structures.
		public void ProcessSector(long offset, byte[] data, int count)
		{
			// Fewer than 24 bytes can't hold the "." and ".." records checked below; offsets
			// within 24 bytes of the volume's end are ignored.
			if (count < 24 || offset + 24 > start + length)
				return;
			// ext4 dir_entry_2: inode (4), rec_len (2), name_len (1), file_type (1),
			// then the name bytes. A directory's first block holds "." and "..".
			if (ReadUInt16(data, 4) == 12 && data[6] == 1 && data[7] == 2 && data[8] == 0x2E
				&& data[18] == 0x02 && data[19] == 0x02 && data[20] == 0x2E && data[21] == 0x2E
				&& ReadUInt32(data, 0) != 0)
			{
				// Matched: rec_len 12, name_len 1, type 2 and "." at byte 8, then name_len 2, type
				// 2 and ".." at byte 20, with a nonzero inode.
				AddDirectoryBlock(offset);
				return;
			}
			// Any other block of the known filesystem that holds directory entries.
			if (GetTableOffset >= 0 && offset >= GetTableOffset && (offset - GetTableOffset) % blockSize == 0 && LooksLikeDirectoryBlock(data, Math.Min(count, blockSize), false))
			{
				// Only block-aligned offsets of the found filesystem get here. The check is not
				// exact because the chunk may end before the block does; AddLinearBlock checks the
				// full block exactly.
				AddLinearBlock(offset);
				return;
			}
			// The primary superblock (magic 0xEF53, block group 0) locates the filesystem.
			if (GetTableOffset < 0 && count >= 92 && data[56] == 0x53 && data[57] == 0xEF && ReadUInt16(data, 90) == 0)
			{
				// Byte 90 is this copy's block group, so backups in other groups are not taken.
				// Only the first match is used.
				uint logBlockSize = ReadUInt32(data, 24);
				long inodes = ReadUInt32(data, 0);
				long blocks = ReadUInt32(data, 4);
				// A log of 6 gives 1024 << 6 = 65536, the largest block size accepted. offset >=
				// 1024 keeps the filesystem start non-negative.
				if (logBlockSize <= 6 && inodes > 0 && blocks > 0 && offset >= 1024)
				{
					// The superblock lies 1024 bytes in: one found at 1049600 puts the filesystem
					// at 1048576.
					GetTableOffset = offset - 1024;
					blockSize = 1024 << (int)logBlockSize;
					inodeCount = inodes;
				}
			}
		}
		// Read one block at the given byte offset, or null if it can't be read.
		private byte[] ReadBlock(long offset)
		{
			try
			{
				byte[] block = new byte[blockSize];
				// The lock is shared with the journal read, so another thread's reader calls can't
				// fall between these two.
				lock (reader)
				{
					reader.Seek(offset);
					reader.Read(block, 0, block.Length);
				}
				return block;
			}
			catch
			{
				// Any read failure gives null, and callers skip the block.
				return null;
			}
		}
		// Record the first block of a directory, which starts with "." and "..".
		private void AddDirectoryBlock(long offset)
		{
			byte[] block = ReadBlock(offset);
			// The block is read again at the filesystem block size, so the "." and ".." records
			// are checked again on that copy.
			if (block == null || ReadUInt16(block, 4) != 12 || block[8] != '.' || block[20] != '.' || block[21] != '.')
				return;
			uint inode = ReadUInt32(block, 0);
			uint parent = ReadUInt32(block, 12); // inode number of ".." = parent directory
			if (inode == 0)
				return;
			int found = GetFoundCount;
			GetFoundCount = found + 1;
			directoryInodes.Add(inode);
			parents.TryAdd(inode, parent);
			// The block number is -1 if the superblock has not been seen yet.
			ParseDirectoryBlock(block, inode, ToBlockNumber(offset));
		}
		// Record any other block of directory entries; its directory is not known here.
		private void AddLinearBlock(long offset)
		{
			byte[] block = ReadBlock(offset);
			if (block == null || !LooksLikeDirectoryBlock(block, block.Length, true))
				return;
			int found = GetFoundCount;
			GetFoundCount = found + 1;
			// Directory 0 means unknown. FindBestName later finds the parent from the block number
			// through the block map.
			ParseDirectoryBlock(block, 0, ToBlockNumber(offset));
		}
		// Block number within the filesystem, or -1 if not within a known filesystem.
		private long ToBlockNumber(long offset)
		{
			if (GetTableOffset < 0)
				return -1;
			// With the filesystem at 1048576 and 4096-byte blocks, offset 1064960 is block 4.
			return (offset - GetTableOffset) / blockSize;
		}
		// Check whether a run of bytes looks like a sequence of ext4 dir_entry_2 records.
		// When exact, the run must end exactly at the limit.
		private bool LooksLikeDirectoryBlock(byte[] block, int limit, bool exact)
		{
			int pos = 0;
			int entries = 0;
			while (pos + 8 <= limit)
			{
				uint inode = ReadUInt32(block, pos);
				int recordLength = ReadUInt16(block, pos + 4);
				int nameLength = block[pos + 6];
				// A record needs its 8-byte header and a 4-byte-aligned length that holds its
				// name. The bound is blockSize even when limit is smaller.
				if (recordLength < 12 || recordLength % 4 != 0 || 8 + nameLength > recordLength || pos + recordLength > blockSize)
					return false;
				// Records with inode 0 are unused space and are passed over without being counted.
				if (inode != 0)
				{
					// File types above 7 and inodes above the superblock's count are rejected. A
					// name cut off by the limit is not checked.
					if (nameLength == 0 || block[pos + 7] > 7
						|| (inodeCount > 0 && inode > inodeCount)
						|| (pos + 8 + nameLength <= limit && ReadName(block, pos + 8, nameLength) == null))
						return false;
					entries++;
				}
				pos += recordLength;
			}
			// At least one live record is needed; in exact mode the records must fill the limit.
			return entries > 0 && (!exact || pos == limit);
		}
		// Parse a directory block's records, collecting file names, also from the
		// slack space behind each record's name.
		private void ParseDirectoryBlock(byte[] block, uint directory, long blockNumber)
		{
			int size = block.Length;
			int pos = 0;
			while (pos + 8 <= size)
			{
				uint inode = ReadUInt32(block, pos);
				ushort recordLength = ReadUInt16(block, pos + 4);
				byte nameLength = block[pos + 6];
				// A bad record length ends parsing; names found before it are kept.
				if (recordLength < 8 || recordLength % 4 != 0 || pos + recordLength > size)
					break;
				AddName(block, pos, recordLength, inode, nameLength, directory, blockNumber, true);
				// A 5-byte name uses 8 + 8 = 16 bytes, so a 24-byte record leaves 8 bytes of
				// slack.
				int used = 8 + ((nameLength + 3) & ~3);
				// Leftover records are probed at every 4-byte step. Their space is bounded by the
				// end of the enclosing record.
				for (int slack = pos + used; slack + 8 <= pos + recordLength; slack += 4)
				{
					AddName(block, slack, (ushort)(pos + recordLength - slack), ReadUInt32(block, slack), block[slack + 6], directory, blockNumber, false);
				}
				pos += recordLength;
			}
		}
		/// <summary>
		/// Add one name for an inode. live tells a record in use from one read out of slack.
		/// </summary>
		private void AddName(byte[] block, int pos, int available, uint inode, byte nameLength, uint directory, long blockNumber, bool live)
		{
			if (inode == 0 || nameLength < 1 || nameLength > 255 || 8 + nameLength > available)
				return;
			string name = ReadName(block, pos + 8, nameLength);
			if (name == null || name == Messages.gx() || name == Messages.cr())
				return;
			List<PathRecord> records;
			if (!names.TryGetValue(inode, out records))
			{
				records = new List<PathRecord>();
				names[inode] = records;
			}
			// At most 16 names per inode; a name already seen in the same block is not added
			// twice.
			if (records.Count < 16 && !records.Exists(r => r.Name == name && r.Parent == blockNumber))
			{
				// By position, the directory inode goes to Inode, the block number to Parent, and
				// the live flag to IsDirectory.
				records.Add(new PathRecord(name, directory, blockNumber, live));
			}
			// A name from a block of unknown directory adds no parent link.
			if (directory != 0)
				parents.TryAdd(inode, directory);
		}
		// Walk the found directory inodes' data blocks, building a
		// block -> directory-inode map.
		private void MapDirectoryBlocks()
		{
			// Needs fileSystem to be set. A directory inode that can't be read is skipped.
			foreach (uint directory in directoryInodes)
			{
				Inode content;
				try
				{
					content = fileSystem.ReadInode(directory);
				}
				catch
				{
					continue;
				}
				if (content == null || !content.IsDirectory() || content.Extents == null)
					continue;
				long mapped = 0;
				foreach (Extent2 extent in content.Extents)
				{
					// At most 262144 blocks are mapped per directory, which is 1 GiB at 4096-byte
					// blocks. TryAdd leaves a block with the first directory that claimed it.
					for (long i = 0; i < extent.Length && mapped < 262144; i++, mapped++)
					{
						blockOwners.TryAdd(extent.PhysicalStart + i, directory);
					}
				}
			}
		}
		// Name and parent directory inode for a file inode. A name whose parent can't
		// be found is kept as a fallback.
		public (string Name, uint ParentInode) FindBestName(uint inode)
		{
			(string Name, uint ParentInode) best = (Messages.aC(), 0u);
			List<PathRecord> records;
			if (!names.TryGetValue(inode, out records))
				return best;
			foreach (PathRecord record in records)
			{
				// A live record in a block owned by a found directory is passed over. Slack
				// records and records from unmapped blocks are used.
				if (!record.IsDirectory || !blockOwners.ContainsKey(record.Parent))
				{
					// A directory known from a "." block wins; otherwise the owner of the record's
					// block is looked up.
					uint parent = record.Inode != 0 ? record.Inode : FindParentOfBlock(record.Parent);
					if (parent != 0)
						return (record.Name, parent);
					// A name without a parent becomes the fallback only while the fallback name is
					// empty.
					if (best.Name.Length == 0)
						best = (record.Name, 0u);
				}
			}
			return best;
		}
		// Directory inode that owns a block; a journal block is first mapped to the
		// filesystem block it is a copy of.
		private uint FindParentOfBlock(long block)
		{
			long target;
			// A journal block is first mapped to the block it copies. 0 is returned when no
			// directory owns the block.
			if (!relocations.TryGetValue(block, out target))
				target = block;
			uint directory;
			if (!blockOwners.TryGetValue(target, out directory))
				return 0;
			return directory;
		}
		private static string ReadName(byte[] block, int pos, int count)
		{
			for (int i = 0; i < count; i++)
			{
				byte b = block[pos + i];
				// Control bytes, '/' and DEL reject the name. Invalid UTF-8 is decoded with
				// replacement characters.
				if (b < 0x20 || b == '/' || b == 0x7F)
					return null;
			}
			return Encoding.UTF8.GetString(block, pos, count);
		}
		// Open the filesystem found by the scan and collect deleted inodes from the
		// copies of inode table blocks kept in the journal.
		public void LoadVolume()
		{
			if (GetTableOffset < 0)
				return;
			try
			{
				fileSystem = new Ext4FileSystem2(reader, GetTableOffset);
			}
			catch
			{
				fileSystem = null;
				// Without a readable filesystem, no journal recovery is done.
				return;
			}
			long size = fileSystem.MainSuperblock.BlockSize;
			// With size 4096 and om 256, that is 16 per block. With oe 8192, tableBlocks is
			// ceil(8192 * 256 / 4096) = 512.
			inodesPerBlock = size / fileSystem.MainSuperblock.InodeSize;
			tableBlocks = (fileSystem.MainSuperblock.InodesPerGroup * fileSystem.MainSuperblock.InodeSize + size - 1) / size;
			int groups = fileSystem.BlockGroups.Length;
			List<(long PhysicalBlock, int Group)> tables = new List<(long PhysicalBlock, int Group)>(groups);
			for (int i = 0; i < groups; i++)
				tables.Add((fileSystem.BlockGroups[i].InodeTableBlock, i));
			// Sorted so that FirstInodeOfBlock can binary-search the starts.
			tables.Sort((a, b) => a.PhysicalBlock.CompareTo(b.PhysicalBlock));
			tableStarts = new long[groups];
			tableGroups = new int[groups];
			for (int i = 0; i < groups; i++)
			{
				tableStarts[i] = tables[i].PhysicalBlock;
				tableGroups[i] = tables[i].Group;
			}
			MapDirectoryBlocks();
			// A journal descriptor block lists the filesystem blocks whose copies follow it.
			byte[] journal = ReadJournal(size, out int count, out long[] physical);
			if (journal == null)
				return;
			// Journal incompatible features at byte 40: 0x02 for 64-bit block numbers, 0x08 for
			// checksum v2, 0x10 for checksum v3.
			uint features = ReadUInt32BigEndian(journal, 40);
			bool checksumV2 = (features & 0x0008) != 0;
			bool checksumV3 = (features & 0x10) != 0;
			bool wide = (features & 0x02) != 0;
			Queue<long> targets = new Queue<long>();
			uint sequence = 0;
			// Block 0 is the journal superblock. The blocks after a descriptor are copies of its
			// tags' targets in order, so each one takes the next queued target.
			for (int i = 1; i < count; i++)
			{
				int pos = i * (int)size;
				int processed = GetProcessedCount;
				GetProcessedCount = processed + 1;
				if (targets.Count > 0)
				{
					long target = targets.Dequeue();
					// Names later found in this journal block can then be resolved to the
					// directory owning the copied block.
					relocations[physical[i]] = target;
					RecoverInodes(journal, pos, target, sequence);
				}
				else if (ReadUInt32BigEndian(journal, pos) == 0xC03B3998u && ReadUInt32BigEndian(journal, pos + 4) == 1)
				{
					// Type 1 is a descriptor, and byte 8 holds its transaction sequence, which
					// stamps the copies after it. Other block types are skipped.
					sequence = ReadUInt32BigEndian(journal, pos + 8);
					ParseDescriptorBlock(journal, pos, (int)size, checksumV2, checksumV3, wide, count, targets);
				}
			}
		}
		// Read the journal (inode 8) into one buffer, together with the physical block
		// number of each of its blocks.
		private byte[] ReadJournal(long size, out int count, out long[] physical)
		{
			count = 0;
			physical = Array.Empty<long>();
			Inode journalInode;
			try
			{
				journalInode = fileSystem.ReadInode(8); // inode 8 is the journal
			}
			catch
			{
				return null;
			}
			if (journalInode?.Extents == null || journalInode.Extents.Count == 0)
				return null;
			long blocks = 0;
			foreach (Extent2 extent in journalInode.Extents)
				blocks += extent.Length;
			// At 4096-byte blocks the cap allows 131072 blocks; blocks past it are never read.
			int total = (int)(Math.Min(blocks * size, 512L << 20) / size); // read at most 512 MiB
			if (total < 2) // the journal superblock and at least one more block
				return null;
			byte[] data = new byte[total * size];
			long[] numbers = new long[total];
			int read = 0;
			try
			{
				lock (reader)
				{
					foreach (Extent2 extent in journalInode.Extents)
					{
						long done = 0;
						while (done < extent.Length && read < total)
						{
							// A chunk is a contiguous run inside one extent, so it is read in one
							// call.
							int chunk = (int)Math.Min(extent.Length - done, total - read);
							reader.Seek(fileSystem.GetBlockOffset(extent.PhysicalStart + done));
							reader.Read(data, read * (int)size, chunk * (int)size);
							for (int i = 0; i < chunk; i++)
								numbers[read + i] = extent.PhysicalStart + done + i;
							done += chunk;
							read += chunk;
						}
					}
				}
			}
			catch
			{
				return null;
			}
			// Without the jbd2 magic in the journal superblock, nothing is returned.
			if (ReadUInt32BigEndian(data, 0) != 0xC03B3998u)
				return null;
			count = total;
			physical = numbers;
			return data;
		}
		// Queue the target filesystem block of every tag in a journal descriptor block.
		private void ParseDescriptorBlock(byte[] journal, int pos, int size, bool checksumV2, bool checksumV3, bool wide, int limit, Queue<long> targets)
		{
			// Tags start after the 12-byte header. With checksums, the last 4 bytes are the block
			// tail.
			int tag = pos + 12;
			int end = pos + size - ((checksumV2 || checksumV3) ? 4 : 0);
			// Stop once more targets are queued than the journal has blocks.
			while (targets.Count <= limit)
			{
				long target;
				uint flags;
				if (checksumV3)
				{
					// blocknr (4), flags (4), blocknr_high (4), checksum (4).
					if (tag + 16 > end)
						break;
					long low = ReadUInt32BigEndian(journal, tag);
					flags = ReadUInt32BigEndian(journal, tag + 4);
					long high = ReadUInt32BigEndian(journal, tag + 8);
					// On a 64-bit journal, high 1 and low 5 give 4294967301.
					target = wide ? (high << 32) | low : low;
					tag += 16;
				}
				else
				{
					// blocknr (4), checksum (2), flags (2), then blocknr_high (4) on
					// 64-bit journals.
					if (tag + 8 > end)
						break;
					long low = ReadUInt32BigEndian(journal, tag);
					flags = ReadUInt16BigEndian(journal, tag + 6);
					target = low;
					tag += 8;
					if (wide)
					{
						if (tag + 4 > end)
							break;
						target = ((long)ReadUInt32BigEndian(journal, tag) << 32) | low;
						tag += 4;
					}
					if (checksumV2)
						tag += 2;
				}
				targets.Enqueue(target);
				if ((flags & 0x02) == 0)
					tag += 16; // a UUID follows unless the same-UUID flag is set
				if ((flags & 0x08) != 0)
					break; // last tag
			}
		}
		// Take the regular-file inodes with an extent tree from a journal copy of an
		// inode table block, keeping the newest copy of each.
		private void RecoverInodes(byte[] journal, int pos, long target, uint sequence)
		{
			// -1 when the copied block isn't in a known inode table.
			long first = FirstInodeOfBlock(target);
			if (first < 0)
				return;
			int inodeSize = fileSystem.MainSuperblock.InodeSize;
			for (int i = 0; i < inodesPerBlock; i++)
			{
				int at = pos + i * inodeSize;
				// Mode is at byte 0, flags at byte 32, and the extent header magic at byte 40,
				// where i_block starts.
				if ((ReadUInt16(journal, at) & 0xF000) != 0x8000)
					continue; // not a regular file
				if ((ReadUInt32(journal, at + 32) & 0x00080000) == 0)
					continue; // no EXT4_EXTENTS_FL
				if (ReadUInt16(journal, at + 40) != 0xF30A)
					continue; // no valid extent tree header
				uint number = (uint)(first + i);
				// Inodes 1 to 10 are reserved.
				if (number < 11)
					continue;
				Inode content;
				try
				{
					content = new Inode(number, journal, at, fileSystem);
				}
				catch
				{
					continue;
				}
				if (content.Extents == null || content.Extents.Count == 0 || content.Size <= 0)
					continue;
				(uint Number, uint Generation) key = (number, content.Generation());
				// A signed difference keeps order across wraparound: known 0xFFFFFFFF and new 1
				// differ by 2, so the new copy wins. An equal sequence also replaces.
				if (!recovered.TryGetValue(key, out (Inode Content, uint Sequence) known) || (int)(sequence - known.Sequence) >= 0)
					recovered[key] = (content, sequence);
			}
		}
		// Number of the first inode held in the given filesystem block, or -1 if the
		// block doesn't lie in a known inode table.
		private long FirstInodeOfBlock(long block)
		{
			int low = 0;
			int high = tableStarts.Length - 1;
			int found = -1;
			while (low <= high)
			{
				int middle = (low + high) / 2;
				// Finds the last table starting at or before the block.
				if (tableStarts[middle] <= block)
				{
					found = middle;
					low = middle + 1;
				}
				else
					high = middle - 1;
			}
			if (found < 0)
				return -1;
			long tableStart = tableStarts[found];
			if (block >= tableStart + tableBlocks)
				return -1;
			long group = tableGroups[found];
			// Inode numbers start at 1. Group 3's table at block 1000, with oe 8192 and 16 per
			// block, puts block 1002 at 1 + 3 * 8192 + 2 * 16 = 24609.
			return 1 + group * fileSystem.MainSuperblock.InodesPerGroup + (block - tableStart) * inodesPerBlock;
		}
		public Ext4FileSystem2 Volume { get { return fileSystem; } }
		// Every inode recovered from the journal, with its number.
		public IEnumerable<(uint InodeNumber, Inode Content)> Entries
		{
			get
			{
				foreach (KeyValuePair<(uint Number, uint Generation), (Inode Content, uint Sequence)> entry in recovered)
					yield return (entry.Key.Number, entry.Value.Content);
			}
		}
		// Filesystem byte offset of an inode's first data block, or -1.
		public long GetFirstBlock(Inode content)
		{
			if (fileSystem == null || content.Extents == null || content.Extents.Count == 0)
				return -1;
			return fileSystem.GetBlockOffset(content.Extents[0].PhysicalStart);
		}
		// Offset of the first data block of the inode as it is now on disk, or -1.
		public long GetInodeBlock(uint inode)
		{
			try
			{
				Inode current = fileSystem.ReadInode(inode);
				if (current != null && current.IsRegularFile() && current.Extents != null && current.Extents.Count > 0)
					return fileSystem.GetBlockOffset(current.Extents[0].PhysicalStart);
			}
			catch
			{
				// Unreadable inode; cannot locate data block.
			}
			return -1;
		}
		// The folder path of a directory inode, built by following parent links up to
		// the root; a part that can't be resolved ends the walk.
		public string BuildPath(uint directory)
		{
			if (directory == 0)
				return Messages.aC();
			List<string> parts = new List<string>();
			HashSet<uint> visited = new HashSet<uint>();
			uint current = directory;
			// Inode 2 is the root; visited stops a parent loop.
			while (current != 0 && current != 2 && visited.Add(current))
			{
				if (!names.TryGetValue(current, out List<PathRecord> records) || records.Count == 0)
				{
					parts.Add(Messages.ia());
					break;
				}
				// The first name recorded for the inode is used.
				parts.Add(records[0].Name);
				if (!parents.TryGetValue(current, out uint parent) || parent == current)
				{
					parts.Add(Messages.ia());
					break;
				}
				current = parent;
			}
			// Parts were gathered from the leaf upward.
			parts.Reverse();
			StringBuilder path = new StringBuilder();
			foreach (string part in parts)
				path.Append(part).Append(EndianConverter.PathSeparator);
			return path.ToString();
		}
		// Fixed-width fields: ext structures are little-endian, the journal is big-endian.
		private static ushort ReadUInt16(byte[] data, int pos) { return EndianConverter.FromLittleEndian(BitConverter.ToUInt16(data, pos)); }
		private static uint ReadUInt32(byte[] data, int pos) { return EndianConverter.FromLittleEndian(BitConverter.ToUInt32(data, pos)); }
		private static ushort ReadUInt16BigEndian(byte[] data, int pos) { return EndianConverter.Swap(BitConverter.ToUInt16(data, pos)); }
		private static uint ReadUInt32BigEndian(byte[] data, int pos) { return EndianConverter.Swap(BitConverter.ToUInt32(data, pos)); }
		// A name found in a directory block, with the directory inode, the block number
		// and whether it came from a live record rather than slack space.
		private readonly record struct PathRecord(string Name, uint Inode, long Parent, bool IsDirectory);
	}
}
