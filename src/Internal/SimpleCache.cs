/*
 * Caches loaded values per key in a concurrent dictionary, stamping each entry with the UTC time
 * it was stored. Get and GetAsync take the same path: TryGetFresh returns the cached value unless
 * the key is absent or expired, and otherwise the sync or async loader runs and Store saves its
 * result. With no lock per key, two callers that both miss on a key each run the loader, and the
 * later Store wins.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Loader-backed cache holding at most maxCount entries; with a TTL an entry is loaded again
    /// once it is older than the TTL. When full, the whole cache is cleared before adding.
    /// </summary>
    internal class SimpleCache<K, V> : IMetadataCache<K, V>
    {
        private readonly ConcurrentDictionary<K, Tuple<V, DateTime>> _entries = new ConcurrentDictionary<K, Tuple<V, DateTime>>();
        private readonly Func<K, V> _loader;
        private readonly Func<K, Task<V>> _asyncLoader;
        private readonly int _maxCount;
        private readonly TimeSpan? _ttl;

        public SimpleCache(Func<K, V> loader, Func<K, Task<V>> asyncLoader, int maxCount, TimeSpan? ttl = null)
        {
            _loader = loader;
            _asyncLoader = asyncLoader;
            _maxCount = maxCount;
            _ttl = ttl;
        }

        public V Get(K key)
        {
            return TryGetFresh(key, out var value) ? value : Store(key, _loader(key));
        }

        public async Task<V> GetAsync(K key)
        {
            return TryGetFresh(key, out var value) ? value : Store(key, await _asyncLoader(key).ConfigureAwait(false));
        }

        private bool TryGetFresh(K key, out V value)
        {
            value = default(V);
            // An expired entry is not removed here. It stays until Store overwrites it or clears
            // the cache. With no TTL, entries never expire.
            if (!_entries.TryGetValue(key, out var entry) || (_ttl.HasValue && DateTime.UtcNow - entry.Item2 > _ttl.Value))
            {
                return false;
            }
            value = entry.Item1;
            return true;
        }

        private V Store(K key, V value)
        {
            // The check counts the keys already held, so reloading a key that is present also
            // clears. For example, with maxCount 2 and keys a and b held, reloading a stale a
            // empties the cache and leaves only a.
            if (_entries.Count >= _maxCount)
            {
                _entries.Clear();
            }
            _entries[key] = Tuple.Create(value, DateTime.UtcNow);
            return value;
        }
    }
}
