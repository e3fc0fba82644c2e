/*
 * Pairs a fixed key with a replaceable value for one cache entry.
 */
namespace DiskDigger.LRU
{
	internal class LRUCacheItem<K, V>
	{
		public readonly K key;

		public V value;

		public LRUCacheItem(K k, V v)
		{
			key = k;
			value = v;
		}
	}
}
