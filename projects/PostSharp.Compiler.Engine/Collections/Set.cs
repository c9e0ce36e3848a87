using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// A set of values (a hash set that also offers the older collection-initializer and range forms).
    /// </summary>
    public class Set<T> : HashSet<T>
    {
        public Set()
        {
        }

        public Set( int capacity ) : this( capacity, EqualityComparer<T>.Default )
        {
        }

        public Set( int capacity, IEqualityComparer<T> comparer ) : base( comparer ?? EqualityComparer<T>.Default )
        {
        }

        public Set( IEqualityComparer<T> comparer ) : base( comparer ?? EqualityComparer<T>.Default )
        {
        }

        public Set( IEnumerable<T> items ) : base( items )
        {
        }

        public void AddRange( IEnumerable<T> items )
        {
            foreach ( T item in items )
            {
                this.Add( item );
            }
        }

        public new bool Add( T item ) => base.Add( item );

        /// <summary>
        /// Adds an item unless the set holds it already; <c>true</c> when it was added.
        /// </summary>
        public bool AddIfAbsent( T item ) => base.Add( item );

        public T[] ToArray()
        {
            T[] array = new T[this.Count];
            this.CopyTo( array );
            return array;
        }
    }
}
