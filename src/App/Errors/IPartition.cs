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
    }
}
