using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using App.Cleanup;
using App.Text;
using Support;

namespace Core;

public class ReportWriter
{
    /// <summary>
    /// Creates or overwrites the file; entries are listed in key order because the dictionary is
    /// sorted.
    /// </summary>
    public static void WriteReport(string fileName, BlockDevice device, SortedDictionary<long, FileEntry> entries, Dictionary<FormatDescriptor, IList<FileRecord>> recordsByFormat)
    {
        string line;
        FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        try
        {
            // The writer is never disposed; only the explicit Flush pushes buffered text into the
            // stream before the finally block closes it.
            StreamWriter writer = new StreamWriter(stream);
            writer.WriteLine(StringTable.GetString83());
            writer.WriteLine(StringTable.GetString84() + DateTime.Now.ToString());

            writer.WriteLine(StringTable.GetString85());
            writer.WriteLine(StringTable.GetString86());
            writer.WriteLine(StringTable.GetString87() + device.GetName());
            writer.WriteLine(StringTable.GetString88() + device.GetSize().ToString());
            writer.WriteLine(StringTable.GetString89() + device.GetSectorSize().ToString());
            writer.WriteLine(StringTable.GetString85());

            // Each section, header included, is written only when it has items, so an empty scan
            // leaves just the device header.
            if (entries.Count > 0)
            {
                writer.WriteLine(StringTable.GetString90());
                writer.WriteLine(StringTable.GetString85());
                line = StringTable.GetString91();
                writer.WriteLine(line);
                foreach (FileEntry item in entries.Values)
                {
                    line = item.Name + StringTable.GetString92() + item.Size.ToString() + StringTable.GetString92();
                    line = line + item.CreatedTime.ToString() + StringTable.GetString92();
                    line = line + item.ModifiedTime.ToString() + StringTable.GetString92();
                    line = line + item.AccessedTime.ToString() + StringTable.GetString92();
                    line = line + item.Path + StringTable.GetString92();
                    // The state comes from the entry's owner and is the last field on the line, so
                    // no separator follows it.
                    line += item.Owner.GetState(item).ToString();

                    writer.WriteLine(line);
                }
            }

            if (recordsByFormat.Keys.Count > 0)
            {
                writer.WriteLine(StringTable.GetString85());
                writer.WriteLine(StringTable.GetString93());
                writer.WriteLine(StringTable.GetString85());
                writer.WriteLine(StringTable.GetString94());
                foreach (FormatDescriptor item2 in recordsByFormat.Keys)
                {
                    foreach (FileRecord item3 in recordsByFormat[item2])
                    {
                        // A record with no name gets a placeholder string, so every line keeps the
                        // same number of fields.
                        line = item2.GetName() + StringTable.GetString92() + item3.Offset.ToString() + StringTable.GetString92() + item3.Size.ToString() + StringTable.GetString92() + ((item3.Name == null) ? StringTable.GetString59() : item3.Name);
                        writer.WriteLine(line);
                    }
                }
            }

            writer.Flush();
        }
        finally
        {
            // Always true here, since a failed constructor throws before the try is entered.
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }
}
