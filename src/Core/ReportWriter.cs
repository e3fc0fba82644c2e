/*
 * Writes a plain-text report to a new file. The report holds a title with the current local time,
 * the disk's path, length and sector size, one separator-delimited line per folder entry, and one
 * line per carved record grouped by format. The entry section and the record section are each
 * written only when their collection is non-empty. The file is created or overwritten, and the
 * stream is released in a finally block even if a write throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Errors;
using Framework;
using Imaging;
using ViewModels;

namespace Compression;

public class ExportTextService
{
    public static void WriteReport(string fileName, DiskReader device, SortedDictionary<long, FolderItem> entries, Dictionary<FormatDescriptor, IList<ViewModels.FileItem>> recordsByFormat)
    {
        string line;
        // FileMode.Create truncates any existing file of the same name, so a report never appends
        // to an earlier one.
        FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        try
        {
            StreamWriter writer = new StreamWriter(stream);
            writer.WriteLine(Messages.ReportTitle());
            writer.WriteLine(Messages.ReportDatePrefix() + DateTime.Now.ToString());

            writer.WriteLine(Messages.ReportRule());
            writer.WriteLine(Messages.ReportDiskHeader());
            writer.WriteLine(Messages.ReportDiskName() + device.DevicePath());
            writer.WriteLine(Messages.ReportDiskSize() + device.GetLength().ToString());
            writer.WriteLine(Messages.ReportSectorSize() + device.SectorSize().ToString());
            writer.WriteLine(Messages.ReportRule());

            // With no entries, the whole files section is left out, including its header and
            // column line.
            if (entries.Count > 0)
            {
                writer.WriteLine(Messages.ReportFilesHeader());
                writer.WriteLine(Messages.ReportRule());
                line = Messages.ReportFilesColumns();
                writer.WriteLine(line);
                // A SortedDictionary yields its values in ascending key order, so file lines
                // follow the long keys rather than the order of insertion.
                foreach (FolderItem item in entries.Values)
                {
                    // Fields appear in this order: caption, size, creation, modification and
                    // access times, then path, each followed by the separator.
                    line = item.Caption + Messages.ReportFieldSeparator() + item.Size.ToString() + Messages.ReportFieldSeparator();
                    line = line + item.CreatedOn.ToString() + Messages.ReportFieldSeparator();
                    line = line + item.ModifiedOn.ToString() + Messages.ReportFieldSeparator();
                    line = line + item.AccessedOn.ToString() + Messages.ReportFieldSeparator();
                    line = line + item.PathText() + Messages.ReportFieldSeparator();
                    // The state is the last field on the line, so no separator follows it.
                    line += item.Kind.ToString();

                    writer.WriteLine(line);
                }
            }

            if (recordsByFormat.Keys.Count > 0)
            {
                // The records section opens with its own rule because the files section ends
                // without one.
                writer.WriteLine(Messages.ReportRule());
                writer.WriteLine(Messages.ReportCarvedHeader());
                writer.WriteLine(Messages.ReportRule());
                writer.WriteLine(Messages.ReportCarvedColumns());
                // A Dictionary has no defined key order, so format groups may appear in any order;
                // records within a group keep their list order.
                foreach (FormatDescriptor item2 in recordsByFormat.Keys)
                {
                    foreach (ViewModels.FileItem item3 in recordsByFormat[item2])
                    {
                        // A record with no name gets an empty field, so every line keeps the
                        // same number of fields.
                        line = item2.Name() + Messages.ReportFieldSeparator() + item3.TotalBytes.ToString() + Messages.ReportFieldSeparator() + item3.Size.ToString() + Messages.ReportFieldSeparator() + ((item3.Caption == null) ? Messages.Empty() : item3.Caption);
                        writer.WriteLine(line);
                    }
                }
            }

            // Flush pushes the writer's buffered text into the stream before the finally block
            // disposes it; otherwise buffered lines could be lost.
            writer.Flush();
        }
        finally
        {
            if (stream != null)
            {
                // Disposing here closes the file even when a write throws, and the exception still
                // reaches the caller.
                stream.Dispose();
            }
        }
    }
}
