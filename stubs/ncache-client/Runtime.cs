// Stands in for the NCache runtime types (Alachisoft.NCache.Runtime, .Dependencies, .Events) of the NCache client (a
// vendor product, not served; its cache server can't be had here), with the members the NCache backend uses.
namespace Alachisoft.NCache.Runtime
{
    /// <summary>
    /// How readily the cache evicts an item: <see cref="NotRemovable"/> items are never evicted.
    /// </summary>
    public enum CacheItemPriority
    {
        Default,
        NotRemovable
    }
}

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// A condition on which a cached item is removed.
    /// </summary>
    public abstract class CacheDependency
    {
    }

    /// <summary>
    /// Removes the item when one of the given keys is updated or removed.
    /// </summary>
    public sealed class KeyDependency : CacheDependency
    {
        /// <summary>
        /// Initializes a dependency on keys.
        /// </summary>
        public KeyDependency( params string[] keys )
        {
            this.CacheKeys = keys;
        }

        /// <summary>
        /// Gets the keys.
        /// </summary>
        public string[] CacheKeys { get; }
    }
}

namespace Alachisoft.NCache.Runtime.Events
{
    /// <summary>
    /// The cache events one can register for.
    /// </summary>
    public enum EventType
    {
        ItemRemoved
    }

    /// <summary>
    /// What an event carries besides the key: <see cref="None"/>, only the key.
    /// </summary>
    public enum EventDataFilter
    {
        None
    }
}
