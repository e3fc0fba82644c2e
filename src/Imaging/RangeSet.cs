/*
 * Keeps a list of byte ranges sorted by start, with no overlaps, and a CoveredLength equal to the
 * sum of their lengths. Add first removes whatever the new range overlaps, then inserts it and
 * joins it with any neighbor it touches exactly. Remove rebuilds the list, trimming or splitting
 * ranges, and then recounts the total. CountCovered and Describe only read the list.
 */
using System.Collections.Generic;
using System.Text;

namespace Imaging
{
    /// <summary>
    /// Sorted, non-overlapping byte-range list with running total size.
    /// </summary>
    public class RangeSet
    {
        /// <summary>
        /// Kept sorted by Start; each range ends before Start + Length.
        /// </summary>
        private readonly List<(long Start, long Length)> extents = new List<(long, long)>();

        /// <summary>Sum of all extent lengths.</summary>
        public long CoveredLength { get; private set; }

        public IReadOnlyList<(long Start, long Length)> Ranges => this.extents;

        /// <summary>Insert a new range. Adjacent / touching ranges are merged.</summary>
        public void Add(long start, long length)
        {
            if (length <= 0) return;
            // Removing the overlap first keeps CoveredLength exact, because the whole new length
            // is then added: adding (5,10) over (0,10) leaves (0,5), then inserts (5,10) and
            // merges into (0,15) with a total of 15.
            this.Remove(start, length);
            int i = 0;
            while (i < this.extents.Count && this.extents[i].Start < start) i++;
            this.extents.Insert(i, (start, length));
            this.CoveredLength += length;
            // The next range is joined first, then the previous one; with (0,10) and (20,5)
            // present, adding (10,10) yields (10,15) and then (0,25).
            if (i + 1 < this.extents.Count
                && this.extents[i].Start + this.extents[i].Length == this.extents[i + 1].Start)
            {
                this.extents[i] = (this.extents[i].Start, this.extents[i].Length + this.extents[i + 1].Length);
                this.extents.RemoveAt(i + 1);
            }
            if (i > 0
                && this.extents[i - 1].Start + this.extents[i - 1].Length == this.extents[i].Start)
            {
                this.extents[i - 1] = (this.extents[i - 1].Start, this.extents[i - 1].Length + this.extents[i].Length);
                this.extents.RemoveAt(i);
            }
        }

        /// <summary>Remove the given range, splitting/trimming overlapping intervals.</summary>
        public void Remove(long start, long length)
        {
            if (length <= 0 || this.extents.Count == 0) return;
            long end = start + length;
            var newList = new List<(long, long)>(this.extents.Count + 1);
            foreach (var (s, l) in this.extents)
            {
                long e = s + l;
                // Ranges outside [start, end) are kept as they are; an overlapping range keeps
                // only its parts before start and after end, so removing (5,3) from (0,10) leaves
                // (0,5) and (8,2).
                if (e <= start || s >= end)
                {
                    newList.Add((s, l));
                    continue;
                }
                if (s < start) newList.Add((s, start - s));
                if (e > end) newList.Add((end, e - end));
            }
            this.extents.Clear();
            this.extents.AddRange(newList);
            this.CoveredLength = 0;
            foreach (var e in this.extents) this.CoveredLength += e.Length;
        }

        /// <summary>Bytes in this list overlapping with the given query range.</summary>
        public long CountCovered(long start, long length)
        {
            long overlap = 0;
            foreach (var (s, l) in this.extents)
            {
                long e = s + l;
                // A result of zero or less means no intersection; with extents (0,10) and (20,5),
                // the query (8,15) counts 2 + 3 = 5.
                long ov = System.Math.Min(e, start + length) - System.Math.Max(s, start);
                if (ov > 0) overlap += ov;
            }
            return overlap;
        }

        public void Clear()
        {
            this.extents.Clear();
            this.CoveredLength = 0;
        }

        /// <summary>Range summary as "start, start-end, ..." with up to N entries shown.</summary>
        public string Describe(int maxEntries)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < this.extents.Count && i < maxEntries; i++)
            {
                if (i > 0) sb.Append(Framework.Messages.bE());
                sb.Append(this.extents[i].Start);
                // Ends are shown inclusive, and a one-byte range shows only its start: (4,1) gives
                // 4 and (4,3) gives 4-6.
                if (this.extents[i].Length > 1) sb.Append('-').Append(this.extents[i].Start + this.extents[i].Length - 1);
            }
            // A trailing message string marks that some entries were left out.
            if (this.extents.Count > maxEntries) sb.Append(Framework.Messages.fI());
            return sb.ToString();
        }

        public override string ToString() => this.Describe(int.MaxValue);
    }
}
