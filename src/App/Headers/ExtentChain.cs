/*
 * Holds the data runs of one extent chain together with totals about them; the two methods test
 * the first run and the run count.
 */
using System.Collections.Generic;

namespace App.Headers
{
    public class ExtentChain
    {
        public bool StartsSparse()
        {
            return this.Runs.Count > 0 && this.Runs[0].IsSparse;
        }

        /// <summary>
        /// True when RunCount is positive and the first run is not sparse; an empty Runs list
        /// counts as not sparse.
        /// </summary>
        public bool HasExtraRuns()
        {
            return this.RunCount > 0 && !this.StartsSparse();
        }

        public long TotalLength;

        /// <summary>
        /// Starts at long.MaxValue, the neutral value for taking a minimum.
        /// </summary>
        public long MinimumOffset = long.MaxValue;

        public List<DataRun> Runs = new List<DataRun>();

        public bool HasData;

        public bool IsCompressed;

        public int RunCount;
    }
}
