/*
 * Holds log properties as an immutable singly linked list: each Add builds a new head node that
 * points to the previous head and returns a new collection, leaving the old one unchanged. Count
 * comes from the head node's Index, which LoggingPropertyValue sets to one more than its
 * predecessor's. Lookup and enumeration both walk from the newest node through Next to the oldest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// A list of name/value pairs.
    /// </summary>
    public struct LoggingPropertyValueCollection : IReadOnlyCollection<LoggingPropertyValue>
    {
        private LoggingPropertyValueCollection( LoggingPropertyValue first )
        {
            this.First = first;
        }

        /// <summary>
        /// Null for an empty or default collection, which makes Count 0 and enumeration yield
        /// nothing.
        /// </summary>
        internal LoggingPropertyValue First { get; }

        /// <summary>
        /// Gets the number of elements in the collection.
        /// </summary>
        public int Count => this.First != null ? this.First.Index + 1 : 0;

        /// <summary>
        /// Gets the first property matching a name.
        /// </summary>
        /// <param name="name">A property name.</param>
        /// <returns>A <see cref="LoggingPropertyValue"/>.</returns>
        public LoggingPropertyValue this[ LoggingPropertyName name ]
        {
            get
            {
                LoggingPropertyValue node = this.First;

                while ( node != null )
                {
                    // Names compare by interned string reference, so when names repeat the newest
                    // property with that name is returned.
                    if ( node.Name == name )
                    {
                        return node;
                    }
                    node = node.Next;
                }

                return null;
            }
        }


        internal LoggingPropertyValueCollection Add( LoggingPropertyName name, object value )
        {
            // Adding "a" then "b" gives b with Index 1 linking to a with Index 0, so Count is 2
            // and enumeration yields b then a.
            return new LoggingPropertyValueCollection( new LoggingPropertyValue( name, value, this.First ) );
        }

        IEnumerator<LoggingPropertyValue> IEnumerable<LoggingPropertyValue>.GetEnumerator() => this.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <summary>
        /// Gets the enumerator for the current collection.
        /// </summary>
        /// <returns>A <see cref="LoggingPropertyValueCollection.Enumerator"/>.</returns>
        public Enumerator GetEnumerator() => new Enumerator( this.First );


        /// <summary>
        /// Enumerator for <see cref="LoggingPropertyValueCollection" />.
        /// </summary>
        public struct Enumerator : IEnumerator<LoggingPropertyValue>
        {
            readonly LoggingPropertyValue first;
            private LoggingPropertyValue current;

            public Enumerator( LoggingPropertyValue first )
            {
                this.first = first;
                this.current = null;
            }

            public LoggingPropertyValue Current => this.current;

            object IEnumerator.Current => this.Current;

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                // A null current means enumeration has not started, so the first move goes to the
                // head node.
                if ( this.current == null )
                {
                    this.current = this.first;
                }
                else
                {
                    this.current = this.current.Next;
                }

                // Returns false once the walk passes the oldest node, or at once when the list is
                // empty.
                return this.current != null;
            }

            public void Reset()
            {
                this.current = null;
            }
        }
    }
}
