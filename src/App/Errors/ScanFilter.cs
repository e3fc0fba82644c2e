using FileFormats;

namespace App.Errors
{
    /// <summary>
    /// The results filter that the filter dialog edits: a master switch, and a minimum and a
    /// maximum size each with its own switch. The name and path switches are kept for the dialog;
    /// no built code gives them a pattern, so they narrow nothing.
    /// </summary>
    public class ScanFilter
    {
        private bool active;
        private long minimumSize;
        private long maximumSize;
        private bool nameFilterEnabled;
        private bool pathFilterEnabled;
        private bool minimumSizeEnabled;
        private bool maximumSizeEnabled;

        /// <summary>A copy, so a dialog's edits stay off the filter in use until it is handed back.</summary>
        public static ScanFilter Copy(ScanFilter source)
        {
            return (ScanFilter)source.MemberwiseClone();
        }

        public bool IsActive() => active;
        public void SetActive(bool value) => active = value;
        public long MinimumSize() => minimumSize;
        public void SetMinimumSize(long value) => minimumSize = value;
        public long MaximumSize() => maximumSize;
        public void SetMaximumSize(long value) => maximumSize = value;
        public bool IsNameFilterEnabled() => nameFilterEnabled;
        public void SetNameFilterEnabled(bool value) => nameFilterEnabled = value;
        public bool IsPathFilterEnabled() => pathFilterEnabled;
        public void SetPathFilterEnabled(bool value) => pathFilterEnabled = value;
        public bool IsMinimumSizeEnabled() => minimumSizeEnabled;
        public void SetMinimumSizeEnabled(bool value) => minimumSizeEnabled = value;
        public bool IsMaximumSizeEnabled() => maximumSizeEnabled;
        public void SetMaximumSizeEnabled(bool value) => maximumSizeEnabled = value;

        /// <summary>True when the item passes: always while the filter is off. A size of 0 (unknown) passes the size bounds.</summary>
        public bool Matches(DiskViewModel item)
        {
            if (!active || item.Size <= 0L)
            {
                return true;
            }
            if (minimumSizeEnabled && item.Size < minimumSize)
            {
                return false;
            }
            return !maximumSizeEnabled || item.Size <= maximumSize;
        }
    }
}
