/*
 * Reads seven consecutive 16-bit fields starting at offset, each passed through Log.B, into Info,
 * Count and Details. The 14 bytes are consumed in a fixed order, so moving or dropping any read
 * shifts every later field. The constructor reads only, and it does not check that 14 bytes remain
 * in buf.
 */
using System;
using Core;

namespace Format
{
	// BSD Info format
	public class ForkDescriptor
	{
		public FileSystems.FileSystemBase.B Info;

		public int Count;

		#region struct FndrFileInfo !!Same as HFS+
		public FileSystems.FileSystemBase.RangeValue Details;
		#endregion

		// Constructor
		public ForkDescriptor(byte[] buf, int offset)
		{
			int bp = offset;
			
			// iNodeType
			Info.A = (short)Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;

			// userFlags
			Info.a = (short)Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;

			Info.bfx = (short)Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;

			// Padding
			Info.b = (short)Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;

			this.Count = Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;

			// Group flags
			Details.A = (short)Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;

			// Admin Flags
			Details.a = (short)Log.B(BitConverter.ToUInt16(buf, bp));
			bp += 2;
		}
	}
}
