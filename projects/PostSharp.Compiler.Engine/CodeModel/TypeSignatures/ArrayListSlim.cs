using System;

namespace PostSharp.Sdk.Collections
{
    /// <summary>
    /// A list kept in a struct field, that allocates nothing until its first item (the generic constraints that a
    /// constraint collector records).
    /// </summary>
    internal struct ArrayListSlim<T>
    {
        private T[] items;
        private int count;

        public int Count => this.count;

        public T this[int index]
        {
            get
            {
                if ( index < 0 || index >= this.count )
                {
                    throw new ArgumentOutOfRangeException( nameof(index) );
                }

                return this.items[index];
            }
        }

        public void Add( T item )
        {
            if ( this.items == null )
            {
                this.items = new T[4];
            }
            else if ( this.count == this.items.Length )
            {
                Array.Resize( ref this.items, this.count * 2 );
            }

            this.items[this.count++] = item;
        }
    }
}
