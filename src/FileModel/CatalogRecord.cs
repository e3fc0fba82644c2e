/*
 * Reads one fixed-layout catalog record from a byte buffer, starting at a given offset and moving
 * a cursor forward field by field. Each integer is read with BitConverter and passed through
 * Log.B, and the creation, modification and access times also go through Log.c. The cursor ends 88
 * bytes past the start, so an offset of 100 leaves B at 188.
 */
using System;
using Core;

namespace FileModel
{
	public class CatalogRecord : FileSystems.FileSystemBase.SectionBaseType
	{
		public ushort Flags;
		public uint AttributeModDate;

		public Format.K Key;
		public Format.ForkDescriptor BsdInfo;
		public Format.n Extents;

		private uint textEncoding;

		public CatalogRecord(Core.FileSystemBase log, byte[] buf, int iOffset) : base(log)
		{
			// B is the running read position, and every read is followed by an advance of that
			// field's width, so the order of reads must match the record layout.
			this.B = iOffset;
			this.Flags = Log.B(BitConverter.ToUInt16(buf, this.B));
			this.B += 2;

			base.a = Log.B(BitConverter.ToUInt16(buf, this.B));
			this.B += 2;

			this.bfz = Log.B(BitConverter.ToUInt32(buf, this.B));
			this.B += 4;

			// FolderID
			this.bfy = Log.B(BitConverter.ToUInt32(buf, this.B));
			this.B += 4;

			// CreateTime date/time
			this.apm = Log.c(Log.B(BitConverter.ToUInt32(buf, this.B)));
			this.B += 4;

			// Modification date/time
			this.apn = Log.c(Log.B(BitConverter.ToUInt32(buf, this.B)));
			this.B += 4;

			// Last attribute modification date
			this.AttributeModDate = Log.B(BitConverter.ToUInt32(buf, this.B));
			this.B += 4;

			// Access date
			this.apo = Log.c(Log.B(BitConverter.ToUInt32(buf, this.B)));
			this.B += 4;

			// Backup date/time
			this.bga = Log.B(BitConverter.ToUInt32(buf, this.B));
			this.B += 4;

			this.Key = new Format.K(buf, this.B);
			// Each of the three sub-structures spans 16 bytes, and the advance is made here rather
			// than by the structure constructors.
			this.B += 16;

			// *** BSD Info (same as below HFSPlusCatalogFile UnixInfo struct) ***
			this.BsdInfo = new Format.ForkDescriptor(buf, this.B);
			this.B += 16;

			this.Extents = new Format.n(buf, this.B);
			this.B += 16;

			// Text EncodingHint to encode folder name
			this.textEncoding = Log.B(BitConverter.ToUInt32(buf, this.B));
			this.B += 4;

			// Reserved
			this.B += 4;
		}
	}
}
