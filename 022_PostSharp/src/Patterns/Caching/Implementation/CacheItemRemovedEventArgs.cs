using System;

namespace PostSharp.Patterns.Caching.Implementation
{
    /// <summary>
    /// Provides data for the <see cref="CacheBackend.ItemRemoved"/> event.
    /// </summary>
    public sealed class CacheItemRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new <see cref="CacheItemRemovedEventArgs"/>.
        /// </summary>
        internal CacheItemRemovedEventArgs(string key, CacheItemRemovedReason removedReason, Guid sourceId)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            Key = key;
            RemovedReason = removedReason;
            SourceId = sourceId;
        }

        /// <summary>
        /// Gets the cache key (which is the same as the id of the cached method call).
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Gets the reason why the item has been removed from the cache backend.
        /// </summary>
        public CacheItemRemovedReason RemovedReason { get; }

        /// <summary>
        /// Gets the id of a process from which the removed item came.
        /// </summary>
        public Guid SourceId { get; }
    }
}
