// Stands in for Alachisoft.NCache.Web.Caching.CacheItem of the NCache client (a vendor product, not served): a value
// with its expiration, priority and dependency.
using System;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Dependencies;

namespace Alachisoft.NCache.Web.Caching
{
    /// <summary>
    /// A value to insert in a <see cref="Cache"/>, with its expiration, priority and dependency.
    /// </summary>
    public sealed class CacheItem
    {
        /// <summary>
        /// Initializes an item that never expires.
        /// </summary>
        public CacheItem( object value )
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// Gets or sets the time (UTC) at which the item expires; <see cref="DateTime.MaxValue"/> for none.
        /// </summary>
        public DateTime AbsoluteExpiration { get; set; } = DateTime.MaxValue;

        /// <summary>
        /// Gets or sets how long the item lives after it was last read; <see cref="TimeSpan.Zero"/> for no limit.
        /// </summary>
        public TimeSpan SlidingExpiration { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        public CacheItemPriority Priority { get; set; }

        /// <summary>
        /// Gets or sets the dependency that removes the item.
        /// </summary>
        public CacheDependency Dependency { get; set; }
    }
}
