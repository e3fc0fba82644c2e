/*
 * Turns the bonus buffer of one ZFS object into file metadata: timestamps, mode, size, parent,
 * owner and group IDs, flags and any inline data. Everything happens in the constructor, which
 * picks one of two fixed layouts from the node's BonusType. Every 8-byte field is read in the
 * node's own byte order, and each seconds value is followed by a nanoseconds value. Fields the
 * chosen layout does not contain keep their default values, and an unknown bonus type is only
 * logged.
 */
using System;
using App.Cleanup;
using App.Text;
using Core;
using DiskDigger.FileSystem.Zfs;
using FileSystems;
using Support;

namespace App.Export
{
	/// <summary>
	/// Each instance wraps one DataNode together with its object ID. The base FileEntry fields
	/// atime, mtime, crtime and dataLength are filled from the bonus buffer.
	/// </summary>
	public class ZfsNode2 : FileEntry
	{
		public DateTime ChangeTime;
		public long Generation;
		public long Mode;
		public long ParentId;
		public long LinkCount;
		public long ExtendedAttributes;
		public long DeviceId;
		public long Flags;
		public long UserId;
		public long GroupId;
		public DataNode DataNode;
		private readonly long objectId;
		/// <summary>
		/// Holds the bonus bytes that follow the parsed fields, kept only when the Mode test
		/// passes. It stays null otherwise.
		/// </summary>
		public byte[] InlineData;
		public string LinkTarget;

		public ZfsNode2(FileSystemBase vol, DataNode node, long objectId) : base(vol)
		{
			this.DataNode = node;
			this.objectId = objectId;
			byte[] bonus = node.BonusData;
			int pos = 0;
			// In this layout every field sits at a fixed offset, starting at 0 and moving forward
			// in steps of 8 bytes.
			if (node.BonusType == ObjectType.DMU_OT_ZNODE)
			{
				ulong seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.atime = ZfsFileSystem.FromUnixTime(seconds);
				ulong nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				// Nanoseconds are cut down to whole milliseconds by integer division. For example,
				// 1,500,000 ns adds 1 ms and the remaining 0.5 ms is dropped.
				this.atime = this.atime.AddMilliseconds(nanoseconds / 1000000);

				seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.mtime = ZfsFileSystem.FromUnixTime(seconds);
				nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.mtime = this.mtime.AddMilliseconds(nanoseconds / 1000000);

				seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.ChangeTime = ZfsFileSystem.FromUnixTime(seconds);
				nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.ChangeTime = this.ChangeTime.AddMilliseconds(nanoseconds / 1000000);

				seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.crtime = ZfsFileSystem.FromUnixTime(seconds);
				nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.crtime = this.crtime.AddMilliseconds(nanoseconds / 1000000);

				this.Generation = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.Mode = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.dataLength = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.ParentId = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.LinkCount = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.ExtendedAttributes = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.DeviceId = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.Flags = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.UserId = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.GroupId = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;

				// The test needs both bits of the value 10 (binary 1010) to be set in Mode shifted
				// right by 12. The inline data always starts at offset 264, not at pos, which is
				// 144 at this point.
				if ((this.Mode >> 12 & 10L) == 10L && bonus.Length > 264)
				{
					this.InlineData = new byte[bonus.Length - 264];
					Array.Copy(bonus, 264, this.InlineData, 0, bonus.Length - 264);
					return;
				}
			}
			else if (node.BonusType == ObjectType.DMU_OT_SA)
			{
				// The first 8 bytes are skipped. The two values peeked at pos+56 and pos+64
				// (offsets 64 and 72) are where atime seconds would fall without an extra shift
				// and with one.
				pos += 8;
				ulong seconds = Log.ReadUInt64(bonus, pos + 56, node.Order);
				ulong nextSeconds = Log.ReadUInt64(bonus, pos + 64, node.Order);
				// Another 8 bytes are skipped only when the value at offset 64 lies outside the
				// open range (0x10000000, 0x80000000) and the value at offset 72 lies inside it.
				// Example: 0 at offset 64 and 0x20000000 at offset 72 give pos = 16, so atime is
				// read at 72.
				if (seconds <= 0x10000000 || seconds >= 0x80000000)
				{
					if (nextSeconds > 0x10000000 && nextSeconds < 0x80000000)
					{
						pos += 8;
					}
				}

				this.Mode = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.dataLength = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.Generation = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.UserId = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.GroupId = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.ParentId = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.Flags = (long)Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;

				seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.atime = ZfsFileSystem.FromUnixTime(seconds);
				ulong nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.atime = this.atime.AddMilliseconds(nanoseconds / 1000000);

				seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.mtime = ZfsFileSystem.FromUnixTime(seconds);
				nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.mtime = this.mtime.AddMilliseconds(nanoseconds / 1000000);

				seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.ChangeTime = ZfsFileSystem.FromUnixTime(seconds);
				nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.ChangeTime = this.ChangeTime.AddMilliseconds(nanoseconds / 1000000);

				seconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.crtime = ZfsFileSystem.FromUnixTime(seconds);
				nanoseconds = Log.ReadUInt64(bonus, pos, node.Order);
				pos += 8;
				this.crtime = this.crtime.AddMilliseconds(nanoseconds / 1000000);

				// After the timestamps, pos is 128, or 136 with the extra shift. A further 40
				// bytes are skipped, so inline data starts at 168 or 176.
				pos += 40;
				if ((this.Mode >> 12 & 10L) == 10L && bonus.Length > pos)
				{
					this.InlineData = new byte[bonus.Length - pos];
					Array.Copy(bonus, pos, this.InlineData, 0, bonus.Length - pos);
					return;
				}
			}
			else
			{
				Log.Write(StringTable.UnknownBonusType());
			}
		}
	}
}
