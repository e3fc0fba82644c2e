/*
 * Reads a ZFS pool from a block device and presents one dataset as a file tree, then looks for
 * files that only older uberblocks still reference. The ZfsFileSystem constructor checks a 64 KiB
 * label region, scans up to 128 uberblock slots and loads the one with the highest Txg.
 * LoadUberblock then follows a chain of objects from the meta object set to the dataset's root
 * directory. Object bytes are put together by CollectLeafBlocks, ReadPhysicalBlock and Decompress,
 * and ObjectSet and EntryListReader turn those bytes into name/value entries. Enumerate adds the
 * active tree's files, then loads each other valid uberblock in turn, marks entries missing from
 * the active tree as deleted, and finally restores the active state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Cleanup;
using App.Export;
using App.Text;
using App.Views;
using App.Views2;
using Core;
using DiskDigger;
using DiskDigger.FileSystem.Zfs;
using FileSystems;
using Support;

namespace Support
{
	public class ObjectSet
	{
		public List<DirectoryEntry> Entries = new List<DirectoryEntry>();

		/// <summary>
		/// Reads the whole object, and its first 8-byte word picks one of two layouts; any other
		/// value throws. The compact layout is a 64-byte header followed by fixed 64-byte records
		/// (8-byte value, 4 bytes, 2 bytes padding, 50-byte name), so a 512-byte object gives 7
		/// records. The other layout checks a second magic value and reads hashShift, then parses a
		/// single leaf block embedded in the same object.
		/// </summary>
		public static ObjectSet ReadObjectSet(ZfsFileSystem fileSystem, Dnode dnode)
		{
			byte[] data = fileSystem.ReadObjectBytes(dnode);
			ObjectSet result = new ObjectSet();
			int offset = 0;
			int length = data.Length;
			ulong blockType = Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			bool isMicroZap = false;
			if (blockType == 9223372036854775811uL)
			{
				isMicroZap = true;
			}
			else if (blockType != 9223372036854775809uL)
			{
				throw new Exception(StringTable.GetString591());
			}
			long hashShift;
			if (isMicroZap)
			{
				Log.ReadUInt64(data, offset, dnode.ByteOrder);
				offset += 8;
				// Together with the two 8-byte reads before it, this skips the rest of the 64-byte
				// header.
				offset += 48;
				while (offset < length)
				{
					long value = (long)Log.ReadUInt64(data, offset, dnode.ByteOrder);
					offset += 8;
					Log.ReadUInt32(data, offset, dnode.ByteOrder);
					offset += 4;
					offset += 2;
					string name = Log.TrimNulls(Encoding.ASCII.GetString(data, offset, 50));
					offset += 50;
					// Records with an empty name are unused slots and are skipped.
					if (name.Length > 0)
					{
						result.Entries.Add(new DirectoryEntry
						{
							Name = name,
							Value = value
						});
					}
				}
				return result;
			}
			ulong magic = Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			if (magic != 12703150763uL)
			{
				throw new Exception(StringTable.GetString592());
			}
			ulong tableBlock = Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			hashShift = (long)Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, dnode.ByteOrder);
			offset += 8;
			// Only a table held inside this object is parsed; a nonzero block reference is logged
			// and the result comes back with no entries.
			if (tableBlock != 0)
			{
				Log.Write(StringTable.GetString593());
				return result;
			}
			// The leaf is read from the second half of the object, e.g. at 16384 in a 32768-byte
			// object.
			offset = data.Length / 2;
			// The constructor adds its entries straight into result.Entries; the reader object
			// itself is not kept.
			new EntryListReader(result.Entries, data, offset, hashShift, dnode.ByteOrder);
			return result;
		}
	}

	/// <summary>
	/// Parses one leaf block: a 48-byte header, a table of 2-byte slots whose count comes from
	/// hashShift, then 24-byte chunks. Entries are built from the chunks, and names and values are
	/// gathered by following chunk chains.
	/// </summary>
	public class EntryListReader
	{
		private List<ZapChunk> chunks = new List<ZapChunk>();

		public EntryListReader(List<DirectoryEntry> entries, byte[] data, int start, long hashShift, Log.ByteOrder byteOrder)
		{
			int offset = start;
			ulong blockType = Log.ReadUInt64(data, offset, byteOrder);
			offset += 8;
			if (blockType != 9223372036854775808uL)
			{
				throw new Exception(StringTable.GetString594());
			}
			Log.ReadUInt64(data, offset, byteOrder);
			offset += 8;
			Log.ReadUInt64(data, offset, byteOrder);
			offset += 8;
			ulong magic = Log.ReadUInt32(data, offset, byteOrder);
			offset += 4;
			if (magic != 44768943)
			{
				throw new Exception(StringTable.GetString595());
			}
			Log.ReadUInt16(data, offset, byteOrder);
			offset += 2;
			Log.ReadUInt16(data, offset, byteOrder);
			offset += 2;
			Log.ReadUInt16(data, offset, byteOrder);
			offset += 2;
			Log.ReadUInt16(data, offset, byteOrder);
			offset += 2;
			offset += 12;
			// Shift binds looser than minus, so this is 1 << (hashShift - 1): hashShift 12 gives
			// 2048 slots, which skips 4096 bytes. The check below rejects a negative count or a
			// table larger than the remaining data.
			int hashEntries = 1 << (int)hashShift - 1;
			if (hashEntries < 0 || hashEntries > (data.Length - offset) / 2)
			{
				throw new InvalidDataException();
			}
			offset += hashEntries * 2;
			// Every remaining 24-byte span becomes a chunk, whatever its type, so a chunk's list
			// index is the chunk number that NameChunk, ValueChunk and Next refer to.
			for (; offset < data.Length; offset += 24)
			{
				ZapChunk chunk = new ZapChunk(data, offset, byteOrder);
				chunks.Add(chunk);
			}
			for (int i = 0; i < chunks.Count; i++)
			{
				ZapChunk chunk = chunks[i];
				// Only chunks of this type start an entry; the other chunks are reached only
				// through the chains.
				if (chunk.Type == 252)
				{
					byte[] nameBytes = ReadChunkData(data, chunk.NameChunk, chunk.NameLength);
					string name = Log.TrimNulls(Encoding.ASCII.GetString(nameBytes));
					// ValueLength counts 8-byte integers, so it is turned into bytes here.
					byte[] valueBytes = ReadChunkData(data, chunk.ValueChunk, chunk.ValueLength * 8);
					DirectoryEntry entry = new DirectoryEntry
					{
						Name = name
					};
					// A value of exactly one integer is stored as a long read big-endian. Any
					// other length is kept as a raw byte array, so callers that cast Value to long
					// depend on single-integer values.
					if (valueBytes.Length == 8)
					{
						entry.Value = (long)Log.ReadUInt64(valueBytes, 0, Log.ByteOrder.BigEndian);
					}
					else
					{
						entry.Value = valueBytes;
					}
					entries.Add(entry);
				}
			}
		}

		/// <summary>
		/// Follows the chain from chunkIndex, taking at most 21 bytes from each chunk, until length
		/// bytes are collected or the link is 65535. A 30-byte name takes 21 bytes from the first
		/// chunk and 9 from the next. An index out of range or a chunk of the wrong type is logged
		/// and ends the read early, returning what was collected so far.
		/// </summary>
		private byte[] ReadChunkData(byte[] data, int chunkIndex, int length)
		{
			using MemoryStream stream = new MemoryStream();
			int remaining = length;
			while (remaining > 0 && chunkIndex != 65535)
			{
				if (chunkIndex < 0 || chunkIndex >= chunks.Count)
				{
					Log.Write(StringTable.GetString596());
					break;
				}
				ZapChunk chunk = chunks[chunkIndex];
				if (chunk.Type != 251)
				{
					Log.Write(StringTable.GetString596());
					break;
				}
				int count = Math.Min(remaining, 21);
				stream.Write(data, chunk.DataOffset, count);
				remaining -= count;
				chunkIndex = chunk.Next;
			}
			return stream.ToArray();
		}
	}
}

namespace FileSystems
{
	public class ZfsFileSystem : FileSystemBase
	{
		/// <summary>
		/// Pattern that HasNvListHeader searches for.
		/// </summary>
		private static readonly byte[] VersionNvPair = new byte[16]
		{
			36, 0, 0, 0, 32, 0, 0, 0, 7, 118,
			101, 114, 115, 105, 111, 110
		};

		/// <summary>
		/// Parsed from the 64 KiB read at offset + 16384; the constructor requires two named
		/// entries in it.
		/// </summary>
		private readonly ObjectLookup objectLookup;
		/// <summary>
		/// The uberblock whose tree is loaded now; Enumerate swaps it while it visits older
		/// uberblocks and restores it afterward.
		/// </summary>
		public Uberblock ActiveUberblock;
		/// <summary>
		/// Dnode array of the loaded dataset; LoadChildren indexes into it by object number.
		/// </summary>
		private DnodeSet datasetDnodes;
		private List<FileEntry> rootEntries;
		/// <summary>
		/// Every valid uberblock found by the constructor, in slot order.
		/// </summary>
		private List<Uberblock> uberblocks;

		public override event CompletedHandler Completed;

		public override event ProgressHandler Progress;

		/// <summary>
		/// Builds one instance per uberblock slot, each limited to that slot. Slots whose
		/// construction throws are silently left out. The instance with the highest Txg gets an
		/// extra suffix on its name.
		/// </summary>
		public static List<ZfsFileSystem> ScanPool(BlockDevice device, long offset)
		{
			List<ZfsFileSystem> list = new List<ZfsFileSystem>();
			ZfsFileSystem newest = null;
			for (int j = 0; j < 128; j++)
			{
				try
				{
					ZfsFileSystem fileSystem = new ZfsFileSystem(device, offset, j);
					// The name joins the dataset name, or the default, with GuidSum and Txg so
					// that instances from different slots can be told apart.
					fileSystem.VolumeName = ((fileSystem.VolumeName == null || fileSystem.VolumeName == StringTable.GetString59()) ? StringTable.GetString59() : (fileSystem.VolumeName + StringTable.GetString123()))
						+ StringTable.GetString2404()
						+ fileSystem.ActiveUberblock.GuidSum.ToString() + StringTable.GetString2405() + fileSystem.ActiveUberblock.Txg.ToString();
					if (fileSystem.ActiveUberblock != null)
					{
						if (newest == null || fileSystem.ActiveUberblock.Txg > newest.ActiveUberblock.Txg)
						{
							newest = fileSystem;
						}
					}
					list.Add(fileSystem);
				}
				catch
				{
				}
			}
			if (newest != null)
			{
				newest.VolumeName += StringTable.GetString2406();
			}
			return list;
		}

		/// <summary>
		/// A negative uberblockIndex scans all 128 one-KiB slots starting at offset + 131072;
		/// otherwise only that slot is read, e.g. index 5 is read at offset + 136192. The valid
		/// uberblock with the highest Txg is loaded, and ties keep the earliest slot. Throws if the
		/// label check fails or no slot is valid.
		/// </summary>
		public ZfsFileSystem(BlockDevice device, long offset, int uberblockIndex = -1)
			: base(device, offset)
		{
			uberblocks = new List<Uberblock>();
			SetPartitionType(PartitionType.ZFS);
			byte[] buffer = new byte[65536];
			// Seek and Read must run as a pair so that other users of the shared device cannot
			// move its position between them.
			lock (device)
			{
				device.Seek(offset + 16384L);
				device.Read(buffer, 0, buffer.Length);
			}
			using (MemoryStream stream = new MemoryStream(buffer))
			{
				objectLookup = new ObjectLookup(stream, true);
			}
			ObjectEntry firstEntry = objectLookup.Objects.Find((ObjectEntry entry) => entry.Name == StringTable.GetString77());
			ObjectEntry secondEntry = objectLookup.Objects.Find((ObjectEntry entry) => entry.Name == StringTable.GetString2918());
			if (firstEntry == null || secondEntry == null)
			{
				throw new Exception(StringTable.GetString2407());
			}
			Uberblock best = null;
			lock (device)
			{
				int first = ((uberblockIndex >= 0) ? uberblockIndex : 0);
				int end = ((uberblockIndex >= 0) ? (uberblockIndex + 1) : 128);
				for (int i = first; i < end; i++)
				{
					device.Seek(offset + 131072 + i * 1024);
					device.Read(buffer, 0, 1024);
					Uberblock uberblock = new Uberblock(buffer, 0);
					if (uberblock.IsValid())
					{
						uberblocks.Add(uberblock);
						if (best == null)
						{
							best = uberblock;
						}
						if (uberblock.Txg > best.Txg)
						{
							best = uberblock;
						}
					}
				}
			}
			if (best == null)
			{
				throw new Exception(StringTable.GetString2408());
			}
			LoadUberblock(best);
		}

		/// <summary>
		/// Resets the tree, then follows this chain: meta dnodes from the root block, object 1 as
		/// the object directory, a named entry to the root DSL directory, and its child directory
		/// table. The first child with a non-empty name that lacks the excluded prefix selects the
		/// dataset; if there is none, the root directory's own head dataset is used. In that
		/// dataset, object 1 must be the master node, whose named entry gives the root directory.
		/// Every missing link throws, and Enumerate relies on that to skip unusable uberblocks.
		/// </summary>
		private void LoadUberblock(Uberblock uberblock)
		{
			ActiveUberblock = uberblock;
			// Cleared first, so a failure part way leaves no stale tree from the previous
			// uberblock.
			datasetDnodes = null;
			rootEntries = new List<FileEntry>();
			DnodeSet metaDnodes = new DnodeSet(this, ActiveUberblock.RootBlock);
			if (metaDnodes.GetDnodes().Length < 2)
			{
				throw new Exception(StringTable.GetString2409());
			}
			Dnode dnode = metaDnodes.GetDnodes()[1];
			if (dnode == null || dnode.Type != ObjectType.DMU_OT_OBJECT_DIRECTORY)
			{
				throw new Exception(StringTable.GetString2410());
			}
			DirectoryEntry rootDirEntry = ObjectSet.ReadObjectSet(this, dnode).Entries.Find((DirectoryEntry entry) => entry.Name == StringTable.GetString2919()) ?? throw new Exception(StringTable.GetString2411());
			// The entry's Value is cast to long, so it must be a single-integer value.
			Dnode dslDnode = metaDnodes.GetDnodes()[(long)rootDirEntry.Value];
			if (dslDnode == null)
			{
				throw new Exception(StringTable.GetString2412());
			}
			if (dslDnode.BonusType != ObjectType.DMU_OT_DSL_DIR)
			{
				throw new Exception(StringTable.GetString2413());
			}
			DslDirectory rootDir = new DslDirectory(dslDnode);
			DirectoryEntry childEntry = ObjectSet.ReadObjectSet(this, metaDnodes.GetDnodes()[rootDir.ChildDirZapObject]).Entries.Find((DirectoryEntry entry) => entry.Name.Length > 0 && !entry.Name.StartsWith(StringTable.GetString2920()));
			Dnode datasetDnode = null;
			if (childEntry != null)
			{
				VolumeName = childEntry.Name;
				DslDirectory childDir = new DslDirectory(metaDnodes.GetDnodes()[(long)childEntry.Value]);
				datasetDnode = metaDnodes.GetDnodes()[childDir.HeadDatasetObject];
			}
			else
			{
				VolumeName = StringTable.GetString2414();
				datasetDnode = metaDnodes.GetDnodes()[rootDir.HeadDatasetObject];
			}
			MetaObjectSet objectSet = new MetaObjectSet(datasetDnode);
			datasetDnodes = new DnodeSet(this, objectSet.RootBlock);
			dnode = datasetDnodes.GetDnodes()[1];
			if (dnode == null || dnode.Type != ObjectType.DMU_OT_MASTER_NODE)
			{
				throw new Exception(StringTable.GetString2415());
			}
			DirectoryEntry rootEntry = ObjectSet.ReadObjectSet(this, dnode).Entries.Find((DirectoryEntry entry) => entry.Name == StringTable.GetString2921()) ?? throw new Exception(StringTable.GetString2416());
			Dnode rootDnode = datasetDnodes.GetDnodes()[(long)rootEntry.Value] ?? throw new Exception(StringTable.GetString2417());
			if (rootDnode.Type != ObjectType.DMU_OT_DIRECTORY_CONTENTS)
			{
				throw new Exception(StringTable.GetString2418());
			}
			ZfsFileEntry root = new ZfsFileEntry(this, rootDnode, (long)rootEntry.Value);
			root.Name = VolumeName ?? StringTable.GetString59();
			root.DirectoryPath = Path.DirectorySeparatorChar.ToString();
			rootEntries.Add(root);
			// Only the root's direct children are loaded here; deeper levels load on demand.
			PopulateChildren(root, datasetDnodes.GetDnodes());
		}

		/// <summary>
		/// Splits the object into 512-byte dnodes, e.g. 16384 bytes give 32. Slots of type none
		/// stay null, so an array index always equals its object number.
		/// </summary>
		public Dnode[] ReadDnodes(Dnode dnode)
		{
			if (dnode.Type != ObjectType.DMU_OT_DNODE)
			{
				throw new Exception(StringTable.GetString2419());
			}
			byte[] data = ReadObjectBytes(dnode);
			Dnode[] dnodes = new Dnode[data.Length / 512];
			for (int i = 0; i < dnodes.Length; i++)
			{
				Dnode entry = new Dnode(data, i * 512, dnode.ByteOrder);
				if (entry.Type != ObjectType.DMU_OT_NONE)
				{
					dnodes[i] = entry;
				}
			}
			return dnodes;
		}

		public byte[] ReadObjectBytes(Dnode dnode)
		{
			using MemoryStream memoryStream = new MemoryStream();
			WriteObjectData(dnode, memoryStream);
			return memoryStream.ToArray();
		}

		/// <summary>
		/// Writes leaves in order, replacing each hole with DataBlockSectors * 512 zero bytes. A
		/// positive maxLength caps the total output, and 0 means no cap: with a cap of 1000 and
		/// 512-byte blocks, 512 then 488 bytes are written, and later blocks add nothing.
		/// </summary>
		private void WriteObjectData(Dnode dnode, Stream output, long maxLength = 0L)
		{
			List<BlockPointer> leaves = new List<BlockPointer>();
			foreach (BlockPointer block in dnode.BlockPointers)
			{
				CollectLeafBlocks(block, leaves);
			}
			byte[] zeros = new byte[dnode.DataBlockSectors * 512];
			long written = 0L;
			foreach (BlockPointer leaf in leaves)
			{
				if (leaf.Type == ObjectType.DMU_OT_NONE)
				{
					long zeroCount = ((maxLength > 0) ? Math.Min(maxLength - written, zeros.Length) : zeros.Length);
					if (zeroCount > 0)
					{
						written += zeroCount;
						output.Write(zeros, 0, (int)zeroCount);
					}
					continue;
				}
				byte[] data = ReadPhysicalBlock(leaf);
				long count = ((maxLength > 0) ? Math.Min(maxLength - written, data.Length) : data.Length);
				if (count > 0)
				{
					written += count;
					output.Write(data, 0, (int)count);
				}
			}
		}

		/// <summary>
		/// Concatenates the decompressed leaves under one pointer; holes add no bytes here, because
		/// ReadPhysicalBlock returns an empty array for them.
		/// </summary>
		public byte[] ReadBlock(BlockPointer block)
		{
			if (block.Type == ObjectType.DMU_OT_NONE)
			{
				return new byte[0];
			}
			List<BlockPointer> leaves = new List<BlockPointer>();
			CollectLeafBlocks(block, leaves);
			using MemoryStream memoryStream = new MemoryStream();
			foreach (BlockPointer leaf in leaves)
			{
				byte[] data = ReadPhysicalBlock(leaf);
				memoryStream.Write(data, 0, data.Length);
			}
			return memoryStream.ToArray();
		}

		/// <summary>
		/// Sizes are stored as sector counts minus one, so LogicalSectors 7 means 4096 bytes.
		/// Embedded data is decompressed directly, a zero allocated size gives a zeroed buffer, and
		/// anything else is read from the first address relative to the partition. A gang flag is
		/// only logged; the data is still read at that address.
		/// </summary>
		private byte[] ReadPhysicalBlock(BlockPointer block)
		{
			if (block.Type == ObjectType.DMU_OT_NONE)
			{
				return new byte[0];
			}
			if (block.EmbeddedData != null)
			{
				return Decompress(block.EmbeddedData, block.Compression, (block.LogicalSectors + 1) * 512);
			}
			lock (GetDevice())
			{
				int logicalSize = (block.LogicalSectors + 1) * 512;
				if (block.Addresses[0].AllocatedSize == 0)
				{
					return new byte[logicalSize];
				}
				if (block.Addresses[0].IsGang)
				{
					Log.Write(StringTable.GetString2420());
				}
				GetDevice().Seek(GetPartitionOffset() + block.GetOffset(0));
				byte[] data = new byte[(block.PhysicalSectors + 1) * 512];
				GetDevice().Read(data, 0, data.Length);
				return Decompress(data, block.Compression, logicalSize);
			}
		}

		/// <summary>
		/// A block-codec result is used only when it is non-empty; otherwise the input bytes come
		/// back unchanged. Compression types with no branch here are logged and also returned
		/// unchanged.
		/// </summary>
		private byte[] Decompress(byte[] data, CompressionType compression, int logicalSize)
		{
			byte[] result = data;
			if (compression == CompressionType.BlockDecompress || compression == CompressionType.AltBlockDecompress)
			{
				byte[] decompressed = BlockCodec.Decompress(result, logicalSize);
				if (decompressed.Length != 0)
				{
					result = decompressed;
				}
			}
			else if (compression >= CompressionType.Gzip1 && compression <= CompressionType.Gzip9)
			{
				using MemoryStream input = new MemoryStream(result);
				using MemoryStream output = new MemoryStream();
				StreamCodec.Decompress(input, output);
				result = output.ToArray();
			}
			else if (compression != CompressionType.Uncompressed)
			{
				if (compression == CompressionType.LzjbCompressed)
				{
					using MemoryStream input = new MemoryStream(result);
					result = NvListCodec.Decompress(new BinaryReader(input), 0);
				}
				else
				{
					Log.Write(StringTable.GetString2421() + compression);
				}
			}
			return result;
		}

		/// <summary>
		/// Walks depth-first and in order, so leaves come out in file order. Level-0 pointers are
		/// leaves, and indirect blocks hold 128-byte pointers. Holes are kept only when they sit
		/// directly under a level-1 block, so WriteObjectData can zero-fill them; holes at higher
		/// levels are dropped. A child at an unexpected level is logged and still followed.
		/// </summary>
		private void CollectLeafBlocks(BlockPointer block, List<BlockPointer> leaves)
		{
			if (block.Type == ObjectType.DMU_OT_NONE)
			{
				return;
			}
			if (block.Level < 1)
			{
				leaves.Add(block);
				return;
			}
			byte[] data = ReadPhysicalBlock(block);
			for (int i = 0; i < data.Length; i += 128)
			{
				BlockPointer child = new BlockPointer(data, i, block.ByteOrder);
				if (child.Type == ObjectType.DMU_OT_NONE)
				{
					if (block.Level == 1)
					{
						leaves.Add(child);
					}
				}
				else
				{
					if (child.Level != block.Level - 1)
					{
						Log.Write(StringTable.GetString2422());
					}
					CollectLeafBlocks(child, leaves);
				}
			}
		}

		/// <summary>
		/// Needs at least 20480 bytes and looks for the pattern only in the range from 16384 to
		/// 20480.
		/// </summary>
		public static bool HasNvListHeader(byte[] data)
		{
			if (data == null || data.Length < 20480)
			{
				return false;
			}
			return Log.FindPattern(data, VersionNvPair, 16384, 20480) > 0;
		}

		/// <summary>
		/// Seconds that do not fit in a DateTime make AddSeconds throw, and the result then stays
		/// at the epoch.
		/// </summary>
		public static DateTime FromUnixTime(ulong seconds)
		{
			DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			try
			{
				result = result.AddSeconds((double)seconds);
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Returns the length of the whole device, not of the partition.
		/// </summary>
		public override long GetTotalSize()
		{
			return GetDevice().GetLength();
		}

		public override void PopulateProperties(MetadataWriter writer)
		{
			base.PopulateProperties(writer);
			objectLookup.PopulateProperties(writer);
			writer.Add(StringTable.GetString2423(), ActiveUberblock.GuidSum.ToString());
		}

		/// <summary>
		/// Inline data is written directly, cut to maxLength when one is given. Otherwise the
		/// output is cut to min(Size, maxLength), or to Size when maxLength is 0, so a 1000-byte
		/// file in a 1024-byte block yields 1000 bytes.
		/// </summary>
		public override void CopyContent(FileEntry entry, Stream output, ulong maxLength)
		{
			ZfsFileEntry file = (ZfsFileEntry)entry;
			long length = ((maxLength > 0) ? Math.Min(file.Size, (long)maxLength) : file.Size);
			if (file.InlineData != null)
			{
				int count = ((maxLength > 0) ? Math.Min(file.InlineData.Length, (int)maxLength) : file.InlineData.Length);
				output.Write(file.InlineData, 0, count);
				return;
			}
			WriteObjectData(file.ObjectDnode, output, length);
		}

		public override bool IsDirectory(FileEntry entry)
		{
			// Mode >> 12 gives the file-type bits; for 0x41ED that is 4, and the test on bit 4
			// reports a directory.
			return (((ZfsFileEntry)entry).Mode >> 12 & 4) == 4;
		}

		public override bool IsSymbolicLink(FileEntry entry)
		{
			// For 0xA1FF the type bits are 0xA, which matches this mask.
			return (((ZfsFileEntry)entry).Mode >> 12 & 0xA) == 10;
		}

		public override string ReadSymlinkTarget(FileEntry entry)
		{
			ZfsFileEntry file = (ZfsFileEntry)entry;
			if (IsSymbolicLink(file) && file.LinkTarget == null)
			{
				// The target is read as text of at most 4096 bytes and cached, so later calls
				// return the cached value.
				file.LinkTarget = ReadText(file, 4096u);
			}
			return file.LinkTarget;
		}

		/// <summary>
		/// Loads children only once: a non-empty list is reused. Errors are swallowed, which can
		/// leave the list partly filled.
		/// </summary>
		public override void LoadChildren(FileEntry entry)
		{
			ZfsFileEntry directory = (ZfsFileEntry)entry;
			if (!IsDirectory(directory))
			{
				return;
			}
			if (directory.Children == null)
			{
				directory.Children = new List<FileEntry>();
			}
			if (directory.Children.Count > 0)
			{
				return;
			}
			try
			{
				PopulateChildren(directory, datasetDnodes.GetDnodes());
			}
			catch
			{
			}
		}

		public void PopulateChildren(ZfsFileEntry directory, Dnode[] dnodes)
		{
			if (directory.Children == null)
			{
				directory.Children = new List<FileEntry>();
			}
			if (directory.Children.Count > 0)
			{
				return;
			}
			foreach (DirectoryEntry item in ObjectSet.ReadObjectSet(this, directory.ObjectDnode).Entries)
			{
				// The low 56 bits of the value are the object number and the top byte is dropped,
				// e.g. 0x4000000000000022 gives 34.
				long index = (long)item.Value & 72057594037927935L;
				if (index >= dnodes.Length)
				{
					Log.Write(StringTable.GetString2434() + index);
					continue;
				}
				Dnode dnode = dnodes[index];
				// The dnode may be null for a freed slot; the entry is still created with it.
				ZfsFileEntry child = new ZfsFileEntry(this, dnode, (int)index);
				child.Name = item.Name;
				// The child's path is the parent's path plus the parent's name, so children of the
				// root (path separator plus volume name) get "/name/".
				child.DirectoryPath = directory.DirectoryPath + directory.Name + Path.DirectorySeparatorChar;
				directory.Children.Add(child);
			}
		}

		public override string GetPath(FileEntry entry)
		{
			return entry.DirectoryPath;
		}

		/// <summary>
		/// Uses the address of the first leaf. An object with no leaves, or with embedded data,
		/// falls back to the fixed value partition offset + 4194304.
		/// </summary>
		public override long GetDiskOffset(FileEntry entry)
		{
			ZfsFileEntry file = (ZfsFileEntry)entry;
			List<BlockPointer> leaves = new List<BlockPointer>();
			foreach (BlockPointer block in file.ObjectDnode.BlockPointers)
			{
				CollectLeafBlocks(block, leaves);
			}
			if (leaves.Count == 0 || leaves[0].EmbeddedData != null)
			{
				return GetPartitionOffset() + 4194304L;
			}
			return GetPartitionOffset() + leaves[0].GetOffset(0);
		}

		/// <summary>
		/// Phase one adds every file in the active tree. Phase two loads each other uberblock,
		/// walks its tree without adding files, and compares it with the active tree to add deleted
		/// entries. The finally block restores the active state even when an older uberblock fails.
		/// </summary>
		public override void Enumerate()
		{
			Progress(StringTable.GetString59(), 0.0, ProgressStage.Started);
			ClearResults();
			try
			{
				foreach (FileEntry entry in rootEntries)
				{
					LoadChildren((ZfsFileEntry)entry);
					Traverse((ZfsFileEntry)entry, true, StringTable.GetString2435());
				}
			}
			catch (Exception ex)
			{
				Log.Write(StringTable.GetString2436() + ex.Message);
				Log.Write(ex.StackTrace);
			}
			// Shared across all uberblocks, so a file found under several older uberblocks is
			// added only once.
			HashSet<long> seen = new HashSet<long>();
			Uberblock activeUberblock = ActiveUberblock;
			DnodeSet activeDnodes = datasetDnodes;
			List<FileEntry> activeEntries = rootEntries;
			try
			{
				for (int i = 0; i < uberblocks.Count; i++)
				{
					Uberblock uberblock = uberblocks[i];
					if (ReferenceEquals(uberblock, activeUberblock))
					{
						continue;
					}
					try
					{
						LoadUberblock(uberblock);
						foreach (FileEntry entry in rootEntries)
						{
							LoadChildren((ZfsFileEntry)entry);
							Traverse((ZfsFileEntry)entry, false, StringTable.GetString2437() + i + StringTable.GetString2438() + uberblocks.Count + StringTable.GetString123());
						}
					}
					catch
					{
					}
					// Runs even when loading threw, using whatever root list LoadUberblock had
					// built by then; an empty list adds nothing.
					try
					{
						CompareTrees(activeEntries, rootEntries, seen);
					}
					catch
					{
					}
				}
			}
			finally
			{
				ActiveUberblock = activeUberblock;
				datasetDnodes = activeDnodes;
				rootEntries = activeEntries;
			}
			Completed(GetResults());
			Progress(StringTable.GetString59(), 100.0, ProgressStage.Finished);
		}

		/// <summary>
		/// Walks depth-first and loads each subdirectory before descending into it. Progress is the
		/// index fraction within the current directory, and a false return from Progress stops the
		/// walk at this level. Files are added only when addFiles is set.
		/// </summary>
		private void Traverse(ZfsFileEntry directory, bool addFiles, string label)
		{
			if (directory.Children == null)
			{
				return;
			}
			for (int i = 0; i < directory.Children.Count; i++)
			{
				FileEntry entry = directory.Children[i];
				if (IsDirectory(entry))
				{
					if (ReportsProgress() && !Progress(label + entry.Name, (double)i * 100.0 / (double)directory.Children.Count, ProgressStage.Running))
					{
						return;
					}
					LoadChildren((ZfsFileEntry)entry);
					Traverse((ZfsFileEntry)entry, addFiles, label);
				}
				else if (addFiles)
				{
					AddFile(entry);
				}
			}
		}

		/// <summary>
		/// Entries are matched by name within the same level. An entry with null Children counts as
		/// a file. A file with no match, or one that matches a directory, is reported deleted. A
		/// directory with no match, or one that matches a file, has all of its contents reported. A
		/// directory that matches a directory is compared recursively. A null previous list means
		/// everything under current is reported.
		/// </summary>
		private void CompareTrees(List<FileEntry> previous, List<FileEntry> current, HashSet<long> seen)
		{
			if (current == null)
			{
				return;
			}
			if (previous == null)
			{
				foreach (FileEntry item in current)
				{
					if (item.Children == null)
					{
						AddDeletedEntry(item, seen);
						continue;
					}
					CompareTrees(null, item.Children, seen);
				}
				return;
			}
			foreach (FileEntry entry in current)
			{
				FileEntry match = previous.Find((FileEntry candidate) => candidate.Name == entry.Name);
				if (match == null)
				{
					if (entry.Children == null)
					{
						AddDeletedEntry(entry, seen);
					}
					else
					{
						CompareTrees(null, entry.Children, seen);
					}
				}
				else if (entry.Children == null && match.Children != null)
				{
					AddDeletedEntry(entry, seen);
				}
				else if (entry.Children != null && match.Children == null)
				{
					CompareTrees(null, entry.Children, seen);
				}
				else if (match.Children != null && entry.Children != null)
				{
					CompareTrees(match.Children, entry.Children, seen);
				}
			}
		}

		private void AddDeletedEntry(FileEntry entry, HashSet<long> seen)
		{
			// The key adds the name's hash to the disk offset, so the same name at the same
			// location is reported only once per enumeration.
			long key = entry.Name.GetHashCode() + GetDiskOffset(entry);
			if (!seen.Contains(key))
			{
				seen.Add(key);
				((DiskEntry)entry).SetDeleted(true);
				AddFile(entry);
			}
		}
	}
}
