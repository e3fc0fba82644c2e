using System.Collections;

namespace App.Errors
{
    /// <summary>
    /// One bit for each cluster of a volume. Clusters outside the range read as clear, and setting
    /// them does nothing.
    /// </summary>
    public class ClusterBitmap
    {
        private readonly BitArray bits;

        public ClusterBitmap(long count)
        {
            bits = new BitArray((int)System.Math.Min(System.Math.Max(count, 0), int.MaxValue));
        }

        public bool Get(long cluster)
        {
            return cluster >= 0 && cluster < bits.Length && bits[(int)cluster];
        }

        public void Set(long cluster, bool value)
        {
            if (cluster >= 0 && cluster < bits.Length)
            {
                bits[(int)cluster] = value;
            }
        }
    }
}
