/*
 * Holds optional file-matching criteria: name and path substring tests, each with its own enable
 * and case-sensitivity flags, plus minimum and maximum size limits, each paired with an enable
 * flag.
 */
using System.Net.Sockets;
using Microsoft.Win32;

// Classes used in DiskDigger

namespace DiskDigger
{
    public class DigDeepFilter
    {
        public string nameContains = "";
        public bool nameContainsEnable = false;
        public bool nameContainsCase = false;

        public string pathContains = "";
        public bool pathContainsEnable = false;
        public bool pathContainsCase = false;

        public bool minSizeEnable = false;
        public long minFileSize = 0;

        public bool maxSizeEnable = false;
        public long maxFileSize = 0;
    }

} // namespace
