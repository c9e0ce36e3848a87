using System.Collections.Generic;

namespace PostSharp.Patterns.Collections
{
    /// <summary>
    /// An <see cref="AdvisableCollection{T}"/> whose items are found by a key that each item gives. In no part;
    /// written from its callers (the Aspect Explorer's tree nodes, keyed by name): the key of an item is read from
    /// the item, so the lookup follows the list whatever advice changed it.
    /// </summary>
    public abstract class AdvisableKeyedCollection<TKey, TItem> : AdvisableCollection<TItem>
    {
        protected abstract TKey GetKeyForItem( TItem item );

        public bool TryGetValue( TKey key, out TItem item )
        {
            var comparer = EqualityComparer<TKey>.Default;

            foreach ( var candidate in this )
            {
                if ( comparer.Equals( this.GetKeyForItem( candidate ), key ) )
                {
                    item = candidate;
                    return true;
                }
            }

            item = default;
            return false;
        }
    }
}
