// Stands in for the logging library's UnsafeStringBuilderPool (PostSharp.Patterns.Formatters) until the logging
// library builds; the log-file project then references it and drops this folder. Members: those the log-file code calls.
using System.Collections.Concurrent;

namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// A pool of <see cref="UnsafeStringBuilder"/> of the same capacity.
    /// </summary>
    internal sealed class UnsafeStringBuilderPool
    {
        private readonly ConcurrentBag<UnsafeStringBuilder> instances = new ConcurrentBag<UnsafeStringBuilder>();
        private readonly int capacity;
        private readonly bool throwOnOverflow;
        private readonly int maxInstances;

        public UnsafeStringBuilderPool( int capacity, bool throwOnOverflow, int maxInstances )
        {
            this.capacity = capacity;
            this.throwOnOverflow = throwOnOverflow;
            this.maxInstances = maxInstances;
        }

        public UnsafeStringBuilder GetInstance()
        {
            if ( this.instances.TryTake( out var instance ) )
            {
                return instance;
            }

            return new UnsafeStringBuilder( this.capacity, this.throwOnOverflow, this );
        }

        public void ReturnInstance( UnsafeStringBuilder instance )
        {
            instance.Clear();

            if ( this.instances.Count < this.maxInstances )
            {
                this.instances.Add( instance );
            }
        }
    }
}
