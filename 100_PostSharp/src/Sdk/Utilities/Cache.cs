using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// General purpose cache.
    /// </summary>
    /// <typeparam name="TKey">Key type.</typeparam>
    /// <typeparam name="TValue">Value type.</typeparam>
    internal class Cache<TKey, TValue> where TKey : class
    {
        private readonly ConditionalWeakTable<TKey, Node> cache = new ConditionalWeakTable<TKey, Node>();

        /// <summary>
        /// Gets an item from the cache. If the item does not exist, it creates it using a user delegate.
        /// </summary>
        /// <param name="key">Item key.</param>
        /// <param name="func">Delegate to call to create the item if it is not found in the cache.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "ConditionalWeakTable<TKey, TValue>.TryGetValue() returns false in the case of underlying key/value pair being finalized.")]
        public TValue GetOrAdd(TKey key, Func<TKey, TValue> func)
        {
            if (key is ICacheable cacheable)
            {
                if (cache.TryGetValue(key, out var t))
                {
                    if (t.ETag != cacheable.ETag)
                    {
                        t.ETag = cacheable.ETag;
                        t.Value = func(key);
                    }
                }
                else
                {
                    t = new Node { ETag = cacheable.ETag, Value = func(key) };
                    cache.Add(key, t);
                }

                return t.Value;
            }
            else
            {
                return func(key);
            }
        }

        private class Node
        {
            public TValue Value;
            public int ETag;
        }
    }
}
