using System.Threading;
using Imaging;

namespace App.Errors
{
    public partial class DiskReader
    {
        /// <summary>The bytes of every reader that could not be read, since the program started.</summary>
        private static long errorByteCount;

        /// <summary>The ranges of this disk that could not be read.</summary>
        private readonly RangeSet errorRanges = new RangeSet();

        public RangeSet GetErrorRanges()
        {
            return errorRanges;
        }

        /// <summary>True when unreadable ranges were met and passed over before.</summary>
        public bool HasRecoveredData()
        {
            return errorRanges.CoveredLength > 0;
        }

        public static long ErrorByteCount()
        {
            return Interlocked.Read(ref errorByteCount);
        }
    }
}
