/*
 * Keeps released items on a stack and hands them back before creating new ones; subclasses supply
 * creation, validation and hooks for reuse and release. Every stack access happens under a lock on
 * the stack.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Buffers
{
    internal abstract class Pool<T>
    {
        private readonly Stack<T> bufferPool;

        protected abstract T CreateItem();

        protected abstract bool IsItemValid( T item );

        protected Pool()
        {
            this.bufferPool = new Stack<T>();
        }

        public T Acquire()
        {
            lock ( this.bufferPool )
            {
                T item;

                if ( this.bufferPool.Count == 0 )
                {
                    // CreateItem runs inside the lock, so a subclass's creation state, such as
                    // ManagedBufferPool's current offset, is changed by one thread at a time.
                    item = this.CreateItem();
                }
                else
                {
                    item = this.bufferPool.Pop();
                    if ( item == null )
                    {
                        throw new InvalidOperationException( "Popped buffer is null." );
                    }

                    // Reused items pass through ReactivateItem; ManagedBufferPool zeroes them
                    // there.
                    this.ReactivateItem( item );
                }

                return item;
            }
        }

        protected virtual void DisposeItem( T item )
        {
        }

        protected virtual void ReactivateItem( T item )
        {
        }

        protected virtual void DeactivateItem( T item )
        {
        }

        public void Release( T item )
        {
            // Validation comes first, so a rejected item throws ArgumentOutOfRangeException
            // without touching the stack.
            if ( this.IsItemValid( item ) )
            {
                lock ( this.bufferPool )
                {
                    if ( item == null )
                    {
                        throw new InvalidOperationException( "Released buffer is null." );
                    }

                    this.DeactivateItem( item );
                    this.bufferPool.Push( item );
                }
            }

            else
            {
                throw new ArgumentOutOfRangeException( nameof(item) );
            }
        }
    }
}
