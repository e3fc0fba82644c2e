using System.Collections;
using System.Collections.Generic;

namespace Imaging
{
    /// <summary>A read-only list of the items given.</summary>
    public class ReadOnlyListWrapper<T> : IReadOnlyList<T>
    {
        private readonly T[] items;

        public ReadOnlyListWrapper(params T[] items)
        {
            this.items = items;
        }

        public T this[int index] => items[index];

        public int Count => items.Length;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
