/*
 * A folder's catalog record, which adds no parsing beyond CatalogRecord.
 */
namespace FileModel
{
	public class FolderRecord : CatalogRecord
	{
		public FolderRecord(Core.FileSystemBase log, byte[] buf, int iOffset) : base(log, buf, iOffset)
		{
		}
	}
}
