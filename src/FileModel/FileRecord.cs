namespace FileModel
{
	// Description:This struct describes a file's catalog data, which 
	//		includes an entry point to the file's data blocks, and 
	//		information about the file.
	public class FileRecord : CatalogRecord
	{
		/// <summary>
		/// Both forks follow the 88-byte common part at 80 bytes each, so parsing ends 248 bytes
		/// past iOffset.
		/// </summary>
		public Format.J DataFork; // Data fork
		public Format.J ResourceFork; // Resource fork HFSPlusForkData format

		public FileRecord(Core.FileSystemBase log, byte[] buf, int iOffset) : base(log, buf, iOffset)
		{
			// Data fork
			this.DataFork = new Format.J(buf, this.B);
			this.B += 80;
			// Resourcefork
			this.ResourceFork = new Format.J(buf, this.B);
			this.B += 80;
		}
	}
}
