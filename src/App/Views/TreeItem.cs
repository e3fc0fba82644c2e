/*
 * Builds a tree node for either a file entry or a group folder. The caption falls back from the
 * entry name, to the group name, to empty text, and an empty result becomes the unnamed label.
 */
using System.Collections.Generic;
using FormatReaders;
using Imaging;
using ViewModels;
using Messages = Framework.Messages;

namespace App.Views
{
	public class TreeItem : FolderItem
	{
		public Imaging.FileEntry Entry;
		public FolderNode Group;
		public FolderNode Folder;
		public TreeItem(FormatReaders.FatVolume partition, Imaging.FileEntry entry, FolderNode folder, FolderNode group) : base(partition)
		{
			Entry = entry;
			Folder = folder;
			Group = group;
			Caption = entry?.Name ?? group?.Name ?? Messages.EmptyText();
			if (Caption.Length == 0)
			{
				Caption = Messages.UnnamedItem();
			}
			if (group != null)
			{
				Children = new List<FolderItem>();
			}
			// Entries take their size from the partition and are marked loaded. Logical entries
			// start expanded.
			if (entry != null)
			{
				SetExpanded(entry.IsLogical);
				Size = partition.GetFileSize(entry, folder);
				SetLoaded(true);
				Kind = entry.IsLogical ? App.Errors.EntryKind.Logical : App.Errors.EntryKind.Primary;
				return;
			}
			Kind = App.Errors.EntryKind.Group;
		}
	}
}
