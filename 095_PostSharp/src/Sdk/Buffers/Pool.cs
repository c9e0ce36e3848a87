/*
 * A stack-based object pool. Acquire reuses the most recently released item, or creates a new one
 * when the stack is empty. Subclasses supply creation and validation, and may add recycling and
 * disposal.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Buffers
{
    public abstract class Pool<T>
    {
        readonly Stack<T> bufferPool;

        protected abstract T CreateItem();
        protected abstract bool IsItemValid(T item);

        protected Pool(int maxPoolSize)
        {
            // maxPoolSize is used only as the initial capacity of the stack.
            this.bufferPool = new Stack<T>(maxPoolSize);
        }

        public T Acquire()
        {
            T result;
            if (this.bufferPool.Count == 0)
            {
                result = this.CreateItem();
            }
            else
            {
                result = this.bufferPool.Pop();
                // Only reused items pass through Recycle, and new items come straight from
                // CreateItem.
                this.Recycle(result);
            }

            return result;
        }

        protected virtual void DisposeItem(T item)
        {
        }

        protected virtual void Recycle(T item)
        {
        }

        public void Release(T item)
        {
            // Items rejected by IsItemValid throw and are not pushed back.
            if (this.IsItemValid(item))
            {
                this.bufferPool.Push(item);
            }
            else
                throw new ArgumentOutOfRangeException("item");
        }

    }
}
