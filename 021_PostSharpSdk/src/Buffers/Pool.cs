using System;
using PostSharp.Sdk.Threading;

namespace PostSharp.Sdk.Buffers
{
    /// <summary>
    /// Base class for pools of objects.
    /// </summary>
    /// <typeparam name="T">Type of objects.</typeparam>
    public abstract class Pool<T>
    {
        readonly System.Collections.Concurrent.IProducerConsumerCollection<T> bufferPool;
        readonly PoolThreadStrategy poolThreadStrategy;

        /// <summary>
        /// Allocates an item.
        /// </summary>
        /// <returns>New item.</returns>
        protected abstract T CreateItem();

        /// <summary>
        /// Determines whether an item is valid and can be stored in the pool.
        /// </summary>
        /// <param name="item">Item.</param>
        /// <returns><b>True</b> if the <paramref name="item"/> is valid, otherwise <b>false</b>.</returns>
        protected abstract bool IsItemValid(T item);

        /// <summary>
        /// Initializes the current <see cref="Pool{T}"/>.
        /// </summary>
        /// <param name="poolThreadStrategy">Determines whether the pool should allow multi-thread operation.</param>
        /// <param name="maxPoolSize">Maximum capacity of the pool, in items.</param>
        protected Pool( PoolThreadStrategy poolThreadStrategy, int maxPoolSize )
        {
            this.poolThreadStrategy = poolThreadStrategy;

            switch (poolThreadStrategy)
            {
                case PoolThreadStrategy.Multithreaded:
                    this.bufferPool = new RingBuffer<T>(maxPoolSize);
                    break;
                case PoolThreadStrategy.Singlethreaded:
                    this.bufferPool = new StackAdapter<T>(maxPoolSize);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("poolThreadStrategy");
            }
        }

        /// <summary>
        /// Retrieves an item from the pool. If the pool is empty, allocate one from the constructor.
        /// </summary>
        /// <returns>Item.</returns>
        public T Acquire()
        {
            T item;

            if (!this.bufferPool.TryTake(out item))
            {
                item = this.CreateItem();
            }
            else
            {
                this.Recycle(item);
            }

            return item;
        }

        /// <summary>
        /// Disposes a specified item while it cannot fit in the pool.
        /// </summary>
        /// <param name="item">Item.</param>
        protected virtual void DisposeItem(T item)
        {
        }

        /// <summary>
        /// Recycles an item.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void Recycle( T item )
        {
        }

        /// <summary>
        /// Returns an item to the pool. If the pool is full, <see cref="DisposeItem"/> is called.
        /// </summary>
        /// <param name="item"></param>
        public void Release(T item)
        {
            if (this.IsItemValid(item))
            {
                if ( this.bufferPool.TryAdd(item) )
                {
                    return;
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("item");
            }
            
            this.DisposeItem(item);
        }
    }
}
