/*
 * Reads a thread record. It skips a 2-byte field and 2 bytes of padding, then takes a 32-bit ID
 * and a name.
 */
using System;
using Core;

namespace FileModel
{
	public class ThreadRecord : FileSystems.FileSystemBase.RecordBase
	{
		public ThreadRecord(byte[] buf, int iOffset)
		{
			int bp = iOffset;

			Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;

			// Padding
			bp += 2;

			this.A = Log.B(BitConverter.ToUInt32(buf, bp));
			bp +=4;

			this.bgf = LeafRecord.ReadName(buf, bp);
		}
	}
}
