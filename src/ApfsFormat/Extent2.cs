/*
 * Describes one contiguous run mapping file blocks to volume blocks.
 */
using Imaging;

namespace ApfsFormat {
    public class Extent2 {
        public long LogicalStart;
        public long PhysicalStart;
        public long Length;
        public bool IsUninitialized;
    }
}
