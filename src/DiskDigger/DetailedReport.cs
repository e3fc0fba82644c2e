/*
 * Writes a CSV report of recovery results to a file the user picks in a save dialog. Both
 * overloads leave if the dialog returns Cancel, write a header block with disk details, and then
 * add one row per result. The first covers one partition's displayed entries, with dates, path,
 * sector and an extra column that depends on the partition type. The second lists every search hit
 * of a whole-disk scan as a file extension and a sector. Any exception raised while opening or
 * writing the file is shown in a warning box instead of being rethrown.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace DiskDigger
{
	class DetailedReport
	{
		public static void Generate(DigDeepForm form)
		{
			SaveFileDialog fsave = new SaveFileDialog();

			fsave.DefaultExt = ".csv";
			fsave.OverwritePrompt = true;
			fsave.Title = "Save detailed report...";
			fsave.Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";
			fsave.FilterIndex = 1;
			fsave.FileName = "Untitled";
			if (fsave.ShowDialog() == DialogResult.Cancel)
				return;

			try
			{
				// FileMode.Create truncates an existing file, and the dialog's OverwritePrompt has
				// already asked before replacing it.
				using (FileStream fstream = new FileStream(fsave.FileName, FileMode.Create, FileAccess.Write))
				{
					StreamWriter fout = new StreamWriter(fstream);

					fout.WriteLine("DiskDigger Deep Mode report");
					fout.WriteLine("Saved on " + System.DateTime.Now.ToString());
					fout.WriteLine("------------------------------");
					fout.WriteLine("Disk information:");
					fout.WriteLine("Model," + form.partition.disk.Model);
					fout.WriteLine("Total bytes," + form.partition.disk.totalBytes);
					fout.WriteLine("Total sectors," + form.partition.disk.totalSectors);
					fout.WriteLine("------------------------------");
					fout.WriteLine("Partition information:");
					fout.WriteLine("Type," + form.partition.PartitionType);
					fout.WriteLine("Starting sector," + form.partition.StartSector);
					fout.WriteLine("Volume label," + form.partition.VolumeLabel);
					fout.WriteLine("------------------------------");
					// The extra column depends on the partition type. NTFS adds an MFT index,
					// while Unknown, FAT16, FAT32 and ExFAT each add a starting cluster. Any other
					// type adds no column.
					string recLine = "File name,File size,Create date,Modify date,Access date,Path name,Starting sector";
					if (form.partition.PartitionType == PartitionType.NTFS)
						recLine += ",MFT index";
					else if (form.partition.PartitionType == PartitionType.Unknown
						|| form.partition.PartitionType == PartitionType.FAT16
						|| form.partition.PartitionType == PartitionType.FAT32)
						recLine += ",Starting cluster";
					else if (form.partition.PartitionType == PartitionType.ExFAT)
						recLine += ",Starting cluster";
					fout.WriteLine(recLine);

					foreach (RecoverableEntry entry in form.displayedFiles)
					{
						recLine = entry.FileName + "," + entry.FileSize + ",";
						recLine += form.partition.GetCreateDateTime(entry) + ",";
						recLine += form.partition.GetModifyDateTime(entry) + ",";
						recLine += form.partition.GetAccessDateTime(entry) + ",";
						recLine += entry.FilePath + ",";
						recLine += form.partition.GetStartingSector(entry);

						// The cast must match the type chosen for the header above. An entry of
						// another class would throw InvalidCastException, which ends the report
						// through the catch below.
						if (form.partition.PartitionType == PartitionType.NTFS)
							recLine += "," + ((NtfsMftEntry)entry).MFTIndex;
						else if (form.partition.PartitionType == PartitionType.Unknown
						|| form.partition.PartitionType == PartitionType.FAT16
						|| form.partition.PartitionType == PartitionType.FAT32)
							recLine += "," + ((FAT_DirectoryEntry)entry).startCluster;
						else if(form.partition.PartitionType==PartitionType.ExFAT)
							recLine += "," + ((ExFat_DirectoryEntry)entry).startCluster;
						fout.WriteLine(recLine);
					}

					// Only the FileStream is disposed by the using block, not the StreamWriter, so
					// this Flush is what pushes the buffered text into the file.
					fout.Flush();
				}
				
			}
			catch (Exception ex)
			{
				// The message box uses the application's product name as its caption.
				MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		public static void Generate(DigDeeperForm form)
		{
			SaveFileDialog fsave = new SaveFileDialog();

			fsave.DefaultExt = ".csv";
			fsave.OverwritePrompt = true;
			fsave.Title = "Save detailed report...";
			fsave.Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";
			fsave.FilterIndex = 1;
			fsave.FileName = "Untitled";
			if (fsave.ShowDialog() == DialogResult.Cancel)
				return;

			try
			{
				using (FileStream fstream = new FileStream(fsave.FileName, FileMode.Create, FileAccess.Write))
				{
					StreamWriter fout = new StreamWriter(fstream);

					fout.WriteLine("DiskDigger Deeper Mode report");
					fout.WriteLine("Saved on " + System.DateTime.Now.ToString());
					fout.WriteLine("------------------------------");
					fout.WriteLine("Disk information:");
					fout.WriteLine("Model," + form.disk.Model);
					fout.WriteLine("Total bytes," + form.disk.totalBytes);
					fout.WriteLine("Total sectors," + form.disk.totalSectors);
					fout.WriteLine("------------------------------");
					fout.WriteLine("File type,Starting sector");

					// Each key supplies the extension shared by its whole list of hits. Rows are
					// therefore grouped by key, in the collection's enumeration order.
					foreach (var result in form.searchResults)
					{
						var list = result.Value;

						string str;

						foreach (DigDeeperSearchResult r in list)
						{
							str = result.Key.ext + "," + r.sector;
							fout.WriteLine(str);
						}
					}

					fout.Flush();
				}


			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
	}
}
