using System.Collections.Generic;
using ViewModels;

namespace App.Errors
{
    /// <summary>
    /// Where a ScanRunner hands what it finds. The calls come from the scan thread.
    /// </summary>
    public interface IExportHost
    {
        /// <summary>A file carved from the sectors, sized by its format's handler.</summary>
        void AddFile(FileItem item);

        /// <summary>Entries that a volume added while it saw the raw sectors (lost folders, orphaned files).</summary>
        void AddFolders(List<FolderItem> items);

        /// <summary>The carving pass starts or resumes.</summary>
        void ExportStarted();

        /// <summary>The carving pass ends: it reached the end of the disk, or it was stopped.</summary>
        void ExportFinished();
    }
}
