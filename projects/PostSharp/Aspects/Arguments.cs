using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.Aspects.Internals;

namespace PostSharp.Aspects
{
    /// <summary>
    /// The arguments of an advised call, in the order of the parameters. Woven code creates a typed subclass
    /// (<see cref="Arguments{T0}"/> and so on, or <see cref="ArgumentsArray"/>); advices read and write them
    /// through this class.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public abstract class Arguments : IList<object>, IReadOnlyList<object>
    {
        /// <summary>
        /// Arguments of a call without parameters.
        /// </summary>
        public static readonly Arguments Empty = new ArgumentsArray( Array.Empty<object>() );

        /// <summary>
        /// Gets the number of arguments.
        /// </summary>
        public abstract int Count { get; }

        public abstract object GetArgument( int index );

        public abstract void SetArgument( int index, object value );

        public object this[ int index ]
        {
            get => this.GetArgument( index );
            set => this.SetArgument( index, value );
        }

        /// <summary>
        /// Copies the arguments into a new array.
        /// </summary>
        public object[] ToArray()
        {
            object[] array = new object[this.Count];
            this.CopyTo( array, 0 );
            return array;
        }

        /// <summary>
        /// Gets a shallow copy of these arguments.
        /// </summary>
        public virtual Arguments Clone()
        {
            return (Arguments) this.MemberwiseClone();
        }

        public void CopyTo( object[] array, int arrayIndex )
        {
            for ( int i = 0; i < this.Count; i++ )
            {
                array[arrayIndex + i] = this.GetArgument( i );
            }
        }

        public int IndexOf( object item )
        {
            for ( int i = 0; i < this.Count; i++ )
            {
                if ( Equals( this.GetArgument( i ), item ) )
                    return i;
            }

            return -1;
        }

        public bool Contains( object item ) => this.IndexOf( item ) >= 0;

        public IEnumerator<object> GetEnumerator()
        {
            for ( int i = 0; i < this.Count; i++ )
            {
                yield return this.GetArgument( i );
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        bool ICollection<object>.IsReadOnly => false;

        // The number of arguments is that of the parameters: it never changes.
        void ICollection<object>.Add( object item ) => throw new NotSupportedException();

        void ICollection<object>.Clear() => throw new NotSupportedException();

        bool ICollection<object>.Remove( object item ) => throw new NotSupportedException();

        void IList<object>.Insert( int index, object item ) => throw new NotSupportedException();

        void IList<object>.RemoveAt( int index ) => throw new NotSupportedException();
    }
}
