using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// An array indexed by row number (one per metadata table in <c>MetadataDeclarationDirectory</c>): it grows when a
    /// slot past its end is written, and a slot past its end reads as the default value.
    /// </summary>
    public sealed class ExtensibleArray<T> : IEnumerable<KeyValuePair<int, T>>
    {
        private T[] items;

        public ExtensibleArray( int capacity )
        {
            this.items = new T[Math.Max( capacity, 4 )];
        }

        public T this[ int index ]
        {
            get { return index < this.items.Length ? this.items[index] : default(T); }
            set
            {
                if ( index >= this.items.Length )
                    Array.Resize( ref this.items, Math.Max( index + 1, this.items.Length * 2 ) );

                this.items[index] = value;
            }
        }

        /// <summary>
        /// Enumerates the slots that hold a value other than the default, with their index.
        /// </summary>
        public IEnumerator<KeyValuePair<int, T>> GetEnumerator()
        {
            for ( int i = 0; i < this.items.Length; i++ )
            {
                if ( !EqualityComparer<T>.Default.Equals( this.items[i], default(T) ) )
                    yield return new KeyValuePair<int, T>( i, this.items[i] );
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
