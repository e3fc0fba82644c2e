using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DiskDigger.LRU
{
    /// <summary>
    /// This class implements a thread-safe Least Recently Used (LRU) cache.
    /// When the cache is full, and a new item needs to be added, the item in
    /// the cache that was least recently used is removed.
    /// </summary>
    /// <typeparam name="K">The type of the key used to access cached values.</typeparam>
    /// <typeparam name="V">The type of the values being cached.</typeparam>
    /// <remarks>This can just be thought of as a <see cref="Dictionary{K, V}"/>
    /// that will intelligently "forget" its least used items.
    /// </remarks>
    public class LRUCache<K, V>
    {
        /// <summary>
        /// cacheMap and lruList always hold the same items. The list runs from least recently used
        /// at First to most recently used at Last, and the map finds a node without walking the
        /// list.
        /// </summary>
        private readonly int capacity;
        private readonly Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>> cacheMap;
        private readonly LinkedList<LRUCacheItem<K, V>> lruList;

        /// <param name="capacity">The maximum number of cached items. Once this is reached,
        /// adding a new item will cause the "oldest" item to be removed
        /// before the newest item is added.</param>
        public LRUCache(int capacity)
        {
            this.capacity = capacity;
            this.cacheMap = new Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>>();
            this.lruList = new LinkedList<LRUCacheItem<K, V>>();
        }

        /// <summary>
        /// Attempt to retrieve the specified item from the cache.
        /// </summary>
        /// <param name="key">The key that was previously used to cache the item.</param>
        /// <returns>If the item is found in the cache, it is returned;
        /// else the default(<typeparamref name="V"/>) is returned.
        /// </returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public V Get(K key)
        {
            LinkedListNode<LRUCacheItem<K, V>> node;
            // A hit is moved to the end, so reading counts as use. A miss returns default(V),
            // which cannot be told apart from a stored default value.
            if (cacheMap.TryGetValue(key, out node))
            {
                V value = node.Value.value;
                lruList.Remove(node);
                lruList.AddLast(node);
                return value;
            }
            return default(V);
        }

        /// <summary>
        /// Synchronized locks the whole instance for each call. Get and Add both reorder the list,
        /// so they never interleave.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Add(K key, V val)
        {
            LinkedListNode<LRUCacheItem<K, V>> node;
            // Updating an existing key leaves the count unchanged, so nothing is evicted.
            if (cacheMap.TryGetValue(key, out node))
            {
                node.Value.value = val; // update value
                lruList.Remove(node); // now put it back at the end of the list
                lruList.AddLast(node);
            }
            else // it doesn't exist, so we need to add it
            {
                // Evicting before inserting keeps the count at or below capacity.
                if (cacheMap.Count >= capacity) // if the cache is full
                    RemoveFirst(); // remove oldest (first) item before adding a new one

                LinkedListNode<LRUCacheItem<K, V>> cacheItem = new LinkedListNode<LRUCacheItem<K, V>>(new LRUCacheItem<K,V>(key, val));
                lruList.AddLast(cacheItem); // put new item at the end of the list
                cacheMap.Add(key, cacheItem);
            }
        }

        private void RemoveFirst()
        {
            // Remove from LRU list
            LinkedListNode<LRUCacheItem<K, V>> node = lruList.First;
            if (node == null)
                return;

            // The item carries its own key, so the evicted entry can be dropped from the map
            // without a search.
            lruList.RemoveFirst();

            // Remove from cache
            cacheMap.Remove(node.Value.key);
        }
    }

    class LRUCacheItem<K,V>
    {
        public readonly K key;
        public V value;
        public LRUCacheItem(K k, V v){
            key = k;
            value = v;
        }
    }
}
