/*
 * Keeps a bounded set of key/value pairs and evicts the least recently used pair when a new key
 * arrives at capacity. A dictionary maps each key to its node in a linked list ordered from least
 * recent at the head to most recent at the tail, so no step has to scan. Get and Add lock the
 * instance, so the map and the list always change together.
 */
using System.Collections.Generic;

namespace DiskDigger.LRU
{
    public class LRUCache<K, V>
    {
        private int maxSize;
        private readonly Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>> cacheMap = new Dictionary<K, LinkedListNode<LRUCacheItem<K, V>>>();
        private readonly LinkedList<LRUCacheItem<K, V>> lruList = new LinkedList<LRUCacheItem<K, V>>();

        public LRUCache(int capacity)
        {
            this.maxSize = capacity;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public V? Get(K key)
        {
            if (this.cacheMap.TryGetValue(key, out var node))
            {
                V? value = node.Value.value;
                // Relinking the hit node at the tail marks it most recently used; a miss returns
                // default(V).
                this.lruList.Remove(node);
                this.lruList.AddLast(node);
                return value;
            }
            return default(V);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Add(K key, V val)
        {
            if (this.cacheMap.TryGetValue(key, out var existing))
            {
                existing.Value.value = val;
                this.lruList.Remove(existing);
                this.lruList.AddLast(existing);
                return;
            }
            // With capacity 2 holding A then B, adding C evicts A from the head before C joins the
            // tail.
            if (this.cacheMap.Count >= this.maxSize)
                RemoveFirst();
            var cacheItem = new LinkedListNode<LRUCacheItem<K, V>>(new LRUCacheItem<K, V>(key, val));
            this.lruList.AddLast(cacheItem);
            this.cacheMap.Add(key, cacheItem);
        }

        private void RemoveFirst()
        {
            LinkedListNode<LRUCacheItem<K, V>>? head = this.lruList.First;
            if (head == null)
                return;
            this.lruList.RemoveFirst();
            this.cacheMap.Remove(head.Value.key);
        }
    }
}
