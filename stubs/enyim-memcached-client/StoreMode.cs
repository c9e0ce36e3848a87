// Stands in for Enyim.Caching.Memcached.StoreMode of the Enyim memcached client (not served on NuGet here): the
// store command that MemcachedClient.Store sends.
namespace Enyim.Caching.Memcached
{
    /// <summary>
    /// The memcached store command: <see cref="Set"/> stores the value whether or not the key exists.
    /// </summary>
    public enum StoreMode
    {
        Set
    }
}
