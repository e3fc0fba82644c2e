/*
 * Parses and validates the fixed-layout volume header that Ext4FileSystem2 reads from byte 1024 of
 * the volume, and exposes the geometry the reader needs: block size, group sizes, inode size,
 * descriptor size and feature tests. The constructor first reads fields in sequence with a running
 * index, then fills 64-bit high halves, timestamps and later fields from fixed offsets. Only after
 * that does it validate, throwing ApplicationException on the first check that fails. The reader
 * uses GetGroupCount, IsSparseBackupGroup and the feature tests to locate descriptor blocks and
 * inode tables, and WriteMetadata turns the parsed fields into display properties.
 */
using System;
using System.Text;
using App.Errors;
using ApfsRecovery;
using Imaging;

namespace ApfsFormat {
	public class Superblock {

		public long InodesCount;
		public long BlocksCount;
		private long reservedBlockCount;
		private long freeBlocks;
		private long freeInodes;
		public long FirstDataBlock;
		public long BlockSize;
		private long clusterSize;
		public long BlocksPerGroup;
		private long clustersPerGroup;
		public long InodesPerGroup;
		private DateTime mountTime;
		private DateTime writeTime;
		private DateTime lastCheckTime;
		private DateTime createTime;
		private int mountCount;
		private int maxMountCount;
		private int state;
		private int errorBehavior;
		private int minVersion;
		private long checkInterval;
		private long creatorOs;
		private long revisionLevel;
		private ushort resuid;
		private ushort resgid;
		private long firstInode;
		public int InodeSize;
		private int blockGroupNumber;
		private uint featuresCompat;
		private uint featuresIncompat;
		private uint featuresReadOnly;
		public Guid VolumeId;
		private Guid journalGuid;
		private string lastMountedPath;
		private long algorithmUsageBitmap;
		private byte preallocBlocks;
		private byte preallocDirBlocks;
		private int reservedGdtBlocks;
		private long journalInode;
		private long journalDevice;
		private long lastOrphan;
		private byte defaultHashVersion;
		private byte journalBackupType;
		public int DescriptorSize;
		private long defaultMountOptions;
		public long FirstMetaBlockGroup;
		private int minExtraInodeSize;
		private int wantExtraInodeSize;
		private int logGroupsPerFlex;

		public string VolumeLabel { get; private set; }

		/// <summary>
		/// These fixed-size arrays are filled in place by the constructor, and their lengths set
		/// how many words the sequential read consumes. Changing a length therefore shifts every
		/// field read after it.
		/// </summary>
		private uint[] hashSeed = new uint[4];
		private uint[] journalBlocks = new uint[17];
		private uint[] backupGroups = new uint[2];

		/// <summary>
		/// Needs at least offset + 632 bytes, because the fixed-offset reads reach offset + 631.
		/// Fields are read in on-disk order, so inserting or removing a read moves every field that
		/// follows.
		/// </summary>
		public Superblock(byte[] sectorBytes, int offset) {
			int i = offset;

			InodesCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			BlocksCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			reservedBlockCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			freeBlocks = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			freeInodes = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			FirstDataBlock = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			uint logBlockSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			uint logClusterSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			BlocksPerGroup = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			clustersPerGroup = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			InodesPerGroup = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			uint mountTimeLow = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			uint writeTimeLow = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			mountCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			maxMountCount = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;

			// The magic value is kept local and checked only after every field is parsed; a wrong
			// magic still fails construction before the object can be used.
			int magic = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;

			state = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			errorBehavior = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			minVersion = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;

			uint lastCheckLow = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			checkInterval = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			creatorOs = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			revisionLevel = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			resuid = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			resgid = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			firstInode = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			InodeSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			blockGroupNumber = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;

			featuresCompat = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			featuresIncompat = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			featuresReadOnly = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			VolumeId = EndianConverter.ReadGuid(sectorBytes, i);
			i += 16;

			// The 16-byte label and the 64-byte path are decoded as UTF-8. Every occurrence of
			// Framework.Messages.BN() is then replaced by Framework.Messages.aC(), and the result
			// is trimmed.
			VolumeLabel = Encoding.UTF8.GetString(sectorBytes, i, 16).Replace(Framework.Messages.BN(), Framework.Messages.aC()).Trim();
			i += 16;

			lastMountedPath = Encoding.UTF8.GetString(sectorBytes, i, 64).Replace(Framework.Messages.BN(), Framework.Messages.aC()).Trim();
			i += 64;

			algorithmUsageBitmap = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			preallocBlocks = sectorBytes[i++];
			preallocDirBlocks = sectorBytes[i++];
			reservedGdtBlocks = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			journalGuid = EndianConverter.ReadGuid(sectorBytes, i);
			i += 16;

			journalInode = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			journalDevice = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			lastOrphan = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			// Declared here but assigned after the hash seed loop, because its field follows the
			// seed words and several other fields in the layout.
			uint createTimeLow;
			for (int j = 0; j < hashSeed.Length; j++) {
				hashSeed[j] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
				i += 4;
			}

			defaultHashVersion = sectorBytes[i++];
			journalBackupType = sectorBytes[i++];
			DescriptorSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, i));
			i += 2;
			defaultMountOptions = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			FirstMetaBlockGroup = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;
			createTimeLow = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
			i += 4;

			for (int j = 0; j < journalBlocks.Length; j++) {
				journalBlocks[j] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, i));
				i += 4;
			}

			// For revision 0, the values read for inode size, first inode and the three feature
			// masks are discarded. Fixed values replace them, so every later check and feature
			// test sees 128-byte inodes and no features.
			if (revisionLevel == 0) {
				InodeSize = 128;
				firstInode = 11;
				featuresCompat = featuresIncompat = featuresReadOnly = 0;
			}

			// Only volumes with incompat bit 128 set have these high words. They extend the three
			// block counts to 64 bits; for example, a high word of 2 on BlocksCount adds
			// 8589934592 blocks.
			if (Is64Bit()) {
				BlocksCount |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, offset + 336)) << 32;
				reservedBlockCount |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, offset + 340)) << 32;
				freeBlocks |= (long) EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, offset + 344)) << 32;
			}

			minExtraInodeSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, offset + 348));
			wantExtraInodeSize = EndianConverter.FromLittleEndian(BitConverter.ToUInt16(sectorBytes, offset + 350));
			logGroupsPerFlex = sectorBytes[offset + 372];

			backupGroups[0] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, offset + 588));
			backupGroups[1] = EndianConverter.FromLittleEndian(BitConverter.ToUInt32(sectorBytes, offset + 592));

			// One extra byte per timestamp extends the 32-bit seconds to 40 bits before
			// conversion. Results out of range fall back to the epoch through ToDateTime.
			writeTime = Ext4FileSystem2.ToDateTime(writeTimeLow | (long) sectorBytes[offset + 628] << 32, 0L);
			mountTime = Ext4FileSystem2.ToDateTime(mountTimeLow | (long) sectorBytes[offset + 629] << 32, 0L);
			createTime = Ext4FileSystem2.ToDateTime(createTimeLow | (long) sectorBytes[offset + 630] << 32, 0L);
			lastCheckTime = Ext4FileSystem2.ToDateTime(lastCheckLow | (long) sectorBytes[offset + 631] << 32, 0L);

			if (magic != 61267) {
				throw new ApplicationException(Framework.Messages.iD());
			}
			// A log size above 6 is rejected, which keeps the shift below within 1024 << 6 = 65536
			// bytes.
			if (logBlockSize > 6) {
				throw new ApplicationException(Framework.Messages.id());
			}

			BlockSize = 1024 << (int) logBlockSize;
			// Cluster size differs from block size only when read-only feature bit 512 is set and
			// the log value is at most 20; otherwise it equals BlockSize. Example: a log value of
			// 4 gives 16384.
			clusterSize = (featuresReadOnly & 512u) != 0 && logClusterSize <= 20 ?
				1024 << (int) logClusterSize : BlockSize;
			// Inode size must be a power of two between 128 and the block size. n & (n - 1) is
			// zero only for powers of two, so 256 passes and 384 fails.
			if (InodeSize < 128 || InodeSize > BlockSize || (InodeSize & (InodeSize - 1)) != 0) {
				throw new ApplicationException(Framework.Messages.iE());
			}
			// These checks also protect GetGroupCount, which is called below, from dividing by
			// zero and from returning a negative count.
			if (BlocksPerGroup == 0 || InodesPerGroup == 0 || InodesPerGroup > BlockSize * 8 || FirstDataBlock >= BlocksCount) {
				throw new ApplicationException(Framework.Messages.ie());
			}
			// Without the 64-bit feature, the stored descriptor size is ignored and 32 is used
			// instead, so BlockGroupDescriptor reads only low halves.
			if (!Is64Bit()) {
				DescriptorSize = 32;
			} else if (DescriptorSize < 32 || DescriptorSize > BlockSize || (DescriptorSize & (DescriptorSize - 1)) != 0) {
				throw new ApplicationException(Framework.Messages.iF());
			}
			if (GetGroupCount() > 16777216) {
				throw new ApplicationException(Framework.Messages.@if());
			}
		}

		public bool Is64Bit() {
			return (featuresIncompat & 128u) != 0;
		}

		public bool HasFileTypeEntries() {
			return (featuresIncompat & 2u) != 0;
		}

		/// <summary>
		/// Tests incompat bit 0x10 (meta block groups); the reader uses it to decide where
		/// descriptor blocks lie.
		/// </summary>
		public bool HasMetaBlockGroups() {
			return (featuresIncompat & 16u) != 0;
		}

		public bool HasLargeDirectories() {
			return (featuresIncompat & 16384u) != 0;
		}

		public bool HasHugeFiles() {
			return (featuresReadOnly & 8u) != 0;
		}

		public long GetClusterSize() {
			return clusterSize;
		}

		/// <summary>
		/// Divides the blocks after FirstDataBlock by BlocksPerGroup, rounding up. Example: 8193
		/// blocks, FirstDataBlock 1 and 8192 blocks per group give (8192 + 8191) / 8192 = 1 group,
		/// while 8194 blocks give 2.
		/// </summary>
		public long GetGroupCount() {
			return (BlocksCount - FirstDataBlock + BlocksPerGroup - 1) / BlocksPerGroup;
		}

		/// <summary>
		/// Decides whether a group holds a superblock backup; in Ext4FileSystem2.getBlockSource, a
		/// backup shifts a meta-group descriptor block by one. Group 0 always holds one. With
		/// compat bit 512 set, only the two groups in backupGroups do. Without read-only bit 1,
		/// every group does. Otherwise only group 1 and odd powers of 3, 5 or 7 qualify. Example:
		/// 25 and 27 qualify, but 15 and 21 do not.
		/// </summary>
		public bool IsSparseBackupGroup(long groupNum) {
			if (groupNum == 0)
				return true;

			if ((featuresCompat & 512u) != 0)
				return groupNum == backupGroups[0] || groupNum == backupGroups[1];

			if (groupNum <= 1 || (featuresReadOnly & 1u) == 0)
				return true;

			if ((groupNum & 1) == 0)
				return false;

			return isPowerOf(groupNum, 3) || isPowerOf(groupNum, 5) || isPowerOf(groupNum, 7);
		}

		/// <summary>
		/// Multiplies baseNum by itself until the power reaches or passes value, then tests for
		/// equality. A value of 1 returns false because the first power is baseNum itself;
		/// IsSparseBackupGroup avoids this by handling groups 0 and 1 first.
		/// </summary>
		private static bool isPowerOf(long value, long baseNum) {
			long power = baseNum;
			while (value > power) {
				power *= baseNum;
			}
			return power == value;
		}

		/// <summary>
		/// Joins the names of the set bits in flags. A bit with a non-empty entry in bitNames uses
		/// that entry; any other set bit is written as a prefix plus its value formatted with
		/// Framework.Messages.Bu(). Bits past the end of the table, such as bit 20 with a 13-entry
		/// table, always take this fallback.
		/// </summary>
		private static string convertBitsToStringList(uint flags, string[] bitNames) {
			var activeFlags = new System.Collections.Generic.List<string>();
			for (int i = 0; i < 32; i++) {
				if ((flags & (1 << i)) != 0) {
					activeFlags.Add(i < bitNames.Length && bitNames[i].Length > 0 ? bitNames[i] : Framework.Messages.DA() + (1u << i).ToString(Framework.Messages.Bu()));
				}
			}
			return string.Join(Framework.Messages.bA(), activeFlags);
		}

		/// <summary>
		/// Writes the parsed fields to attribs in a fixed order. Each of the three feature masks is
		/// written both as a list of names and as its raw value.
		/// </summary>
		public void WriteMetadata(PropertyWriter attribs) {
			attribs.Add(Framework.Messages.iG(), VolumeLabel);
			attribs.Add(Framework.Messages.ig(), lastMountedPath);
			attribs.Add(Framework.Messages.iH(), mountTime.ToString());
			attribs.Add(Framework.Messages.ih(), writeTime.ToString());
			attribs.Add(Framework.Messages.Hn(), InodesCount, true);
			attribs.Add(Framework.Messages.Gv(), BlocksCount, true);
			attribs.Add(Framework.Messages.iI(), reservedBlockCount, true);
			attribs.Add(Framework.Messages.Ik(), freeBlocks, true);
			attribs.Add(Framework.Messages.gA(), freeInodes, true);
			attribs.Add(Framework.Messages.ii(), FirstDataBlock, true);
			attribs.Add(Framework.Messages.Hr(), BlockSize, true);
			attribs.Add(Framework.Messages.iJ(), clusterSize, true);
			attribs.Add(Framework.Messages.ij(), BlocksPerGroup, true);
			attribs.Add(Framework.Messages.iK(), clustersPerGroup, true);
			attribs.Add(Framework.Messages.ik(), InodesPerGroup, true);
			attribs.Add(Framework.Messages.iL(), GetGroupCount(), true);
			attribs.Add(Framework.Messages.il(), (long) mountCount, true);
			attribs.Add(Framework.Messages.iM(), (long) maxMountCount, true);
			attribs.Add(Framework.Messages.im(), (long) state, true);
			attribs.Add(Framework.Messages.iN(), (long) errorBehavior, true);
			attribs.Add(Framework.Messages.@in(), (long) minVersion, true);
			attribs.Add(Framework.Messages.iO(), lastCheckTime.ToString());
			attribs.Add(Framework.Messages.io(), checkInterval, true);
			attribs.Add(Framework.Messages.iP(), creatorOs, true);
			attribs.Add(Framework.Messages.ip(), revisionLevel, true);
			attribs.Add(Framework.Messages.iQ(), (long) resuid, true);
			attribs.Add(Framework.Messages.iq(), (long) resgid, true);
			attribs.Add(Framework.Messages.iR(), firstInode, true);
			attribs.Add(Framework.Messages.ir(), (long) InodeSize, true);
			attribs.Add(Framework.Messages.iS(), (long) blockGroupNumber, true);
			attribs.Add(Framework.Messages.@is(), convertBitsToStringList(featuresCompat, EXT4_FEATURE_COMPAT_LEGACYNAMES), (long) featuresCompat, true);
			attribs.Add(Framework.Messages.iT(), convertBitsToStringList(featuresIncompat, EXT4_FEATURE_INCOMPAT_LEGACYNAMES), (long) featuresIncompat, true);
			attribs.Add(Framework.Messages.it(), convertBitsToStringList(featuresReadOnly, EXT4_FEATURE_RO_COMPAT_LEGACYNAMES), (long) featuresReadOnly, true);
			attribs.Add(Framework.Messages.iU(), VolumeId.ToString());
			attribs.Add(Framework.Messages.iu(), algorithmUsageBitmap, true);
			attribs.Add(Framework.Messages.iV(), (long) preallocBlocks, true);
			attribs.Add(Framework.Messages.iv(), (long) preallocDirBlocks, true);
			attribs.Add(Framework.Messages.iW(), (long) reservedGdtBlocks, true);
			attribs.Add(Framework.Messages.iw(), journalGuid.ToString());
			attribs.Add(Framework.Messages.iX(), journalInode, true);
			attribs.Add(Framework.Messages.ix(), journalDevice, true);
			attribs.Add(Framework.Messages.iY(), lastOrphan, true);
			attribs.Add(Framework.Messages.iy(), (long) defaultHashVersion, true);
			attribs.Add(Framework.Messages.iZ(), (long) journalBackupType, true);
			attribs.Add(Framework.Messages.iz(), (long) DescriptorSize, true);
			attribs.Add(Framework.Messages.JA(), defaultMountOptions, true);
			attribs.Add(Framework.Messages.Ja(), FirstMetaBlockGroup, true);
			attribs.Add(Framework.Messages.JB(), createTime.ToString());
			attribs.Add(Framework.Messages.Jb(), (long) minExtraInodeSize, true);
			attribs.Add(Framework.Messages.JC(), (long) wantExtraInodeSize, true);
			// The value is stored as a log: a log of 4 is shown as 16, and values of 32 or more
			// are shown as 0.
			attribs.Add(Framework.Messages.Jc(), logGroupsPerFlex < 32 ? 1L << logGroupsPerFlex : 0L, true);
		}

		/// <summary>
		/// Entry i names bit i of the matching mask in convertBitsToStringList, so the table order
		/// must follow bit positions.
		/// </summary>
		private static readonly string[] EXT4_FEATURE_COMPAT_LEGACYNAMES = {
				Framework.Messages.JD(),
				Framework.Messages.Jd(),
				Framework.Messages.JE(),
				Framework.Messages.Je(),
				Framework.Messages.JF(),
				Framework.Messages.Jf(),
				Framework.Messages.JG(),
				Framework.Messages.Jg(),
				Framework.Messages.JH(),
				Framework.Messages.Jh(),
				Framework.Messages.JI(),
				Framework.Messages.Ji(),
				Framework.Messages.JJ()
		};

		private static readonly string[] EXT4_FEATURE_INCOMPAT_LEGACYNAMES = {
				Framework.Messages.Jj(),
				Framework.Messages.JK(),
				Framework.Messages.Jk(),
				Framework.Messages.JL(),
				Framework.Messages.Jl(),
				Framework.Messages.aC(),
				Framework.Messages.JM(),
				Framework.Messages.Jm(),
				Framework.Messages.JN(),
				Framework.Messages.Jn(),
				Framework.Messages.JO(),
				Framework.Messages.aC(),
				Framework.Messages.Jo(),
				Framework.Messages.JP(),
				Framework.Messages.Jp(),
				Framework.Messages.JQ(),
				Framework.Messages.Jq(),
				Framework.Messages.JR()
		};

		private static readonly string[] EXT4_FEATURE_RO_COMPAT_LEGACYNAMES = {
				Framework.Messages.Jr(),
				Framework.Messages.JS(),
				Framework.Messages.Js(),
				Framework.Messages.JT(),
				Framework.Messages.Jt(),
				Framework.Messages.JU(),
				Framework.Messages.Ju(),
				Framework.Messages.JV(),
				Framework.Messages.Jv(),
				Framework.Messages.JW(),
				Framework.Messages.Jw(),
				Framework.Messages.JX(),
				Framework.Messages.Jx(),
				Framework.Messages.JY(),
				Framework.Messages.Jy(),
				Framework.Messages.JZ(),
				Framework.Messages.Jz()
		};

	}
}
