using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace PostSharp.Aspects
{
    /// <summary>
    /// The arguments of a call (or the index of an indexed property) as the woven code passes them to advices:
    /// read and written by position. The woven code creates <see cref="Internals.Arguments{T0}"/> and its siblings
    /// (typed fields <c>Arg0</c>…<c>Arg7</c>) or, for more than eight arguments, <see cref="Internals.ArgumentsArray"/>.
    /// </summary>
    [DebuggerNonUserCode]
    public abstract class Arguments : IEnumerable<object>
    {
        /// <summary>
        /// The arguments of a call without argument.
        /// </summary>
        public static readonly Arguments Empty = new Internals.ArgumentsArray( new object[0] );

        /// <summary>
        /// Gets the number of arguments.
        /// </summary>
        public abstract int Count { get; }

        public abstract object GetArgument( int index );

        public abstract void SetArgument( int index, object value );

        public object this[ int index ]
        {
            get
            {
                this.CheckIndex( index );
                return this.GetArgument( index );
            }
            set
            {
                this.CheckIndex( index );
                this.SetArgument( index, value );
            }
        }

        public object[] ToArray()
        {
            object[] array = new object[this.Count];
            for ( int i = 0; i < array.Length; i++ )
                array[i] = this.GetArgument( i );

            return array;
        }

        /// <summary>
        /// Returns a shallow copy of the arguments, which the caller can change without changing these.
        /// </summary>
        public virtual Arguments Clone()
        {
            return (Arguments) this.MemberwiseClone();
        }

        public IEnumerator<object> GetEnumerator()
        {
            for ( int i = 0; i < this.Count; i++ )
                yield return this.GetArgument( i );
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private void CheckIndex( int index )
        {
            if ( index < 0 || index >= this.Count )
                throw new ArgumentOutOfRangeException( "index" );
        }
    }
}
