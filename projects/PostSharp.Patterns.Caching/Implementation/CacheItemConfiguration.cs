using System;
using PostSharp.Patterns.Caching.API;

namespace PostSharp.Patterns.Caching.Implementation
{
    /// <summary>
    /// The expiration and priority of a <see cref="CacheItem"/>.
    /// </summary>
    public sealed class CacheItemConfiguration
    {
        /// <summary>
        /// Gets or sets after how long, from now, the item expires.
        /// </summary>
        public TimeSpan? AbsoluteExpiration { get; set; }

        /// <summary>
        /// Gets or sets how long the item lives after it was last read.
        /// </summary>
        public TimeSpan? SlidingExpiration { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        public CacheItemPriority Priority { get; set; }
    }
}
