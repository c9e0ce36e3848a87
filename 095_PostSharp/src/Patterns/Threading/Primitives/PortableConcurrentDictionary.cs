/*
 * A ConcurrentDictionary subclass with three constructors: empty, filled from an existing
 * dictionary, or using a custom key comparer. All of its behavior comes from the base class.
 */
namespace PostSharp.Patterns.Threading.Primitives
{
    using ExplicitCrossPackageInternal;
    using System.Collections.Concurrent;

    [ExplicitCrossPackageInternal]
    class PortableConcurrentDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        public PortableConcurrentDictionary()
        {
        }

        public PortableConcurrentDictionary( System.Collections.Generic.IDictionary<TKey, TValue> content ) 
            : base ( content )
        {
        }

        public PortableConcurrentDictionary(System.Collections.Generic.IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
        }
    }
}
