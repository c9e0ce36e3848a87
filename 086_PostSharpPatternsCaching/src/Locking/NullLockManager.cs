using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Caching.Locking;

/// <summary>
/// The <see cref="T:PostSharp.Patterns.Caching.Locking.NullLockManager" /> is a <see cref="T:PostSharp.Patterns.Caching.Locking.ILockManager" /> that asserts a lock is always held.
/// It is useful for stores whithin atomicity guarantees, notably local stores.
/// </summary>
public class NullLockManager : ILockManager
{
    private class LockHandle : ILockHandle, IDisposable
    {
        public static readonly LockHandle Instance = new LockHandle();
        private static readonly Task<bool> doneTask = Task.FromResult<bool>(true);

        public Task ReleaseAsync() => NullLockManager.LockHandle.doneTask;

        public bool Acquire(TimeSpan timeout, CancellationToken cancellationToken) => true;

        public Task<bool> AcquireAsync(TimeSpan timeout, CancellationToken cancellationToken) => NullLockManager.LockHandle.doneTask;

        public void Release()
        {
        }

        public void Dispose()
        {
        }
    }

    public ILockHandle GetLock(string key) => (ILockHandle) NullLockManager.LockHandle.Instance;
}
