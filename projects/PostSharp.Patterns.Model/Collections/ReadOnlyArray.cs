using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Patterns.Collections
{
    /// <summary>
    /// A read-only view of an array; a <c>null</c> array reads as empty.
    /// </summary>
    public struct ReadOnlyArray<T> : IReadOnlyList<T>
    {
        private static readonly T[] empty = new T[0];
        private readonly T[] array;

        /// <summary>
        /// Initializes a new <see cref="ReadOnlyArray{T}"/> over an array.
        /// </summary>
        public ReadOnlyArray( T[] array )
        {
            this.array = array;
        }

        private T[] Array => this.array ?? empty;

        /// <inheritdoc />
        public int Count => this.Array.Length;

        /// <inheritdoc />
        public T this[ int index ] => this.Array[index];

        /// <inheritdoc />
        public IEnumerator<T> GetEnumerator() => ( (IEnumerable<T>) this.Array ).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
