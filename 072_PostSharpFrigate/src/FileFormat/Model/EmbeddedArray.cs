/*
 * Presents an array stored inside its parent record as a read-only list. The struct holds only a
 * reader and the parent's address, and each length or item lookup goes to the reader on each call,
 * so the struct itself stores no items. The indexer checks bounds against Count before reading.
 * The enumerator starts before the first item and re-reads the length on each step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Frigate.FileFormat.Access;

namespace PostSharp.Frigate.FileFormat.Model
{
    /// <summary>
    /// An array which is <i>entirely included</i> within its immediate parent record.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [ SuppressMessage( "ReSharper", "StaticMemberInGenericType" ) ]
    public readonly struct EmbeddedArray<T> : IReadOnlyList<T>
    {
        private readonly IEmbeddedArrayReader<T> reader;

        private readonly RecordAddress parent;

        internal EmbeddedArray( IEmbeddedArrayReader<T> reader, RecordAddress parent )
        {
            this.reader = reader;
            this.parent = parent;
        }

        public T this[ int index ]
        {
            get
            {
                // Count calls the reader again, so an index equal to the length, such as 3 for a
                // three-item array, is rejected before the reader sees it.
                if ( index < 0 || index >= this.Count )
                {
                    throw new ArgumentOutOfRangeException( nameof(index) );
                }

                return this.reader.GetItem( this.parent, index );
            }
        }

        public int Count => this.reader.GetLength( this.parent );

        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator( this.reader, this.parent );
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public struct Enumerator : IEnumerator<T>
        {
            private readonly IEmbeddedArrayReader<T> reader;

            private readonly RecordAddress parent;

            private int index;

            internal Enumerator( IEmbeddedArrayReader<T> reader, RecordAddress parent )
            {
                this.reader = reader;
                this.parent = parent;
                // Starting at -1 means Current is not valid until MoveNext has returned true once.
                this.index = -1;
            }

            public T Current => this.reader.GetItem( this.parent, this.index );

            object IEnumerator.Current => this.Current;

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                // For a length of 2, index goes from -1 to 0 and then to 1, and the third call
                // returns false.
                if ( this.index < this.reader.GetLength( this.parent ) - 1 )
                {
                    this.index++;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void Reset()
            {
                this.index = -1;
            }
        }
    }
}
