using System.Collections.Generic;

namespace App.Errors
{
	/// <summary>
	/// Collects the properties that a format handler reads from a file, or that a volume reads
	/// from its boot sector, as name and text pairs in the order they are added.
	/// </summary>
	public class PropertyWriter
	{
		private readonly List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

		public void Add(string name, string value)
		{
			properties.Add(new KeyValuePair<string, string>(name, value));
		}

		/// <summary>A number, followed by its hexadecimal form when hex is set.</summary>
		public void Add(string name, long value, bool hex)
		{
			Add(name, hex ? value + " (0x" + value.ToString("X") + ")" : value.ToString());
		}

		/// <summary>A text followed by the number it stands for, in the form the line above gives.</summary>
		public void Add(string name, string text, long value, bool hex)
		{
			Add(name, text + " " + (hex ? value + " (0x" + value.ToString("X") + ")" : value.ToString()));
		}

		/// <summary>The properties in the order they were added.</summary>
		public List<FilterOption> Options()
		{
			return properties.ConvertAll(p => new FilterOption(p.Key, p.Value));
		}

		/// <summary>One property: its name and its text.</summary>
		public class FilterOption
		{
			private readonly string name;
			private readonly string value;

			public FilterOption(string name, string value)
			{
				this.name = name;
				this.value = value;
			}

			public string Name() => name;
			public string Value() => value;
		}
	}
}
