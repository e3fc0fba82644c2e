/*
 * Tracks which owner claimed each block during a scan, along with counters and the folders and
 * tree items found.
 */
using System;
using System.Collections.Generic;

namespace Imaging;

public class ScanState
{
	public readonly int[] Owners;
	public readonly BlockMark[] Marks;
	public long LiveCount;
	public long FreeCount;
	public readonly List<FolderNode> Folders = new();
	public readonly List<App.Views.TreeItem> Items = new();
	public ScanState(int count)
	{
		Owners = new int[count];
		Array.Fill(Owners, -1);
		Marks = new BlockMark[count];
	}
    public void Mark(int index, int owner, BlockMark mark)
	{
		// The first owner to mark a block keeps it, and out-of-range indexes are ignored.
		if (index >= 0 && index < Owners.Length && Owners[index] < 0)
		{
			Owners[index] = owner;
			Marks[index] = mark;
		}
	}
}
