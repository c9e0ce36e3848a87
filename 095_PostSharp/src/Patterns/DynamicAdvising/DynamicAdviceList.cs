/*
 * Keeps an object's dynamic advices in a null-terminated array sorted by ascending Order and
 * replaces that array on every change rather than editing it in place. Advise and Unadvise hold a
 * spin lock while they build and publish a new array, but QueryInterface and GetEnumerator read
 * the current array without the lock. While a new advice runs its Initialize, only the thread that
 * is adding it sees the new array, through the temporary field. Other threads keep seeing the
 * previous array until it is published. Initialize must be called before any Advise, because it
 * only succeeds while the list is still empty.
 */
using System;
using System.Threading;
using PostSharp.Patterns.Threading.Primitives;


namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// Linked list of advices. Initially, this list is empty. An advice is chained to the tail by calling the
    /// <see cref="Advise"/> method. The head must be set using the <see cref="Initialize"/> method.
    /// </summary>
    struct DynamicAdviceList
    {
        /// <summary>
        /// Shared zero-length array that marks a list with no advices; Initialize compares against
        /// this exact instance.
        /// </summary>
        private static readonly IDynamicAdvice[] emptyAdvices = new IDynamicAdvice[0];

        /// <summary>
        /// Non-null only while Advise is initializing a new advice; it holds the new array before
        /// that array is published.
        /// </summary>
        private volatile IDynamicAdvice[] temporaryAdvices;
        /// <summary>
        /// Id of the thread that set the temporary array; it is read with Interlocked.Read so the
        /// 64-bit value is read as a single unit.
        /// </summary>
        private long temporaryAdvicesThreadId;
        /// <summary>
        /// Slots are filled from index 0 with no gaps, and the first null slot ends the list.
        /// </summary>
        private volatile IDynamicAdvice[] advices;
        private PortableSpinLock spinLock;

        private readonly IQueryInterface parent;

        public DynamicAdviceList( IQueryInterface parent )
            : this()
        {
            this.parent = parent;
            this.advices = emptyAdvices;
        }

        public void Initialize( IExecuteActionDynamicAdvice head )
        {
            IDynamicAdvice[] advices = new IDynamicAdvice[4];
            advices[0] = head;
            
            // The swap succeeds only if the field still holds the shared empty array, so this call
            // throws after any earlier Initialize or Advise.
            if (Interlocked.CompareExchange( ref this.advices, advices, emptyAdvices ) != emptyAdvices)
            {
                throw new InvalidOperationException("Advices have already been set.");
            }
        }

        /// <summary>
        /// Adds a given advice to the list of applicable advice.
        /// </summary>
        /// <param name="createAdvice">Method called for creating the new advice. The parameter of the 
        /// method is the advised object, and the method returns the advice to add.
        /// </param>
        /// <returns><c>true</c> if the advice could be added, or <c>false</c> if the advice was rejected because an instance of this advice<see cref="Type"/> 
        /// is already applied on the current object.</returns>
        public bool Advise<T>( Func<IQueryInterface, T> createAdvice ) where T : IDynamicAdvice
        {
            // Wraps the typed factory so that the non-generic Advise can use it, with typeof(T) as
            // the identity that prevents duplicates.
            return this.Advise(typeof(T), (@interface) => createAdvice(@interface));
        }

        public void Unadvise<T>() where T : IDynamicAdvice
        {
            this.Unadvise(typeof(T));
        }

        private void EnsureInitialized()
        {
            // A struct created with default() skips the constructor and leaves this field null, so
            // it is set to the empty array here.
            if (this.advices == null)
            {
                Interlocked.CompareExchange(ref this.advices, emptyAdvices, null);
            }
        }

        public bool Advise(Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice)
        {
            EnsureInitialized();

            bool lockTaken = false;

            try
            {
                this.spinLock.Enter( ref lockTaken );

                int length = 0;

                // A single pass rejects a duplicate identity and also counts the used slots,
                // stopping at the first null.
                for (int i = 0; i < this.advices.Length; i++)
                {
                    IDynamicAdvice advice = this.advices[i];
                    if ( advice == null )
                    {
                        break;
                    }

                    if ( advice.Identity == type )
                    {
                        return false;
                    }
                    else
                    {
                        length = i + 1;
                    }
                }

                // The factory runs only after the duplicate check, so a rejected type never
                // creates an advice.
                IDynamicAdvice newAdvice = createAdvice.Invoke( this.parent );

                int newAdviceOrder = newAdvice.Order;
                int position;

                // Finds the first slot whose Order is at least the new one, so the new advice goes
                // before advices with equal Order; with orders [1,5] and a new Order of 3,
                // position is 1.
                for ( position = 0; position < length; position++ )
                {
                    if ( this.advices[position].Order >= newAdviceOrder )
                    {
                        break;
                    }
                }

                IDynamicAdvice[] newAdvices;

                // The array doubles only when it is full, so a full array of 4 becomes 8;
                // otherwise the copy keeps the same length, and [1,5,null,null] becomes
                // [1,3,5,null].
                if (this.advices.Length == 0)
                {
                    newAdvices = new IDynamicAdvice[4];
                }
                else if (length == this.advices.Length)
                {
                    newAdvices = new IDynamicAdvice[this.advices.Length * 2];
                }
                else
                {
                    newAdvices = new IDynamicAdvice[this.advices.Length];
                }

                if ( position > 0 )
                {
                    Array.Copy( this.advices, 0, newAdvices, 0, position );
                }

                newAdvices[position] = newAdvice;

                if ( position < this.advices.Length )
                {
                    Array.Copy( this.advices, position, newAdvices, position + 1, length - position );
                }

                // The barrier orders the thread id write before the array is published, so a
                // reader that sees the temporary array also sees whose it is.
                Interlocked.Exchange(ref this.temporaryAdvicesThreadId, ThreadInfo.GetCurrent().ThreadId);
                PortableThreadingApi.MemoryBarrier();
                this.temporaryAdvices = newAdvices;
                // The new advice gets an enumerator over the advices that follow it, and anything
                // it queries during Initialize on this thread already resolves against the new
                // array.
                newAdvice.Initialize( this.parent, new AdviceEnumerator<IDynamicAdvice>( newAdvices, position + 1 ) );

                this.advices = newAdvices;
                this.temporaryAdvices = null;

                return true;

            }
            finally
            {
                if (lockTaken)
                {
                    this.spinLock.Exit( false );
                }
            }
        }

        public AdviceEnumerator<T> GetEnumerator<T>() where T : class, IDynamicAdvice
        {
            return new AdviceEnumerator<T>( this.GetAdvicesForCurrentThread() );
        }

        private IDynamicAdvice[] GetAdvicesForCurrentThread()
        {
            // A single read of the volatile field, so the check and the returned value refer to
            // the same array.
            var temporaryAdvices = this.temporaryAdvices;
            if ( temporaryAdvices == null )
            {
                return this.advices;
            }

            if ( Interlocked.Read( ref this.temporaryAdvicesThreadId ) == ThreadInfo.GetCurrent().ThreadId )
            {
                return temporaryAdvices;
            }
            else
            {
                return this.advices;
            }
        }

        public T QueryInterface<T>() where T : class
        {
            EnsureInitialized();

            var dynamicAdvices = this.GetAdvicesForCurrentThread();
            // Advices are asked in Order and the first non-null answer wins; the first null slot
            // ends the search.
            foreach ( IDynamicAdvice block in dynamicAdvices )
            {
                if (block == null)
                {
                    break;
                }

                var result = block.QueryInterface<T>();

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes an advice from the list of application advices.
        /// </summary>
        /// <param name="type">Advice type.</param>
        /// <returns><c>true</c> if the advice was removed, or <c>false</c> if the advice did not exist anymore in the list.</returns>
        public bool Unadvise(Type type)
        {
            EnsureInitialized();

            bool lockTaken = false;

            try
            {
                this.spinLock.Enter( ref lockTaken );

                for ( int i = 0; i < this.advices.Length; i++ )
                {
                    IDynamicAdvice block = this.advices[i];
                    if ( block == null )
                    {
                        return false;
                    }

                    if ( block.Identity == type )
                    {
                        // The replacement array keeps the same length and shifts the later advices
                        // left by one, leaving the last slot null.
                        IDynamicAdvice[] newAdvices = new IDynamicAdvice[this.advices.Length];

                        if ( i > 0 )
                        {
                            Array.Copy( this.advices, 0, newAdvices, 0, i );
                        }

                        if ( i < this.advices.Length )
                        {
                            Array.Copy( this.advices, i + 1, newAdvices, i, this.advices.Length - i - 1 );
                        }

                        this.advices = newAdvices;
                        // The advice is disposed only after the array without it has been
                        // published.
                        block.Dispose();

                        return true;
                    }
                }
            }
            finally 
            {
                if (lockTaken)
                {
                    this.spinLock.Exit( false );
                }
            }

            // Reached when the array is full and holds no advice of the given type.
            return false;
        }
    }
}
