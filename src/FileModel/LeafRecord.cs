/*
 * Parses one catalog leaf record at a buffer offset. It reads a length-prefixed key holding a
 * parent ID and a name. For links it then reads a single 32-bit ID; otherwise a record type
 * selects a FileRecord, a FolderRecord or a ThreadRecord.
 */
using System;
using System.Text;
using App.Text;
using Core;

namespace FileModel
{
	public class LeafRecord : FileSystems.FileSystemBase.ItemRecordBase
	{
		public LeafRecord(Core.FileSystemBase log, int iParentID, byte[] buf, int iOffset, bool bLink)
		{
			int bp = iOffset;

			ushort rl = Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;
			// Key lengths outside 6 to 516, or keys running past the buffer end, leave the record
			// unfilled.
			if (rl < 6 || rl > 516 || bp + rl > buf.Length)
					return;

			this.bgb = Log.B(BitConverter.ToUInt32(buf, bp));
			bp += 4;

			if (rl > 5)
				this.A = ReadName(buf, bp);
			else
				this.A = StringTable.GetString59();
			// Skips the rest of the key, because rl covers the 4-byte parent ID plus the name.
			bp += rl - 4;

			if (bLink)
			{
				// For type 1 file is the hfslinked files folder id
				this.a = Log.B(BitConverter.ToUInt32(buf, bp));
				bp += 4;
			}
			else
			{
				ushort rt = Log.B(BitConverter.ToUInt16(buf, bp));

				// Files resource
				if (rt == 0x0002)
				{
					var fileh = new FileRecord(log, buf, bp);
					this.bgc = fileh;
					this.bgc.aoy = this.A;
					// CopyData later uses apa as the upper bound on bytes copied.
					this.bgc.apa = (long)fileh.DataFork.A;
					this.bgc.A = iParentID;
					return;
				}
				// Folder resource
				else if (rt == 0x0001)
				{
					this.bgd = new FolderRecord(log, buf, bp);
					this.bgd.aoy = this.A;
					this.bgd.A = iParentID;
				}
				// Thread resource
				else if (rt == 0x0003)
				{
					this.bge = new ThreadRecord(buf, bp);
					return;
				}
				else if (rt == 0x0004)
				{
					this.bge = new ThreadRecord(buf, bp);
					return;

				}
			}
		}

		public static string ReadName(byte[] buffer, int offset)
		{
			string strTemp = StringTable.GetString59();
			int bp = offset;

			ushort cnt = Log.B(BitConverter.ToUInt16(buffer, bp));
			bp += 2;

			// len is cnt * 2 clamped to the even number of bytes left. For example, cnt 10 with 15
			// bytes left gives 14 bytes.
			int len = Math.Min(cnt * 2, Math.Max(buffer.Length - bp, 0) & ~1);
			if (len > 0)
				strTemp = Encoding.BigEndianUnicode.GetString(buffer, bp, len);

			return strTemp.Replace(StringTable.GetString117(), StringTable.GetString59());
		}
	}
}
