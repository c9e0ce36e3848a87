using System;
using System.Collections.Concurrent;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// A pool of <see cref="UnsafeStringBuilder"/> of the same size.
    /// </summary>
    public sealed class UnsafeStringBuilderPool : IDisposable
    {
        private readonly ConcurrentBag<UnsafeStringBuilder> instances = new ConcurrentBag<UnsafeStringBuilder>();
        private readonly bool autoExtend;

        /// <summary>
        /// Initializes a new <see cref="UnsafeStringBuilderPool"/>.
        /// </summary>
        /// <param name="maxSize">Number of characters of each builder.</param>
        /// <param name="autoExtend">Whether the builders grow when the text does not fit.</param>
        /// <param name="initialInstances">Number of builders that the pool keeps.</param>
        public UnsafeStringBuilderPool( int maxSize, bool autoExtend, int initialInstances = 16 )
        {
            this.MaxSize = maxSize;
            this.autoExtend = autoExtend;
            this.MaxInstances = initialInstances;
        }

        public int MaxSize { get; }

        internal int MaxInstances { get; }

        /// <summary>
        /// Takes a builder from the pool, or creates one. Give it back with <see cref="ReturnInstance"/> or by
        /// disposing it.
        /// </summary>
        public UnsafeStringBuilder GetInstance()
        {
            if ( this.instances.TryTake( out var instance ) )
            {
                return instance;
            }

            return new UnsafeStringBuilder( this.MaxSize, this.autoExtend, this );
        }

        public void ReturnInstance( UnsafeStringBuilder instance )
        {
            if ( instance == null )
            {
                return;
            }

            instance.Clear();

            if ( this.instances.Count < this.MaxInstances )
            {
                this.instances.Add( instance );
            }
            else
            {
                instance.Free();
            }
        }

        public void Dispose()
        {
            while ( this.instances.TryTake( out var instance ) )
            {
                instance.Free();
            }
        }
    }
}
