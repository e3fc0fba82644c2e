/*
 * Holds the data for one chunk of a file entry: a label that starts as a string-table value, a
 * codec that starts as C, a size, payload bytes and flag bytes.
 */
namespace FileModel
{
    public class ChunkInfo : App.Cleanup.FileEntry
    {
        public ChunkInfo(Core.FileSystemBase owner) :
            base(owner)
        {
        }

        public string Label = App.Text.StringTable.GetString59();
        public Format.CodecKind Codec = Format.CodecKind.C;
        public long Size;
        public byte[] Payload;
        public byte Kind;
        public bool IsCompressed;
        public byte flags;
        public byte subType;
    }
}
