using System;


namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// Enumerates over the advice in an advice list. The enumerator filters the advices by the advice
    /// type <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Type of advice.</typeparam>
    public struct AdviceEnumerator<T>
        where T : class, IDynamicAdvice
    {
        /// <summary>
        /// Immutable. Advancing builds a new enumerator through GetNext instead of mutating this
        /// one.
        /// </summary>
        private readonly T current;
        private readonly IDynamicAdvice[] array;
        private readonly int position;

        internal AdviceEnumerator(IDynamicAdvice[] array)
            : this( array, 0 )
        {
        }

        internal AdviceEnumerator(IDynamicAdvice[] array, int position)
        {
            this.array = array;
            this.position = 0;
            this.current = null;

            // Scans forward from position to the first entry that is a T and skips the others. A
            // null entry ends the scan with no value. A null array or a position past the end
            // gives an empty enumerator, while a position equal to Length is accepted and finds
            // nothing.
            if ( this.array != null && position <= this.array.Length )
            {
                this.position = position;
                for ( ; this.position < this.array.Length; this.position++ )
                {
                    IDynamicAdvice item = this.array[this.position];

                    if (item == null)
                    {
                        break;
                    }

                    this.current = item as T;
                    
                    if (this.current != null)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the current advice object in a filter for advice instances of the type <typeparamref name="T"/>.
        /// </summary>
        public T Current => this.current;

        /// <summary>
        /// Gets a value indicating whether the current enumeration position is valid, i.e. <see cref="Current"/> is not <see langword="null"/>.
        /// </summary>
        public bool HasValue => this.current != null;

        /// <summary>
        /// Resumes the scan one slot after the current advice, so the next T may sit further along.
        /// </summary>
        public AdviceEnumerator<T> GetNext()
        {
            if ( !HasValue )
            {
                // A default enumerator has a null current, so HasValue is false for it.
                return new AdviceEnumerator<T>();
            }

            // When the next slot is past the end or null, nothing follows, and an empty enumerator
            // is returned.
            if (position + 1 >= array.Length || array[position + 1] == null)
            {
                return new AdviceEnumerator<T>();
            }

            return new AdviceEnumerator<T>(this.array, this.position + 1);
        }
    }
}
