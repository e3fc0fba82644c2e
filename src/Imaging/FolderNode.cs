/*
 * Describes a folder as a run of Count slots starting at Start and spaced Stride apart. Each node
 * links to its parent for path building and ancestor lookups.
 */
using Messages = Framework.Messages;

namespace Imaging;

public class FolderNode
{
	public readonly string Name;
	public readonly int Start;
	public readonly int Count;
	public readonly int Stride;
	/// <summary>How deep the folder lies: 0 for the root.</summary>
	public readonly int Depth;
	public readonly FolderNode Parent;
	public readonly FileEntry Entry;
	public FolderNode(string name, int start, int count, int stride, int depth, FolderNode parent, FileEntry entry)
	{
		Name = name;
		Start = start;
		Count = count;
		Stride = stride;
		Depth = depth;
		Parent = parent;
		Entry = entry;
	}
    /// <summary>
    /// Start 100, Stride 32 and index 3 give 196.
    /// </summary>
    public int GetOffset(int index) => Start + index * Stride;
	public bool ChainContains(int start)
	{
		for (var node = this; node != null; node = node.Parent)
			if (node.Start == start)
				return true;
		return false;
	}
	public string GetPath()
	{
		// The root contributes no text, so a child of the root has a path equal to its name.
		if (Parent == null) return Messages.EmptyText();
		var parentPath = Parent.GetPath();
		return parentPath.Length > 0 ? parentPath + Messages.PathSeparator() + Name : Name;
	}
	public override string ToString() => GetPath().Length > 0 ? GetPath() : Name;
}
