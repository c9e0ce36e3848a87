using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Caching.Locking
{
    /// <summary>
    /// A lock on one cache item, given by an <see cref="ILockManager"/>.
    /// </summary>
    public interface ILockHandle : IDisposable
    {
        /// <summary>
        /// Acquires the lock, waiting at most <paramref name="timeout"/>; returns whether it was acquired.
        /// </summary>
        bool Acquire( TimeSpan timeout, CancellationToken cancellationToken );

        /// <summary>
        /// Acquires the lock asynchronously, waiting at most <paramref name="timeout"/>.
        /// </summary>
        Task<bool> AcquireAsync( TimeSpan timeout, CancellationToken cancellationToken );

        /// <summary>
        /// Releases the lock.
        /// </summary>
        void Release();

        /// <summary>
        /// Releases the lock asynchronously.
        /// </summary>
        Task ReleaseAsync();
    }
}
