using System.Collections.Generic;

namespace App.Errors
{
    /// <summary>
    /// A volume that the carving pass can be told about: which offsets hold files it already
    /// found.
    /// </summary>
    public interface IPartition
    {
        /// <summary>
        /// The first set holds what is known to be found, the second the data offsets whose
        /// entries the volume leaves out of its results.
        /// </summary>
        void SetExclusions(ISet<long> known, ISet<long> excluded);

        /// <summary>
        /// Lists the entries rebuilt from the sectors the carving pass showed the volume; the
        /// carved files are matched to entries whose data can't be placed. Runs once: later calls
        /// return an empty list.
        /// </summary>
        List<ViewModels.FolderItem> RecoverEntries(IEnumerable<ViewModels.FileItem> carvedEntries);
    }
}
