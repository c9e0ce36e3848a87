using System;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Awaits the access requested from an <see cref="IConcurrencyController"/> asynchronously; the result is the
    /// <see cref="ConcurrentAccessToken"/> that holds the access.
    /// </summary>
    public struct ConcurrentAccessAwaiter : ICriticalNotifyCompletion
    {
        private readonly ConcurrentAccessToken token;
        private readonly ConcurrentAccessOperation operation;

        internal ConcurrentAccessAwaiter( ConcurrentAccessToken token )
        {
            this.token = token;
            this.operation = null;
        }

        internal ConcurrentAccessAwaiter( ConcurrentAccessOperation operation )
        {
            this.token = default;
            this.operation = operation;
        }

        /// <summary>
        /// Returns the current awaiter, so that the structure can be awaited.
        /// </summary>
        public ConcurrentAccessAwaiter GetAwaiter() => this;

        /// <summary>
        /// Gets a value indicating whether the access has been granted.
        /// </summary>
        public bool IsCompleted => this.operation == null || this.operation.IsCompleted;

        /// <summary>
        /// Gets the token holding the granted access.
        /// </summary>
        public ConcurrentAccessToken GetResult() => this.operation == null ? this.token : this.operation.GetResult();

        /// <inheritdoc />
        public void OnCompleted( Action continuation )
        {
            if ( this.operation == null )
            {
                continuation();
            }
            else
            {
                this.operation.OnCompleted( continuation );
            }
        }

        /// <inheritdoc />
        public void UnsafeOnCompleted( Action continuation )
        {
            if ( this.operation == null )
            {
                continuation();
            }
            else
            {
                this.operation.UnsafeOnCompleted( continuation );
            }
        }
    }

    /// <summary>
    /// An access request of a concurrency controller that completes later.
    /// </summary>
    internal abstract class ConcurrentAccessOperation
    {
        public abstract bool IsCompleted { get; }

        public abstract ConcurrentAccessToken GetResult();

        public abstract void OnCompleted( Action continuation );

        public abstract void UnsafeOnCompleted( Action continuation );
    }
}
