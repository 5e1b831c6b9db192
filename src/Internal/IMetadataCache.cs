using System.Threading.Tasks;

namespace Amazon.DAX.Internal
{
    /// <summary>
    /// Metadata looked up by key, loading and keeping values the cache does not hold yet.
    /// </summary>
    internal interface IMetadataCache<K, V>
    {
        V Get(K key);

        Task<V> GetAsync(K key);
    }
}
