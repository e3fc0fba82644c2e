/*
 * Holds an attribute value, either as inline bytes or as a stream id with a size.
 */
namespace ApfsFormat;

internal class XattrValue
{
    public byte[]? Data;
    public ulong StreamId;
    public long ValueSize;
    public ulong Xid;
}
