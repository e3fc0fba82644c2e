/*
 * Holds a record's byte range, flags and run data, and gathers its runs into a list from either
 * one stored run or one chain in Groups.
 */
using App.Headers;
using ViewModels;
using System;
using System.Collections.Generic;
namespace App.Views
{
	public class DataRecord : FolderItem
	{
		public byte Level;

		public bool IsVisible;

		public bool AllowFallback = true;

		public ushort PortNumber;

		public uint Checksum;

		public bool IsHidden2;

		public string Label;

		public byte Priority;

		public bool IsDirty;

		public bool IsReadOnly;

		public Dictionary<string, ExtentChain> Groups;

		public byte[] Payload;

		public byte DefaultWeight = 16;

		public DataRun? SingleItem;

		public long EndOffset;

		public long StartTime;

		public long StartOffset;

		public long Timestamp;

		public int RetryCount;

		public long ByteCount;

		public string GroupKey;

		public bool IsEnabled;

		public bool IsActive;

		public string Description3;

		public bool IsSelected2;

		public bool IsPinned;

		public bool IsLocked;

		public DateTime CreatedAt;

		public DataRecord(App.Errors.VolumeBase h, long i, long j)
			: base(h)
		{
			// TotalBytes and StartOffset both start from i, and j becomes EndOffset.
			TotalBytes = i;
			StartOffset = i;
			EndOffset = j;
		}

		public List<DataRun> IsExpanded()
		{
			List<DataRun> list = new List<DataRun>();
			// SingleItem takes precedence, and Groups is read only when it is empty; with neither
			// set, an empty list is returned.
			if (SingleItem.HasValue)
			{
				list.Add(SingleItem.Value);
			}
			else if (Groups != null)
			{
				// A null GroupKey falls back to the key from Framework.Messages.aC().
				if (Groups.TryGetValue(GroupKey ?? Framework.Messages.aC(), out ExtentChain value))
				{
					list = value.Runs;
				}
				else
				{
					// With no matching key, the first chain in enumeration order is used; an empty
					// dictionary leaves the list empty.
					foreach (ExtentChain value2 in Groups.Values)
					{
						list = value2.Runs;
						break;
					}
				}
			}
			return list;
		}
	}
}
